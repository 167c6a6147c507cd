namespace ValnoVik.Models;

/// <summary>
/// A starting setup offered by a game profile; GameServerPresetApplyService copies it onto a
/// server.
/// </summary>
public sealed class GameServerPreset
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> PortOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> ExtraLaunchArguments { get; set; } = [];
    public int? RecommendedMaxPlayers { get; set; }
    public bool EnableBackups { get; set; }
    public bool EnableCrashRecovery { get; set; }
    public bool UpdateServerOnRestart { get; set; }
    public bool UpdateMapOnRestart { get; set; }
}
