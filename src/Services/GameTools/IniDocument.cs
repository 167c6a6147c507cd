/*
 * Keeps an ini file as a list of raw lines and edits it in place. FindSection locates a section's
 * line range, and Get, GetSection, Set and Remove scan only that range for key lines, skipping
 * lines without a key before '=' and lines starting with ';'. Lines that are not edited keep their
 * exact text, and Save writes the whole list back.
 */
namespace ValnoVik.Services.GameTools;

/// <summary>Enough of an ini to edit: per-line text is kept verbatim so a
/// rewrite does not reorder or reformat what the game wrote.</summary>
public sealed class IniDocument
{
    private readonly List<string> _lines;

    public IniDocument(string text)
    {
        // Null text gives an empty document. For example, "a=1\r\n" splits into "a=1" and a
        // trailing "", and that trailing "" is dropped below.
        _lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n').ToList();
        if (_lines.Count > 0 && _lines[^1].Length == 0)
        {
            _lines.RemoveAt(_lines.Count - 1); // Save() writes a final newline.
        }
    }

    public static IniDocument Load(string path)
    {
        // A missing file loads as an empty document, so Set can build a new file from nothing.
        var text = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        return new IniDocument(text);
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Output is UTF-8 without a byte-order mark and always has CRLF line endings, whatever the
        // file used before.
        File.WriteAllText(path, ToString(), new System.Text.UTF8Encoding(false));
    }

    public override string ToString() => string.Join("\r\n", _lines) + "\r\n";

    private static bool IsSection(string line, out string name)
    {
        var trimmed = line.Trim();
        if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
        {
            name = trimmed[1..^1].Trim();
            return true;
        }
        name = string.Empty;
        return false;
    }

    /// <summary>
    /// Returns the header index and the index just past the section: the next header of any name,
    /// or the line count. Only the first section with the name counts, and the name match ignores
    /// case. For [A], x=1, [B], the range for "A" is (0, 2). A missing section gives (-1, -1).
    /// </summary>
    private (int Start, int End) FindSection(string section)
    {
        var start = -1;
        for (var i = 0; i < _lines.Count; i++)
        {
            if (IsSection(_lines[i], out var name))
            {
                if (start >= 0) return (start, i);
                if (name.Equals(section, StringComparison.OrdinalIgnoreCase)) start = i;
            }
        }
        return start < 0 ? (-1, -1) : (start, _lines.Count);
    }

    /// <summary>
    /// Lists section names in file order, with duplicates kept.
    /// </summary>
    public IReadOnlyList<string> Sections =>
        _lines.Select(l => IsSection(l, out var name) ? name : null).Where(n => n is not null)
            .Cast<string>().ToList();

    public string? Get(string section, string key)
    {
        var (start, end) = FindSection(section);
        if (start < 0) return null;
        for (var i = start + 1; i < end; i++)
        {
            var idx = _lines[i].IndexOf('=');
            if (idx <= 0 || _lines[i].TrimStart().StartsWith(';')) continue;
            if (_lines[i][..idx].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                // The value is everything after the first '=', untrimmed, from the first key that
                // matches.
                return _lines[i][(idx + 1)..];
            }
        }
        return null;
    }

    public IReadOnlyList<KeyValuePair<string, string>> GetSection(string section)
    {
        var (start, end) = FindSection(section);
        var result = new List<KeyValuePair<string, string>>();
        if (start < 0) return result;
        for (var i = start + 1; i < end; i++)
        {
            var idx = _lines[i].IndexOf('=');
            if (idx > 0 && !_lines[i].TrimStart().StartsWith(';'))
            {
                result.Add(new KeyValuePair<string, string>(_lines[i][..idx].Trim(), _lines[i][(idx + 1)..]));
            }
        }
        return result;
    }

    /// <summary>
    /// A missing section is appended at the end, after one blank separator line. In an existing
    /// section, the first matching key is rewritten with its key trimmed. Otherwise the new key
    /// goes right after the section's last key line, or directly after the header. For [S], a=1,
    /// ;c, the new key lands between a=1 and ;c.
    /// </summary>
    public void Set(string section, string key, string value)
    {
        var (start, end) = FindSection(section);
        if (start < 0)
        {
            if (_lines.Count > 0 && _lines[^1].Trim().Length > 0) _lines.Add(string.Empty);
            _lines.Add("[" + section + "]");
            _lines.Add(key + "=" + value);
            return;
        }
        var insertAt = start;
        for (var i = start + 1; i < end; i++)
        {
            var idx = _lines[i].IndexOf('=');
            if (idx <= 0 || _lines[i].TrimStart().StartsWith(';')) continue;
            insertAt = i;
            if (_lines[i][..idx].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                _lines[i] = _lines[i][..idx].Trim() + "=" + value;
                return;
            }
        }
        _lines.Insert(insertAt + 1, key + "=" + value);
    }

    /// <summary>
    /// Removes only the first matching line, and returns false when the section or the key is
    /// absent.
    /// </summary>
    public bool Remove(string section, string key)
    {
        var (start, end) = FindSection(section);
        if (start < 0) return false;
        for (var i = start + 1; i < end; i++)
        {
            var idx = _lines[i].IndexOf('=');
            if (idx > 0 && _lines[i][..idx].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                _lines.RemoveAt(i);
                return true;
            }
        }
        return false;
    }
}
