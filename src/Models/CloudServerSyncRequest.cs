/*
 * Request body that carries server snapshots as a list under the JSON key "servers".
 */
using System.Text.Json.Serialization;

namespace ValnoVik.Models;

public sealed class CloudServerSyncRequest
{
    [JsonPropertyName("servers")]
    public List<CloudServerSnapshot> Servers { get; set; } = new();
}
