/*
 * Reads and edits Lua tables written one assignment per line. Read and Write walk the lines the
 * same way: a stack of open table names builds a dotted key for each assignment. Write replaces
 * only the assignments whose dotted key appears in the changes, and SanitizeValue turns each new
 * value into a Lua literal.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ValnoVik.Services.GameTools;

/// <summary>Project Zomboid's SandboxVars_&lt;name&gt;.lua. Assignments are spliced back
/// into the original text line by line so the comments and block
/// structure survive an edit untouched.</summary>
public static class LuaSandboxVars
{
    /// <summary>
    /// Matches a quoted string with escapes, or bare text not starting with '{', followed by a
    /// required trailing comma and an optional "--" comment. An assignment without that comma is
    /// neither read nor rewritten.
    /// </summary>
    private static readonly Regex Assign =
        new(@"^(?<indent>\s*)(?<key>[A-Za-z_][A-Za-z0-9_]*)\s*=\s*(?<value>""(?:[^""\\]|\\.)*""|[^{][^,]*?)\s*,\s*(?<comment>--.*)?$",
            RegexOptions.Compiled);
    /// <summary>
    /// Matches only a line that opens a nested table: "name = {" with nothing after the brace.
    /// </summary>
    private static readonly Regex Open =
        new(@"^\s*(?<key>[A-Za-z_][A-Za-z0-9_]*)\s*=\s*\{\s*$", RegexOptions.Compiled);

    /// <summary>Flattened dotted keys, the outermost table left out of the path.</summary>
    public static List<KeyValuePair<string, string>> Read(string text)
    {
        var result = new List<KeyValuePair<string, string>>();
        var stack = new Stack<string>();
        foreach (var rawLine in text.Replace("\r", string.Empty).Split('\n'))
        {
            var open = Open.Match(rawLine);
            if (open.Success)
            {
                stack.Push(open.Groups["key"].Value);
                continue;
            }
            if (rawLine.Trim().StartsWith('}'))
            {
                if (stack.Count > 0) stack.Pop();
                continue;
            }
            var assign = Assign.Match(rawLine);
            if (!assign.Success) continue;
            // Reverse yields the outermost table first, and Skip(1) drops it. For SandboxVars = {
            // ZombieConfig = { PopulationMultiplier = 1.0, the key becomes
            // "ZombieConfig.PopulationMultiplier".
            var prefix = string.Join(".", stack.Reverse().Skip(1));
            var key = prefix.Length > 0 ? prefix + "." + assign.Groups["key"].Value : assign.Groups["key"].Value;
            result.Add(new KeyValuePair<string, string>(key, assign.Groups["value"].Value.Trim()));
        }
        return result;
    }

    public static string Write(string text, IDictionary<string, string> changes)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var stack = new Stack<string>();
        for (var i = 0; i < lines.Length; i++)
        {
            var open = Open.Match(lines[i]);
            if (open.Success)
            {
                stack.Push(open.Groups["key"].Value);
                continue;
            }
            if (lines[i].Trim().StartsWith('}'))
            {
                if (stack.Count > 0) stack.Pop();
                continue;
            }
            var assign = Assign.Match(lines[i]);
            if (!assign.Success) continue;
            var prefix = string.Join(".", stack.Reverse().Skip(1));
            var key = prefix.Length > 0 ? prefix + "." + assign.Groups["key"].Value : assign.Groups["key"].Value;
            // Keys that are not found in the text are not added. The output is joined with LF
            // only.
            if (!changes.TryGetValue(key, out var newValue)) continue;
            var comment = assign.Groups["comment"].Success ? " " + assign.Groups["comment"].Value : string.Empty;
            // Indentation, key and trailing comment are kept. Spacing around '=' becomes a single
            // space.
            lines[i] = $"{assign.Groups["indent"].Value}{assign.Groups["key"].Value} = {SanitizeValue(newValue)},{comment}";
        }
        return string.Join("\n", lines);
    }

    public static string SanitizeValue(string v)
    {
        v = v.Trim();
        // Only lowercase true or false and invariant-culture numbers stay bare, so "True" is
        // quoted.
        if (v == "true" || v == "false" || double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            return v;
        }
        // Backslashes are escaped before quotes so the added escapes are not doubled. For example,
        // a "b" becomes "a \"b\"".
        return "\"" + v.Trim('"').Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ") + "\"";
    }
}
