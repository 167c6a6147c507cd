using System.Text.RegularExpressions;

namespace ValnoVik.Services.GameTools;

/// <summary>The single OptionSettings=(...) line of Palworld's
/// /Script/Pal.PalGameWorldSettings section: every other key that file holds
/// survives a rewrite.</summary>
public static class PalworldOptionSettings
{
    public const string Section = "/Script/Pal.PalGameWorldSettings";

    /// <summary>Text values that are wrapped in quotes when written.</summary>
    private static readonly string[] Quoted =
    {
        "ServerName", "ServerDescription", "AdminPassword", "ServerPassword", "PublicIP",
        "Region", "BanListURL", "DeathPenalty", "LogFormatType", "RandomizerSeed", "CrossplayPlatforms",
    };

    public static Dictionary<string, string> Parse(string? optionSettings)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var text = (optionSettings ?? string.Empty).Trim();
        if (text.StartsWith('(') && text.EndsWith(')'))
        {
            text = text[1..^1];
        }
        var i = 0;
        while (i < text.Length)
        {
            var eq = text.IndexOf('=', i);
            if (eq < 0) break;
            // A key read after an unquoted value still starts with the comma separator, which is
            // trimmed off here.
            var key = text[i..eq].Trim().TrimStart(',');
            var start = eq + 1;
            string value;
            if (start < text.Length && text[start] == '"')
            {
                var close = text.IndexOf('"', start + 1);
                // An unclosed quote takes the rest of the text as the value.
                if (close < 0) close = text.Length - 1;
                value = text[start..(close + 1)];
                start = close + 1;
            }
            else if (start < text.Length && text[start] == '(')
            {
                // Nested parentheses are matched by depth, so a value like (A=1,B=(2)) stays one
                // value.
                var depth = 0;
                var end = start;
                for (; end < text.Length; end++)
                {
                    if (text[end] == '(') depth++;
                    else if (text[end] == ')' && --depth == 0) break;
                }
                value = text[start..Math.Min(end + 1, text.Length)];
                start = end + 1;
            }
            else
            {
                var end = text.IndexOf(',', start);
                if (end < 0) end = text.Length;
                value = text[start..end];
                start = end;
            }
            if (key.Length > 0)
            {
                // Later duplicates overwrite earlier ones; the dictionary ignores case, so Format
                // writes keys in first-seen order with their first spelling.
                result[key] = value.Trim();
            }
            i = start + 1; // past the separating comma
        }
        return result;
    }

    public static string Format(IEnumerable<KeyValuePair<string, string>> values) =>
        "(" + string.Join(",", values.Select(kv => kv.Key + "=" + kv.Value)) + ")";

    public static string QuoteIfText(string key, string value)
    {
        // These three are never quoted on write; quotes already present are stripped.
        if (key == "DeathPenalty" || key == "CrossplayPlatforms" || key == "LogFormatType")
        {
            return value.Trim('"');
        }
        // Embedded quotes become apostrophes so the wrapped value stays one token.
        if (Quoted.Contains(key, StringComparer.OrdinalIgnoreCase) && !value.StartsWith('"'))
        {
            return "\"" + value.Replace("\"", "'") + "\"";
        }
        return value;
    }

    /// <summary>Merges changed keys into the section's existing OptionSettings= line,
    /// which is created from the shipped settings template when the file has none yet.</summary>
    public static void Apply(IniDocument ini, IDictionary<string, string> changes, string defaultTemplate)
    {
        // With no existing line and no template, parsing starts from empty and only the changed
        // keys are written.
        var current = Parse(ini.Get(Section, "OptionSettings") ?? ExtractTemplateOptions(defaultTemplate));
        foreach (var (key, value) in changes)
        {
            current[key] = QuoteIfText(key, value);
        }
        ini.Set(Section, "OptionSettings", Format(current));
    }

    public static string? ExtractTemplateOptions(string defaultIniText)
    {
        if (string.IsNullOrWhiteSpace(defaultIniText))
        {
            return null;
        }
        // Singleline together with the greedy .* runs to the last ')' in the template, even across
        // lines.
        var match = Regex.Match(defaultIniText, @"OptionSettings=(\(.*\))", RegexOptions.Singleline);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }
}
