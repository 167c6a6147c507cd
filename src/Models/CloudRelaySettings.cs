/*
 * Holds the state of this device's link to a cloud relay: identity, key and token fields, the
 * pairing code, connection timestamps, status text and reconnect bounds. Normalize brings every
 * field into one form. It trims strings, resets the base URL to the built-in constant, clamps the
 * reconnect range and drops an expired pairing code. MarkConnected, MarkDisconnected and
 * ClearPairing rewrite the status fields in place. IsPaired, HasDeviceProofKey and
 * HasActivePairingCode are computed from the current fields each time they are read.
 */
namespace ValnoVik.Models;

public sealed class CloudRelaySettings
{
    public const string ProductionCloudBaseUrl = "https://api.relay.example";

    public bool Enabled { get; set; }

    public string CloudBaseUrl { get; set; } = ProductionCloudBaseUrl;

    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = Environment.MachineName;
    public string InstallationId { get; set; } = string.Empty;
    public string DeviceFingerprint { get; set; } = string.Empty;
    public string DeviceKeyId { get; set; } = string.Empty;
    public string DevicePublicKey { get; set; } = string.Empty;
    public string ProtectedDevicePrivateKey { get; set; } = string.Empty;
    public string DeviceToken { get; set; } = string.Empty;
    public string ProtectedDeviceToken { get; set; } = string.Empty;
    public string PairingCode { get; set; } = string.Empty;

    public DateTimeOffset? RegisteredUtc { get; set; }
    public DateTimeOffset? RegistrationExpiresUtc { get; set; }
    public DateTimeOffset? DeviceProofBoundUtc { get; set; }
    public DateTimeOffset? PairingCodeExpiresUtc { get; set; }
    public DateTimeOffset? LastConnectedUtc { get; set; }
    public DateTimeOffset? LastDisconnectedUtc { get; set; }

    public string LastStatus { get; set; } = "Not connected";
    public string LastError { get; set; } = string.Empty;

    public int ReconnectMinSeconds { get; set; } = 5;
    public int ReconnectMaxSeconds { get; set; } = 60;

    /// <summary>
    /// Paired needs a device ID plus either token field, so a blank DeviceToken still counts when
    /// ProtectedDeviceToken is set, and the reverse.
    /// </summary>
    public bool IsPaired =>
        !string.IsNullOrWhiteSpace(DeviceId) &&
        (!string.IsNullOrWhiteSpace(ProtectedDeviceToken) || !string.IsNullOrWhiteSpace(DeviceToken));

    /// <summary>
    /// All three key fields must be non-blank; ClearPairing leaves them untouched, so this can stay
    /// true after unpairing.
    /// </summary>
    public bool HasDeviceProofKey =>
        !string.IsNullOrWhiteSpace(DeviceKeyId) &&
        !string.IsNullOrWhiteSpace(DevicePublicKey) &&
        !string.IsNullOrWhiteSpace(ProtectedDevicePrivateKey);

    /// <summary>
    /// Expiry is checked against the clock on every read, so this can turn false without any field
    /// changing.
    /// </summary>
    public bool HasActivePairingCode =>
        !string.IsNullOrWhiteSpace(PairingCode) &&
        PairingCodeExpiresUtc.HasValue &&
        PairingCodeExpiresUtc.Value > DateTimeOffset.UtcNow;

    public void Normalize()
    {
        // Any stored base URL is overwritten here, so a value set before Normalize never survives
        // it.
        CloudBaseUrl = ProductionCloudBaseUrl;
        DeviceId = (DeviceId ?? string.Empty).Trim();
        InstallationId = (InstallationId ?? string.Empty).Trim();
        DeviceFingerprint = (DeviceFingerprint ?? string.Empty).Trim();
        // Only the key ID is also upper-cased, so IDs differing only in letter case end up
        // identical.
        DeviceKeyId = (DeviceKeyId ?? string.Empty).Trim().ToUpperInvariant();
        DevicePublicKey = (DevicePublicKey ?? string.Empty).Trim();
        ProtectedDevicePrivateKey = (ProtectedDevicePrivateKey ?? string.Empty).Trim();
        DeviceToken = (DeviceToken ?? string.Empty).Trim();
        ProtectedDeviceToken = (ProtectedDeviceToken ?? string.Empty).Trim();
        PairingCode = (PairingCode ?? string.Empty).Trim();
        DeviceName = string.IsNullOrWhiteSpace(DeviceName) ? Environment.MachineName : DeviceName.Trim();
        LastStatus = string.IsNullOrWhiteSpace(LastStatus) ? "Not connected" : LastStatus.Trim();
        LastError = (LastError ?? string.Empty).Trim();

        // Min is clamped first so it becomes the floor for max; min 0 and max 2 become 1 and 2,
        // and min 400 with max 100 become 300 and 300.
        ReconnectMinSeconds = Math.Clamp(ReconnectMinSeconds, 1, 300);
        ReconnectMaxSeconds = Math.Clamp(ReconnectMaxSeconds, ReconnectMinSeconds, 600);

        // An expired code is cleared together with its expiry, while a code with no expiry is kept
        // even though HasActivePairingCode reports it inactive.
        if (PairingCodeExpiresUtc.HasValue && PairingCodeExpiresUtc.Value <= DateTimeOffset.UtcNow)
        {
            PairingCode = string.Empty;
            PairingCodeExpiresUtc = null;
        }
    }

    public void MarkConnected()
    {
        LastConnectedUtc = DateTimeOffset.UtcNow;
        LastStatus = "Connected";
        LastError = string.Empty;
    }

    public void MarkDisconnected(string reason = "")
    {
        LastDisconnectedUtc = DateTimeOffset.UtcNow;
        // A reason of "  timeout " gives status "Disconnected: timeout" and LastError "timeout";
        // an empty reason gives plain "Disconnected" and an empty LastError.
        LastStatus = string.IsNullOrWhiteSpace(reason) ? "Disconnected" : "Disconnected: " + reason.Trim();
        LastError = reason.Trim();
    }

    /// <summary>
    /// Disables the relay and drops the device ID, tokens, pairing code and registration dates, but
    /// keeps the key fields, installation ID, fingerprint, device name and connect/disconnect
    /// times.
    /// </summary>
    public void ClearPairing()
    {
        Enabled = false;
        DeviceId = string.Empty;
        DeviceToken = string.Empty;
        ProtectedDeviceToken = string.Empty;
        PairingCode = string.Empty;
        PairingCodeExpiresUtc = null;
        RegisteredUtc = null;
        RegistrationExpiresUtc = null;
        DeviceProofBoundUtc = null;
        LastStatus = "Not paired";
        LastError = string.Empty;
    }
}
