/*
 * Scrubs personal and secret data out of free text and out of JSON trees. Redact first swaps the
 * current user's profile path, user name and machine name for environment-variable markers. It
 * then runs a fixed chain of regex replacements for webhook URLs, bearer tokens, payment-style
 * secret keys, JWTs, server-account commands, command-line secret flags and key/value pairs.
 * RedactJsonNode walks a mutable JSON tree in place: it blanks whole values under sensitive
 * property names and passes every other string value through Redact.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ValnoVik.Services;

public static partial class PrivacyRedactionService
{
    /// <summary>
    /// Each term is matched as a substring of the property name after it is reduced to lowercase
    /// letters and digits, so 'Alert_Webhook_Url' becomes 'alertwebhookurl' and hits 'webhook'.
    /// </summary>
    private static readonly string[] SensitivePropertyTerms =
    [
        "token",
        "secret",
        "password",
        "credential",
        "webhook",
        "authorization",
        "apikey",
        "licensekey",
        "pairingcode",
        "accesstoken",
        "devicetoken",
        "privatekey",
        "gslt",
        "steamaccount",
        "rconpass"
    ];

    public static string Redact(string? value)
    {
        var text = value ?? string.Empty;
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var userName = Environment.UserName;
        var machineName = Environment.MachineName;

        // The profile path is replaced before the user name because the path normally contains the
        // name; the other order would leave a half-replaced path. Every replacement here ignores
        // case.
        if (!string.IsNullOrWhiteSpace(userProfile))
            text = text.Replace(userProfile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(userName))
            text = text.Replace(userName, "%USERNAME%", StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(machineName))
            text = text.Replace(machineName, "%COMPUTERNAME%", StringComparison.OrdinalIgnoreCase);

        text = DiscordWebhookRegex().Replace(text, "[REDACTED_DISCORD_WEBHOOK]");
        text = BearerTokenRegex().Replace(text, "Bearer [REDACTED]");
        text = StripeSecretRegex().Replace(text, "[REDACTED_STRIPE_SECRET]");
        text = JwtRegex().Replace(text, "[REDACTED_JWT]");
        // Only the value is swapped, because the prefix group is written back, so
        // '+sv_setsteamaccount ABC123' becomes '+sv_setsteamaccount [REDACTED_GSLT]'.
        text = SteamAccountCommandRegex().Replace(text, match => $"{match.Groups["prefix"].Value}[REDACTED_GSLT]");
        text = SensitiveCommandLineRegex().Replace(text, match => $"{match.Groups["prefix"].Value}[REDACTED]");
        return SensitiveKeyValueRegex().Replace(text, match => $"{match.Groups["prefix"].Value}[REDACTED]");
    }

    public static void RedactJsonNode(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                // ToList takes a snapshot of the pairs because the loop writes obj[key], which
                // would break a live enumeration of the object.
                foreach (var (key, child) in obj.ToList())
                {
                    // A sensitive name replaces the whole value, even a nested object or array,
                    // with a plain string, and the walk does not descend into it.
                    if (IsSensitivePropertyName(key))
                    {
                        obj[key] = "[REDACTED]";
                        continue;
                    }

                    // Non-string values such as numbers, booleans or null fall through to the
                    // recursive call, which matches no case and leaves them unchanged.
                    if (child is JsonValue value && value.TryGetValue<string>(out var stringValue))
                        obj[key] = Redact(stringValue);
                    else
                        RedactJsonNode(child);
                }

                break;
            // Array items have no names, so the name rule never applies here; only their string
            // contents are redacted.
            case JsonArray array:
                for (var i = 0; i < array.Count; i++)
                {
                    var child = array[i];
                    if (child is JsonValue value && value.TryGetValue<string>(out var stringValue))
                        array[i] = Redact(stringValue);
                    else
                        RedactJsonNode(child);
                }

                break;
        }
    }

    private static bool IsSensitivePropertyName(string key)
    {
        // For example, 'API_Key' compacts to 'apikey' and matches a term, and 'monkey' matches
        // only through the trailing-key rule. 'key' alone has length 3, so it is not sensitive.
        var compact = new string(key.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return SensitivePropertyTerms.Any(term => compact.Contains(term, StringComparison.Ordinal)) ||
               compact.Length > 3 && compact.EndsWith("key", StringComparison.Ordinal);
    }

    [GeneratedRegex(@"https://(?:(?:canary|ptb)\.)?discord(?:app)?\.com/api/webhooks/\d+/[A-Za-z0-9._-]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DiscordWebhookRegex();

    /// <summary>
    /// The pattern needs at least 8 token characters after 'Bearer', so short words that follow it
    /// are left alone.
    /// </summary>
    [GeneratedRegex(@"\bBearer\s+[A-Za-z0-9._~+/=-]{8,}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BearerTokenRegex();

    [GeneratedRegex(@"\b(?:sk_(?:live|test)|rk_(?:live|test)|whsec)_[A-Za-z0-9]{8,}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StripeSecretRegex();

    [GeneratedRegex(@"\beyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b", RegexOptions.CultureInvariant)]
    private static partial Regex JwtRegex();

    /// <summary>
    /// The prefix keeps the key name, an optional quote and the ':' or '='. The value runs to the
    /// end of the line or to the next comma or semicolon, so 'password=abc;x=1' becomes
    /// 'password=[REDACTED];x=1'.
    /// </summary>
    [GeneratedRegex(@"(?im)(?<prefix>\b[A-Za-z0-9_.-]*?(?:api[\s_-]*key|access[\s_-]*token|device[\s_-]*token|pairing[\s_-]*code|license[\s_-]*key|private[\s_-]*key|password|passwd|secret|token|authorization|gslt|webhook(?:[\s_-]*url)?|[A-Za-z0-9]key)\b[""']?\s*[:=]\s*)(?<value>[^\r\n,;]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SensitiveKeyValueRegex();

    [GeneratedRegex(@"(?<prefix>[+-]sv_setsteamaccount\s+)(?<value>""[^""]*""|\S+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SteamAccountCommandRegex();

    /// <summary>
    /// Matches flags led by '-', '+' or '/' whose names contain a secret word. An unquoted value
    /// may not start with '-', so in '-password -log' the next flag is not taken as the value and
    /// nothing is replaced.
    /// </summary>
    [GeneratedRegex(@"(?<prefix>(?<![A-Za-z0-9])[-+/][A-Za-z0-9_.]*(?:password|passwd|token|apikey|secret|gslt)[A-Za-z0-9_.]*(?:\s+|=))(?<value>""[^""]*""|[^\s""-][^\s""]*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SensitiveCommandLineRegex();
}
