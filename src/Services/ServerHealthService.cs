/*
 * Scores one server's health, or every saved server in name order. Scoring starts at 100 with a
 * Healthy status and runs seven independent checks that all write into the same result object.
 * Each problem found subtracts a penalty and appends a reason prefixed "CRITICAL:", "WARNING:" or
 * "INFO:" through the Add helpers. ApplyFinalStatus then clamps the score and derives the status
 * only from those reasons. The checks read the install folder, the game profile, process and
 * operation tracking, configured ports, backup folders and drive space, all reached through the
 * shared AppHost.
 */
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class ServerHealthService
{
    private readonly AppHost _host;

    public ServerHealthService(AppHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Checks run in a fixed order, so reasons appear in that order, and none stops the others, so
    /// one cause can trigger several. For example, a blank install path costs 35, and
    /// CheckExecutable and CheckDiskSpace then skip their path work. If the server also has no
    /// ports (10) and no backup folder of its own (15), the score ends at 40 with status Critical.
    /// </summary>
    public ServerHealthCheckResult Check(ServerInstance server)
    {
        var result = new ServerHealthCheckResult
        {
            ServerId = server.Id,
            ServerName = server.Name,
            Score = 100,
            Status = ServerHealthStatus.Healthy,
            CheckedUtc = DateTimeOffset.UtcNow
        };

        CheckInstallPath(server, result);
        CheckExecutable(server, result);
        CheckProcessState(server, result);
        CheckBusyState(server, result);
        CheckPorts(server, result);
        CheckBackups(server, result);
        CheckDiskSpace(server, result);

        // Must stay last, because the status is derived from every reason added above.
        ApplyFinalStatus(result);

        return result;
    }

    public IReadOnlyList<ServerHealthCheckResult> CheckAll()
    {
        // ToList checks every server at once, rather than lazily when the caller enumerates.
        return _host.Repository.Servers
            .OrderBy(server => server.Name)
            .Select(Check)
            .ToList();
    }

    private void CheckInstallPath(ServerInstance server, ServerHealthCheckResult result)
    {
        if (string.IsNullOrWhiteSpace(server.InstallPath))
        {
            AddCritical(result, "Install path is missing.", 35);
            return;
        }

        // Reached only for non-blank paths, so "missing" and "does not exist" never both appear.
        if (!Directory.Exists(server.InstallPath))
        {
            AddCritical(result, "Install path does not exist.", 35);
        }
    }

    private void CheckExecutable(ServerInstance server, ServerHealthCheckResult result)
    {
        var profile = _host.Profiles.Get(server.GameId);
        if (profile is null)
        {
            AddCritical(result, "Game profile is missing.", 30);
            return;
        }

        if (string.IsNullOrWhiteSpace(profile.ServerExecutable))
        {
            AddWarning(result, "Server executable is not defined in the game profile.", 15);
            return;
        }

        // Without an install path there is nothing to resolve the executable against, and
        // CheckInstallPath has already penalised the blank path.
        if (string.IsNullOrWhiteSpace(server.InstallPath))
            return;

        var executablePath = _host.Profiles.ResolveExecutable(profile, server);
        if (!File.Exists(executablePath))
        {
            var label = profile.ExecutableFromPath ? "runtime" : "executable";
            AddCritical(result, $"Server {label} is missing: {profile.ServerExecutable}", 30);
        }

        // This test is independent of the one above, so a Minecraft Java server missing both its
        // runtime and server.jar loses 30 twice, 60 in all.
        if (GameInstallProvider.IsMinecraftJava(profile)
            && !File.Exists(Path.Combine(server.InstallPath, "server.jar")))
        {
            AddCritical(result, "Minecraft server.jar is missing.", 30);
        }
    }

    private void CheckProcessState(ServerInstance server, ServerHealthCheckResult result)
    {
        // Compares the saved status with live process tracking; a mismatch in either direction is
        // penalised, and a running server whose process is active adds nothing.
        var isRunning = _host.Processes.IsRunning(server.Id);

        if (server.Status == ServerStatus.Running && !isRunning)
        {
            AddCritical(result, "Server is marked running but no process is active.", 35);
        }

        if (server.Status != ServerStatus.Running && isRunning)
        {
            AddWarning(result, "Server process is active but saved status is not running.", 15);
        }

        // Only the stopped-and-idle case adds an info reason. It carries no penalty, and
        // ApplyFinalStatus turns it into Offline when nothing worse was found.
        if (server.Status == ServerStatus.Stopped && !isRunning)
        {
            AddInfo(result, "Server is currently stopped.");
        }
    }

    private void CheckBusyState(ServerInstance server, ServerHealthCheckResult result)
    {
        if (!_host.Operations.IsBusy(server.Id))
            return;

        var operation = _host.Operations.GetCurrentOperation(server.Id) ?? "Unknown operation";
        AddWarning(result, $"Server is busy: {operation}", 10);
    }

    private void CheckPorts(ServerInstance server, ServerHealthCheckResult result)
    {
        if (server.Ports.Count == 0)
        {
            AddWarning(result, "No ports are configured.", 10);
            return;
        }

        // Each out-of-range entry costs 20 on its own, so two bad ports subtract 40; valid values
        // are 1 through 65535.
        foreach (var port in server.Ports)
        {
            if (port.Value <= 0 || port.Value > 65535)
            {
                AddCritical(result, $"Invalid port: {port.Key}={port.Value}", 20);
            }
        }
    }

    private void CheckBackups(ServerInstance server, ServerHealthCheckResult result)
    {
        // The parent of the server's backup folder is tested first. A missing parent means no
        // backups exist at all (10), while a missing server folder means none exist yet for this
        // server (15).
        var backupRoot = Path.GetDirectoryName(_host.Backups.GetBackupRoot(server))!;
        if (!Directory.Exists(backupRoot))
        {
            AddWarning(result, "Backup folder does not exist yet.", 10);
            return;
        }

        var serverBackupFolder = _host.Backups.GetBackupRoot(server);
        if (!Directory.Exists(serverBackupFolder))
        {
            AddWarning(result, "No backups found for this server.", 15);
            return;
        }

        var newestBackup = Directory.EnumerateFiles(serverBackupFolder, "*", SearchOption.AllDirectories)
            .Select(File.GetLastWriteTimeUtc)
            .DefaultIfEmpty(DateTime.MinValue)
            .Max();

        if (newestBackup == DateTime.MinValue)
        {
            AddWarning(result, "Backup folder exists but contains no backup files.", 15);
            return;
        }

        var age = DateTime.UtcNow - newestBackup;
        // A backup 7 days old or more costs 15, one from 3 up to 7 days costs 8, and anything
        // newer costs nothing. The message rounds the age, so a 6.6-day-old backup reads "7 days
        // old" yet takes the smaller 8-point penalty.
        if (age.TotalDays >= 7)
        {
            AddWarning(result, $"Latest backup is {age.TotalDays:0} days old.", 15);
        }
        else if (age.TotalDays >= 3)
        {
            AddWarning(result, $"Latest backup is {age.TotalDays:0} days old.", 8);
        }
    }

    private void CheckDiskSpace(ServerInstance server, ServerHealthCheckResult result)
    {
        if (string.IsNullOrWhiteSpace(server.InstallPath))
            return;

        string root;
        try
        {
            // GetFullPath can throw on a malformed path; that failure becomes a 10-point warning
            // instead of an exception escaping Check.
            root = Path.GetPathRoot(Path.GetFullPath(server.InstallPath)) ?? string.Empty;
        }
        catch
        {
            AddWarning(result, "Could not inspect disk space for install path.", 10);
            return;
        }

        if (string.IsNullOrWhiteSpace(root))
            return;

        DriveInfo drive;
        try
        {
            drive = new DriveInfo(root);
        }
        catch
        {
            AddWarning(result, "Could not read drive information.", 10);
            return;
        }

        // A drive that is not ready, or reports no size, is skipped without penalty, which also
        // keeps the division below from dividing by zero.
        if (!drive.IsReady || drive.TotalSize <= 0)
            return;

        // Example: 40 GB free of 500 GB gives 8.0%, a 15-point warning. Below 5% is critical at
        // 30, and 15% or more adds nothing.
        var freePercent = (double)drive.AvailableFreeSpace / drive.TotalSize * 100;

        if (freePercent < 5)
        {
            AddCritical(result, $"Disk space is critically low: {freePercent:0.0}% free.", 30);
        }
        else if (freePercent < 15)
        {
            AddWarning(result, $"Disk space is low: {freePercent:0.0}% free.", 15);
        }
    }

    private static void ApplyFinalStatus(ServerHealthCheckResult result)
    {
        // Penalties can add up to more than 100, so the score is clamped to 0..100 before the
        // status is chosen.
        result.Score = Math.Clamp(result.Score, 0, 100);

        // Precedence is Critical, then Warning, then Offline (from the stopped info text), then
        // Healthy. Matching depends on the exact prefixes written by AddCritical and AddWarning
        // and on the wording of the stopped message.
        if (result.Reasons.Any(reason => reason.StartsWith("CRITICAL:", StringComparison.OrdinalIgnoreCase)))
        {
            result.Status = ServerHealthStatus.Critical;
            return;
        }

        if (result.Reasons.Any(reason => reason.StartsWith("WARNING:", StringComparison.OrdinalIgnoreCase)))
        {
            result.Status = ServerHealthStatus.Warning;
            return;
        }

        if (result.Reasons.Any(reason => reason.Contains("currently stopped", StringComparison.OrdinalIgnoreCase)))
        {
            result.Status = ServerHealthStatus.Offline;
            return;
        }

        result.Status = ServerHealthStatus.Healthy;
    }

    private static void AddCritical(ServerHealthCheckResult result, string reason, int penalty)
    {
        result.Score -= penalty;
        result.Reasons.Add($"CRITICAL: {reason}");
    }

    private static void AddWarning(ServerHealthCheckResult result, string reason, int penalty)
    {
        result.Score -= penalty;
        result.Reasons.Add($"WARNING: {reason}");
    }

    private static void AddInfo(ServerHealthCheckResult result, string reason)
    {
        result.Reasons.Add($"INFO: {reason}");
    }

    private static string SafeFolderName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();

        foreach (var character in invalid)
        {
            value = value.Replace(character, '_');
        }

        return string.IsNullOrWhiteSpace(value) ? "server" : value.Trim();
    }
}
