/*
 * Wire and storage models for the cloud relay: a saved snapshot of license and device credentials,
 * a device registration request, a gate result that says whether provisioning may go ahead, a
 * pairing code response with its QR payload, and relay commands. CloudRelayCommand turns its
 * fields and payload into a canonical, fixed-order message for the shared signature code. A
 * signature only matches if the signing side uses the same field order and normalization. JSON
 * names are pinned with JsonPropertyName, so the wire format does not depend on the serializer's
 * naming policy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixtalio.Security;

namespace ValnoVik.Models;

public sealed class BundleCloudCredentialSnapshot
{
    public string CustomerEmail { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public string Plan { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 2 until the snapshot is filled in; UpdatedUtc defaults to the time the object
    /// was created.
    /// </summary>
    public int MaximumDevices { get; set; } = 2;
    public int ActiveDevices { get; set; }
    public bool EmailVerified { get; set; }
    public bool BillingManaged { get; set; }
    public string SubscriptionStatus { get; set; } = string.Empty;
    public DateTimeOffset? CurrentPeriodEndUtc { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }
    public string ProtectedAccessToken { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public DateTimeOffset? RegisteredUtc { get; set; }
    public string InstallationId { get; set; } = string.Empty;
    public DateTimeOffset? RegistrationExpiresUtc { get; set; }
    public string DeviceFingerprint { get; set; } = string.Empty;
    public string ProtectedDeviceToken { get; set; } = string.Empty;
    public string DeviceKeyId { get; set; } = string.Empty;
    public string DevicePublicKey { get; set; } = string.Empty;
    public string ProtectedDevicePrivateKey { get; set; } = string.Empty;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class CloudRelayRegistrationRequest
{
    [JsonPropertyName("productId")]
    public string ProductId { get; set; } = "server-manager";

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = Environment.MachineName;

    [JsonPropertyName("machineName")]
    public string MachineName { get; set; } = Environment.MachineName;

    [JsonPropertyName("installationId")]
    public string InstallationId { get; set; } = string.Empty;

    [JsonPropertyName("deviceFingerprint")]
    public string DeviceFingerprint { get; set; } = string.Empty;

    [JsonPropertyName("customerEmail")]
    public string CustomerEmail { get; set; } = string.Empty;

    [JsonPropertyName("licenseId")]
    public string LicenseId { get; set; } = string.Empty;

    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; } = "1.0.0";

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "Windows";

    [JsonPropertyName("client")]
    public string Client { get; set; } = "Elsatia-ServerManager";
}

public sealed class CloudProvisioningGateResult
{
    /// <summary>
    /// Init-only properties, filled in by the Allowed and Blocked factories.
    /// </summary>
    public bool IsAllowed { get; init; }
    public string Status { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;

    public static CloudProvisioningGateResult Allowed() => new()
    {
        IsAllowed = true,
        Status = "Cloud license ready",
        Reason = string.Empty
    };

    /// <summary>
    /// Passes status and reason through unchanged.
    /// </summary>
    public static CloudProvisioningGateResult Blocked(string status, string reason) => new()
    {
        IsAllowed = false,
        Status = status,
        Reason = reason
    };
}

public sealed class CloudPairingCodeResponse
{
    [JsonPropertyName("pairingCode")]
    public string PairingCode { get; set; } = string.Empty;

    [JsonPropertyName("expiresUtc")]
    public DateTimeOffset ExpiresUtc { get; set; }

    [JsonPropertyName("service")]
    public string Service { get; set; } = "https://api.relay.example";

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>
    /// Serializes an anonymous object to JSON using the lowercase keys written here. The expiry
    /// uses the "O" round-trip format, which includes its UTC offset, and version is fixed at 1.
    /// </summary>
    public string BuildQrPayload() => JsonSerializer.Serialize(new
    {
        service = Service,
        pairingCode = PairingCode,
        expiresUtc = ExpiresUtc.ToString("O"),
        deviceId = DeviceId,
        client = "Elsatia-ServerManager-Mobile-Pairing",
        version = 1
    });
}

public sealed class CloudRelayCommand
{
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("commandId")]
    public string CommandId { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("serverId")]
    public string ServerId { get; set; } = string.Empty;

    [JsonPropertyName("requestedByUserId")]
    public string RequestedByUserId { get; set; } = string.Empty;

    [JsonPropertyName("requestedByDisplayName")]
    public string RequestedByDisplayName { get; set; } = string.Empty;

    [JsonPropertyName("issuedUtc")]
    public DateTimeOffset IssuedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Defaults to five minutes after the command object is created.
    /// </summary>
    [JsonPropertyName("expiresUtc")]
    public DateTimeOffset ExpiresUtc { get; set; } = DateTimeOffset.UtcNow.AddMinutes(5);

    /// <summary>
    /// With this default dictionary, keys are matched case-insensitively.
    /// </summary>
    [JsonPropertyName("payload")]
    public Dictionary<string, string> Payload { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = string.Empty;

    /// <summary>
    /// Trimmed and lowercased, so " Restart " and "restart" compare equal and produce the same
    /// signing message.
    /// </summary>
    [JsonIgnore]
    public string NormalizedType => Type.Trim().ToLowerInvariant();

    /// <summary>
    /// Compares against the current clock on every read, so the result can change from false to
    /// true over time.
    /// </summary>
    [JsonIgnore]
    public bool IsExpired => DateTimeOffset.UtcNow > ExpiresUtc;

    [JsonIgnore]
    public bool HasServerId => !string.IsNullOrWhiteSpace(ServerId);

    /// <summary>
    /// Returns the trimmed value. Returns fallback when the payload is null, the key is missing or
    /// the value is blank.
    /// </summary>
    public string GetPayloadValue(string key, string fallback = "")
    {
        return Payload != null && Payload.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : fallback;
    }

    /// <summary>
    /// Builds the bytes that a signature is checked against. The fixed fields come first, with both
    /// times as Unix milliseconds so text formatting and offsets don't matter. Signature and
    /// RequestedByDisplayName are left out, so changing them does not change the message. Any
    /// change here to field order, trimming or case rules stops messages from matching the
    /// signer's.
    /// </summary>
    public byte[] BuildSigningMessage()
    {
        var fields = new List<string>
        {
            Version.ToString(CultureInfo.InvariantCulture),
            (CommandId ?? string.Empty).Trim(),
            NormalizedType,
            (DeviceId ?? string.Empty).Trim(),
            (ServerId ?? string.Empty).Trim(),
            (RequestedByUserId ?? string.Empty).Trim(),
            IssuedUtc.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            ExpiresUtc.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)
        };
        // Keys are trimmed, lowercased and sorted ordinally; values are kept untrimmed, with null
        // stored as empty. For example {"Mode":"x","b":"y"} appends "2","b","y","mode","x".
        var entries = (Payload ?? [])
            .Select(item => new KeyValuePair<string, string>(item.Key.Trim().ToLowerInvariant(), item.Value ?? string.Empty))
            .OrderBy(item => item.Key, StringComparer.Ordinal)
            .ToList();
        // Writing the pair count before the pairs puts the size of the payload into the message.
        fields.Add(entries.Count.ToString(CultureInfo.InvariantCulture));
        foreach (var entry in entries)
        {
            fields.Add(entry.Key);
            fields.Add(entry.Value);
        }

        // The first argument is a fixed domain tag, handed to the shared builder together with the
        // field array.
        return ElsatiaSignatureVerifier.BuildMessage("elsatia-relay-command-v1", fields.ToArray());
    }
}
