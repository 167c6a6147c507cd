/*
 * Builds a diagnostic report for one server instance and can export it as a zip with copies of its
 * logs and config files. BuildReport first fills the basic fields from the game profile, the
 * health check, process and operation state, and file-system checks. It then runs the port,
 * backup, config and log steps in a fixed order, and the suggested-fix step reads what those steps
 * recorded. ExportReportZip depends on the LogFiles and ConfigFiles lists that BuildReport filled.
 * It recovers config paths by removing the "FOUND:"/"MISSING:" prefixes that AddConfigDiagnostics
 * put on each line.
 */
using System.Collections.Concurrent;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class CrashDiagnosticService
{
    /// <summary>
    /// Supplies profiles, health, processes, operations, paths, port scanning and config-template
    /// resolution to every step of the report.
    /// </summary>
    private readonly AppHost _host;

    public CrashDiagnosticService(AppHost host)
    {
        _host = host;
    }

    public CrashDiagnosticReport BuildReport(ServerInstance server)
    {
        // The profile may be null. Later steps handle this case: backups report a missing
        // configuration, the config and log steps add nothing, and the executable path stays
        // empty.
        var profile = _host.Profiles.Get(server.GameId);
        var health = _host.Health.Check(server);
        var report = new CrashDiagnosticReport
        {
            ServerId = server.Id,
            ServerName = server.Name,
            GameId = server.GameId,
            GameName = profile?.DisplayName ?? server.GameId,
            Status = server.Status.ToString(),
            Health = health.DisplayText,
            GeneratedUtc = DateTimeOffset.UtcNow,
            ProcessRunning = _host.Processes.IsRunning(server.Id),
            OperationBusy = _host.Operations.IsBusy(server.Id),
            CurrentOperation = _host.Operations.GetCurrentOperation(server.Id) ?? "",
            InstallPath = server.InstallPath,
            InstallPathExists = Directory.Exists(server.InstallPath),
            ExecutablePath = ResolveExecutablePath(server, profile)
        };

        // An empty executable path counts as not existing, so a server without a profile
        // executable still gets the validate-files suggestion.
        report.ExecutableExists = !string.IsNullOrWhiteSpace(report.ExecutablePath) && File.Exists(report.ExecutablePath);
        report.HealthReasons.AddRange(health.Reasons);

        AddPortDiagnostics(server, report);
        AddBackupDiagnostics(server, profile, report);
        AddConfigDiagnostics(server, profile, report);
        AddLogDiagnostics(server, profile, report);
        // Must run last because it reads the install, executable, busy, port, backup and log
        // results set above.
        AddSuggestedFixes(report);

        return report;
    }

    public string ExportReportZip(ServerInstance server, CrashDiagnosticReport report)
    {
        var diagnosticsFolder = _host.Paths.Diagnostics;
        Directory.CreateDirectory(diagnosticsFolder);
        string safeName = SafeFileName(server.Name);
        // The local timestamp has a resolution of one second. Two exports of the same server
        // within one second share a name, and the existing zip is then deleted and replaced.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string folder = Path.Combine(diagnosticsFolder, $"{safeName}-{stamp}");
        string zipPath = folder + ".zip";

        // The staging folder collects the report text, logs and configs so that
        // CreateFromDirectory can pack them in one call.
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "crash-diagnostics-report.txt"), report.ToText());
        CopyLogFiles(report, folder);
        CopyConfigFiles(report, folder);

        if (File.Exists(zipPath)) File.Delete(zipPath);
        System.IO.Compression.ZipFile.CreateFromDirectory(folder, zipPath);

        // A failed cleanup of the staging folder is ignored, so the caller still receives the zip
        // path.
        try { Directory.Delete(folder, true); } catch { }
        return zipPath;
    }

    private void AddPortDiagnostics(ServerInstance server, CrashDiagnosticReport report)
    {
        // Each issue becomes one line such as "<Severity>: <Message> Suggested port: N.". A
        // non-empty PortIssues list later triggers the port fix.
        var result = _host.PortConflicts.ScanCandidate(server.Id, server.Name, server.GameId, server.Ports);
        foreach (var issue in result.Issues)
        {
            var message = $"{issue.Severity}: {issue.Message}";
            if (issue.SuggestedPort.HasValue) message += $" Suggested port: {issue.SuggestedPort.Value}.";
            report.PortIssues.Add(message);
        }
    }

    /// <summary>
    /// Adds one issue for each configured backup path that is absent, has no files, or whose newest
    /// file is at least 7 days old. Paths in good order add nothing.
    /// </summary>
    private void AddBackupDiagnostics(ServerInstance server, GameProfile? profile, CrashDiagnosticReport report)
    {
        if (profile is null || profile.BackupPaths.Count == 0)
        {
            report.BackupIssues.Add("No backup paths are configured in the game profile.");
            return;
        }

        foreach (var path in profile.BackupPaths)
        {
            var resolved = ResolveServerPath(server, path);
            if (!Directory.Exists(resolved) && !File.Exists(resolved))
            {
                // The word "missing" in this message is what AddSuggestedFixes looks for. The
                // "contains no files" and "stale" messages do not trigger the backup-folder fix.
                report.BackupIssues.Add($"Backup path missing: {resolved}");
                continue;
            }

            // DateTime.MinValue is the marker GetLatestWriteUtc returns for a directory with no
            // files at all.
            var latest = GetLatestWriteUtc(resolved);
            if (latest == DateTime.MinValue)
            {
                report.BackupIssues.Add($"Backup path exists but contains no files: {resolved}");
                continue;
            }

            var age = DateTime.UtcNow - latest;
            // For example, a newest file 9.6 days old is reported as "10 days old" because the
            // format rounds. One 6.9 days old adds nothing.
            if (age.TotalDays >= 7) report.BackupIssues.Add($"Backup path may be stale: {resolved} ({age.TotalDays:0} days old)");
        }
    }

    private void AddConfigDiagnostics(ServerInstance server, GameProfile? profile, CrashDiagnosticReport report)
    {
        if (profile is null) return;

        // Explicit profile config files are listed first, each with a FOUND or MISSING prefix.
        foreach (var config in profile.ConfigFiles)
        {
            var path = ResolveServerPath(server, config.Path);
            report.ConfigFiles.Add(File.Exists(path) ? $"FOUND: {path}" : $"MISSING: {path}");
        }

        foreach (var template in profile.ConfigTemplates)
        {
            var path = _host.ConfigTemplates.ResolvePath(server, template.FilePath);
            // Skips a template when an earlier line already ends with its path (ignoring case), so
            // a file named by both a config entry and a template appears once.
            if (report.ConfigFiles.Any(x => x.EndsWith(path, StringComparison.OrdinalIgnoreCase))) continue;
            report.ConfigFiles.Add(File.Exists(path) ? $"FOUND: {path}" : $"MISSING: {path}");
        }
    }

    private void AddLogDiagnostics(ServerInstance server, GameProfile? profile, CrashDiagnosticReport report)
    {
        if (profile is null) return;

        var logs = new List<string>();
        // A log path that names a file is taken as is. A directory is searched recursively, and
        // only the 8 most recently written log-like files from each directory are kept.
        foreach (var path in profile.LogPaths)
        {
            var resolved = ResolveServerPath(server, path);
            if (File.Exists(resolved)) logs.Add(resolved);
            else if (Directory.Exists(resolved))
            {
                logs.AddRange(Directory.EnumerateFiles(resolved, "*.*", SearchOption.AllDirectories)
                    .Where(IsLikelyLogFile)
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .Take(8));
            }
        }

        // Paths reached through more than one configured entry are listed once, compared
        // case-insensitively.
        foreach (var log in logs.Distinct(StringComparer.OrdinalIgnoreCase))
            report.LogFiles.Add(log);

        // The newest existing log across all entries is chosen. If there is none, LastLogLines
        // stays empty and the log-based fix cannot fire.
        var latest = logs.Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        if (latest is null) return;

        report.LastLogLines.Add($"Latest log: {latest}");
        report.LastLogLines.Add("");
        // Writes a header line with the log path, then a blank line, then the last 120 lines of
        // the log.
        report.LastLogLines.AddRange(ReadLastLines(latest, 120));
    }

    private void AddSuggestedFixes(CrashDiagnosticReport report)
    {
        if (!report.InstallPathExists) report.SuggestedFixes.Add("Create the install folder or reinstall the server.");
        if (!report.ExecutableExists) report.SuggestedFixes.Add("Run Smart Repair > Validate Server Files.");
        if (report.OperationBusy && !report.ProcessRunning) report.SuggestedFixes.Add("Run Smart Repair > Clear Busy State.");
        if (report.PortIssues.Count > 0) report.SuggestedFixes.Add("Check the configured ports and resolve conflicts.");
        if (report.BackupIssues.Any(issue => issue.Contains("missing", StringComparison.OrdinalIgnoreCase))) report.SuggestedFixes.Add("Create or repair backup folders.");
        if (report.LastLogLines.Any(line => line.Contains("error", StringComparison.OrdinalIgnoreCase) || line.Contains("exception", StringComparison.OrdinalIgnoreCase) || line.Contains("fatal", StringComparison.OrdinalIgnoreCase) || line.Contains("crash", StringComparison.OrdinalIgnoreCase))) report.SuggestedFixes.Add("Review the latest log for error/fatal/exception lines.");
        // A fallback used only when no other fix was suggested and the status text still says
        // running although no process is running.
        if (report.SuggestedFixes.Count == 0 && !report.ProcessRunning && report.Status.Contains("Running", StringComparison.OrdinalIgnoreCase)) report.SuggestedFixes.Add("Refresh server status or restart the server.");
    }

    private string ResolveExecutablePath(ServerInstance server, GameProfile? profile)
    {
        // Returns an empty path when there is no profile or no executable is configured.
        if (profile is null || string.IsNullOrWhiteSpace(profile.ServerExecutable)) return "";
        // After the {installPath} token is replaced, leading slashes are trimmed, so
        // "/bin/server.exe" becomes relative and is joined to the install path instead of being
        // treated as rooted.
        var raw = profile.ServerExecutable.Replace("{installPath}", server.InstallPath).TrimStart('\\', '/');
        return Path.IsPathRooted(raw) ? raw : Path.Combine(server.InstallPath, raw);
    }

    /// <summary>
    /// Expands %VAR% environment variables and the {installPath} token, then turns forward slashes
    /// into backslashes. A relative result is joined to the install path. GetFullPath normalises
    /// it, so "logs/../saves" under "C:\Srv" becomes "C:\Srv\saves".
    /// </summary>
    private static string ResolveServerPath(ServerInstance server, string path)
    {
        var expanded = Environment.ExpandEnvironmentVariables(path).Replace("{installPath}", server.InstallPath).Replace("/", "\\");
        return Path.IsPathRooted(expanded) ? Path.GetFullPath(expanded) : Path.GetFullPath(Path.Combine(server.InstallPath, expanded));
    }

    /// <summary>
    /// Returns the newest write time of a file or of any file beneath a directory. For an absent
    /// path or an empty directory it returns DateTime.MinValue.
    /// </summary>
    private static DateTime GetLatestWriteUtc(string path)
    {
        if (File.Exists(path)) return File.GetLastWriteTimeUtc(path);
        if (!Directory.Exists(path)) return DateTime.MinValue;
        return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max();
    }

    private static bool IsLikelyLogFile(string path)
    {
        string ext = Path.GetExtension(path);
        return ext.Equals(".log", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".txt", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".rpt", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".out", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Streams the file and keeps only the last maxLines lines. A read failure becomes a single
    /// explanatory line, so the report is still built.
    /// </summary>
    private static List<string> ReadLastLines(string path, int maxLines)
    {
        try { return File.ReadLines(path).TakeLast(maxLines).ToList(); }
        catch (Exception ex) { return ["Could not read log file: " + ex.Message]; }
    }

    private static void CopyLogFiles(CrashDiagnosticReport report, string folder)
    {
        var logsFolder = Path.Combine(folder, "logs");
        Directory.CreateDirectory(logsFolder);
        // Copies at most 10 listed logs that still exist, flattened into a single logs folder by
        // file name.
        foreach (var file in report.LogFiles.Where(File.Exists).Take(10))
            TryCopy(file, Path.Combine(logsFolder, Path.GetFileName(file)));
    }

    private static void CopyConfigFiles(CrashDiagnosticReport report, string folder)
    {
        var configFolder = Path.Combine(folder, "configs");
        Directory.CreateDirectory(configFolder);
        foreach (var configLine in report.ConfigFiles)
        {
            // Removes the status prefix to get the path back. Entries marked MISSING are copied
            // only if the file has appeared since the report was built.
            var path = configLine.Replace("FOUND:", "").Replace("MISSING:", "").Trim();
            if (File.Exists(path)) TryCopy(path, Path.Combine(configFolder, Path.GetFileName(path)));
        }
    }

    private static void TryCopy(string source, string target)
    {
        // A failed copy is ignored so that one locked or unreadable file does not abort the
        // export.
        try { File.Copy(source, target, true); } catch { }
    }

    /// <summary>
    /// Replaces every character that is invalid in a file name with '_', so "My:Server" becomes
    /// "My_Server". A blank result falls back to "server".
    /// </summary>
    private static string SafeFileName(string value)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
        return string.IsNullOrWhiteSpace(value) ? "server" : value.Trim();
    }
}
