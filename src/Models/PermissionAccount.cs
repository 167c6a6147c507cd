/*
 * Models a permission sign-in result and a stored user account. The account has salted
 * password-hash fields, lockout tracking and read-only display strings for showing it in lists.
 */
using System;
using System.Collections.Generic;

namespace ValnoVik.Models;

public sealed class PermissionAuthResult
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    public PermissionUserAccount? User { get; set; }

    /// <summary>
    /// Starts as an empty array rather than null, so callers can enumerate permissions even on a
    /// failed result.
    /// </summary>
    public IReadOnlyList<AppPermission> Permissions { get; set; } = Array.Empty<AppPermission>();

    public TimeSpan? RetryAfter { get; set; }
}

public sealed class PermissionUserAccount
{
    /// <summary>
    /// Each new account gets a fresh GUID in "N" format: 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Username { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string DisplayRole
    {
        get { return Role.ToString(); }
    }

    /// <summary>
    /// New accounts default to the Viewer role and to being enabled.
    /// </summary>
    public PermissionRole Role { get; set; } = PermissionRole.Viewer;

    public bool Enabled { get; set; } = true;

    public string DisplayEnabled
    {
        get { return Enabled ? "Yes" : "No"; }
    }

    public string PasswordSaltBase64 { get; set; } = string.Empty;

    public string PasswordHashBase64 { get; set; } = string.Empty;

    public int PasswordHashVersion { get; set; }

    public int PasswordIterations { get; set; }

    public int FailedLoginCount { get; set; }

    public DateTimeOffset? LockoutUntilUtc { get; set; }

    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? LastLoginUtc { get; set; }

    public string DisplayCreated
    {
        // Converted to local time in a 24-hour year-month-day format. DisplayLastLogin uses the
        // same format and shows "-" when there has been no login.
        get { return CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"); }
    }

    public string DisplayLastLogin
    {
        get { return LastLoginUtc.HasValue ? LastLoginUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "-"; }
    }
}
