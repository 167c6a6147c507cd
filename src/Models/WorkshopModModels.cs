using System.Text.Json.Serialization;

namespace ValnoVik.Models;

/// <summary>
/// A Steam Workshop item on a server's Workshop list. Id names the entry itself; WorkshopId is the
/// Steam published file id.
/// </summary>
public sealed class WorkshopModEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string WorkshopId { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Null until the item has been downloaded or updated.
    /// </summary>
    public DateTimeOffset? LastUpdatedUtc { get; set; }

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? WorkshopId : Name;
}

public sealed class WorkshopModUpdateResult
{
    public bool Success { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class WorkshopModInstallResult
{
    public bool Success { get; set; }
    public int FailedRuleCount { get; set; }
}

/// <summary>
/// How the enabled Workshop items are placed for the game. TargetPath may include placeholders
/// such as {installPath} and {workshopId}; Value is the launch argument or file line written by
/// the EnsureLaunchArgument and WriteEnabledModIdsFile rules, for example "-mods={modIds}", with
/// the enabled ids joined by Separator.
/// </summary>
public sealed class WorkshopModInstallRule
{
    public WorkshopModInstallRuleType Type { get; set; }
    public string TargetPath { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Separator { get; set; } = ",";
}
