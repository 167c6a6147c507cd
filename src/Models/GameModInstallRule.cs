namespace ValnoVik.Models;

public sealed class GameModInstallRule
{
    // CurseForgeManualZip imports a user-downloaded zip.
    // ExternalZip downloads a trusted provider-managed package URL.
    public string SourceType { get; set; } = "CurseForgeManualZip";

    // TargetPath may include placeholders such as {installPath}.
    public string InstallMode { get; set; } = "ExtractZip";
    /// <summary>
    /// Backslash path separator; the default places mods under the install path's Mods folder.
    /// </summary>
    public string TargetPath { get; set; } = "{installPath}\\Mods";

    public bool RestartRequired { get; set; } = true;
}
