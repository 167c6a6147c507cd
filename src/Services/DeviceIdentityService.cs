/*
 * Generates an installation id and a machine fingerprint for the cloud relay settings, and checks
 * whether a stored fingerprint belongs to this computer. EnsureIdentity fills only missing or
 * invalid values and reports whether the caller should save. MatchesCurrentMachine recomputes the
 * fingerprint and compares it with the stored one.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Creates and verifies stable, non-secret local identifiers used to pair this computer with Elsatia Cloud.
/// </summary>
public static class DeviceIdentityService
{
    private const string ProductNamespace = "ValnoVik.DeviceIdentity.v1";

    /// <summary>
    /// Ensures installation and machine identifiers exist. Returns true when the settings object should be saved.
    /// </summary>
    public static bool EnsureIdentity(CloudRelaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var changed = false;

        // A blank or non-GUID installation id is replaced with a new hyphenated GUID.
        if (string.IsNullOrWhiteSpace(settings.InstallationId) || !Guid.TryParse(settings.InstallationId, out _))
        {
            settings.InstallationId = Guid.NewGuid().ToString("D");
            changed = true;
        }

        // An existing fingerprint is not overwritten here, so settings copied from another
        // computer keep theirs and fail MatchesCurrentMachine.
        if (string.IsNullOrWhiteSpace(settings.DeviceFingerprint))
        {
            settings.DeviceFingerprint = GetCurrentMachineFingerprint();
            changed = true;
        }

        return changed;
    }

    public static bool MatchesCurrentMachine(CloudRelaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(settings.DeviceFingerprint))
        {
            return false;
        }

        // The stored value is trimmed; the byte-wise comparison is case-sensitive against the
        // uppercase hex from Convert.ToHexString.
        var stored = Encoding.UTF8.GetBytes(settings.DeviceFingerprint.Trim());
        var current = Encoding.UTF8.GetBytes(GetCurrentMachineFingerprint());
        return CryptographicOperations.FixedTimeEquals(stored, current);
    }

    public static string GetCurrentMachineFingerprint()
    {
        var machineGuid = ReadMachineGuid();
        // Hashing the namespaced string yields a fixed 64-character hex fingerprint.
        var material = string.Join("|", [ProductNamespace, machineGuid]);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    private static string ReadMachineGuid()
    {
        // Tries the 64-bit registry view first, then the 32-bit one; if both fail, the fingerprint
        // depends on the uppercased machine name instead.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var cryptographyKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                var value = cryptographyKey?.GetValue("MachineGuid")?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim().ToUpperInvariant();
                }
            }
            catch
            {
                // Some environments may deny registry access. Fall back to a normalized machine name below.
            }
        }

        return "FALLBACK:" + Environment.MachineName.Trim().ToUpperInvariant();
    }
}
