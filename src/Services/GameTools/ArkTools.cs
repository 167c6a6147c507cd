using System.Globalization;
using System.Text.RegularExpressions;
using ValnoVik.Models;

namespace ValnoVik.Services.GameTools;

/// <summary>
/// ARK: Survival Ascended / Evolved specifics. Passwords can be staged in
/// GameUserSettings.ini instead of the launch line, and the saved BattlEye
/// setting decides whether -NoBattlEye is passed.
/// </summary>
public static class ArkTools
{
    public const string PasswordsInIniKey = "Ark.PasswordsInIni";
    public const string BattlEyeKey = "Ark.BattlEye";
    public const string ServerSettingsSection = "ServerSettings";

    /// <summary>ServerSettings keys that are edited most often.</summary>
    public static readonly string[] CommonKeys =
    {
        "DifficultyOffset", "OverrideOfficialDifficulty", "XPMultiplier", "TamingSpeedMultiplier",
        "HarvestAmountMultiplier", "MaxTamedDinos", "AllowFlyerCarryPvE", "ShowMapPlayerLocation",
        "ServerCrosshair", "AllowThirdPersonPlayer", "ServerPVE", "EnableExtraStructurePreventionVolumes",
        "DayCycleSpeedScale", "NightTimeSpeedScale", "KickIdlePlayersPeriod", "AutoSavePeriodMinutes",
        "RCONEnabled", "RCONPort", "ActiveMods",
    };

    /// <summary>
    /// Matches a ?ServerPassword= or ?ServerAdminPassword= option up to the next '?', whitespace or
    /// double quote, so the options after it stay on the launch line.
    /// </summary>
    private static readonly Regex PasswordQuery = new(
        @"\?(ServerPassword|ServerAdminPassword)=[^?\s""]*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Only these two game ids get the ARK handling; every public entry point below returns early
    /// for any other game.
    /// </summary>
    public static bool IsArk(string gameId) =>
        string.Equals(gameId, "ark-survival-ascended", StringComparison.OrdinalIgnoreCase)
        || string.Equals(gameId, "ark-survival-evolved", StringComparison.OrdinalIgnoreCase);

    /// <summary>Where the ASA/ASE dedicated-server ini files live, per-server so two
    /// installs of the same game keep separate configs.</summary>
    public static string ConfigFolder(ServerInstance server) => Path.Combine(
        server.InstallPath, "ShooterGame", "Saved", "Config", "WindowsServer");

    public static string GameUserSettingsPath(ServerInstance server) =>
        Path.Combine(ConfigFolder(server), "GameUserSettings.ini");

    public static string GameIniPath(ServerInstance server) =>
        Path.Combine(ConfigFolder(server), "Game.ini");

    /// <summary>Removes the ?ServerPassword= and ?ServerAdminPassword= options from a
    /// launch line.</summary>
    public static string StripPasswordsFromLaunch(string arguments) =>
        PasswordQuery.Replace(arguments, string.Empty);

    /// <summary>Drops any -NoBattlEye switch and appends one when BattlEye is off.</summary>
    public static string ApplyBattlEye(string arguments, string gameId, bool enabled)
    {
        // The lookarounds match only a whole switch, so an argument that merely contains
        // -NoBattlEye inside a longer word is left alone.
        arguments = Regex.Replace(arguments, @"(?<=\s|^)-NoBattlEye(?=\s|$)",
            string.Empty, RegexOptions.IgnoreCase);
        // Removing the switch leaves a double space; this collapses it so repeated calls do not
        // grow the line.
        arguments = Regex.Replace(arguments, @"\s{2,}", " ").Trim();
        // The switch is appended exactly once, so applying the same setting twice gives the same
        // line.
        return enabled ? arguments : arguments + " -NoBattlEye";
    }

    /// <summary>Rewrites the stored launch arguments: the passwords leave the line when
    /// they are kept in the ini, and a saved BattlEye choice is applied.</summary>
    public static string ApplyLaunch(string arguments, ServerInstance server)
    {
        if (!IsArk(server.GameId))
        {
            return arguments;
        }
        // Passwords leave the launch line only when they are kept in the ini; BeforeStart writes
        // them there.
        if (GameToolSupport.Flag(server, PasswordsInIniKey, false))
        {
            arguments = StripPasswordsFromLaunch(arguments);
        }
        // With no saved BattlEye choice the line is left as the user wrote it, including any
        // -NoBattlEye they typed by hand.
        if (server.Settings.ContainsKey(BattlEyeKey))
        {
            arguments = ApplyBattlEye(arguments, server.GameId, GameToolSupport.Flag(server, BattlEyeKey, false));
        }
        return arguments;
    }

    /// <summary>Writes the passwords and the RCON settings into GameUserSettings.ini
    /// before launch, keeping a backup of the previous file.</summary>
    public static void BeforeStart(ServerInstance server)
    {
        if (!IsArk(server.GameId))
        {
            return;
        }
        var passwordsInIni = GameToolSupport.Flag(server, PasswordsInIniKey, false);
        var rconEnabled = server.Rcon?.Enabled ?? false;
        // With neither feature on, the ini is not touched and no backup is made.
        if (!passwordsInIni && !rconEnabled)
        {
            return;
        }
        var path = GameUserSettingsPath(server);
        var ini = IniDocument.Load(path);
        if (passwordsInIni)
        {
            // ServerPassword is always written, even as empty, so a password staged earlier is
            // cleared when the setting is blanked.
            ini.Set(ServerSettingsSection, "ServerPassword", GameToolSupport.Setting(server, "password", ""));
            var adminPassword = GameToolSupport.Setting(server, "adminPassword", "");
            // An empty admin password leaves any existing ServerAdminPassword line as it is.
            if (adminPassword.Length > 0)
            {
                ini.Set(ServerSettingsSection, "ServerAdminPassword", adminPassword);
            }
        }
        if (rconEnabled)
        {
            ini.Set(ServerSettingsSection, "RCONEnabled", "True");
            // A configured RCON port wins; otherwise the rconPort setting is used, falling back to
            // 27020.
            var rconPort = server.Rcon!.Port > 0 ? server.Rcon.Port : GameToolSupport.Port(server, "rconPort", 27020);
            ini.Set(ServerSettingsSection, "RCONPort", rconPort.ToString(CultureInfo.InvariantCulture));
        }
        // The backup is overwritten on every start, so it holds only the file as it was just
        // before this write.
        if (File.Exists(path))
        {
            File.Copy(path, path + ".elsatia-bak", true);
        }
        ini.Save(path);
    }
}
