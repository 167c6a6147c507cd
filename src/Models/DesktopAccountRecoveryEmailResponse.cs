using System.Text.Json.Serialization;

namespace ValnoVik.Models;

/// <summary>
/// Reply to a recovery email request. Every field may be missing; the service then falls back to
/// its own text, address and expiry.
/// </summary>
public sealed class DesktopAccountRecoveryEmailResponse
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("maskedEmail")]
    public string? MaskedEmail { get; set; }

    [JsonPropertyName("expiresUtc")]
    public DateTimeOffset? ExpiresUtc { get; set; }
}
