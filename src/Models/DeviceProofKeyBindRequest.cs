/*
 * Carries a device key ID and its public key as JSON fields, both empty by default.
 */
using System.Text.Json.Serialization;

namespace ValnoVik.Models;

public sealed class DeviceProofKeyBindRequest
{
    [JsonPropertyName("deviceKeyId")]
    public string DeviceKeyId { get; set; } = string.Empty;

    [JsonPropertyName("devicePublicKey")]
    public string DevicePublicKey { get; set; } = string.Empty;
}
