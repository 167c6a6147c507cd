namespace ValnoVik.Models;

/// <summary>
/// Result of checking the game profile pack feed. IsCompatible is false when the published pack
/// needs a newer program.
/// </summary>
public sealed class GameProfileUpdateCheckResult
{
    public string InstalledVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    public bool IsUpdateAvailable { get; set; }
    public bool IsCompatible { get; set; }
    public GameProfileUpdateManifest Manifest { get; set; } = new();
}

/// <summary>
/// The published profile pack as the feed describes it; Available is false when nothing is
/// published.
/// </summary>
public sealed class GameProfileUpdateManifest
{
    public bool Available { get; set; }
    public List<string> ReleaseNotes { get; set; } = [];
}
