namespace ValnoVik.Models;

/// <summary>
/// A mod installed on a server through ModInstallService. The CurseForge ids stay 0 when the
/// source does not use them.
/// </summary>
public sealed class ServerMod
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public ModSourceType SourceType { get; set; } = ModSourceType.ManualZip;
    public string SourceFileName { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public int CurseForgeModId { get; set; }
    public int CurseForgeFileId { get; set; }
    public string NativeProjectId { get; set; } = string.Empty;
    public string SourceWebsiteUrl { get; set; } = string.Empty;
    public string InstalledPath { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public bool RestartRequired { get; set; }
    public string InstallMode { get; set; } = string.Empty;
    public DateTime InstalledAtUtc { get; set; } = DateTime.UtcNow;
}
