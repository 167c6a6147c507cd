/*
 * Holds a signed-in account's profile, access token and status text, with a computed check for a
 * live session and helpers that tidy or reset every field.
 */
using System;

namespace ValnoVik.Models;

public sealed class ElsatiaAccountSettings
{
    public string CustomerEmail { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// True only when the token has non-blank text and an expiry exists that is still later than
    /// the current UTC time. An expiry equal to now counts as no session.
    /// </summary>
    public bool HasSession
    {
        get
        {
            return !string.IsNullOrWhiteSpace(ProtectedAccessToken)
                && ExpiresUtc.HasValue
                && ExpiresUtc.Value > DateTimeOffset.UtcNow;
        }
    }

    public DateTimeOffset? ExpiresUtc { get; set; }

    public DateTimeOffset? LastValidatedUtc { get; set; }

    public string ProtectedAccessToken { get; set; } = string.Empty;

    public string LastStatus { get; set; } = "Signed out";

    public string LastError { get; set; } = string.Empty;

    public void Normalize()
    {
        CustomerEmail = (CustomerEmail ?? string.Empty).Trim();
        DisplayName = (DisplayName ?? string.Empty).Trim();
        ProtectedAccessToken = (ProtectedAccessToken ?? string.Empty).Trim();
        // A blank or null status falls back to "Signed out", the same text that Clear and the
        // initializer use.
        LastStatus = string.IsNullOrWhiteSpace(LastStatus) ? "Signed out" : LastStatus.Trim();
        LastError = (LastError ?? string.Empty).Trim();
    }

    public void Clear()
    {
        CustomerEmail = string.Empty;
        DisplayName = string.Empty;
        ExpiresUtc = null;
        LastValidatedUtc = null;
        ProtectedAccessToken = string.Empty;
        LastStatus = "Signed out";
        LastError = string.Empty;
    }
}
