/*
 * Resolves every folder and data-file path from one root: the current user's roaming application
 * data folder by default, or a caller-supplied path made absolute. Built-in profiles come from
 * beside the executable instead. The path properties are computed on each read and never touch the
 * disk; EnsureCreated is the one member that creates folders, and it runs a legacy data migration
 * once the root exists, before the subfolders are made.
 */
using System.IO;

namespace ValnoVik.Services;

public sealed class AppPaths
{
    /// <summary>
    /// Data folder beside the application executable.
    /// </summary>
    public static string LegacyPortableDataRoot => Path.Combine(AppContext.BaseDirectory, "Data");

    /// <summary>
    /// Computed once per process from the current user's roaming folder, and used whenever no root
    /// is given.
    /// </summary>
    public static string DefaultDataRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ValnoVik.StorePreview");

    public AppPaths(string? dataRoot = null)
    {
        // Null, empty or whitespace input falls back to the default. Other input is trimmed and
        // resolved against the current directory, so a relative value such as " Data " becomes an
        // absolute path ending in Data.
        DataRoot = string.IsNullOrWhiteSpace(dataRoot)
            ? DefaultDataRoot
            : Path.GetFullPath(dataRoot.Trim());
    }

    public string DataRoot { get; }
    /// <summary>
    /// Profiles shipped with the application live under the executable's folder rather than
    /// DataRoot, unlike Profiles below.
    /// </summary>
    public string BuiltInProfiles => Path.Combine(AppContext.BaseDirectory, "Profiles");
    public string Profiles => Path.Combine(DataRoot, "Profiles");
    public string BuiltInGameProfilePackVersionFile => Path.Combine(BuiltInProfiles, "profile-pack.version");
    public string Servers => Path.Combine(DataRoot, "Servers");
    public string Backups => Path.Combine(DataRoot, "Backups");
    public string Logs => Path.Combine(DataRoot, "Logs");
    public string Temp => Path.Combine(DataRoot, "Temp");
    public string Diagnostics => Path.Combine(DataRoot, "Diagnostics");
    public string SteamCmd => Path.Combine(DataRoot, "SteamCMD");
    public string ConfigSnapshots => Path.Combine(DataRoot, "ConfigSnapshots");
    /// <summary>
    /// The files are direct children of DataRoot, so creating DataRoot is enough for them to be
    /// written. Only folders need creating explicitly.
    /// </summary>
    public string SettingsFile => Path.Combine(DataRoot, "settings.json");
    public string ServersFile => Path.Combine(DataRoot, "servers.json");
    public string EventsFile => Path.Combine(DataRoot, "events.json");
    public string SchedulesFile => Path.Combine(DataRoot, "schedules.json");
    public string FirstRunSetupFile => Path.Combine(DataRoot, "first-run-setup-state.json");
    public string ControlCenterSettingsFile => Path.Combine(DataRoot, "app-control-center-settings.json");
    public string PermissionUsersFile => Path.Combine(DataRoot, "permission-users.json");
    public string RememberedDesktopSessionFile => Path.Combine(DataRoot, "remembered-desktop-session.dat");
    public string OfflineGraceFile => Path.Combine(DataRoot, "offline-grace.dat");
    public string AlertSettingsFile => Path.Combine(DataRoot, "alert-settings.json");
    public string AlertHistoryFile => Path.Combine(DataRoot, "alert-history.json");
    public string ResourceAlertSettingsFile => Path.Combine(DataRoot, "resource-alert-settings.json");
    public string ResourceAlertStateFile => Path.Combine(DataRoot, "resource-alert-state.json");
    public string ScheduledTaskProfilesFile => Path.Combine(DataRoot, "scheduled-task-profiles.json");
    public string MaintenancePlansFile => Path.Combine(DataRoot, "maintenance-plans.json");
    public string MaintenanceHistoryFile => Path.Combine(DataRoot, "maintenance-history.json");
    public string RconAuditFile => Path.Combine(DataRoot, "rcon-audit.json");
    public string PlayerPresenceFile => Path.Combine(DataRoot, "player-presence-history.json");
    public string TemporaryBansFile => Path.Combine(DataRoot, "temporary-bans.json");
    public string FleetNodesFile => Path.Combine(DataRoot, "fleet-nodes.json");
    public string ServerStatusTimelineFile => Path.Combine(DataRoot, "server-status-timeline.json");
    public string ServerTemplatesFile => Path.Combine(DataRoot, "server-templates.json");
    public string GameProfilePackVersionFile => Path.Combine(DataRoot, "game-profile-pack-version.txt");

    /// <summary>
    /// Safe to repeat, because CreateDirectory does nothing for folders that already exist.
    /// </summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(DataRoot);
        // The migration runs once the root exists and before the empty subfolders below are
        // created.
        AppDataMigrationService.MigrateLegacyData(this);
        Directory.CreateDirectory(Profiles);
        Directory.CreateDirectory(Servers);
        Directory.CreateDirectory(Backups);
        Directory.CreateDirectory(Logs);
        Directory.CreateDirectory(Temp);
        Directory.CreateDirectory(Diagnostics);
        Directory.CreateDirectory(SteamCmd);
        Directory.CreateDirectory(ConfigSnapshots);
    }
}
