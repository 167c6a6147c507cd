/*
 * Keeps a signed, encrypted record of the last successful online check so the app can keep working
 * for a limited time while the cloud service cannot be reached. RefreshFromOnlineValidation writes
 * a fresh record after a live check, TryEnterOfflineGrace later loads it and turns grace mode on,
 * and TryRevalidateOnlineAsync retries the live checks and either keeps grace, clears it or writes
 * a new record. Every load goes through TryLoadAndValidate, which decrypts, matches the record to
 * this machine, verifies the signature over the BuildCanonical text and checks the time bounds.
 * The _active flag and _activeUntilUtc are shared state guarded by _sync.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Provides a bounded, signed continuity window when Elsatia Cloud is unavailable.
/// A computer must first receive one successful Cloud proof validation. The timed
/// window then allows local administration for seventy-two hours.
/// </summary>
public sealed class OfflineGraceService
{
    /// <summary>
    /// Length of the window from issue time, so a record issued at noon expires at noon three days
    /// later.
    /// </summary>
    public static readonly TimeSpan GraceDuration = TimeSpan.FromHours(72);
    /// <summary>
    /// Slack allowed when comparing the current clock with stored times, so small clock corrections
    /// are not taken as rollback.
    /// </summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A stored record with any other Version is rejected and deleted on load.
    /// </summary>
    private const int EnvelopeVersion = 1;
    /// <summary>
    /// Fixed first line of the signed text, so it is part of what the signature covers.
    /// </summary>
    private const string CanonicalVersion = "ELSATIA-OFFLINE-GRACE-V1";

    /// <summary>
    /// Serialized to JSON, encrypted and written to the grace file; Signature covers the
    /// BuildCanonical text of every other field, not the JSON itself.
    /// </summary>
    private sealed class OfflineGraceEnvelope
    {
        public int Version { get; set; }
        public string LicenseId { get; set; } = string.Empty;
        public string CustomerEmail { get; set; } = string.Empty;
        public string SubscriptionStatus { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string InstallationId { get; set; } = string.Empty;
        public string DeviceFingerprint { get; set; } = string.Empty;
        public string DeviceKeyId { get; set; } = string.Empty;
        public DateTimeOffset IssuedUtc { get; set; }
        /// <summary>
        /// Latest clock reading seen on a successful load; it moves forward on each load, so a
        /// clock later set behind it is caught as rollback.
        /// </summary>
        public DateTimeOffset LastObservedUtc { get; set; }
        public DateTimeOffset GraceExpiresUtc { get; set; }
        public string Signature { get; set; } = string.Empty;
    }

    private readonly AppHost _host;
    private readonly object _sync = new();
    /// <summary>
    /// Set by TryEnterOfflineGrace and cleared by Clear, a failed reload or a successful online
    /// recovery.
    /// </summary>
    private bool _active;
    /// <summary>
    /// After RefreshFromOnlineValidation this holds the new expiry even though _active is false.
    /// </summary>
    private DateTimeOffset? _activeUntilUtc;

    public OfflineGraceService(AppHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    /// <summary>
    /// Unlike IsGraceMode, this also requires the stored expiry to be in the future at the moment
    /// of the call.
    /// </summary>
    public bool IsActive
    {
        get
        {
            lock (_sync)
                return _active && _activeUntilUtc is { } expiresAt && expiresAt > DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Reports only the flag, so it stays true after the window passes until a reload or Clear
    /// resets it.
    /// </summary>
    public bool IsGraceMode
    {
        get
        {
            lock (_sync)
                return _active;
        }
    }

    public DateTimeOffset? ActiveUntilUtc
    {
        get
        {
            lock (_sync)
                return _activeUntilUtc;
        }
    }

    /// <summary>
    /// Walks the exception and each InnerException, so a TaskCanceledException wrapped inside
    /// another exception still counts as a connectivity failure.
    /// </summary>
    public static bool IsTransientConnectivityFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException
                || current is TimeoutException
                || current is TaskCanceledException)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Records a fresh signed offline-entitlement envelope after a successful live
    /// validation of both the user session and the paired cryptographic device.
    /// Only licenses permitting two devices participate in this resilience path.
    /// </summary>
    public void RefreshFromOnlineValidation()
    {
        _host.Settings.Normalize();

        var license = _host.Settings.License;
        var relay = _host.Settings.CloudRelay;

        // Any failed precondition returns without touching the stored record or the state, so an
        // older record stays in place.
        if (!license.HasVerifiedIdentity
            || !license.HasSubscriptionAccess
            || license.MaximumDevices != 2
            || !relay.IsPaired
            || !relay.HasDeviceProofKey
            || !DeviceIdentityService.MatchesCurrentMachine(relay))
        {
            return;
        }

        var nowUtc = DateTimeOffset.UtcNow;
        // Values are trimmed and the key id upper-cased, matching BuildCanonical, so the stored
        // fields and the signed text agree.
        var envelope = new OfflineGraceEnvelope
        {
            Version = EnvelopeVersion,
            LicenseId = license.LicenseId.Trim(),
            CustomerEmail = license.CustomerEmail.Trim(),
            SubscriptionStatus = license.SubscriptionStatus.Trim(),
            DeviceId = relay.DeviceId.Trim(),
            InstallationId = relay.InstallationId.Trim(),
            DeviceFingerprint = relay.DeviceFingerprint.Trim(),
            DeviceKeyId = relay.DeviceKeyId.Trim().ToUpperInvariant(),
            IssuedUtc = nowUtc,
            LastObservedUtc = nowUtc,
            GraceExpiresUtc = nowUtc + GraceDuration
        };

        // Signed before saving, because TryLoadAndValidate deletes a record whose signature fails.
        envelope.Signature = DeviceProofService.SignPayload(BuildCanonical(envelope), relay);
        SaveEnvelope(envelope);

        // Writing a record does not enter grace mode; it only sets how long a later offline period
        // could last.
        lock (_sync)
        {
            _active = false;
            _activeUntilUtc = envelope.GraceExpiresUtc;
        }
    }

    public bool TryEnterOfflineGrace(out string message)
    {
        // Passing true moves LastObservedUtc forward in the stored record, which keeps rollback
        // detection current.
        var isValid = TryLoadAndValidate(updateClockObservation: true, out var envelope, out message);
        lock (_sync)
        {
            _active = isValid;
            // A failed load leaves grace off and the expiry empty.
            _activeUntilUtc = isValid ? envelope!.GraceExpiresUtc : null;
        }

        if (isValid)
        {
            // Hours are rounded up and floored at zero, e.g. 4.2 hours left shows as 5 hours
            // remaining.
            var remaining = envelope!.GraceExpiresUtc - DateTimeOffset.UtcNow;
            message =
                $"Offline grace is active until {envelope.GraceExpiresUtc.LocalDateTime:g} " +
                $"({Math.Max(0, Math.Ceiling(remaining.TotalHours))} hours remaining).";
        }

        return isValid;
    }

    public async Task<OfflineGraceRecoveryResult> TryRevalidateOnlineAsync(
        CancellationToken cancellationToken = default)
    {
        if (!IsGraceMode)
        {
            return new OfflineGraceRecoveryResult(
                OfflineGraceRecoveryState.NotActive,
                "Offline grace is not active.");
        }

        // The record is checked again before any network call; if it has expired or fails another
        // check, grace ends without trying the live checks.
        if (!TryLoadAndValidate(updateClockObservation: true, out var envelope, out var storageMessage))
        {
            lock (_sync)
            {
                _active = false;
                _activeUntilUtc = null;
            }

            return new OfflineGraceRecoveryResult(
                OfflineGraceRecoveryState.Expired,
                storageMessage);
        }

        // The session is checked before the device; an unavailable answer keeps grace and reports
        // the existing expiry, while an invalid one deletes the record.
        var sessionValidation = await _host.AccountAuth.ValidateCurrentSessionDetailedAsync(
            cancellationToken);
        if (sessionValidation.IsUnavailable)
        {
            return new OfflineGraceRecoveryResult(
                OfflineGraceRecoveryState.StillOffline,
                sessionValidation.Message,
                envelope!.GraceExpiresUtc);
        }

        if (sessionValidation.IsInvalid)
        {
            Clear();
            return new OfflineGraceRecoveryResult(
                OfflineGraceRecoveryState.SignInRequired,
                string.IsNullOrWhiteSpace(sessionValidation.Message)
                    ? "Your Elsatia account must be signed in again."
                    : sessionValidation.Message);
        }

        var deviceValidation = await _host.CloudRegistration.ValidateCurrentDeviceDetailedAsync(
            cancellationToken);
        if (deviceValidation.IsUnavailable)
        {
            return new OfflineGraceRecoveryResult(
                OfflineGraceRecoveryState.StillOffline,
                deviceValidation.Message,
                envelope!.GraceExpiresUtc);
        }

        if (deviceValidation.IsInvalid)
        {
            Clear();
            return new OfflineGraceRecoveryResult(
                OfflineGraceRecoveryState.AccessDenied,
                string.IsNullOrWhiteSpace(deviceValidation.Message)
                    ? "This computer is no longer authorized for ValnoVik."
                    : deviceValidation.Message);
        }

        // Both live checks passed, so a new 72-hour record is written and grace mode is turned off
        // because the app is online again.
        RefreshFromOnlineValidation();
        lock (_sync)
            _active = false;

        return new OfflineGraceRecoveryResult(
            OfflineGraceRecoveryState.RestoredOnline,
            "Elsatia Cloud is reachable again and this computer has been revalidated.");
    }

    /// <summary>
    /// Grace is turned off before the file is deleted, so the state is reset even when the delete
    /// fails.
    /// </summary>
    public void Clear()
    {
        lock (_sync)
        {
            _active = false;
            _activeUntilUtc = null;
        }

        try
        {
            if (File.Exists(_host.Paths.OfflineGraceFile))
                File.Delete(_host.Paths.OfflineGraceFile);
        }
        catch
        {
            // Grace state is also expired fail-closed by the signed envelope itself.
        }
    }

    /// <summary>
    /// Checks run in order: file present, decrypt, version, installation match, signature, status,
    /// grace bounds, rollback, expiry. Every failure except a missing file, a detected rollback or
    /// an exception deletes the file through Clear.
    /// </summary>
    private bool TryLoadAndValidate(
        bool updateClockObservation,
        out OfflineGraceEnvelope? envelope,
        out string message)
    {
        // This default message is what callers get when no file exists.
        envelope = null;
        message = "No valid offline grace entitlement is available.";

        try
        {
            if (!File.Exists(_host.Paths.OfflineGraceFile))
                return false;

            var encrypted = File.ReadAllText(_host.Paths.OfflineGraceFile).Trim();
            // A file that cannot be decrypted is removed so later loads do not keep failing on it.
            if (!SecretProtectionService.TryUnprotectFromStorage(encrypted, out var json))
            {
                Clear();
                message = "The saved offline entitlement could not be decrypted on this Windows account.";
                return false;
            }

            envelope = JsonSerializer.Deserialize<OfflineGraceEnvelope>(json);
            if (envelope is null || envelope.Version != EnvelopeVersion)
            {
                Clear();
                message = "The saved offline entitlement is invalid.";
                return false;
            }

            _host.Settings.Normalize();
            var license = _host.Settings.License;
            var relay = _host.Settings.CloudRelay;

            // Matched before the signature check, so verification uses the relay key of this
            // installation.
            if (!MatchesCurrentInstallation(envelope, license, relay))
            {
                Clear();
                message = "The offline entitlement does not belong to this registered Windows computer.";
                return false;
            }

            // The text is rebuilt from the loaded fields, so editing any signed field makes the
            // signature fail.
            if (!DeviceProofService.VerifyPayload(BuildCanonical(envelope), envelope.Signature, relay))
            {
                Clear();
                message = "The offline entitlement failed its cryptographic integrity check.";
                return false;
            }

            if (!IsSubscriptionStatusEligible(envelope.SubscriptionStatus))
            {
                Clear();
                message = "The last verified subscription state does not permit offline access.";
                return false;
            }

            var nowUtc = DateTimeOffset.UtcNow;
            // The expiry must come after issue and no later than the grace length plus tolerance,
            // e.g. a record issued at noon may expire no later than 12:05 three days on.
            if (envelope.GraceExpiresUtc <= envelope.IssuedUtc
                || envelope.GraceExpiresUtc > envelope.IssuedUtc + GraceDuration + ClockRollbackTolerance)
            {
                Clear();
                message = "The offline entitlement contains an invalid grace period.";
                return false;
            }

            // Rollback means now plus five minutes is still before the issue or last-seen time,
            // e.g. last seen at 15:00 and now 14:50; the file is not deleted on this path.
            if (nowUtc.Add(ClockRollbackTolerance) < envelope.IssuedUtc
                || nowUtc.Add(ClockRollbackTolerance) < envelope.LastObservedUtc)
            {
                // A clock set backwards can extend a local grace period. When Cloud
                // is unavailable, require a verified connection before trusting time.
                message = "Windows clock rollback was detected. Reconnect to Elsatia Cloud to verify this computer.";
                return false;
            }

            // Expiry is exclusive, so at exactly GraceExpiresUtc the record already counts as
            // expired and is deleted.
            if (nowUtc >= envelope.GraceExpiresUtc)
            {
                Clear();
                message = "The seventy-two-hour offline grace period has expired. Reconnect to Elsatia Cloud and sign in.";
                return false;
            }

            // LastObservedUtc only moves forward, and the record must be re-signed and saved
            // because that field is part of the signed text.
            if (updateClockObservation && nowUtc > envelope.LastObservedUtc)
            {
                envelope.LastObservedUtc = nowUtc;
                envelope.Signature = DeviceProofService.SignPayload(BuildCanonical(envelope), relay);
                SaveEnvelope(envelope);
            }

            message = "Offline grace entitlement is valid.";
            return true;
        }
        catch (Exception exception)
        {
            // Any exception lands here without deleting the file, and the message carries the
            // exception text.
            message = "Offline grace validation failed: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Every field comparison ignores case, an empty LicenseId never matches, and the relay must
    /// still be paired, hold a proof key and match this machine.
    /// </summary>
    private static bool MatchesCurrentInstallation(
        OfflineGraceEnvelope envelope,
        LicenseSettings license,
        CloudRelaySettings relay)
    {
        return !string.IsNullOrWhiteSpace(envelope.LicenseId)
            && string.Equals(envelope.LicenseId, license.LicenseId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(envelope.CustomerEmail, license.CustomerEmail, StringComparison.OrdinalIgnoreCase)
            && string.Equals(envelope.DeviceId, relay.DeviceId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(envelope.InstallationId, relay.InstallationId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(envelope.DeviceFingerprint, relay.DeviceFingerprint, StringComparison.OrdinalIgnoreCase)
            && string.Equals(envelope.DeviceKeyId, relay.DeviceKeyId, StringComparison.OrdinalIgnoreCase)
            && relay.HasDeviceProofKey
            && relay.IsPaired
            && DeviceIdentityService.MatchesCurrentMachine(relay);
    }

    private static bool IsSubscriptionStatusEligible(string status)
    {
        return string.Equals(status, "active", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "trialing", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "past_due_grace", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(status);
    }

    /// <summary>
    /// Fields are joined with newlines in a fixed order, with email and status lower-cased, the key
    /// id upper-cased and times as whole Unix seconds, so case changes or sub-second differences
    /// after a JSON round trip do not break the signature.
    /// </summary>
    private static string BuildCanonical(OfflineGraceEnvelope envelope)
    {
        return string.Join('\n',
            CanonicalVersion,
            envelope.Version.ToString(System.Globalization.CultureInfo.InvariantCulture),
            envelope.LicenseId.Trim(),
            envelope.CustomerEmail.Trim().ToLowerInvariant(),
            envelope.SubscriptionStatus.Trim().ToLowerInvariant(),
            envelope.DeviceId.Trim(),
            envelope.InstallationId.Trim(),
            envelope.DeviceFingerprint.Trim(),
            envelope.DeviceKeyId.Trim().ToUpperInvariant(),
            envelope.IssuedUtc.ToUnixTimeSeconds().ToString(
                System.Globalization.CultureInfo.InvariantCulture),
            envelope.LastObservedUtc.ToUnixTimeSeconds().ToString(
                System.Globalization.CultureInfo.InvariantCulture),
            envelope.GraceExpiresUtc.ToUnixTimeSeconds().ToString(
                System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the real path, so a partly written file never
    /// sits at the real path.
    /// </summary>
    private void SaveEnvelope(OfflineGraceEnvelope envelope)
    {
        var json = JsonSerializer.Serialize(envelope);
        var protectedValue = SecretProtectionService.ProtectForStorage(json);
        var path = _host.Paths.OfflineGraceFile;
        var temporaryPath = path + ".tmp";

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(temporaryPath, protectedValue);
        File.Move(temporaryPath, path, overwrite: true);
    }
}
