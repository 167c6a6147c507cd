/*
 * Keeps one JSON file per Windows user under local application data that carries license and
 * cloud-device credentials between installs. ExportAsync copies the license and relay settings
 * into a snapshot, re-encrypts each secret with DPAPI for the current user, and replaces the file
 * atomically. TryImport reads the file back and rejects it when it has no license id, has a
 * fingerprint for a different machine, or has an access token that cannot be decrypted. Otherwise
 * it copies the fields into AppSettings. ClearDeviceAsync removes the device part of the file and
 * keeps the license part.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

public static class BundleCredentialStore
{
    /// <summary>
    /// Extra DPAPI entropy that Protect and Unprotect must share. If these bytes change, every file
    /// already written decrypts to an empty string, so TryImport returns false.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Ixtalio.Bundle.CloudCredentials.v1");
    /// <summary>
    /// Indented output keeps the file readable by hand, and case-insensitive names let a file load
    /// even when its property casing differs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Lets only one export at a time replace the file within this process, so two temp-file writes
    /// never interleave.
    /// </summary>
    private static readonly SemaphoreSlim SaveLock = new(1, 1);

    /// <summary>
    /// LocalApplicationData is per user and per machine, which matches the CurrentUser DPAPI scope
    /// the secrets are encrypted with.
    /// </summary>
    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixtalio", "ElsatiaBundle.StorePreview");
    public static string FilePath => Path.Combine(DirectoryPath, "cloud-credentials.json");

    /// <summary>
    /// Returns true only after it has copied data into settings. A false result leaves settings
    /// untouched, because every rejection happens before the first assignment.
    /// </summary>
    public static bool TryImport(AppSettings settings)
    {
        BundleCloudCredentialSnapshot? snapshot = Load();
        if (snapshot is null || string.IsNullOrWhiteSpace(snapshot.LicenseId))
        {
            return false;
        }
        string currentDeviceFingerprint = DeviceIdentityService.GetCurrentMachineFingerprint();
        // A snapshot with no stored fingerprint is accepted on any machine. One that has a
        // fingerprint must match this machine's exactly (ordinal comparison).
        if (!string.IsNullOrWhiteSpace(snapshot.DeviceFingerprint) && !string.Equals(snapshot.DeviceFingerprint, currentDeviceFingerprint, StringComparison.Ordinal))
        {
            return false;
        }
        string accessToken = Unprotect(snapshot.ProtectedAccessToken);
        // An empty result covers both a missing token and one that failed to decrypt, for example
        // a file written by another Windows user.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return false;
        }

        settings.License.CustomerEmail = snapshot.CustomerEmail;
        settings.License.LicenseId = snapshot.LicenseId;
        settings.License.Plan = snapshot.Plan;
        // The import is kept within the two-device range: MaximumDevices 5 becomes 2 and 0 becomes
        // 1, while ActiveDevices -1 becomes 0 and 3 becomes 2.
        settings.License.MaximumDevices = Math.Clamp(snapshot.MaximumDevices, 1, 2);
        settings.License.ActiveDevices = Math.Clamp(snapshot.ActiveDevices, 0, 2);
        settings.License.EmailVerified = snapshot.EmailVerified;
        settings.License.BillingManaged = snapshot.BillingManaged;
        settings.License.SubscriptionStatus = snapshot.SubscriptionStatus;
        settings.License.CurrentPeriodEndUtc = snapshot.CurrentPeriodEndUtc;
        settings.License.CancelAtPeriodEnd = snapshot.CancelAtPeriodEnd;
        settings.License.ExpiresUtc = snapshot.ExpiresUtc;
        // The snapshot's export time is used as the last validation time.
        settings.License.LastValidatedUtc = snapshot.UpdatedUtc;
        // The decrypted token is re-encrypted with the app's own secret protection before it goes
        // into settings, so the bundle's entropy never applies to the stored copy.
        settings.License.ProtectedAccessToken = SecretProtectionService.Protect(accessToken);
        settings.License.LastStatus = "Imported from Elsatia bundle";

        settings.CloudRelay.DeviceId = snapshot.DeviceId;
        // Falls back to this machine's name when the snapshot has no device name.
        settings.CloudRelay.DeviceName = string.IsNullOrWhiteSpace(snapshot.DeviceName) ? Environment.MachineName : snapshot.DeviceName;
        settings.CloudRelay.InstallationId = snapshot.InstallationId;
        // Stores the current machine's fingerprint rather than the snapshot's. After the check
        // above, the two can differ only when the snapshot had none.
        settings.CloudRelay.DeviceFingerprint = currentDeviceFingerprint;
        settings.CloudRelay.RegisteredUtc = snapshot.RegisteredUtc;
        settings.CloudRelay.RegistrationExpiresUtc = snapshot.RegistrationExpiresUtc;

        string deviceToken = Unprotect(snapshot.ProtectedDeviceToken);
        // The device token is optional; a missing one leaves the relay's token as it was.
        if (!string.IsNullOrWhiteSpace(deviceToken))
        {
            CloudRelayCredentialService.SetDeviceToken(settings.CloudRelay, deviceToken);
        }

        string privateKey = Unprotect(snapshot.ProtectedDevicePrivateKey);
        // The key id, the public key and the possibly empty private key are handed over together.
        // Whether pairing results is decided by the IsPaired check that follows.
        DeviceProofService.ImportPrivateKeyFromBundle(settings.CloudRelay, snapshot.DeviceKeyId, snapshot.DevicePublicKey, privateKey);
        // The relay is switched on only when the import produced a paired device, and the status
        // text says which case happened.
        settings.CloudRelay.Enabled = settings.CloudRelay.IsPaired;
        settings.CloudRelay.LastStatus = settings.CloudRelay.IsPaired ? "Registered through bundle" : "Not registered";
        settings.Normalize();
        return true;
    }

    public static async Task ExportAsync(AppSettings settings)
    {
        // Normalizing first means the snapshot reflects the same cleaned-up values the rest of the
        // app sees.
        settings.Normalize();
        string accessToken = string.Empty;
        string deviceToken = string.Empty;
        string devicePrivateKey = string.Empty;
        try
        {
            // Each secret is read only when present. Absent ones stay empty, and Protect writes
            // empty strings for them.
            if (!string.IsNullOrWhiteSpace(settings.License.ProtectedAccessToken))
            {
                accessToken = SecretProtectionService.Unprotect(settings.License.ProtectedAccessToken);
            }
            if (CloudRelayCredentialService.HasDeviceToken(settings.CloudRelay))
            {
                deviceToken = CloudRelayCredentialService.GetDeviceToken(settings.CloudRelay);
            }
            if (settings.CloudRelay.HasDeviceProofKey)
            {
                devicePrivateKey = DeviceProofService.ExportPrivateKeyForBundle(settings.CloudRelay);
            }

            BundleCloudCredentialSnapshot snapshot = new()
            {
                CustomerEmail = settings.License.CustomerEmail,
                LicenseId = settings.License.LicenseId,
                Plan = settings.License.Plan,
                MaximumDevices = settings.License.MaximumDevices,
                ActiveDevices = settings.License.ActiveDevices,
                EmailVerified = settings.License.EmailVerified,
                BillingManaged = settings.License.BillingManaged,
                SubscriptionStatus = settings.License.SubscriptionStatus,
                CurrentPeriodEndUtc = settings.License.CurrentPeriodEndUtc,
                CancelAtPeriodEnd = settings.License.CancelAtPeriodEnd,
                ExpiresUtc = settings.License.ExpiresUtc,
                ProtectedAccessToken = Protect(accessToken),
                DeviceId = settings.CloudRelay.DeviceId,
                DeviceName = settings.CloudRelay.DeviceName,
                InstallationId = settings.CloudRelay.InstallationId,
                DeviceFingerprint = settings.CloudRelay.DeviceFingerprint,
                ProtectedDeviceToken = Protect(deviceToken),
                DeviceKeyId = settings.CloudRelay.DeviceKeyId,
                DevicePublicKey = settings.CloudRelay.DevicePublicKey,
                ProtectedDevicePrivateKey = Protect(devicePrivateKey),
                RegisteredUtc = settings.CloudRelay.RegisteredUtc,
                RegistrationExpiresUtc = settings.CloudRelay.RegistrationExpiresUtc,
                UpdatedUtc = DateTimeOffset.UtcNow
            };

            // The directory is created outside the lock because creating an existing directory is
            // harmless.
            Directory.CreateDirectory(DirectoryPath);
            await SaveLock.WaitAsync();
            try
            {
                // The JSON is written to a side file and then moved over the real file, so Load
                // never reads a half-written snapshot.
                string temporary = FilePath + ".tmp";
                await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(snapshot, JsonOptions));
                File.Move(temporary, FilePath, true);
            }
            finally
            {
                SaveLock.Release();
            }
        }
        finally
        {
            Zero(accessToken);
            Zero(deviceToken);
            Zero(devicePrivateKey);
        }
    }

    public static async Task ClearDeviceAsync()
    {
        // With no readable file there is nothing to clear, and no file is created.
        BundleCloudCredentialSnapshot? snapshot = Load();
        if (snapshot is null)
        {
            return;
        }
        snapshot.DeviceId = string.Empty;
        snapshot.DeviceName = string.Empty;
        snapshot.InstallationId = string.Empty;
        snapshot.ProtectedDeviceToken = string.Empty;
        snapshot.DeviceKeyId = string.Empty;
        snapshot.DevicePublicKey = string.Empty;
        snapshot.ProtectedDevicePrivateKey = string.Empty;
        snapshot.RegisteredUtc = null;
        snapshot.RegistrationExpiresUtc = null;
        // One fewer active device is recorded, never going below zero: 0 stays 0 and 2 becomes 1.
        snapshot.ActiveDevices = Math.Max(0, snapshot.ActiveDevices - 1);
        snapshot.UpdatedUtc = DateTimeOffset.UtcNow;
        Directory.CreateDirectory(DirectoryPath);
        await File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(snapshot, JsonOptions));
    }

    /// <summary>
    /// Any read or parse failure, including malformed JSON or access errors, gives null, the same
    /// as a missing file. A file containing the JSON literal null also gives null.
    /// </summary>
    private static BundleCloudCredentialSnapshot? Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<BundleCloudCredentialSnapshot>(File.ReadAllText(FilePath), JsonOptions)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Blank input gives an empty string instead of ciphertext, so empty secrets round-trip as
    /// empty through Unprotect.
    /// </summary>
    private static string Protect(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        byte[] data = Encoding.UTF8.GetBytes(value);
        try
        {
            // CurrentUser scope means only the same Windows account can decrypt the result.
            byte[] protectedData = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                return Convert.ToBase64String(protectedData);
            }
            finally
            {
                // The plaintext bytes and the intermediate byte arrays are zeroed once the Base64
                // string has been made.
                CryptographicOperations.ZeroMemory(protectedData);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }

    /// <summary>
    /// Never throws. Invalid Base64, data from another user, or a different entropy all give an
    /// empty string.
    /// </summary>
    private static string Unprotect(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        try
        {
            byte[] protectedData = Convert.FromBase64String(value);
            byte[] data = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                return Encoding.UTF8.GetString(data);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(protectedData);
                CryptographicOperations.ZeroMemory(data);
            }
        }
        catch
        {
            return string.Empty;
        }
    }

    private static void Zero(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        CryptographicOperations.ZeroMemory(bytes);
    }
}
