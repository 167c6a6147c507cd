/*
 * Applies a game-server preset to a server instance in place. It records the preset id, creates
 * any missing settings, ports, launch-argument and schedule containers, and then layers the
 * preset's values over what the server already has. Settings and valid ports overwrite existing
 * entries, while launch arguments are only appended. Backup, crash-recovery and update flags are
 * stored as string settings, and the update timestamp is stamped last.
 */
using ValnoVik.Models;

namespace ValnoVik.Services;

public static class GameServerPresetApplyService
{
    /// <summary>
    /// These values are written with bool.ToString, so they read back as "True" or "False".
    /// </summary>
    public const string PresetBackupsEnabledKey = "PresetBackupsEnabled";
    public const string UpdateServerOnRestartKey = "UpdateServerOnRestart";
    public const string UpdateMapOnRestartKey = "UpdateMapOnRestart";
    private const string AutoRestartOnCrashKey = "AutoRestartOnCrash";
    private const string NotifyOnCrashKey = "NotifyOnCrash";
    private const string CrashRestartCooldownSecondsKey = "CrashRestartCooldownSeconds";
    private const string MaxCrashRestartsPerHourKey = "MaxCrashRestartsPerHour";

    public static void Apply(ServerInstance server, GameServerPreset preset)
    {
        if (server == null) throw new ArgumentNullException(nameof(server));
        if (preset == null) throw new ArgumentNullException(nameof(preset));

        server.PresetId = preset.Id;
        // Containers created here compare keys case-insensitively; a dictionary that already
        // exists keeps its own comparer.
        server.Settings ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        server.Ports ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        server.ExtraLaunchArguments ??= new List<string>();
        server.Schedule ??= new ScheduleSettings();

        // This is written before the preset's settings loop, so a "maxPlayers" entry in
        // preset.Settings overrides RecommendedMaxPlayers.
        if (preset.RecommendedMaxPlayers != null)
            server.Settings["maxPlayers"] = preset.RecommendedMaxPlayers.Value.ToString();

        foreach (var kvp in preset.Settings)
            server.Settings[kvp.Key] = kvp.Value;

        foreach (var kvp in preset.PortOverrides)
        {
            // Out-of-range ports such as 0 or 70000 are skipped, and the server's existing value
            // for that key stays.
            if (kvp.Value > 0 && kvp.Value <= 65535)
                server.Ports[kvp.Key] = kvp.Value;
        }

        foreach (var arg in preset.ExtraLaunchArguments)
        {
            // Blank arguments are dropped, and "-log" is not added if "-LOG" is already present.
            // Existing arguments are never removed.
            if (!string.IsNullOrWhiteSpace(arg) && !server.ExtraLaunchArguments.Contains(arg, StringComparer.OrdinalIgnoreCase))
                server.ExtraLaunchArguments.Add(arg);
        }

        server.Schedule.DailyBackupEnabled = preset.EnableBackups;
        server.Settings[PresetBackupsEnabledKey] = preset.EnableBackups.ToString();

        // With recovery disabled nothing is written, so crash settings from an earlier apply
        // remain. TryAdd fills the 30-second cooldown and the 3-per-hour limit only when those
        // keys are missing, so values already set are kept.
        if (preset.EnableCrashRecovery)
        {
            server.Settings[AutoRestartOnCrashKey] = bool.TrueString;
            server.Settings[NotifyOnCrashKey] = bool.TrueString;
            server.Settings.TryAdd(CrashRestartCooldownSecondsKey, "30");
            server.Settings.TryAdd(MaxCrashRestartsPerHourKey, "3");
        }

        server.Settings[UpdateServerOnRestartKey] = preset.UpdateServerOnRestart.ToString();
        server.Settings[UpdateMapOnRestartKey] = preset.UpdateMapOnRestart.ToString();
        server.UpdatedAtUtc = DateTime.UtcNow;
    }
}
