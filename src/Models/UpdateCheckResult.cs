namespace ValnoVik.Models;

/// <summary>
/// Result of checking the update feed of the program itself.
/// </summary>
public sealed class UpdateCheckResult
{
    public string CurrentVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    public bool IsUpdateAvailable { get; set; }
    public string Channel { get; set; } = string.Empty;
    public UpdateManifest Manifest { get; set; } = new();
}

/// <summary>
/// The published release as the feed describes it; Available is false when nothing is published.
/// </summary>
public sealed class UpdateManifest
{
    public bool Available { get; set; }
    public List<string> ReleaseNotes { get; set; } = [];
}
