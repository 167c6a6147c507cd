/*
 * Moves the local API token between its plain and protected forms and clears a legacy key pair.
 * LoadAndMigrate runs on loaded settings: it decrypts ProtectedApiToken into ApiToken, or protects
 * an existing or newly generated plain token. It then reports through Changed whether the settings
 * were altered and should be written back, plus warnings for the user. PrepareForSave runs before
 * writing and rebuilds ProtectedApiToken from ApiToken. It reuses the stored protected text when
 * that text still decrypts to the same value. SecretProtectionService does the actual protecting.
 */
using ValnoVik.Models;

namespace ValnoVik.Services;

public static class AppCredentialProtectionService
{
    public sealed record CredentialLoadResult(
        bool Changed,
        IReadOnlyList<string> Warnings);

    public static CredentialLoadResult LoadAndMigrate(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var changed = false;
        var warnings = new List<string>();

        // Both steps share the changed flag and the warning list, so the result reflects either
        // step altering the settings.
        LoadApiToken(settings, ref changed, warnings);
        RemoveLegacyCurseForgeApiKey(settings, ref changed, warnings);

        return new CredentialLoadResult(changed, warnings);
    }

    public static void PrepareForSave(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // After a failed decrypt ApiToken is empty, so the failure flag keeps the stored protected
        // value rather than replacing it with an empty one.
        settings.ProtectedApiToken = EnsureProtectedValue(
            existingProtectedValue: settings.ProtectedApiToken,
            plainValue: settings.ApiToken,
            preserveExistingWhenPlainIsEmpty: settings.ApiTokenDecryptionFailed);

        // The legacy key fields are cleared on every save, whatever they held.
        settings.CurseForgeApiKey = string.Empty;
        settings.ProtectedCurseForgeApiKey = string.Empty;
        settings.CurseForgeApiKeyDecryptionFailed = false;
    }

    private static void LoadApiToken(
        AppSettings settings,
        ref bool changed,
        ICollection<string> warnings)
    {
        // With a protected value present, there are three outcomes: it decrypts and is used with
        // no change flagged; it fails but a plaintext token exists, which is then re-protected; or
        // both fail, and the token is cleared, marked failed and the API disabled.
        if (!string.IsNullOrWhiteSpace(settings.ProtectedApiToken))
        {
            // The plaintext value is captured before ApiToken can be overwritten, so it is still
            // available if decryption fails.
            var legacyToken = settings.ApiToken?.Trim() ?? string.Empty;

            if (SecretProtectionService.TryUnprotectFromStorage(
                settings.ProtectedApiToken,
                out var unprotected))
            {
                settings.ApiToken = unprotected;
                settings.ApiTokenDecryptionFailed = false;
                return;
            }

            if (!string.IsNullOrWhiteSpace(legacyToken))
            {
                settings.ApiToken = legacyToken;
                settings.ProtectedApiToken = SecretProtectionService.ProtectForStorage(legacyToken);
                settings.ApiTokenDecryptionFailed = false;
                changed = true;
                warnings.Add(
                    "An unreadable protected local API token was replaced from the legacy plaintext value and re-protected for this Windows user.");
                return;
            }

            settings.ApiToken = string.Empty;
            settings.ApiTokenDecryptionFailed = true;

            // Changed is set only when the flag actually flips, but the warning is added either
            // way.
            if (settings.ApiEnabled)
            {
                settings.ApiEnabled = false;
                changed = true;
            }

            warnings.Add(
                "The local API token could not be decrypted for this Windows user. The local API was disabled and the protected value was preserved.");
            return;
        }

        // With no protected value, a blank token is replaced by a generated one, and the result is
        // always protected and flagged as changed.
        if (string.IsNullOrWhiteSpace(settings.ApiToken))
        {
            settings.ApiToken = AppSettings.CreateSecureToken();
        }

        settings.ProtectedApiToken = SecretProtectionService.ProtectForStorage(settings.ApiToken);
        settings.ApiTokenDecryptionFailed = false;
        changed = true;
    }

    private static void RemoveLegacyCurseForgeApiKey(
        AppSettings settings,
        ref bool changed,
        ICollection<string> warnings)
    {
        // Checked before clearing, so changed is set and the warning added only when a value was
        // actually removed.
        var hadLocalValue =
            !string.IsNullOrWhiteSpace(settings.CurseForgeApiKey) ||
            !string.IsNullOrWhiteSpace(settings.ProtectedCurseForgeApiKey);

        settings.CurseForgeApiKey = string.Empty;
        settings.ProtectedCurseForgeApiKey = string.Empty;
        settings.CurseForgeApiKeyDecryptionFailed = false;

        if (!hadLocalValue)
        {
            return;
        }

        changed = true;
        warnings.Add(
            "The legacy local CurseForge API credential was removed. CurseForge now uses the server-side credential configured on Elsatia Cloud Relay.");
    }

    /// <summary>
    /// The plain value is trimmed first. For example, " abc " becomes "abc". If the existing
    /// protected text decrypts to exactly "abc", that text is returned, so repeated saves keep it
    /// unchanged. Any other result produces newly protected text. A blank plain value gives an
    /// empty string unless preserving was requested.
    /// </summary>
    private static string EnsureProtectedValue(
        string? existingProtectedValue,
        string plainValue,
        bool preserveExistingWhenPlainIsEmpty)
    {
        var value = (plainValue ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(value))
        {
            if (!preserveExistingWhenPlainIsEmpty)
            {
                return string.Empty;
            }

            return existingProtectedValue?.Trim() ?? string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(existingProtectedValue) &&
            SecretProtectionService.TryUnprotectFromStorage(existingProtectedValue, out var currentPlainValue) &&
            string.Equals(currentPlainValue, value, StringComparison.Ordinal))
        {
            return existingProtectedValue.Trim();
        }

        return SecretProtectionService.ProtectForStorage(value);
    }
}
