using System.Security.Cryptography;
using System.Text;
using ValnoVik.Services;

namespace Ixtalio.Security;

/// <summary>
/// Checks ECDSA P-256 / SHA-256 signatures (64-byte r||s, base64) made by Elsatia Cloud against
/// pinned public keys (SPKI, base64).
/// </summary>
public static class ElsatiaSignatureVerifier
{
    /// <summary>
    /// The cloud's relay-command signing keys. This build pins none, so every relay command other
    /// than ping is refused.
    /// </summary>
    public static IReadOnlyList<string> RelayCommandPublicKeys { get; } = Array.Empty<string>();

    public static bool HasRelayCommandKeys => RelayCommandPublicKeys.Count > 0;

    /// <summary>
    /// The signed bytes: the domain label, then each field, newline-joined, as UTF-8.
    /// </summary>
    public static byte[] BuildMessage(string domain, string[] fields)
        => Encoding.UTF8.GetBytes(string.Join("\n", new[] { domain }.Concat(fields)));

    /// <summary>
    /// True when the signature verifies against any one of the keys.
    /// </summary>
    public static bool Verify(byte[] message, string signature, IReadOnlyList<string> publicKeys)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }

        byte[] signatureBytes;
        try
        {
            signatureBytes = Convert.FromBase64String(signature.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        foreach (var publicKey in publicKeys)
        {
            try
            {
                var keyBytes = Convert.FromBase64String(publicKey.Trim());
                using var ecdsa = EcdsaP256.Create();
                ecdsa.ImportSubjectPublicKeyInfo(keyBytes, out var consumed);
                if (consumed == keyBytes.Length && ecdsa.VerifyData(message, signatureBytes, HashAlgorithmName.SHA256))
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                // A malformed pinned key is skipped; the others may still match.
            }
        }

        return false;
    }
}
