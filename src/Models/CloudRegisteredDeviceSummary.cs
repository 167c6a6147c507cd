using System.Text.Json.Serialization;

namespace ValnoVik.Models;

/// <summary>
/// One entry of the licence's registered device list.
/// </summary>
public sealed class CloudRegisteredDeviceSummary
{
    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; set; }
}
