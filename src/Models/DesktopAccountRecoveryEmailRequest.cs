/*
 * JSON request body whose key names are fixed by attributes. A new instance gets a fresh dash-free
 * GUID request ID and the local machine name. ExpiresUtc stays at its default until set.
 */
using System.Text.Json.Serialization;

namespace ValnoVik.Models;

public sealed class DesktopAccountRecoveryEmailRequest
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("usernames")]
    public List<string> Usernames { get; set; } = new();

    [JsonPropertyName("resetCode")]
    public string ResetCode { get; set; } = string.Empty;

    [JsonPropertyName("computerName")]
    public string ComputerName { get; set; } = Environment.MachineName;

    [JsonPropertyName("clientVersion")]
    public string ClientVersion { get; set; } = string.Empty;

    [JsonPropertyName("expiresUtc")]
    public DateTimeOffset ExpiresUtc { get; set; }
}
