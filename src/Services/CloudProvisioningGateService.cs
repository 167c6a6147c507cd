/*
 * Decides whether a cloud-backed server operation may go ahead by running ordered checks over
 * license, subscription, device registration and relay connection state. The first failing check
 * returns a Blocked result with a title and a message for the user. If none fails, or offline
 * grace is active, the operation is allowed. The order sets which single problem the user sees
 * first.
 */
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class CloudProvisioningGateService
{
    private readonly AppHost _host;

    public CloudProvisioningGateService(AppHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    public CloudProvisioningGateResult Evaluate()
    {
        AppSettings settings = _host.Settings;
        settings.Normalize();
        LicenseSettings license = settings.License;
        CloudRelaySettings relay = settings.CloudRelay;

        // Offline grace bypasses every check below, including license and registration.
        if (_host.OfflineGrace.IsActive)
        {
            return CloudProvisioningGateResult.Allowed();
        }
        if (!license.IsActivated)
        {
            return CloudProvisioningGateResult.Blocked(
                "License required",
                "Activate an ValnoVik license using the purchase email and matching license key.");
        }
        if (!license.HasVerifiedIdentity)
        {
            return CloudProvisioningGateResult.Blocked(
                "Email verification required",
                "Reactivate the license so Elsatia Cloud can verify that the purchase email matches the license key.");
        }
        if (!license.HasSubscriptionAccess)
        {
            return CloudProvisioningGateResult.Blocked(
                "Subscription required",
                "The $10 monthly ValnoVik subscription is inactive or canceled. Renew it and reconnect to Elsatia Cloud.");
        }
        // Only exactly two devices passes. A value of 1, which the bundle import can produce
        // through clamping, asks the user to refresh the entitlement.
        if (license.MaximumDevices != 2)
        {
            return CloudProvisioningGateResult.Blocked(
                "Server Manager entitlement refresh required",
                "Reconnect the Server Manager license so Elsatia Cloud can apply its separate two-computer allowance.");
        }
        // For example, 3 active devices against a maximum of 2 blocks here.
        if (license.ActiveDevices > license.MaximumDevices)
        {
            return CloudProvisioningGateResult.Blocked(
                "Device limit exceeded",
                $"This license currently reports {license.ActiveDevices} active devices but allows only {license.MaximumDevices}. Revoke an old device in Elsatia Cloud.");
        }
        if (!relay.IsPaired)
        {
            return CloudProvisioningGateResult.Blocked(
                "PC registration required",
                "Register this Windows computer with Elsatia Cloud before adding, importing, or duplicating a server.");
        }
        // Runs only after pairing is confirmed, so a mismatch always means a registration that
        // exists but belongs to another machine.
        if (!DeviceIdentityService.MatchesCurrentMachine(relay))
        {
            return CloudProvisioningGateResult.Blocked(
                "Device identity mismatch",
                "The saved cloud registration belongs to a different Windows computer. Remove the local registration and register this PC.");
        }
        // A missing expiry is treated as no expiry; an expiry at or before the current time
        // blocks.
        if (relay.RegistrationExpiresUtc.HasValue && relay.RegistrationExpiresUtc.Value <= DateTimeOffset.UtcNow)
        {
            return CloudProvisioningGateResult.Blocked(
                "Device registration expired",
                "This computer's cloud registration has expired. Register the PC again.");
        }
        if (!relay.Enabled)
        {
            return CloudProvisioningGateResult.Blocked(
                "Cloud relay stopped",
                "Start the Elsatia Cloud relay before adding, importing, or duplicating a server.");
        }
        // Both conditions are needed: the relay service must be running, and the saved status must
        // read Connected (case-insensitive).
        if (!_host.CloudRelay.IsRunning || !string.Equals(relay.LastStatus, "Connected", StringComparison.OrdinalIgnoreCase))
        {
            return CloudProvisioningGateResult.Blocked(
                "Cloud sign-in required",
                "Elsatia Cloud is not connected. Open Cloud Remote and wait for the relay status to show Connected.");
        }

        return CloudProvisioningGateResult.Allowed();
    }

    public CloudProvisioningGateResult EvaluateCloudFeature()
    {
        // The full Evaluate result is passed to FeatureGatePolicy, so cloud features run through
        // the same checks in the same order.
        return FeatureGatePolicy.EvaluateCloudFeature(Evaluate());
    }
}
