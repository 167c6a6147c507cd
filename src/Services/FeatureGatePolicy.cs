using System;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Decides which permissions need a cloud sign-in and builds the lock text shown when a feature is
/// unavailable.
/// </summary>
public static class FeatureGatePolicy
{
    public const string CloudSignInMessage = "Sign in to Elsatia Cloud to use this.";
    public const string SubscriptionLockedHeadline = "ValnoVik is locked until Elsatia Cloud validates an active subscription.";

    public static bool IsCloudOnlyPermission(AppPermission permission)
    {
        return permission == AppPermission.AccessWebDashboard;
    }

    /// <summary>
    /// Every permission except the three local ones needs the cloud, so a newly added enum value is
    /// gated by default.
    /// </summary>
    public static bool PermissionRequiresCloud(AppPermission permission)
    {
        if (IsCloudOnlyPermission(permission))
        {
            return true;
        }

        return permission != AppPermission.ViewDashboard
            && permission != AppPermission.ManageSettings
            && permission != AppPermission.ManageUsers;
    }

    public static CloudProvisioningGateResult EvaluateCloudFeature(CloudProvisioningGateResult cloudGate)
    {
        ArgumentNullException.ThrowIfNull(cloudGate);

        if (cloudGate.IsAllowed)
        {
            return cloudGate;
        }

        // The sign-in sentence always leads, and any gate reason follows it after one space, so
        // BuildLockedMessage can strip that prefix again.
        var reason = string.IsNullOrWhiteSpace(cloudGate.Reason)
            ? CloudSignInMessage
            : CloudSignInMessage + " " + cloudGate.Reason;
        // An empty status falls back to a fixed sign-in label, so a blocked result never has a
        // blank status.
        return CloudProvisioningGateResult.Blocked(
            string.IsNullOrWhiteSpace(cloudGate.Status) ? "Elsatia Cloud sign-in required" : cloudGate.Status,
            reason);
    }

    /// <summary>
    /// Message shown when a permission is locked. Uses the
    /// <see cref="CloudSignInMessage"/> wording when the locked permission
    /// is cloud-only, and the subscription headline otherwise.
    /// </summary>
    public static string BuildLockedMessage(AppPermission permission, string? reason)
    {
        var headline = IsCloudOnlyPermission(permission)
            ? CloudSignInMessage
            : SubscriptionLockedHeadline;
        // A null reason is treated as empty, which yields the bare headline.
        var trimmedReason = (reason ?? string.Empty).Trim();

        // Strip a leading "Sign in to Elsatia Cloud to use this." so the message
        // reads once, not twice. Gate-result reasons are sometimes the raw
        // CloudSignInMessage and sometimes wrapped with the gate's reason.
        if (trimmedReason.StartsWith(CloudSignInMessage, StringComparison.Ordinal))
        {
            trimmedReason = trimmedReason.Substring(CloudSignInMessage.Length).Trim();
        }

        if (!string.IsNullOrEmpty(trimmedReason))
        {
            // A blank line separates the headline from the reason.
            return headline + System.Environment.NewLine + System.Environment.NewLine + trimmedReason;
        }

        return headline;
    }
}
