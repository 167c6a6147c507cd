/*
 * Encrypts and decrypts short secret strings with Windows DPAPI under the current-user scope plus
 * a fixed entropy value, so only the same Windows user can decrypt the result. Ciphertext is
 * Base64, and the storage variants prepend StoragePrefix. The reading side accepts text with or
 * without that prefix. Protect and ProtectForStorage trim their input, while the raw pair keeps it
 * intact. Intermediate byte buffers are zeroed in finally blocks once the string result has been
 * produced.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ValnoVik.Services;

public static class SecretProtectionService
{
    /// <summary>
    /// Passed as optional entropy to both Protect and Unprotect, and data protected with different
    /// entropy fails to decrypt.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("ValnoVik.PublicRelease.v1");

    public const string StoragePrefix = "dpapi:v1:";

    /// <summary>
    /// Blank input returns an empty string rather than ciphertext, so an empty result means nothing
    /// was encrypted.
    /// </summary>
    public static string Protect(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var source = Encoding.UTF8.GetBytes(value.Trim());

        try
        {
            var protectedBytes = ProtectedData.Protect(
                source,
                Entropy,
                DataProtectionScope.CurrentUser);

            try
            {
                return Convert.ToBase64String(protectedBytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(source);
        }
    }

    /// <summary>
    /// Bad Base64, or a DPAPI failure such as data protected by another user, is rethrown as
    /// InvalidOperationException, which the Try methods below catch.
    /// </summary>
    public static string Unprotect(string protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return string.Empty;
        }

        byte[]? protectedBytes = null;
        byte[]? bytes = null;

        try
        {
            protectedBytes = Convert.FromBase64String(protectedValue.Trim());

            bytes = ProtectedData.Unprotect(
                protectedBytes,
                Entropy,
                DataProtectionScope.CurrentUser);

            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception error) when (
            error is FormatException ||
            error is CryptographicException)
        {
            throw new InvalidOperationException(
                "The saved credential could not be decrypted for this Windows user.", error);
        }
        finally
        {
            if (protectedBytes is not null)
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
            }

            if (bytes is not null)
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
    }

    public static string ProtectForStorage(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return StoragePrefix + Protect(value);
    }

    public static string UnprotectFromStorage(string protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return string.Empty;
        }

        var value = protectedValue.Trim();

        // The prefix check is ordinal, and values without the prefix are still decrypted as bare
        // Base64.
        if (value.StartsWith(StoragePrefix, StringComparison.Ordinal))
        {
            return Unprotect(value[StoragePrefix.Length..]);
        }

        return Unprotect(value);
    }

    /// <summary>
    /// Returns false for blank input, for any decryption failure, and also when decryption succeeds
    /// but yields only whitespace.
    /// </summary>
    public static bool TryUnprotectFromStorage(string? protectedValue, out string plainValue)
    {
        plainValue = string.Empty;

        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return false;
        }

        try
        {
            plainValue = UnprotectFromStorage(protectedValue);
            return !string.IsNullOrWhiteSpace(plainValue);
        }
        catch (InvalidOperationException)
        {
            plainValue = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Protects an arbitrary runtime secret for local settings storage.
    /// The plaintext is intentionally not trimmed so that it
    /// round-trips byte-for-byte.
    /// </summary>
    public static string ProtectRawForStorage(string? value)
    {
        // Only null or empty input is skipped, so whitespace-only secrets are encrypted as they
        // are.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var source = Encoding.UTF8.GetBytes(value);

        try
        {
            var protectedBytes = ProtectedData.Protect(
                source,
                Entropy,
                DataProtectionScope.CurrentUser);

            try
            {
                return StoragePrefix + Convert.ToBase64String(protectedBytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(source);
        }
    }

    /// <summary>
    /// Unlike TryUnprotectFromStorage, a blank stored value counts as success with an empty result,
    /// so only a real decryption failure returns false. UnprotectFromStorage trims the ciphertext,
    /// not the decrypted text, so raw values still round-trip.
    /// </summary>
    public static bool TryUnprotectRawFromStorage(string? protectedValue, out string plainValue)
    {
        plainValue = string.Empty;

        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return true;
        }

        try
        {
            plainValue = UnprotectFromStorage(protectedValue);
            return true;
        }
        catch (InvalidOperationException)
        {
            plainValue = string.Empty;
            return false;
        }
    }
}
