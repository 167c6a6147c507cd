namespace ValnoVik.Models;

/// <summary>
/// One server line of a Discord status post. Ports is display text such as "Game: 7777/UDP".
/// </summary>
public sealed class DiscordServerStatusItem
{
    public string ServerId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Game { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool IsOnline { get; set; }
    public string Map { get; set; } = string.Empty;
    public string Ports { get; set; } = string.Empty;
    public int EnabledMods { get; set; }
    public int InstalledMods { get; set; }
}
