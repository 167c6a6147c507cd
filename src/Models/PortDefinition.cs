namespace ValnoVik.Models;

/// <summary>
/// A default port of a game profile. Key is the launch-template token, for example "queryPort";
/// Protocol is TCP or UDP.
/// </summary>
public sealed class PortDefinition
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Protocol { get; set; } = "UDP";
}
