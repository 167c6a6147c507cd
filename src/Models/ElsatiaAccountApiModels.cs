/*
 * Defines the two JSON request bodies sent to an account service. One exchanges an email and
 * credential for an access key, and the other asks to activate a product on this device.
 * JsonPropertyName fixes the camelCase wire names, and defaults fill in the client, platform and
 * machine identity, so callers usually set only the email and credential.
 */
using System;
using System.Text.Json.Serialization;

namespace ValnoVik.Models;

public sealed class ElsatiaAccountAccessKeyRequest
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("credential")]
    public string Credential { get; set; } = string.Empty;

    [JsonPropertyName("client")]
    public string Client { get; set; } = "Elsatia-ServerManager";

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "Windows";

    /// <summary>
    /// Taken from Environment.MachineName when the object is constructed.
    /// </summary>
    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = Environment.MachineName;
}

public sealed class ElsatiaAccountProductActivationRequest
{
    [JsonPropertyName("productId")]
    public string ProductId { get; set; } = "server-manager";

    [JsonPropertyName("requestedDeviceLimit")]
    public int RequestedDeviceLimit { get; set; } = 2;

    [JsonPropertyName("machineName")]
    public string MachineName { get; set; } = Environment.MachineName;

    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; } = "1.0.0";

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "Windows";

    [JsonPropertyName("client")]
    public string Client { get; set; } = "Elsatia-ServerManager";
}
