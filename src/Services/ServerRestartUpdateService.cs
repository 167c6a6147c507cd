/*
 * Restarts a server with an optional game update, an optional Workshop map update and automatic
 * recovery. The profile decides whether the dedicated server is updated, and a server setting
 * decides the map update. Depending on the server's backup policy, a recovery backup may be taken
 * after the process stops. If the update, the start or a six-second stability check fails, the
 * full-server backup is restored and the server is started again. The setting keys are public
 * constants into ServerInstance.Settings.
 */
using ValnoVik.Models;
using ValnoVik.Services.GameTools;

namespace ValnoVik.Services;

public sealed class ServerRestartUpdateService
{
    public const string UpdateServerOnRestartKey = "UpdateServerOnRestart";
    public const string UpdateMapOnRestartKey = "UpdateMapOnRestart";
    public const string SelectedMapWorkshopIdKey = "SelectedMapWorkshopId";

    private readonly GameProfileService _profiles;
    private readonly ServerProcessService _processes;
    private readonly GameServerInstallService _gameInstaller;
    private readonly SteamCmdService _steamCmd;
    private readonly BackupService _backups;
    private readonly EventLogService _events;

    public ServerRestartUpdateService(
        GameProfileService profiles,
        ServerProcessService processes,
        GameServerInstallService gameInstaller,
        SteamCmdService steamCmd,
        BackupService backups,
        EventLogService events)
    {
        _profiles = profiles;
        _processes = processes;
        _gameInstaller = gameInstaller;
        _steamCmd = steamCmd;
        _backups = backups;
        _events = events;
    }

    public async Task RestartAsync(ServerInstance server, CancellationToken cancellationToken = default)
    {
        var profile = _profiles.Get(server.GameId)
                      ?? throw new InvalidOperationException("Game profile not found.");

        // Whether the server is updated depends only on whether the installer supports managed
        // install for this profile.
        var updateServer = _gameInstaller.SupportsManagedInstall(profile);

        var updateMap = GetBoolSetting(server, UpdateMapOnRestartKey);

        // A server with no policy gets a new default one; Normalize is called before any policy
        // flag is read.
        var policy = server.BackupPolicy ?? new ServerBackupPolicy();
        policy.Normalize();

        _events.Add(server.Id, "Restart", "Restart with update and recovery checks started.");

        await GameToolsHooks.BeforeRestartAsync(server, cancellationToken);

        if (_processes.IsRunning(server.Id))
        {
            await _processes.StopAsync(server, cancellationToken);
        }

        string? recoveryBackupPath = null;
        var recoveryScope = policy.AutomaticBackupScope;

        // The backup is taken only after the stop, and only when the install folder exists and has
        // at least one entry, since an empty folder has nothing to restore.
        if (policy.Enabled && (policy.AutoBackupBeforeRestart || (updateServer && policy.AutoBackupBeforeUpdate)) &&
            Directory.Exists(server.InstallPath) &&
            Directory.EnumerateFileSystemEntries(server.InstallPath).Any())
        {
            // Rollback restores this backup, so the scope is forced to FullServer when rollback is
            // on and an update runs; without an update, the configured automatic scope is kept.
            recoveryScope = policy.AutoRollbackOnFailedRestart && updateServer
                ? BackupScope.FullServer
                : policy.AutomaticBackupScope;

            var trigger = updateServer ? BackupTrigger.PreUpdate : BackupTrigger.RollbackSafety;
            recoveryBackupPath = await _backups.CreateBackupAsync(server, recoveryScope, trigger, cancellationToken);
        }

        try
        {
            if (updateServer)
            {
                _events.Add(server.Id, "Update", "Checking dedicated server update before restart.");
                // createPreUpdateBackup is false because the recovery backup above was already
                // taken for this restart.
                await _gameInstaller.InstallOrUpdateAsync(
                    server,
                    profile,
                    validate: false,
                    createPreUpdateBackup: false,
                    cancellationToken);
                _events.Add(server.Id, "Update", "Dedicated server update applied before restart (SteamCMD update finished).");
            }

            if (updateMap)
            {
                await UpdateSelectedWorkshopMapAsync(server, profile, cancellationToken);
            }

            await _processes.StartAsync(server, cancellationToken);
            await VerifyRestartStabilityAsync(server, cancellationToken);

            _events.Add(server.Id, "Restart", "Restart with update and recovery checks completed.");
        }
        catch (Exception restartError)
        {
            // Rollback needs a full-server backup file that still exists. With rollback on but no
            // update, it happens only if the automatic scope is itself FullServer; in every other
            // case the original error is rethrown unchanged.
            var canRollback = policy.Enabled &&
                              policy.AutoRollbackOnFailedRestart &&
                              recoveryScope == BackupScope.FullServer &&
                              !string.IsNullOrWhiteSpace(recoveryBackupPath) &&
                              File.Exists(recoveryBackupPath);

            if (!canRollback)
                throw;

            _events.Add(
                server.Id,
                "Recovery",
                "Restart failed. Restoring the pre-update backup automatically: " + restartError.Message,
                "Warning");

            try
            {
                // The failed start may have left a process behind, so it is stopped before the
                // files are restored.
                if (_processes.IsRunning(server.Id))
                {
                    await _processes.StopAsync(server, cancellationToken);
                }

                await _backups.RestoreBackupAsync(server, recoveryBackupPath!, cancellationToken);
                await _processes.StartAsync(server, cancellationToken);
                await VerifyRestartStabilityAsync(server, cancellationToken);

                _events.Add(server.Id, "Recovery", "Automatic rollback completed and the server started from the recovery backup.");
            }
            catch (Exception rollbackError)
            {
                // Both messages are combined, and the rollback error becomes the inner exception.
                throw new InvalidOperationException(
                    "The restart failed and automatic rollback also failed. Restart error: " + restartError.Message + " | Rollback error: " + rollbackError.Message,
                    rollbackError);
            }
        }
    }

