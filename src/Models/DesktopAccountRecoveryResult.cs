/*
 * Plain result holder: a success flag, a message, an optional expiry time and masked email text.
 */
namespace ValnoVik.Models;

public sealed class DesktopAccountRecoveryResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresUtc { get; set; }
    public string MaskedEmail { get; set; } = string.Empty;
}
