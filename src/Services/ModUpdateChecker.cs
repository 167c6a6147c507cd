using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>One mod to install or update as part of an install plan.</summary>
public sealed class ModPlanItem
{
    public string Title { get; set; } = string.Empty;
    public required ModVersionInfo Version { get; init; }
    public ManagedModKind Kind { get; init; }
    /// <summary>
    /// A non-empty list marks this item as an update rather than a fresh install, which is how
    /// Describe labels it.
    /// </summary>
    public List<string> ReplaceEntryIds { get; init; } = new();
    /// <summary>True for something pulled in by a mod's requirements, not picked directly.</summary>
    public bool IsDependency { get; init; }
    public bool KeepDisabled { get; init; }
}

public sealed class ModInstallPlan
{
    public List<ModPlanItem> Items { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> Errors { get; } = new();
    public List<string> Skipped { get; } = new();

    /// <summary>
    /// Builds a readable summary. Planned items come first, then already-installed mods, then
    /// warnings and errors, each group after a blank line.
    /// </summary>
    public string Describe()
    {
        var lines = new List<string>();
        foreach (ModPlanItem item in Items)
            lines.Add($"{(item.ReplaceEntryIds.Count > 0 ? "Update" : "Install")}: {item.Title} {item.Version.VersionNumber}" +
                      (item.IsDependency ? "  (required dependency)" : string.Empty));
        lines.AddRange(Skipped.Select(s => "Already installed: " + s));
        if (Warnings.Count > 0)
        {
            lines.Add(string.Empty);
            lines.AddRange(Warnings.Select(w => "WARNING: " + w));
        }
        if (Errors.Count > 0)
        {
            lines.Add(string.Empty);
            lines.AddRange(Errors.Select(e => "ERROR: " + e));
        }
        return string.Join(Environment.NewLine, lines);
    }
}

/// <summary>An installed mod that has a newer release available.</summary>
public sealed record ModUpdateCandidate(ManagedModEntry Entry, ModVersionInfo Latest);