    private async Task VerifyRestartStabilityAsync(ServerInstance server, CancellationToken cancellationToken)
    {
        // The delay honours cancellation, so a cancelled token throws here before the process
        // check.
        await Task.Delay(TimeSpan.FromSeconds(6), cancellationToken);

        // A process that dies within the six seconds counts as a failed restart, so RestartAsync
        // may roll back.
        if (!_processes.IsRunning(server.Id))
        {
            throw new InvalidOperationException("The server process exited during the post-restart stability check.");
        }
    }

    private async Task UpdateSelectedWorkshopMapAsync(ServerInstance server, GameProfile profile, CancellationToken cancellationToken)
    {
        // Map problems are logged as warnings and skipped, so they don't stop the restart.
        if (!profile.SupportsWorkshopMods)
        {
            _events.Add(server.Id, "Update", "Map update was enabled, but the game profile is not marked as supporting Workshop mods.", "Warning");
            return;
        }

        var mapId = GetStringSetting(server, SelectedMapWorkshopIdKey);

        if (string.IsNullOrWhiteSpace(mapId))
        {
            _events.Add(server.Id, "Update", "Map update was enabled, but no selected map Workshop ID was configured.", "Warning");
            return;
        }

        _events.Add(server.Id, "Update", "Checking selected map Workshop update before restart: " + mapId);

        await _steamCmd.UpdateWorkshopItemAsync(server, profile, mapId, cancellationToken);

    }

    private static bool GetBoolSetting(ServerInstance server, string key)
    {
        // Only text that bool.TryParse reads as true turns the option on; a missing key, "false"
        // or "yes" all give false.
        return server.Settings.TryGetValue(key, out var value)
               && bool.TryParse(value, out var parsed)
               && parsed;
    }

    private static string GetStringSetting(ServerInstance server, string key)
    {
        // Values are trimmed, and a missing key gives an empty string, which the caller treats as
        // not configured.
        return server.Settings.TryGetValue(key, out var value)
            ? value.Trim()
            : string.Empty;
    }
}
