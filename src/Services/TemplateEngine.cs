using System.Text.RegularExpressions;

namespace ValnoVik.Services;

/// <summary>
/// Substitutes <c>{token}</c> placeholders in a command template with caller-supplied values, leaving
/// any token without a matching key untouched.
/// </summary>
public static partial class TemplateEngine
{
    /// <summary>
    /// Only letters, digits and underscores form a token, so braces around other text, such as
    /// JSON, pass through unchanged.
    /// </summary>
    [GeneratedRegex("\\{([a-zA-Z0-9_]+)\\}")]
    private static partial Regex TokenRegex();

    public static string Apply(string template, IReadOnlyDictionary<string, string> values)
    {
        if (string.IsNullOrEmpty(template))
        {
            return string.Empty;
        }

        return TokenRegex().Replace(template, match =>
        {
            var key = match.Groups[1].Value;
            // Key lookup follows the dictionary's own comparer; an unknown token keeps its braces.
            return values.TryGetValue(key, out var value) ? value : match.Value;
        });
    }
}
