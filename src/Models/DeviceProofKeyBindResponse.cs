using System.Text.Json.Serialization;

namespace ValnoVik.Models;

/// <summary>
/// The cloud's echo of a bound device proof key; both ids must match the local ones.
/// </summary>
public sealed class DeviceProofKeyBindResponse
{
    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; set; }

    [JsonPropertyName("deviceKeyId")]
    public string? DeviceKeyId { get; set; }
}
