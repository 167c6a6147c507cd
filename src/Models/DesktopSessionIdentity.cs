/*
 * Immutable record of a session user; FriendlyName falls back to Username when DisplayName is
 * null, empty or whitespace.
 */
namespace ValnoVik.Models;

public sealed record DesktopSessionIdentity(
    string UserId,
    string Username,
    string DisplayName,
    PermissionRole Role)
{
    public string FriendlyName =>
        !string.IsNullOrWhiteSpace(DisplayName)
            ? DisplayName
            : Username;
}
