using System.Text.Json.Serialization;

namespace ValnoVik.Models;

/// <summary>
/// Reply to a device registration. DeviceToken is cleared before the response is handed back to
/// callers; only its protected copy stays in settings.
/// </summary>
public sealed class CloudRelayRegistrationResponse
{
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("deviceToken")]
    public string DeviceToken { get; set; } = string.Empty;

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = string.Empty;

    [JsonPropertyName("cloudBaseUrl")]
    public string CloudBaseUrl { get; set; } = string.Empty;

    [JsonPropertyName("productId")]
    public string ProductId { get; set; } = string.Empty;

    [JsonPropertyName("expiresUtc")]
    public DateTimeOffset? ExpiresUtc { get; set; }

    [JsonPropertyName("maximumDevices")]
    public int MaximumDevices { get; set; }

    [JsonPropertyName("activeDevices")]
    public int ActiveDevices { get; set; }
}
