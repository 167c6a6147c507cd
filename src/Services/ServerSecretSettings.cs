using System.Text.Json.Nodes;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Central rules for which server settings are runtime secrets (DPAPI at rest) and the
/// shared decrypt/encrypt plumbing those secrets pass through. The set is a floor of generic
/// markers plus a registry of additionally declared keys.
/// </summary>
public static class ServerSecretSettings
{
    private static readonly string[] SecretMarkers =
    {
        "password", "passwd", "secret", "token", "apikey", "api_key"
    };

    /// <summary>
    /// Registered keys compare case-insensitively, matching the marker check; Gate guards this set
    /// because registration and lookups may run on different threads.
    /// </summary>
    private static readonly HashSet<string> RegisteredKeys = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    /// <summary>Declare one additional secret key beyond the defaults (used for plugin-declared secrets).</summary>
    public static void RegisterSecretKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        lock (Gate)
        {
            // Keys are stored trimmed, but lookups are not trimmed, so " key" only matches through
            // a marker.
            RegisteredKeys.Add(key.Trim());
        }
    }

    /// <summary>True when a plain settings key holds a runtime secret this app must never store in cleartext.</summary>
    public static bool IsSecretKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        lock (Gate)
        {
            if (RegisteredKeys.Contains(key))
            {
                return true;
            }
        }

        // Any key containing a marker as a substring counts, case-insensitively, so
        // "AdminPassword" or "rcon_token" match without registering them.
        return SecretMarkers.Any(marker => key.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True when a stored value is in its at-rest protected form (<c>dpapi:v1:</c> envelope).</summary>
    public static bool IsProtected(string? value) =>
        value != null && value.StartsWith("dpapi:v1:", StringComparison.Ordinal);

    /// <summary>
    /// Resolve an instance's secrets to usable cleartext after loading from disk. Protected secrets are
    /// unwrapped; a secret that will not unwrap under this user (other DPAPI scope, lost key, damaged
    /// envelope) is cleared so it does not masquerade as a broken value, and recorded in
    /// <paramref name="warnings"/>. Cleartext secrets found on disk are flagged by the return value so
    /// the caller re-persists the file once, encrypting them.
    /// </summary>
    public static bool DecryptInPlace(ServerInstance server, ICollection<string>? warnings)
    {
        var legacyFoundOnDisk = false;

        // The key list is copied first because entries are reassigned inside the loop, which would
        // invalidate a live enumerator.
        foreach (var key in server.Settings.Keys.ToList())
        {
            var raw = server.Settings[key] ?? string.Empty;
            // Any value carrying the envelope is unwrapped whatever its key, so a protected value
            // under a key no longer counted as secret still decrypts.
            if (IsProtected(raw))
            {
                if (SecretProtectionService.TryUnprotectRawFromStorage(raw, out var cleartext))
                {
                    server.Settings[key] = cleartext;
                    continue;
                }

                // Clearing leaves an empty value rather than the envelope, so the next save writes
                // nothing for this key instead of re-saving ciphertext it cannot read.
                server.Settings[key] = string.Empty;
                warnings?.Add(
                    $"The saved value of '{key}' for server '{server.Name}' could not be decrypted for this Windows user and was cleared. Re-enter it.");
                continue;
            }

            // Only non-empty cleartext under a secret key marks the file for re-saving; empty
            // values need no encryption.
            if (raw.Length > 0 && IsSecretKey(key))
            {
                legacyFoundOnDisk = true;
            }
        }

        return legacyFoundOnDisk;
    }

    /// <summary>
    /// Serialize the server list with every secret setting encrypted at rest. An existing
    /// <c>dpapi:v1:</c> value passes through unchanged (idempotent). Operates on the JSON document
    /// rather than typed model properties, so plugin-defined and dictionary-carried secrets are
    /// covered uniformly.
    /// </summary>
    public static string SerializeEncrypted(List<ServerInstance> servers, System.Text.Json.JsonSerializerOptions options)
    {
        var node = System.Text.Json.JsonSerializer.SerializeToNode(servers, options);
        if (node is JsonArray array)
        {
            foreach (var entry in array)
            {
                if (entry is not JsonObject serverObject)
                {
                    continue;
                }

                // The property is matched case-insensitively so the naming policy in the options
                // cannot hide the settings object.
                var settings = FindObject(serverObject, "settings");
                if (settings == null)
                {
                    continue;
                }

                foreach (var key in settings.Select(kv => kv.Key).ToList())
                {
                    if (!IsSecretKey(key))
                    {
                        continue;
                    }

                    // Null and empty values are left as they are, and values already in the
                    // envelope pass through, so saving twice never double-wraps.
                    var value = settings[key]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(value) && !IsProtected(value))
                    {
                        settings[key] = SecretProtectionService.ProtectRawForStorage(value);
                    }
                }
            }
        }

        // A null node, from serializing a null list, is written as an empty array.
        return node?.ToJsonString(options) ?? "[]";
    }

    private static JsonObject? FindObject(JsonObject parent, string name)
    {
        foreach (var kv in parent)
        {
            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase) && kv.Value is JsonObject obj)
            {
                return obj;
            }
        }

        return null;
    }

    /// <summary>Bullet mask for a secret value (display only — length clamped between the min and max).</summary>
    public static string Mask(string? value) =>
        string.IsNullOrEmpty(value) ? "(empty)" : new string('•', Math.Min(MaskMaxLength, Math.Max(MaskMinLength, value.Length)));

    /// <summary>
    /// Masks span 6 to 12 bullets whatever the secret's length, e.g. 3 chars give 6 bullets and 40
    /// give 12.
    /// </summary>
    private const int MaskMinLength = 6;
    private const int MaskMaxLength = 12;
}
