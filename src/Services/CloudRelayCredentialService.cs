using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>Keeps the cloud device token protected on disk while exposing one normalized lookup path.</summary>
public static class CloudRelayCredentialService
{
    /// <summary>
    /// Either field counts, so a legacy install whose token is still plaintext reports a token
    /// before MigrateLegacyToken has run.
    /// </summary>
    public static bool HasDeviceToken(CloudRelaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return !string.IsNullOrWhiteSpace(settings.ProtectedDeviceToken) || !string.IsNullOrWhiteSpace(settings.DeviceToken);
    }

    public static string GetDeviceToken(CloudRelaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // The protected value wins over any plaintext left behind; plaintext is only read when
        // nothing protected is stored.
        if (!string.IsNullOrWhiteSpace(settings.ProtectedDeviceToken))
            return SecretProtectionService.Unprotect(settings.ProtectedDeviceToken);

        return settings.DeviceToken?.Trim() ?? string.Empty;
    }

    public static void SetDeviceToken(CloudRelaySettings settings, string deviceToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.ProtectedDeviceToken = SecretProtectionService.Protect(deviceToken);
        // Clearing plaintext after protecting keeps only one copy of the token on disk.
        settings.DeviceToken = string.Empty;
    }

    /// <summary>
    /// Migrates earlier plaintext installs without discarding devices already registered with
    /// Elsatia Cloud. The plaintext token is cleared once it has been protected.
    /// </summary>
    public static bool MigrateLegacyToken(CloudRelaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Returns false when a protected token already exists or there is no plaintext to move, so
        // repeated calls are no-ops.
        if (!string.IsNullOrWhiteSpace(settings.ProtectedDeviceToken) || string.IsNullOrWhiteSpace(settings.DeviceToken))
            return false;

        SetDeviceToken(settings, settings.DeviceToken);
        return true;
    }

    public static void ClearDeviceToken(CloudRelaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.ProtectedDeviceToken = string.Empty;
        settings.DeviceToken = string.Empty;
    }
}
