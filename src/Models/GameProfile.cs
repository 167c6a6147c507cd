/*
 * Describes how a game server is installed, launched, configured and administered, as settable
 * data with defaults and no logic. ExternalInstallSource is an optional nested description of a
 * downloaded package: where it comes from, an expected hash, and whether and how to extract it.
 */
namespace ValnoVik.Models;

public sealed class ExternalInstallSource
{
    public string Url { get; set; } = string.Empty;
    public string GitHubRepo { get; set; } = string.Empty;
    public string Tag { get; set; } = string.Empty;
    public string AssetPattern { get; set; } = string.Empty;
    /// <summary>
    /// Expected SHA-256 digest of the downloaded asset, stored as text.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;
    public bool Extract { get; set; }
    public bool StripTopLevelFolder { get; set; } = true;
    public string TargetFileName { get; set; } = string.Empty;
    public List<string> PreservePaths { get; set; } = [];

    /// <summary>
    /// Defaults to "latest" rather than empty, unlike the other text fields in this class.
    /// </summary>
    public string MinecraftVersion { get; set; } = "latest";
}

public sealed class GameProfile
{
    public string GameId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int SteamAppId { get; set; }
    /// <summary>
    /// Anonymous login is on by default, along with "SteamCmd" as the install provider.
    /// </summary>
    public bool SupportsAnonymousLogin { get; set; } = true;
    public string InstallProvider { get; set; } = "SteamCmd";
    public ExternalInstallSource? InstallSource { get; set; }

    public bool ExecutableFromPath { get; set; }
    public string ServerExecutable { get; set; } = string.Empty;
    /// <summary>
    /// Path and launch templates use placeholders such as {installPath}, and the working directory
    /// defaults to that placeholder alone.
    /// </summary>
    public string WorkingDirectory { get; set; } = "{installPath}";
    public string LaunchTemplate { get; set; } = string.Empty;
    public List<PortDefinition> DefaultPorts { get; set; } = [];
    public List<ConfigFileDefinition> ConfigFiles { get; set; } = [];
    /// <summary>
    /// Setting keys compare case-insensitively, so "Port" and "port" name the same entry and adding
    /// both collides.
    /// </summary>
    public Dictionary<string, string> DefaultSettings { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public List<string> BackupPaths { get; set; } = [];
    public List<string> LogPaths { get; set; } = [];

    public bool SupportsWorkshopMods { get; set; }
    public int WorkshopAppId { get; set; }
    public string WorkshopModPath { get; set; } = "";
    public string WorkshopModInstallMode { get; set; } = "Copy";
    public bool Hidden { get; set; }
    /// <summary>
    /// Zero by default; test runs also carry their own 45-second wait in GameProfileTestOptions,
    /// which Normalize clamps to 10–300 seconds.
    /// </summary>
    public int TestStartupWaitSeconds { get; set; }

    // In-game/admin actions. The launch template still starts the
    // process, but these help Discord and safe shutdowns work better.
    public string BroadcastCommandTemplate { get; set; } = "";
    public string SaveCommand { get; set; } = "";
    public string PlayerJoinRegex { get; set; } = "";
    public string PlayerLeaveRegex { get; set; } = "";
    public string KickCommandTemplate { get; set; } = "";
    public string BanCommandTemplate { get; set; } = "";
    public string UnbanCommandTemplate { get; set; } = "";
    public string WhitelistAddCommandTemplate { get; set; } = "";
    public string WhitelistRemoveCommandTemplate { get; set; } = "";

    public bool SupportsScheduledRestart { get; set; } = true;
    public List<string> SteamCmdPreUpdateCommands { get; set; } = [];
    public int SteamCmdUpdatePasses { get; set; } = 1;

    // Captured streams standard input/output so Discord and in-app
    // commands can run without RCON. WindowsTerminal opens a real window.
    public string ProcessMode { get; set; } = "Captured";

    // Capability checks let support recognize when a game has no query
    // endpoint or no RCON implementation instead of waiting on a timeout.
    public bool SupportsSteamQuery { get; set; } = true;
    public bool SupportsRconTest { get; set; } = true;

    public List<string> TestSuccessLogMarkers { get; set; } = [];
    public List<string> TestFatalLogMarkers { get; set; } = [];

    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Maps, mod install rules, presets and config templates start as empty lists rather than null,
    /// so callers can enumerate them without null checks.
    /// </summary>
    public List<GameMapProfile> Maps { get; set; } = [];
    public List<GameModInstallRule> ModInstallRules { get; set; } = [];
    public string ModsFolder { get; set; } = string.Empty;
    public string PluginsFolder { get; set; } = string.Empty;
    public List<GameServerPreset> Presets { get; set; } = [];
    public List<ConfigTemplate> ConfigTemplates { get; set; } = [];

    public int CurseForgeGameId { get; set; }
    public bool SupportsCurseForgeMods { get; set; }
}
