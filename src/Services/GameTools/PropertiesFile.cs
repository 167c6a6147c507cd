/*
 * Reads and rewrites key=value files. Keys are compared without case, lines starting with '#' are
 * skipped, and Update changes matching lines in place and appends the rest.
 */
namespace ValnoVik.Services.GameTools;

/// <summary>Plain key=value .properties files.</summary>
public static class PropertiesFile
{
    public static Dictionary<string, string> Read(string path)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return result;
        foreach (var rawLine in File.ReadAllLines(path))
        {
            if (rawLine.TrimStart().StartsWith('#')) continue;
            var idx = rawLine.IndexOf('=');
            // The key is trimmed but the value is not. A later duplicate key overwrites an earlier
            // one.
            if (idx > 0) result[rawLine[..idx].Trim()] = rawLine[(idx + 1)..];
        }
        return result;
    }

    public static string Update(string text, IDictionary<string, string> changes)
    {
        var parsed = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n').ToList();
        if (parsed.Count > 0 && parsed[^1].Length == 0) parsed.RemoveAt(parsed.Count - 1);
        var pending = new Dictionary<string, string>(changes, StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < parsed.Count; i++)
        {
            if (parsed[i].TrimStart().StartsWith('#')) continue;
            var idx = parsed[i].IndexOf('=');
            if (idx <= 0) continue;
            var key = parsed[i][..idx].Trim();
            // Removing the key from pending means only its first occurrence is rewritten, and any
            // leftover keys are appended below in the dictionary's enumeration order.
            if (pending.Remove(key, out var value))
            {
                parsed[i] = key + "=" + value;
            }
        }
        foreach (var kv in pending)
        {
            parsed.Add(kv.Key + "=" + kv.Value);
        }
        // Output uses LF line endings with a final newline, whatever endings the input had.
        return string.Join("\n", parsed) + "\n";
    }

    public static void Write(string path, IDictionary<string, string> changes)
    {
        var existing = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        // GetFullPath gives a bare file name a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, Update(existing, changes), new System.Text.UTF8Encoding(false));
    }
}
