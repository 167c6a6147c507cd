/*
 * Runs a scripted test of one game profile inside a fresh run folder and returns a report of named
 * steps. RunAsync builds a private data folder, repository, profile service and process service
 * around one generated test server. It then runs the steps in a fixed order through RunStepAsync,
 * which records a status, details and a duration for each. A failed flag carried from step to step
 * makes later steps record Skipped, and a running flag gates the network checks. The finally block
 * always stops a still-running server, writes the text and JSON reports, and deletes the run
 * folder unless asked to keep it.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVik.Models;
using ValnoVik.Services.GameTools;

namespace ValnoVik.Services;

/// <summary>
/// Runs a game profile's test on a throwaway server: a copy is installed into a folder of its own
/// under the test root, its configuration written, started, its ports, Steam query and RCON
/// checked, and stopped. The test server lives in a data folder of its own too, so it never
/// shows up in the server list. The report is saved as text and JSON under TestRoot\Reports.
/// </summary>
public sealed class GameProfileTestService
{
    /// <summary>
    /// Used only to write the profile under test into the run's profiles folder: indented, with
    /// enums written as their names.
    /// </summary>
    private static readonly JsonSerializerOptions ProfileJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Supplies the app's paths and settings. Here they are used only for the SteamCMD location and
    /// the port picker.
    /// </summary>
    private readonly AppHost _host;

    public GameProfileTestService(AppHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Only cancellation escapes a step; any other exception is recorded as that step failing, so a
    /// full report normally comes back. A cancelled run still stops the server and writes the
    /// report in the finally block before the exception leaves.
    /// </summary>
    public async Task<GameProfileTestReport> RunAsync(GameProfile profile, GameProfileTestOptions options, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(options);
        // Called before any option is read below.
        options.Normalize();

        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // Any character other than a letter, digit, '-', '_' or '.' becomes '_', so "my game/1"
        // yields "my_game_1". A blank gameId falls back to "profile".
        var safeId = string.Concat((string.IsNullOrWhiteSpace(profile.GameId) ? "profile" : profile.GameId)
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_'));
        // The timestamp plus six hex characters of a new GUID keeps two runs started in the same
        // second apart. The folder's own name also names the report files.
        var runFolder = Path.Combine(options.TestRoot, safeId + "-" + stamp + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        var report = new GameProfileTestReport
        {
            GameId = profile.GameId,
            DisplayName = profile.DisplayName,
            InstallProvider = GameInstallProvider.Normalize(profile.InstallProvider),
            SteamAppId = profile.SteamAppId,
            TestInstallPath = Path.Combine(runFolder, "server")
        };

        // Process output and steps can log from different threads, so the list is locked; progress
        // is reported outside the lock.
        void Log(string line)
        {
            lock (report.LogLines) report.LogLines.Add(line);
            progress?.Report(line);
        }

        // The test server's own data folder: its settings (the SteamCMD to use), the profile under
        // test and its event log.
        var paths = new AppPaths(Path.Combine(runFolder, "data"));
        paths.EnsureCreated();
        // Written before the profile service loads, so that service finds the profile under test
        // in the run's data folder.
        File.WriteAllText(Path.Combine(paths.Profiles, safeId + ".json"), JsonSerializer.Serialize(profile, ProfileJsonOptions));
        var repository = new JsonRepository(paths);
        repository.Load();
        // An explicit SteamCMD path in the options wins; otherwise the app's configured path is
        // used.
        repository.Settings.SteamCmdPath = string.IsNullOrWhiteSpace(options.SteamCmdPath) ? _host.Settings.SteamCmdPath : options.SteamCmdPath;
        var profiles = new GameProfileService(paths);
        profiles.Load();
        var events = new EventLogService(paths);
        var backups = new BackupService(paths, repository, profiles, events, new AlertNotificationService(paths.DataRoot));
        // SteamCMD itself, when it has to be downloaded, goes to the app's own SteamCMD folder.
        var installer = new GameServerInstallService(
            new SteamCmdService(_host.Paths, repository, events, backups),
            new MinecraftJavaServerInstallService(repository, events, backups),
            new ExternalServerInstallService(repository, events, backups));
        // Installer output goes into the report log as well.
        installer.OutputReceived += (_, line) => Log(line);
        var processes = new ServerProcessService(repository, profiles, events);
        // The per-game preparation runs as it does before any start in the app.
        processes.BeforeStartAsync = (server, _) =>
        {
            GameToolsHooks.BeforeStart(server);
            return Task.CompletedTask;
        };
        var output = new List<string>();
        var testServer = CreateTestServer(profile, options, report.TestInstallPath);
        // A line may carry this "[id] " prefix, which is removed so that markers and the report
        // see the game's own text.
        var outputPrefix = "[" + testServer.Id + "] ";
        // Output is also kept in its own locked list, because WaitForStartupAsync scans it for
        // markers while new lines keep arriving.
        processes.OutputReceived += (_, line) =>
        {
            var text = line.StartsWith(outputPrefix, StringComparison.Ordinal) ? line.Substring(outputPrefix.Length) : line;
            lock (output) output.Add(text);
            Log(text);
        };

        // failed stops install, start and the checks after an earlier failure. started is set only
        // once StartAsync has returned, so the stop step and cleanup know whether there is a
        // process to deal with.
        var failed = false;
        var started = false;
        try
        {
            // Errors fail the step and everything that depends on it, while warnings only lower it
            // to Warning. For example, one warning and no errors gives Warning with that one line
            // as details.
            await RunStepAsync(report, "Validate profile", Log, () =>
            {
                var issues = new GameProfileValidationService().ValidateAll([profile]).SelectMany(result => result.Issues).ToList();
                var errors = issues.Where(issue => issue.Severity == GameProfileValidationSeverity.Error).ToList();
                var warnings = issues.Where(issue => issue.Severity == GameProfileValidationSeverity.Warning).ToList();
                var details = string.Join(Environment.NewLine, issues.Select(issue => $"{issue.Severity}: {issue.Message}"));
                var status = errors.Count > 0 ? GameProfileTestStatus.Failed
                    : warnings.Count > 0 ? GameProfileTestStatus.Warning
                    : GameProfileTestStatus.Passed;
                return Task.FromResult((status, details.Length == 0 ? "No issues." : details));
            });
            // Steps[^1] is the step RunStepAsync has just added, so this reads the validation
            // result.
            failed = report.Steps[^1].Status == GameProfileTestStatus.Failed;

            await RunStepAsync(report, "Install test copy", Log, async () =>
            {
                if (failed) return Skipped();
                Directory.CreateDirectory(testServer.InstallPath);
                // With install turned off, the test runs against whatever is already in the
                // install path. The CreateDirectory above makes sure that path exists.
                if (!options.InstallTestCopy)
                {
                    return (GameProfileTestStatus.Skipped, "Not installed; the test uses the files already in " + testServer.InstallPath);
                }

                if (!GameInstallProvider.SupportsManagedInstall(profile))
                {
                    return (GameProfileTestStatus.Skipped, $"{profile.DisplayName} is installed by hand; copy the server files into {testServer.InstallPath} and run the test again with the install step off.");
                }

                // No pre-update backup is taken, since the copy is new.
                await installer.InstallOrUpdateAsync(testServer, profile, options.ValidateSteamFiles, createPreUpdateBackup: false, cancellationToken).ConfigureAwait(false);
                // The EULA file is written only when the option allows it and the profile is a
                // Minecraft Java server.
                if (options.AcceptMinecraftEula && GameInstallProvider.IsMinecraftJava(profile))
                {
                    File.WriteAllText(Path.Combine(testServer.InstallPath, "eula.txt"), "eula=true" + Environment.NewLine);
                }

                // A missing executable is noted in the details but leaves the step Passed.
                // Profiles that take their executable from PATH skip this file check.
                var executable = profiles.ResolveExecutable(profile, testServer);
                return (GameProfileTestStatus.Passed, $"Installed into {testServer.InstallPath} with {report.InstallProvider}."
                    + (profile.ExecutableFromPath || File.Exists(executable) ? string.Empty : Environment.NewLine + "The server executable was not laid down: " + executable));
            });
            failed |= report.Steps[^1].Status == GameProfileTestStatus.Failed;

            // This step's result is not added to failed, so a configuration file that was not
            // written does not stop the start step.
            await RunStepAsync(report, "Generate configuration", Log, () =>
            {
                if (failed) return Task.FromResult(Skipped());
                if (!options.GenerateConfiguration) return Task.FromResult((GameProfileTestStatus.Skipped, "Turned off for this run."));
                if (profile.ConfigTemplates.Count == 0) return Task.FromResult((GameProfileTestStatus.Skipped, "The profile has no config templates."));
                var configs = new ConfigTemplateService();
                var written = new List<string>();
                foreach (var template in profile.ConfigTemplates)
                {
                    // Loading and then saving the values writes each template's file for this
                    // server. The first template whose file does not exist afterwards ends the
                    // step as Failed.
                    configs.SaveValues(testServer, template, configs.LoadValues(testServer, template));
                    var file = configs.ResolvePath(testServer, template.FilePath);
                    if (!File.Exists(file)) return Task.FromResult((GameProfileTestStatus.Failed, $"{template.DisplayName} was not written: {file}"));
                    written.Add($"{template.DisplayName}: {file}");
                }

                return Task.FromResult((GameProfileTestStatus.Passed, string.Join(Environment.NewLine, written)));
            });

            await RunStepAsync(report, "Start server", Log, async () =>
            {
                if (failed) return Skipped();
                if (!options.StartServer) return (GameProfileTestStatus.Skipped, "Turned off for this run.");
                // If StartAsync throws, started stays false, and the stop step reports the server
                // as not running.
                await processes.StartAsync(testServer, cancellationToken).ConfigureAwait(false);
                started = true;
                return await WaitForStartupAsync(profile, options, processes, testServer, output, cancellationToken).ConfigureAwait(false);
            });
            failed |= report.Steps[^1].Status == GameProfileTestStatus.Failed;
            // Computed once, so the network checks below do not look again at whether the process
            // is still alive.
            var running = started && !failed && processes.IsRunning(testServer.Id);

            await RunStepAsync(report, "Verify ports", Log, () =>
            {
                // Reports Skipped after a failure, and otherwise "not running", which covers a
                // start that was turned off or a process that ended.
                if (!running) return Task.FromResult(failed ? Skipped() : NotStarted());
                if (!options.VerifyPorts) return Task.FromResult((GameProfileTestStatus.Skipped, "Turned off for this run."));
                if (testServer.Ports.Count == 0) return Task.FromResult((GameProfileTestStatus.Skipped, "The profile defines no ports."));
                // A port counts as open when the in-use check reports it taken for the protocol
                // the profile gives that port.
                var open = testServer.Ports.Where(port => IsPortOpen(profile, port.Key, port.Value)).Select(port => port.Key).ToList();
                var closed = testServer.Ports.Keys.Except(open, StringComparer.OrdinalIgnoreCase).ToList();
                var details = string.Join(Environment.NewLine, testServer.Ports.Select(port =>
                    $"{port.Key} {port.Value}/{ProtocolOf(profile, port.Key)}: {(open.Contains(port.Key) ? "open" : "not open")}"));
                // All ports open passes, none open fails, and a mix warns. For example, game and
                // query open with rcon closed gives Warning.
                var status = closed.Count == 0 ? GameProfileTestStatus.Passed
                    : open.Count == 0 ? GameProfileTestStatus.Failed
                    : GameProfileTestStatus.Warning;
                return Task.FromResult((status, details));
            });

            await RunStepAsync(report, "Steam query", Log, async () =>
            {
                if (!running) return failed ? Skipped() : NotStarted();
                if (!options.QueryServer) return (GameProfileTestStatus.Skipped, "Turned off for this run.");
                if (!profile.SupportsSteamQuery) return (GameProfileTestStatus.Skipped, "The profile has no Steam query endpoint.");
                var query = new SteamServerQueryService();
                // Up to three queries, sent back to back. An empty player text counts as no
                // answer, and the first non-empty one passes the step.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    var players = await query.GetPlayerTextAsync(testServer, cancellationToken).ConfigureAwait(false);
                    if (players.Length > 0) return (GameProfileTestStatus.Passed, "A2S_INFO answered; players " + players + ".");
                }

                return (GameProfileTestStatus.Failed, "The server did not answer A2S_INFO on its query port.");
            });

            await RunStepAsync(report, "RCON", Log, async () =>
            {
                if (!running) return failed ? Skipped() : NotStarted();
                if (!options.TestRcon) return (GameProfileTestStatus.Skipped, "Turned off for this run.");
                // Rcon.Enabled follows the profile's SupportsRconTest, as set in CreateTestServer.
                if (!testServer.Rcon.Enabled || testServer.Rcon.Port <= 0) return (GameProfileTestStatus.Skipped, "The profile has no RCON test or no rconPort.");
                try
                {
                    // Passes the plain password generated in CreateTestServer, read back from the
                    // server settings.
                    var result = await GameProtocolDispatcher.TestAsync(testServer.Rcon, testServer.GameId, testServer.Settings["rconPassword"], cancellationToken).ConfigureAwait(false);
                    return result.Success
                        ? (GameProfileTestStatus.Passed, result.Response)
                        : (GameProfileTestStatus.Warning, "RCON refused the test: " + result.Response);
                }
                catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    // The game may need its RCON password set in a way the profile does not give.
                    return (GameProfileTestStatus.Warning, "RCON did not answer: " + error.Message);
                }
            });

            await RunStepAsync(report, "Stop server", Log, async () =>
            {
                // A process that ended on its own after a good start fails here. One that ended
                // with an earlier failure is only reported as not running, so that failure is not
                // counted twice.
                if (!started) return NotStarted();
                if (!processes.IsRunning(testServer.Id)) return failed ? NotStarted() : (GameProfileTestStatus.Failed, "The server exited before it was stopped.");
                await processes.StopAsync(testServer, cancellationToken).ConfigureAwait(false);
                return processes.IsRunning(testServer.Id)
                    ? (GameProfileTestStatus.Failed, "The server is still running.")
                    : (GameProfileTestStatus.Passed, "Stopped.");
            });
        }
        finally
        {
            // Runs however the steps ended, including on cancellation. It uses
            // CancellationToken.None so the stop cannot be cancelled, and a stop error is only
            // logged so the report is still written.
            if (processes.IsRunning(testServer.Id))
            {
                try { await processes.StopAsync(testServer, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception error) { Log("Could not stop the test server: " + error.Message); }
            }

            // Disposed only after the final stop attempt above.
            processes.Dispose();
            report.CompletedUtc = DateTimeOffset.UtcNow;
            var reports = Path.Combine(options.TestRoot, "Reports");
            Directory.CreateDirectory(reports);
            // Reports sit in TestRoot\Reports, beside the run folders and not inside one, so
            // deleting the run folder keeps them.
            report.ReportTextPath = Path.Combine(reports, Path.GetFileName(runFolder) + ".txt");
            report.ReportJsonPath = Path.Combine(reports, Path.GetFileName(runFolder) + ".json");
            File.WriteAllText(report.ReportTextPath, report.BuildTextReport());
            File.WriteAllText(report.ReportJsonPath, report.BuildJsonReport());
            // Runs only after both reports are written. A locked or denied file leaves the folder
            // behind with a log line instead of failing the run.
            if (!options.KeepTestFiles)
            {
                try { Directory.Delete(runFolder, recursive: true); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Log("Test files were left in " + runFolder + ": " + error.Message); }
            }
        }

        return report;
    }

    /// <summary>
    /// Both helpers return Skipped; only their details tell a step skipped after a failure from one
    /// skipped because nothing is running.
    /// </summary>
    private static (GameProfileTestStatus, string) Skipped() => (GameProfileTestStatus.Skipped, "Skipped after an earlier failure.");

    private static (GameProfileTestStatus, string) NotStarted() => (GameProfileTestStatus.Skipped, "The server is not running.");

    /// <summary>
    /// Adds the step to the report before running it, so a step that throws still appears.
    /// Cancellation is recorded as Failed and rethrown to end the whole run, while any other
    /// exception becomes a Failed step and the run goes on. Duration and the closing log line are
    /// set in every case.
    /// </summary>
    private static async Task RunStepAsync(GameProfileTestReport report, string name, Action<string> log, Func<Task<(GameProfileTestStatus Status, string Details)>> run)
    {
        var step = new GameProfileTestStep { Name = name };
        report.Steps.Add(step);
        log($"== {name}");
        var watch = Stopwatch.StartNew();
        try
        {
            (step.Status, step.Details) = await run().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            step.Status = GameProfileTestStatus.Failed;
            step.Details = "Cancelled.";
            throw;
        }
        catch (Exception error)
        {
            step.Status = GameProfileTestStatus.Failed;
            step.Details = error.Message;
        }
        finally
        {
            step.Duration = watch.Elapsed;
            log($"== {name}: {step.Status}");
        }
    }

    /// <summary>
    /// A server as the setup wizard makes one: the profile's settings, free ports laid out as the
    /// profile's defaults, the first map, and a generated RCON password, which is also the admin
    /// password where the profile leaves that empty.
    /// </summary>
    private ServerInstance CreateTestServer(GameProfile profile, GameProfileTestOptions options, string installPath)
    {
        // Ports are chosen by the setup wizard's picker for this profile.
        var server = new ServerInstance
        {
            GameId = profile.GameId,
            Name = "Profile test - " + profile.DisplayName,
            InstallPath = installPath,
            Ports = new ServerSetupWizardService(_host).AutoPickPorts(profile)
        };
        // Profile defaults go in first, so the fixed values set after them overwrite any default
        // with the same key. Null defaults become empty strings.
        foreach (var pair in profile.DefaultSettings) server.Settings[pair.Key] = pair.Value ?? string.Empty;
        server.Settings["serverName"] = server.Name;
        server.Settings["bindIp"] = options.BindIp;
        server.Settings["publicIp"] = options.PublicIp;
        // TryAdd keeps a profile default when one exists and only fills a gap: a default
        // maxPlayers of 32 stays, and no default gives 16.
        server.Settings.TryAdd("password", string.Empty);
        server.Settings.TryAdd("maxPlayers", "16");
        var map = profile.Maps.FirstOrDefault();
        if (map is not null && !string.IsNullOrWhiteSpace(map.MapName)) server.Settings.TryAdd("mapName", map.MapName);
        // Sixteen hex characters from a new GUID, so each run gets its own password.
        var rconPassword = Guid.NewGuid().ToString("N").Substring(0, 16);
        server.Settings["rconPassword"] = rconPassword;
        // The profile's admin password is replaced only when it is missing or empty.
        if (!server.Settings.TryGetValue("adminPassword", out var adminPassword) || adminPassword.Length == 0) server.Settings["adminPassword"] = rconPassword;
        // A wildcard bind address cannot be connected to, so RCON targets loopback; any specific
        // address is used as given.
        var bind = options.BindIp is "0.0.0.0" or "::" ? "127.0.0.1" : options.BindIp;
        server.Rcon = new RconSettings
        {
            // On where the profile supports an RCON test, so that the start turns on what opens its
            // ports (Palworld's REST API), as it does for a user's server.
            Enabled = profile.SupportsRconTest,
            Host = bind,
            ProtectedPassword = SecretProtectionService.ProtectForStorage(rconPassword)
        };
        // Called last, once settings, ports and the password are in place.
        server.Rcon.Normalize(server);
        return server;
    }

    /// <summary>
    /// Waits for a success marker in the output, a fatal marker, the process ending, or the
    /// startup wait running out. A profile without success markers counts as started once all its
    /// ports are open, or when it is still running at the end of the wait.
    /// </summary>
    private static async Task<(GameProfileTestStatus, string)> WaitForStartupAsync(GameProfile profile, GameProfileTestOptions options, ServerProcessService processes, ServerInstance server, List<string> output, CancellationToken cancellationToken)
    {
        // The deadline is wall-clock UTC from now; cancellation ends the wait through Task.Delay.
        var deadline = DateTime.UtcNow.AddSeconds(options.StartupWaitSeconds);
        // Blank markers are dropped, since an empty string is found by IndexOf in every line.
        var success = profile.TestSuccessLogMarkers.Where(marker => !string.IsNullOrWhiteSpace(marker)).ToList();
        var fatal = profile.TestFatalLogMarkers.Where(marker => !string.IsNullOrWhiteSpace(marker)).ToList();
        // checkedLines counts the lines already scanned, so each pass looks only at new output.
        // Copying under the lock lets the matching run without holding it.
        var checkedLines = 0;
        while (true)
        {
            string[] lines;
            lock (output) lines = output.Skip(checkedLines).ToArray();
            checkedLines += lines.Length;
            foreach (var line in lines)
            {
                // Lines are judged in arrival order, and a fatal marker wins over a success marker
                // on the same line.
                var fatalMarker = fatal.FirstOrDefault(marker => line.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0);
                if (fatalMarker is not null) return (GameProfileTestStatus.Failed, "Fatal marker seen: " + line);
                var successMarker = success.FirstOrDefault(marker => line.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0);
                if (successMarker is not null) return (GameProfileTestStatus.Passed, "Started; marker seen: " + line);
            }

            // Checked after the scan, so a success marker printed just before the process ended
            // still counts.
            if (!processes.IsRunning(server.Id))
            {
                string last;
                // The last ten output lines are appended to show why it exited.
                lock (output) last = string.Join(Environment.NewLine, output.Skip(Math.Max(0, output.Count - 10)));
                return (GameProfileTestStatus.Failed, "The server exited during start-up." + (last.Length > 0 ? Environment.NewLine + last : string.Empty));
            }

            // Only profiles without success markers take this shortcut; when markers exist, open
            // ports are not enough.
            if (success.Count == 0 && server.Ports.Count > 0 && server.Ports.All(port => IsPortOpen(profile, port.Key, port.Value)))
            {
                return (GameProfileTestStatus.Passed, "Started; all ports are open.");
            }

            // At the deadline, a running server passes when the profile has no markers, but only
            // warns when its markers were never seen. For example, StartupWaitSeconds 120 gives
            // "Still running after 120 s."
            if (DateTime.UtcNow >= deadline)
            {
                return success.Count == 0
                    ? (GameProfileTestStatus.Passed, $"Still running after {options.StartupWaitSeconds} s.")
                    : (GameProfileTestStatus.Warning, $"Still running after {options.StartupWaitSeconds} s, but no success marker was seen ({string.Join(", ", success)}).");
            }

            // Polls every 250 ms.
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Looks up the profile's default port with the same key, ignoring case, then trims and
    /// upper-cases its protocol. A missing entry or a blank protocol gives UDP, and " tcp " gives
    /// TCP.
    /// </summary>
    private static string ProtocolOf(GameProfile profile, string key) =>
        profile.DefaultPorts.FirstOrDefault(port => port.Key.Equals(key, StringComparison.OrdinalIgnoreCase))?.Protocol?.Trim().ToUpperInvariant() is { Length: > 0 } protocol
            ? protocol
            : "UDP";

    /// <summary>
    /// Open here means that the wizard's in-use check reports the port taken for that protocol.
    /// </summary>
    private static bool IsPortOpen(GameProfile profile, string key, int port) =>
        ServerSetupWizardService.IsPortInUse(port, ProtocolOf(profile, key));
}
