/*
 * Describes one file's diff as a list of typed lines plus two existence flags. The counts, the
 * change flag and the status label are recomputed from these each time they are read.
 */
namespace ValnoVik.Models;

public sealed class ConfigDiffFileResult
{
    public string RelativePath { get; set; } = "";
    public bool ExistsInSnapshot { get; set; }
    public bool ExistsInCurrent { get; set; }
    public List<ConfigDiffLine> Lines { get; set; } = new();

    public int AddedCount => Lines.Count(line => line.Type == ConfigDiffLineType.Added);
    public int RemovedCount => Lines.Count(line => line.Type == ConfigDiffLineType.Removed);
    /// <summary>
    /// A file missing on either side counts as changed even when it has no lines.
    /// </summary>
    public bool HasChanges => AddedCount > 0 || RemovedCount > 0 || !ExistsInSnapshot || !ExistsInCurrent;

    public string StatusText
    {
        get
        {
            // Existence is checked before the counts, so a new file reads "New file" rather than
            // "+N / -0"; 3 added and 1 removed lines give "+3 / -1".
            if (!ExistsInSnapshot) return "New file";
            if (!ExistsInCurrent) return "Deleted file";
            if (!HasChanges) return "Unchanged";

            return $"+{AddedCount} / -{RemovedCount}";
        }
    }
}

public sealed class ConfigDiffLine
{
    public ConfigDiffLineType Type { get; set; }
    public string Text { get; set; } = "";
    public int? OldLineNumber { get; set; }
    public int? NewLineNumber { get; set; }

    /// <summary>
    /// Unchanged lines get a space so their text lines up with the + and - lines.
    /// </summary>
    public string Prefix =>
        Type switch
        {
            ConfigDiffLineType.Added => "+",
            ConfigDiffLineType.Removed => "-",
            _ => " "
        };
}
