/*
 * Keeps an ECDSA device key pair in the relay settings and uses it to sign outgoing cloud requests
 * and arbitrary payloads. Most public operations call EnsureKeyPair first, which checks the stored
 * key id, public key and protected private key together through TryValidateStoredKeyPair and
 * generates a fresh pair when nothing usable exists and the device is not paired. CreateProof
 * signs a newline-joined canonical string of version, verb, path and query, device id, Unix time
 * and random nonce. The two ApplyProofHeaders overloads write the result onto an HTTP request or a
 * WebSocket handshake. The private key is stored only in protected form, and signing unprotects it
 * into a byte array that is zeroed afterwards.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// P-256 ECDSA used to prove that a paired cloud request actually comes from the enrolled device.
/// </summary>
public static class DeviceProofService
{
    /// <summary>
    /// First line of every canonical string, so changing this text changes every signature produced
    /// from then on.
    /// </summary>
    private const string ProofVersion = "ELSATIA-DEVICE-PROOF-V1";
    /// <summary>
    /// Sent as the algorithm header value; it describes the SHA-256 hashing passed to every
    /// SignData call below.
    /// </summary>
    private const string KeyAlgorithm = "ECDSA-P256-SHA256";

    /// <summary>
    /// Ensures the persisted account/device binding also has a matching protected private key on disk.
    /// Returns true only when the caller must persist settings because the key pair was created or repaired.
    /// </summary>
    public static bool EnsureKeyPair(CloudRelaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Normalize();

        // A complete and mutually consistent stored key means nothing was changed, so false tells
        // the caller there is nothing to save.
        if (TryValidateStoredKeyPair(settings))
        {
            return false;
        }

        // Any non-blank field here means a partial or unreadable key. A paired device throws
        // instead of rotating, because a new key would give the registered computer a different
        // key id. An unpaired device just clears the leftovers and falls through to generation.
        if (!string.IsNullOrWhiteSpace(settings.ProtectedDevicePrivateKey) ||
            !string.IsNullOrWhiteSpace(settings.DevicePublicKey) ||
            !string.IsNullOrWhiteSpace(settings.DeviceKeyId))
        {
            if (settings.IsPaired)
            {
                throw new InvalidOperationException("The cryptographic key for this registered computer is unreadable or incomplete. Revoke this computer from Elsatia Cloud and register it again.");
            }

            settings.ProtectedDevicePrivateKey = string.Empty;
            settings.DevicePublicKey = string.Empty;
            settings.DeviceKeyId = string.Empty;
        }

        using var ecdsa = EcdsaP256.Generate();
        // PKCS#8 for the private key and SubjectPublicKeyInfo for the public key;
        // TryValidateStoredKeyPair and the signing methods import exactly these two formats.
        var privateKey = ecdsa.ExportPkcs8PrivateKey();
        var publicKey = ecdsa.ExportSubjectPublicKeyInfo();
        try
        {
            var privateKeyBase64 = Convert.ToBase64String(privateKey);
            // Only the private key is stored protected; the public key stays plain base64 and the
            // key id plain hex.
            settings.ProtectedDevicePrivateKey = SecretProtectionService.ProtectForStorage(privateKeyBase64);
            settings.DevicePublicKey = Convert.ToBase64String(publicKey);
            settings.DeviceKeyId = ComputeKeyId(publicKey);
            // Resets the bound timestamp so the new key carries no binding time left over from an
            // earlier key.
            settings.DeviceProofBoundUtc = null;
            return true;
        }
        finally
        {
            // Runs even if protection throws; the base64 strings built from these buffers are
            // immutable and cannot be zeroed.
            CryptographicOperations.ZeroMemory(privateKey);
            CryptographicOperations.ZeroMemory(publicKey);
        }
    }

    public static void ApplyProofHeaders(HttpRequestMessage request, CloudRelaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.RequestUri);
        ArgumentNullException.ThrowIfNull(settings);
        // An unregistered device throws here, before any key is generated or read; the trimmed
        // device id becomes the signed subject.
        var subject = RequireDeviceId(settings);
        // Only the verb and the path with query are signed; scheme, host, other headers and the
        // body are not part of the proof.
        var proof = CreateProof(request.Method.Method, request.RequestUri, subject, settings);
        AddHeaders(request.Headers, proof);
    }

    public static void ApplyProofHeaders(ClientWebSocketOptions options, Uri requestUri, CloudRelaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(requestUri);
        ArgumentNullException.ThrowIfNull(settings);
        // A WebSocket handshake is an HTTP GET, so GET is signed, and the same five header names
        // as AddHeaders are set on the handshake options.
        var proof = CreateProof(HttpMethod.Get.Method, requestUri, RequireDeviceId(settings), settings);
        options.SetRequestHeader("X-Elsatia-Device-Key-Id", proof.KeyId);
        options.SetRequestHeader("X-Elsatia-Device-Proof-Time", proof.TimestampUnixSeconds.ToString(CultureInfo.InvariantCulture));
        options.SetRequestHeader("X-Elsatia-Device-Proof-Nonce", proof.Nonce);
        options.SetRequestHeader("X-Elsatia-Device-Proof-Signature", proof.Signature);
        options.SetRequestHeader("X-Elsatia-Device-Proof-Algorithm", KeyAlgorithm);
    }

    public static string ExportPrivateKeyForBundle(CloudRelaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // An unpaired device without a key gets one generated here first; a paired device with a
        // broken key throws here instead.
        EnsureKeyPair(settings);
        if (!SecretProtectionService.TryUnprotectFromStorage(settings.ProtectedDevicePrivateKey, out var privateKeyBase64))
        {
            throw new InvalidOperationException("The registered computer private key could not be decrypted.");
        }

        // Returns the unprotected base64 PKCS#8 text, so from this point the caller holds the
        // secret in plain form.
        return privateKeyBase64;
    }

    public static void ImportPrivateKeyFromBundle(
        CloudRelaySettings settings,
        string keyId,
        string publicKey,
        string privateKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(keyId) ||
            string.IsNullOrWhiteSpace(publicKey) ||
            string.IsNullOrWhiteSpace(privateKeyBase64))
        {
            // Any blank part makes the import a silent no-op rather than an error, leaving the
            // current key untouched.
            return;
        }

        // Import overwrites the key, then checks the result; a mismatched bundle puts the current
        // key back as it was, so a working key is kept, and a missing one is left for the next
        // EnsureKeyPair to create.
        var (currentKeyId, currentPublicKey, currentPrivateKey, currentBoundUtc) =
            (settings.DeviceKeyId, settings.DevicePublicKey, settings.ProtectedDevicePrivateKey, settings.DeviceProofBoundUtc);
        // Uppercased to match the uppercase hex from ComputeKeyId, although later comparisons
        // ignore case anyway.
        settings.DeviceKeyId = keyId.Trim().ToUpperInvariant();
        settings.DevicePublicKey = publicKey.Trim();
        // Must be protected before validating, because TryValidateStoredKeyPair reads the private
        // key only from this protected field.
        settings.ProtectedDevicePrivateKey = SecretProtectionService.ProtectForStorage(privateKeyBase64.Trim());
        settings.DeviceProofBoundUtc = null;
        if (!TryValidateStoredKeyPair(settings))
        {
            settings.DeviceKeyId = currentKeyId;
            settings.DevicePublicKey = currentPublicKey;
            settings.ProtectedDevicePrivateKey = currentPrivateKey;
            settings.DeviceProofBoundUtc = currentBoundUtc;
        }
    }

    public static string SignPayload(string payload, CloudRelaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A blank payload throws here, while VerifyPayload answers false for the same input.
        if (string.IsNullOrWhiteSpace(payload))
        {
            throw new ArgumentException("Payload is required.", nameof(payload));
        }

        EnsureKeyPair(settings);
        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        var privateKey = GetPrivateKeyBytes(settings);
        try
        {
            using var ecdsa = EcdsaP256.Create();
            // Requiring consumed to equal the buffer length rejects trailing bytes after the key
            // structure, and the 256-bit key size check rejects keys on other curves.
            ecdsa.ImportPkcs8PrivateKey(privateKey, out var consumed);
            if (consumed != privateKey.Length || ecdsa.KeySize != 256)
            {
                throw new InvalidOperationException("The registered computer private key is invalid.");
            }

            var signature = ecdsa.SignData(
                payloadBytes,
                HashAlgorithmName.SHA256);
            try
            {
                return Convert.ToBase64String(signature);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(signature);
            }
        }
        finally
        {
            // Zeroes the UTF-8 copy only; the payload string itself stays in memory.
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(privateKey);
        }
    }

    public static bool VerifyPayload(string payload, string signatureBase64, CloudRelaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Missing input yields false instead of an exception, so callers get a plain yes or no
        // answer.
        if (string.IsNullOrWhiteSpace(payload) ||
            string.IsNullOrWhiteSpace(signatureBase64) ||
            string.IsNullOrWhiteSpace(settings.DevicePublicKey) ||
            string.IsNullOrWhiteSpace(settings.DeviceKeyId))
        {
            return false;
        }

        byte[]? payloadBytes = null;
        byte[]? signature = null;
        byte[]? publicKey = null;
        try
        {
            payloadBytes = Encoding.UTF8.GetBytes(payload);
            signature = Convert.FromBase64String(signatureBase64.Trim());
            publicKey = Convert.FromBase64String(settings.DevicePublicKey.Trim());
            // The key id must equal the SHA-256 hex of the stored public key, so a public key
            // replaced without its id fails before any signature work.
            if (!string.Equals(settings.DeviceKeyId.Trim(), ComputeKeyId(publicKey), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            using var ecdsa = EcdsaP256.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out var consumed);
            if (consumed != publicKey.Length || ecdsa.KeySize != 256)
            {
                return false;
            }
            return ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
        finally
        {
            if (payloadBytes is not null) CryptographicOperations.ZeroMemory(payloadBytes);
            if (signature is not null) CryptographicOperations.ZeroMemory(signature);
            if (publicKey is not null) CryptographicOperations.ZeroMemory(publicKey);
        }
    }

    private static ProofHeaders CreateProof(string method, Uri requestUri, string subject, CloudRelaySettings settings)
    {
        EnsureKeyPair(settings);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // 16 random bytes become 32 uppercase hex characters, so every proof carries a distinct
        // nonce even when two are made within the same second.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // Example: method "post", path "/relay?x=1", device id " dev-1 " give lines ProofVersion,
        // "POST", "/relay?x=1", "dev-1", the seconds value and the nonce, joined with "\n".
        var canonical = BuildCanonical(method, requestUri.PathAndQuery, subject, timestamp, nonce);
        var canonicalBytes = Encoding.UTF8.GetBytes(canonical);
        var privateKey = GetPrivateKeyBytes(settings);
        try
        {
            using var ecdsa = EcdsaP256.Create();
            ecdsa.ImportPkcs8PrivateKey(privateKey, out var consumed);
            if (consumed != privateKey.Length || ecdsa.KeySize != 256)
            {
                throw new InvalidOperationException("The registered computer private key is invalid.");
            }

            var signature = ecdsa.SignData(
                canonicalBytes,
                HashAlgorithmName.SHA256);
            try
            {
                return new ProofHeaders(
                    KeyId: settings.DeviceKeyId,
                    TimestampUnixSeconds: timestamp,
                    Nonce: nonce,
                    Signature: Convert.ToBase64String(signature));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(signature);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalBytes);
            CryptographicOperations.ZeroMemory(privateKey);
        }
    }

    private static bool TryValidateStoredKeyPair(CloudRelaySettings settings)
    {
        // All three parts are required; any blank one means there is no usable pair.
        if (string.IsNullOrWhiteSpace(settings.DeviceKeyId) ||
            string.IsNullOrWhiteSpace(settings.DevicePublicKey) ||
            string.IsNullOrWhiteSpace(settings.ProtectedDevicePrivateKey))
        {
            return false;
        }

        if (!SecretProtectionService.TryUnprotectFromStorage(settings.ProtectedDevicePrivateKey, out var privateKeyBase64))
        {
            return false;
        }

        byte[]? privateKey = null;
        byte[]? storedPublicKey = null;
        try
        {
            // Not trimmed here; ImportPrivateKeyFromBundle trims the text before protecting it,
            // and EnsureKeyPair stores it untrimmed-clean from Convert.
            privateKey = Convert.FromBase64String(privateKeyBase64);
            storedPublicKey = Convert.FromBase64String(settings.DevicePublicKey);
            using var ecdsa = EcdsaP256.Create();
            ecdsa.ImportPkcs8PrivateKey(privateKey, out var privateConsumed);
            using var publicEcdsa = EcdsaP256.Create();
            publicEcdsa.ImportSubjectPublicKeyInfo(storedPublicKey, out var publicConsumed);
            if (privateConsumed != privateKey.Length ||
                publicConsumed != storedPublicKey.Length ||
                ecdsa.KeySize != 256 ||
                publicEcdsa.KeySize != 256)
            {
                return false;
            }
            // Re-exporting the public half from the private key and comparing it byte for byte
            // with the stored public key proves the two belong together; FixedTimeEquals also
            // returns false when the lengths differ.
            var derivedPublicKey = ecdsa.ExportSubjectPublicKeyInfo();
            try
            {
                if (!CryptographicOperations.FixedTimeEquals(derivedPublicKey, storedPublicKey))
                {
                    return false;
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(derivedPublicKey);
            }
            // Last check ties the key id to the stored public key, so all three fields must agree
            // for the pair to count as valid.
            return string.Equals(settings.DeviceKeyId.Trim(), ComputeKeyId(storedPublicKey), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
        finally
        {
            if (privateKey is not null) CryptographicOperations.ZeroMemory(privateKey);
            if (storedPublicKey is not null) CryptographicOperations.ZeroMemory(storedPublicKey);
        }
    }

    /// <summary>
    /// Throws rather than returning false, because every caller needs key bytes to sign and has no
    /// fallback.
    /// </summary>
    private static byte[] GetPrivateKeyBytes(CloudRelaySettings settings)
    {
        if (!SecretProtectionService.TryUnprotectFromStorage(settings.ProtectedDevicePrivateKey, out var privateKeyBase64))
        {
            throw new InvalidOperationException("The registered computer private key could not be decrypted for this Windows user.");
        }

        try
        {
            return Convert.FromBase64String(privateKeyBase64);
        }
        catch (FormatException ex)
        {
            throw new InvalidOperationException("The registered computer private key is corrupt.", ex);
        }
    }

    private static string RequireDeviceId(CloudRelaySettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.DeviceId))
        {
            throw new InvalidOperationException("This computer is not registered with Elsatia Cloud.");
        }

        return settings.DeviceId.Trim();
    }

    /// <summary>
    /// SHA-256 gives 32 bytes, so every key id is 64 uppercase hex characters.
    /// </summary>
    private static string ComputeKeyId(byte[] publicKey)
        => Convert.ToHexString(SHA256.HashData(publicKey));

    private static string BuildCanonical(
        string method,
        string pathAndQuery,
        string subject,
        long timestamp,
        string nonce)
    {
        const string separator = "\n";
        string[] parts =
        {
            ProofVersion,
            method.Trim().ToUpperInvariant(),
            string.IsNullOrWhiteSpace(pathAndQuery) ? "/" : pathAndQuery,
            subject.Trim(),
            timestamp.ToString(CultureInfo.InvariantCulture),
            nonce.Trim().ToUpperInvariant()
        };
        return string.Join(separator, parts);
    }

    private static void AddHeaders(System.Net.Http.Headers.HttpRequestHeaders headers, ProofHeaders proof)
    {
        // TryAddWithoutValidation skips header format checks, so the base64 signature and hex
        // values are written exactly as produced.
        headers.TryAddWithoutValidation("X-Elsatia-Device-Key-Id", proof.KeyId);
        headers.TryAddWithoutValidation("X-Elsatia-Device-Proof-Time", proof.TimestampUnixSeconds.ToString(CultureInfo.InvariantCulture));
        headers.TryAddWithoutValidation("X-Elsatia-Device-Proof-Nonce", proof.Nonce);
        headers.TryAddWithoutValidation("X-Elsatia-Device-Proof-Signature", proof.Signature);
        headers.TryAddWithoutValidation("X-Elsatia-Device-Proof-Algorithm", KeyAlgorithm);
    }

    /// <summary>
    /// Carries one proof from CreateProof to the two header writers, which must set the same five
    /// values under the same names.
    /// </summary>
    private sealed record ProofHeaders(
        string KeyId,
        long TimestampUnixSeconds,
        string Nonce,
        string Signature);
}
