/*
 * Suggests and performs repairs for a single server. GetRecommendedActions runs a set of checks:
 * the health summary text, the install and backup folders, the SteamCMD path, the busy lock and
 * the port ranges. It returns one action for each problem found, and always adds a status refresh
 * last. RunAsync dispatches a chosen action to its private handler, which fills in a shared
 * ServerRepairResult. After the handler, RunAsync saves the host and records the outcome in the
 * event log. All collaborators are reached through the AppHost passed in.
 */
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class ServerRepairService
{
    private readonly AppHost _host;

    public ServerRepairService(AppHost host)
    {
        _host = host;
    }

    public IReadOnlyList<ServerRepairAction> GetRecommendedActions(ServerInstance server)
    {
        // The health check is used only for its ReasonSummary text, which the substring tests
        // below search.
        var health = _host.Health.Check(server);
        var actions = new List<ServerRepairAction>();
        var profile = _host.Profiles.Get(server.GameId);

        if (string.IsNullOrWhiteSpace(server.InstallPath) || !Directory.Exists(server.InstallPath))
        {
            actions.Add(new ServerRepairAction
            {
                Type = ServerRepairActionType.CreateInstallFolder,
                DisplayName = "Create Install Folder",
                Description = "Creates the missing server install folder.",
                IsRecommended = true
            });
        }

        // A missing executable counts only when the profile expects the file inside the install
        // folder (not ExecutableFromPath); a missing Minecraft server.jar always counts.
        var missingManagedExecutable =
            health.ReasonSummary.Contains("Minecraft server.jar is missing", StringComparison.OrdinalIgnoreCase)
            || (health.ReasonSummary.Contains("Server executable is missing", StringComparison.OrdinalIgnoreCase)
                && profile is not null
                && !profile.ExecutableFromPath);

        // Validation is offered only when the installer can manage this profile's files, since the
        // handler runs that installer.
        if (missingManagedExecutable &&
            profile is not null &&
            _host.GameInstaller.SupportsManagedInstall(profile))
        {
            actions.Add(new ServerRepairAction
            {
                Type = ServerRepairActionType.ValidateServerFiles,
                DisplayName = "Validate Server Files",
                Description = "Uses the profile's install provider to restore or validate managed server files.",
                IsRecommended = true
            });
        }

        if (profile is not null && GameInstallProvider.IsSteamCmd(profile))
        {
            // A blank SteamCMD path and a path to a file that no longer exists both trigger the
            // repair suggestion.
            if (string.IsNullOrWhiteSpace(_host.Settings.SteamCmdPath) || !File.Exists(_host.Settings.SteamCmdPath))
            {
                actions.Add(new ServerRepairAction
                {
                    Type = ServerRepairActionType.RepairSteamCmd,
                    DisplayName = "Repair SteamCMD",
                    Description = "Downloads/repairs SteamCMD and saves the SteamCMD path.",
                    IsRecommended = true
                });
            }
        }

        if (_host.Operations.IsBusy(server.Id))
        {
            actions.Add(new ServerRepairAction
            {
                Type = ServerRepairActionType.ClearBusyState,
                DisplayName = "Clear Busy State",
                Description = "Clears a stuck operation lock if the server is not actually running an operation.",
                IsRecommended = true
            });
        }

        // A server with no ports, or with any port outside 1–65535 (for example 0 or 70000), gets
        // a port check suggestion.
        if (server.Ports.Count == 0 || server.Ports.Any(port => port.Value <= 0 || port.Value > 65535))
        {
            actions.Add(new ServerRepairAction
            {
                Type = ServerRepairActionType.CheckPorts,
                DisplayName = "Check Ports",
                Description = "Scans configured ports and reports invalid or conflicting ports.",
                IsRecommended = true
            });
        }

        // Checks the same path that CreateBackupFolder creates; it is the only suggestion added
        // with IsRecommended false.
        if (!Directory.Exists(GetServerBackupPath(server)))
        {
            actions.Add(new ServerRepairAction
            {
                Type = ServerRepairActionType.CreateBackupFolder,
                DisplayName = "Create Backup Folder",
                Description = "Creates the backup folder for this server.",
                IsRecommended = false
            });
        }

        // Added on every call, so the list is never empty.
        actions.Add(new ServerRepairAction
        {
            Type = ServerRepairActionType.RefreshStatus,
            DisplayName = "Refresh Server Status",
            Description = "Refreshes the saved server status based on the running process.",
            IsRecommended = true,
            RequiresConfirmation = false
        });

        return actions;
    }

    public async Task<ServerRepairResult> RunAsync(
        ServerInstance server,
        ServerRepairActionType actionType,
        CancellationToken cancellationToken = default)
    {
        // Each handler sets Success and Message itself; the default branch sets them for values
        // outside the handled set.
        var result = new ServerRepairResult();

        try
        {
            switch (actionType)
            {
                case ServerRepairActionType.CreateInstallFolder:
                    CreateInstallFolder(server, result);
                    break;

                case ServerRepairActionType.ValidateServerFiles:
                    await ValidateServerFilesAsync(server, result, cancellationToken);
                    break;

                case ServerRepairActionType.RepairSteamCmd:
                    await RepairSteamCmdAsync(result);
                    break;

                case ServerRepairActionType.ClearBusyState:
                    ClearBusyState(server, result);
                    break;

                case ServerRepairActionType.RefreshStatus:
                    RefreshStatus(server, result);
                    break;

                case ServerRepairActionType.CheckPorts:
                    CheckPorts(server, result);
                    break;

                case ServerRepairActionType.CreateBackupFolder:
                    CreateBackupFolder(server, result);
                    break;

                default:
                    result.Success = false;
                    result.Message = "Unknown repair action.";
                    break;
            }

            // Saving happens after any handler that returns normally, including ones that report
            // failure, so changes such as a refreshed status are persisted.
            await _host.SaveAsync();

            // Handled failures are logged at "Warning" level, and thrown exceptions at "Error"
            // level below.
            if (result.Success)
            {
                _host.Events.Add(server.Id, "Repair", result.Message);
            }
            else
            {
                _host.Events.Add(server.Id, "Repair", result.Message, "Warning");
            }

            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = ex.Message;
            result.Details.Add(ex.ToString());

            _host.Events.Add(server.Id, "Repair", ex.Message, "Error");
            return result;
        }
    }

    private void CreateInstallFolder(ServerInstance server, ServerRepairResult result)
    {
        if (string.IsNullOrWhiteSpace(server.InstallPath))
        {
            result.Success = false;
            result.Message = "Install path is missing.";
            return;
        }

        // CreateDirectory does nothing if the folder already exists, so repeating this action
        // still reports success.
        Directory.CreateDirectory(server.InstallPath);

        result.Success = true;
        result.Message = "Install folder created.";
        result.Details.Add(server.InstallPath);
    }

    private async Task ValidateServerFilesAsync(
        ServerInstance server,
        ServerRepairResult result,
        CancellationToken cancellationToken)
    {
        var profile = _host.Profiles.Get(server.GameId)
                      ?? throw new InvalidOperationException("Game profile not found.");

        // Runs through _host.Operations under the given label; the installer receives the token
        // the operation supplies, not the caller's token.
        await _host.Operations.RunAsync(
            server,
            "Repair / Validate Server Files",
            async token =>
            {
                await _host.GameInstaller.InstallOrUpdateAsync(
                    server,
                    profile,
                    validate: true,
                    token);
            },
            CancellationToken.None);

        // Success is set only after the install returns; any error thrown by the installer reaches
        // the catch in RunAsync.
        result.Success = true;
        result.Message = "Server files validated successfully.";
    }

    private async Task RepairSteamCmdAsync(ServerRepairResult result)
    {
        await _host.SteamCmd.RepairSteamCmdAsync();

        result.Success = true;
        result.Message = "SteamCMD repaired successfully.";
        // Reads the path from settings after the repair, so Details shows the path SteamCMD now
        // has.
        result.Details.Add(_host.Settings.SteamCmdPath);
    }

    private void ClearBusyState(ServerInstance server, ServerRepairResult result)
    {
        // The order matters: a server that is not busy is reported as success, a running process
        // blocks clearing, and only then is the lock removed.
        if (!_host.Operations.IsBusy(server.Id))
        {
            result.Success = true;
            result.Message = "Server is not busy.";
            return;
        }

        if (_host.Processes.IsRunning(server.Id))
        {
            result.Success = false;
            result.Message = "Cannot clear busy state while the server process is running.";
            return;
        }

        _host.Operations.Clear(server.Id);

        result.Success = true;
        result.Message = "Busy state cleared.";
    }

    private void RefreshStatus(ServerInstance server, ServerRepairResult result)
    {
        var isRunning = _host.Processes.IsRunning(server.Id);

        // Status has two values here, Running or Stopped, taken from the process tracker and not
        // from the saved value.
        server.Status = isRunning
            ? ServerStatus.Running
            : ServerStatus.Stopped;

        // The repository is updated here, and RunAsync then persists it with SaveAsync.
        _host.Repository.UpsertServer(server);

        result.Success = true;
        result.Message = isRunning
            ? "Server status refreshed: Running."
            : "Server status refreshed: Stopped.";
    }

    private void CheckPorts(ServerInstance server, ServerRepairResult result)
    {
        if (server.Ports.Count == 0)
        {
            result.Success = false;
            result.Message = "No ports are configured.";
            return;
        }

        var portScan = _host.PortConflicts.ScanCandidate(
            server.Id,
            server.Name,
            server.GameId,
            server.Ports);

        if (portScan.IsClean)
        {
            result.Success = true;
            result.Message = "Ports look good.";
            return;
        }

        // Warnings alone still count as success; only errors make the action fail, and each issue
        // is listed either way.
        result.Success = !portScan.HasErrors;
        result.Message = portScan.HasErrors
            ? "Port conflicts or invalid ports were found."
            : "Port warnings were found.";

        foreach (var issue in portScan.Issues)
        {
            // A detail line reads like "Error: port in use. Suggested port: 27016." with the
            // suffix only when a port is suggested.
            var line = $"{issue.Severity}: {issue.Message}";

            if (issue.SuggestedPort is not null)
                line += $" Suggested port: {issue.SuggestedPort}.";

            result.Details.Add(line);
        }
    }

    private void CreateBackupFolder(ServerInstance server, ServerRepairResult result)
    {
        var path = GetServerBackupPath(server);
        Directory.CreateDirectory(path);

        result.Success = true;
        result.Message = "Backup folder created.";
        result.Details.Add(path);
    }

    /// <summary>
    /// Delegates to the backup service, so the check in GetRecommendedActions and the folder
    /// CreateBackupFolder makes use the same path.
    /// </summary>
    private string GetServerBackupPath(ServerInstance server)
    {
        return _host.Backups.GetBackupRoot(server);
    }

    private static string SafeFolderName(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        // The blank test runs before trimming, and both a blank value and one made only of spaces
        // become "server".
        return string.IsNullOrWhiteSpace(value) ? "server" : value.Trim();
    }
}
