/*
 * Forms the JSON body of a license activation request, with its field names fixed by attributes
 * and defaults for product, device limit, version and platform.
 */
using System.Text.Json.Serialization;

namespace ValnoVik.Models;

public sealed class LicenseActivationRequest
{
    [JsonPropertyName("productId")]
    public string ProductId { get; set; } = "server-manager";

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("licenseKey")]
    public string LicenseKey { get; set; } = string.Empty;

    [JsonPropertyName("requestedDeviceLimit")]
    public int RequestedDeviceLimit { get; set; } = 2;

    /// <summary>
    /// Filled from the machine's name when the object is created, not when it is sent.
    /// </summary>
    [JsonPropertyName("machineName")]
    public string MachineName { get; set; } = Environment.MachineName;

    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; } = "1.0.0";

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "Windows";

    [JsonPropertyName("client")]
    public string Client { get; set; } = "Elsatia-ServerManager";
}
