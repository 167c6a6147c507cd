/*
 * Holds the locally stored license and subscription state, and derives from it whether the app is
 * activated, tied to a verified email and allowed by billing. Normalize should run after loading:
 * it trims strings, replaces nulls, clamps device counts and marks an expired license. Clear
 * resets every field to the same values the initializers give.
 */
using System;

namespace ValnoVik.Models;

public sealed class LicenseSettings
{
    public string CustomerEmail { get; set; } = string.Empty;

    public string LicenseId { get; set; } = string.Empty;

    public string Plan { get; set; } = string.Empty;

    public int MaximumDevices { get; set; } = 2;
    public int ActiveDevices { get; set; }
    public bool EmailVerified { get; set; }
    public bool BillingManaged { get; set; }
    public string SubscriptionStatus { get; set; } = string.Empty;
    public DateTimeOffset? CurrentPeriodEndUtc { get; set; }
    public bool CancelAtPeriodEnd { get; set; }

    public DateTimeOffset? LastValidatedUtc { get; set; }

    public DateTimeOffset? ExpiresUtc { get; set; }

    public string ProtectedAccessToken { get; set; } = string.Empty;

    public string LastStatus { get; set; } = "Not activated";

    public string LastError { get; set; } = string.Empty;

    /// <summary>
    /// Needs a non-blank LicenseId and ProtectedAccessToken. A missing ExpiresUtc counts as no
    /// expiry, while an expiry at or before now makes this false.
    /// </summary>
    public bool IsActivated
    {
        get
        {
            return !string.IsNullOrWhiteSpace(LicenseId)
                && !string.IsNullOrWhiteSpace(ProtectedAccessToken)
                && (!ExpiresUtc.HasValue || ExpiresUtc.Value > DateTimeOffset.UtcNow);
        }
    }

    public bool HasVerifiedIdentity
    {
        get
        {
            return IsActivated
                && EmailVerified
                && !string.IsNullOrWhiteSpace(CustomerEmail);
        }
    }

    public bool HasSubscriptionAccess
    {
        get
        {
            // When billing is not managed, access is granted whatever the status. Otherwise the
            // status must match one of three values ignoring case, but untrimmed text such as "
            // active " only matches after Normalize has trimmed it.
            return !BillingManaged
                || string.Equals(SubscriptionStatus, "active", StringComparison.OrdinalIgnoreCase)
                || string.Equals(SubscriptionStatus, "trialing", StringComparison.OrdinalIgnoreCase)
                || string.Equals(SubscriptionStatus, "past_due_grace", StringComparison.OrdinalIgnoreCase);
        }
    }

    public void Normalize()
    {
        CustomerEmail = (CustomerEmail ?? string.Empty).Trim();
        LicenseId = (LicenseId ?? string.Empty).Trim();
        Plan = (Plan ?? string.Empty).Trim();
        SubscriptionStatus = (SubscriptionStatus ?? string.Empty).Trim();
        ProtectedAccessToken = (ProtectedAccessToken ?? string.Empty).Trim();
        LastStatus = string.IsNullOrWhiteSpace(LastStatus) ? "Not activated" : LastStatus.Trim();
        LastError = (LastError ?? string.Empty).Trim();
        // For example, a stored MaximumDevices of 5 becomes 2 and 0 becomes 1, while ActiveDevices
        // may be 0 but not above 2.
        MaximumDevices = Math.Clamp(MaximumDevices, 1, 2);
        ActiveDevices = Math.Clamp(ActiveDevices, 0, 2);

        // Runs after LastStatus is trimmed, so the expiry message overwrites any stored status.
        if (ExpiresUtc.HasValue && ExpiresUtc.Value <= DateTimeOffset.UtcNow)
        {
            LastStatus = "License expired";
        }
    }

    public void Clear()
    {
        CustomerEmail = string.Empty;
        LicenseId = string.Empty;
        Plan = string.Empty;
        MaximumDevices = 2;
        ActiveDevices = 0;
        EmailVerified = false;
        BillingManaged = false;
        SubscriptionStatus = string.Empty;
        CurrentPeriodEndUtc = null;
        CancelAtPeriodEnd = false;
        LastValidatedUtc = null;
        ExpiresUtc = null;
        ProtectedAccessToken = string.Empty;
        LastStatus = "Not activated";
        LastError = string.Empty;
    }
}
