/*
 * Guides the creation of a new game server as a fixed, ordered chain of steps, with progress saved
 * to a JSON file under the data root so a failed or cancelled run can resume. RunAsync walks
 * AllSteps in order, asks IsStepApplicable about each one, skips ids already in CompletedSteps,
 * and dispatches the rest to RunStepAsync. Every step reads and mutates one shared
 * ServerSetupState, which gathers Warnings, CompletedSteps, FailedStep and LastError and carries
 * the ServerInstance all steps work on. The state is saved after each step's outcome and deleted
 * only once the whole chain succeeds.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Guided first-server setup. Runs the pipeline
/// SteamCMD check -> install/update -> default config -> firewall rule ->
/// server entry -> optional UPnP mappings -> daily restart/backup schedule
/// -> optional Discord alerts -> optional start, with per-step progress and
/// resumable state so a failed install can be retried from the failing step.
/// </summary>
public sealed class ServerSetupWizardService
{
    private readonly AppHost _host;
    /// <summary>
    /// There is a single pending file, so only one wizard run is persisted at a time, and each save
    /// replaces the previous one.
    /// </summary>
    private readonly string _statePath;

    public ServerSetupWizardService(AppHost host)
    {
        _host = host;
        _statePath = Path.Combine(host.DataRoot, "setup-wizard", "pending.json");
    }

    // ------------------------------------------------------------ persistence
    public ServerSetupState? LoadPending()
    {
        // Reverses SavePending. Any read, parse or decrypt exception yields null, so callers
        // cannot tell a missing file from a broken one.
        try
        {
            if (!File.Exists(_statePath)) return null;
            var state = JsonSerializer.Deserialize<ServerSetupState>(File.ReadAllText(_statePath));
            if (state == null) return null;
            // The password is unprotected only when it carries the protected marker; a plain value
            // is kept as is. If unprotecting fails, the password becomes empty rather than failing
            // the load.
            if (ServerSecretSettings.IsProtected(state.Options.Password))
            {
                state.Options.Password = SecretProtectionService.TryUnprotectRawFromStorage(state.Options.Password, out var raw)
                    ? raw : string.Empty;
            }
            // Secret server settings are decrypted in place on the loaded server, with
            // state.Warnings passed along.
            ServerSecretSettings.DecryptInPlace(state.Server, state.Warnings);
            return state;
        }
        catch (Exception)
        {
            // A corrupt/stale pending file must not block starting a fresh setup.
            return null;
        }
    }

    public void SavePending(ServerSetupState state)
    {
        try
        {
            // The timestamp is set on the live state before the copy is made, so the caller's
            // object shows the attempted save time even if the write later fails.
            state.UpdatedUtc = DateTimeOffset.UtcNow;
            // Path.Combine put two folders in front of the file name, so the directory part is
            // never null here.
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            var options = new JsonSerializerOptions { WriteIndented = true };
            // Deep copy so protecting the admin password for disk storage never
            // mutates the in-memory setup (which the background task still uses).
            var json = JsonSerializer.Serialize(state, options);
            // A JSON round trip gives an independent object graph, so protecting values on the
            // copy cannot touch the live state.
            var copy = JsonSerializer.Deserialize<ServerSetupState>(json, options)!;
            copy.Options.Password = SecretProtectionService.ProtectRawForStorage(copy.Options.Password);
            // Settings may already carry protected secret values; never double-protect them.
            foreach (var key in copy.Server.Settings.Keys.ToList())
            {
                var value = copy.Server.Settings[key] ?? string.Empty;
                // Empty values and non-secret keys are written as they are. Only non-empty secret
                // values that lack the protected marker get protected.
                if (value.Length > 0 && ServerSecretSettings.IsSecretKey(key) && !ServerSecretSettings.IsProtected(value))
                {
                    copy.Server.Settings[key] = SecretProtectionService.ProtectRawForStorage(value);
                }
            }
            // The new content is written to a sibling temp file and then moved over the real file.
            // A crash mid-write therefore leaves the previous pending file intact instead of a
            // truncated one.
            var tmp = _statePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(copy, options));
            File.Move(tmp, _statePath, overwrite: true);
        }
        catch (Exception)
        {
            // State persistence is best-effort; the wizard keeps going in memory.
        }
    }

    public void ClearPending()
    {
        try
        {
            // Failures are ignored. A leftover file is offered again by LoadPending on the next
            // start.
            if (File.Exists(_statePath)) File.Delete(_statePath);
        }
        catch (Exception)
        {
        }
    }

    // ----------------------------------------------------------------- setup
    /// <summary>Default install folder: the app's servers root plus a sanitized server name.</summary>
    public string DefaultInstallPath(string name)
    {
        // A blank name becomes "Server", and the name is trimmed. Each invalid file-name character
        // is replaced by an underscore, so "My:Server?" becomes the folder "My_Server_".
        var safe = new string((string.IsNullOrWhiteSpace(name) ? "Server" : name.Trim())
            .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        return Path.Combine(_host.Settings.DefaultServersPath, safe);
    }

    /// <summary>
    /// Picks conflict-free ports for a game by shifting all of the profile's
    /// default ports by the same offset. Gaps between ports of the same game
    /// are preserved, and an offset past port 65535 is never suggested.
    /// </summary>
    public Dictionary<string, int> AutoPickPorts(GameProfile profile, string? ignoreServerId = null)
    {
        // Ports already configured on other servers count as taken. Passing ignoreServerId leaves
        // out the server being edited, so its own current ports do not block themselves.
        var used = new HashSet<int>(_host.Repository.Servers
            .Where(s => ignoreServerId is null || !s.Id.Equals(ignoreServerId, StringComparison.OrdinalIgnoreCase))
            .SelectMany(s => s.Ports.Values));
        // Profile entries with a zero or negative default port are not assigned, and they do not
        // appear in the result.
        var defaults = profile.DefaultPorts.Where(p => p.Port > 0).ToList();
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (defaults.Count == 0) return result;

        // Span is the width of the default layout. For ports 7777 and 7778 the span is 2 and the
        // step is 2. For 2456..2458 the span is 3 and the step is 10. For 27015..27030 the span is
        // 16 and the step is 17.
        var span = Math.Max(1, defaults.Max(p => p.Port) - defaults.Min(p => p.Port) + 1);
        // Each attempt moves the whole layout up by one "block" (span + gap).
        var step = span <= 2 ? 2 : span <= 10 ? 10 : span + 1;
        // At most 400 shifted layouts are tried. Attempt 0 tests the unshifted defaults.
        for (var attempt = 0; attempt < 400; attempt++)
        {
            var delta = attempt * step;
            // Shifting only moves upward, so the first layout that pushes any port past 65535 ends
            // the search. For example, with step 10 and a highest default of 65530, attempt 1
            // gives 65540 and stops.
            if (defaults.Any(p => p.Port + delta > 65535)) break;
            // A layout is accepted only if every shifted port is free of both other servers'
            // configuration and live OS listeners for that port's protocol.
            if (defaults.All(p => !used.Contains(p.Port + delta) && !IsPortInUse(p.Port + delta, p.Protocol)))
            {
                foreach (var p in defaults) result[p.Key] = p.Port + delta;
                return result;
            }
        }
        // No fully free block found; fall back to the defaults (the conflict scan flags them).
        foreach (var p in defaults) result[p.Key] = p.Port;
        return result;
    }

    /// <summary>Static port-conflict scan for the wizard's ports (ignores the server being created).</summary>
    public PortConflictScanResult CheckPorts(ServerSetupOptions options) =>
        _host.PortConflicts.ScanCandidate(null, options.Name, options.GameId, options.Ports);

    public static bool IsPortInUse(int port, string protocol)
    {
        try
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            // A blank protocol counts as UDP. "TCP" checks only TCP listeners and "BOTH" checks
            // both. Any other value, including "UDP" and combined forms such as "TCP/UDP", checks
            // only UDP because checkUdp falls back to !checkTcp.
            var proto = string.IsNullOrWhiteSpace(protocol) ? "UDP" : protocol.Trim().ToUpperInvariant();
            var checkTcp = proto is "TCP" or "BOTH";
            var checkUdp = proto is "UDP" or "BOTH" || !checkTcp;
            if (checkTcp && properties.GetActiveTcpListeners().Any(e => e.Port == port)) return true;
            // Only local listening sockets are inspected; a port held by a remote or
            // not-yet-started process is not seen.
            if (checkUdp && properties.GetActiveUdpListeners().Any(e => e.Port == port)) return true;
        }
        catch
        {
            // Best-effort.
        }
        // An exception from the network query is swallowed, so the port is reported as free.
        return false;
    }

    /// <summary>
    /// Human-readable description of how a profile gets its server files, for
    /// the wizard summary and install steps (SteamCMD, a download-manifest
    /// provider, or manual - the wizard never silently pretends a download ran).
    /// </summary>
    public static string InstallMethodDescription(GameProfile profile)
    {
        var provider = GameInstallProvider.Normalize(profile.InstallProvider);
        // The SteamCMD check runs first, giving text like "SteamCMD (app 123, needs a Steam
        // login)". Otherwise a managed provider yields its normalized name plus " download", and
        // anything else is described as manual.
        if (GameInstallProvider.IsSteamCmd(profile))
        {
            return $"SteamCMD (app {profile.SteamAppId}" +
                   (profile.SupportsAnonymousLogin ? ", anonymous" : ", needs a Steam login") + ")";
        }
        if (GameInstallProvider.SupportsManagedInstall(profile)) return provider + " download";
        return "Manual install (no automatic download for this game)";
    }

    /// <summary>
    /// Instructions shown on the wizard's install step for games without an
    /// automatic provider, and logged whenever SteamCMD/download stays manual.
    /// </summary>
    public static string ManualInstallGuidance(GameProfile profile, string installPath)
    {
        // The two fixed lines always appear. The executable and notes lines are added only when
        // those profile fields are non-blank, and all lines are joined with the platform newline.
        var lines = new List<string>
        {
            $"{profile.DisplayName} has no automatic download in its profile, so the install step was skipped.",
            "Copy or install the dedicated server files into: " + installPath
        };
        if (!string.IsNullOrWhiteSpace(profile.ServerExecutable))
        {
            lines.Add("The manager expects the server executable at: " + profile.ServerExecutable);
        }
        if (!string.IsNullOrWhiteSpace(profile.Notes))
        {
            lines.Add("Profile notes: " + profile.Notes.Trim());
        }
        lines.Add("Then use Server Details > Start, or Install / Update if you later switch the profile to a managed provider.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Builds the new server instance from the wizard's options.</summary>
    public ServerInstance BuildServer(ServerSetupOptions options, GameProfile profile)
    {
        var server = new ServerInstance
        {
            GameId = profile.GameId,
            Name = options.Name.Trim(),
            InstallPath = options.InstallPath.Trim(),
            AutoStart = options.AutoStart,
            Ports = new Dictionary<string, int>(options.Ports, StringComparer.OrdinalIgnoreCase),
            Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["serverName"] = options.Name.Trim(),
                ["password"] = options.Password,
                ["maxPlayers"] = Math.Max(1, options.MaxPlayers).ToString(),
                ["bindIp"] = "0.0.0.0",
                ["publicIp"] = ""
            },
            Schedule = new ScheduleSettings
            {
                // The wizard's own schedule (task chain) replaces the legacy daily restart.
                DailyRestartEnabled = false
            }
        };

        foreach (var pair in profile.DefaultSettings)
        {
            // Null default values are stored as empty strings so every settings value is non-null.
            if (!server.Settings.ContainsKey(pair.Key)) server.Settings[pair.Key] = pair.Value ?? string.Empty;
        }

        // Only the profile's first map is used; the wizard offers no map choice here.
        var selectedMap = profile.Maps.FirstOrDefault();
        if (selectedMap == null)
        {
            // TryAdd keeps any worldName or mapName that a profile default already supplied.
            server.Settings.TryAdd("worldName", "ElsatiaWorld");
            server.Settings.TryAdd("mapName", "ElsatiaWorld");
        }
        else
        {
            // From here on, map values are assigned unconditionally. They overwrite profile
            // defaults and wizard values for the same keys.
            server.Settings["SelectedMapId"] = selectedMap.Id;
            server.Settings["SelectedMapName"] = selectedMap.DisplayName;
            if (!string.IsNullOrWhiteSpace(selectedMap.MapName))
            {
                server.Settings["mapName"] = selectedMap.MapName;
                server.Settings["MapName"] = selectedMap.MapName;
                server.Settings["GameWorld"] = selectedMap.MapName;
            }
            // The save name falls back to the map's display name when no SaveName is set.
            var save = !string.IsNullOrWhiteSpace(selectedMap.SaveName) ? selectedMap.SaveName : selectedMap.DisplayName;
            if (!string.IsNullOrWhiteSpace(save))
            {
                server.Settings["worldName"] = save;
                server.Settings["SaveName"] = save;
                server.Settings["GameName"] = save;
            }
            // Map-specific settings are applied last, so they take precedence over every earlier
            // value, including wizard-entered keys.
            foreach (var pair in selectedMap.Settings) server.Settings[pair.Key] = pair.Value;
            foreach (var arg in selectedMap.ExtraLaunchArguments)
            {
                // Launch arguments are added only if not already present, compared
                // case-insensitively.
                if (!server.ExtraLaunchArguments.Contains(arg, StringComparer.OrdinalIgnoreCase))
                    server.ExtraLaunchArguments.Add(arg);
            }
        }

        // Limits are written only when the user opted in. A negative memory value becomes 0, and
        // the CPU percentage is clamped, so 150 becomes 100.
        if (options.ApplyResourceLimits)
        {
            server.Performance.MemoryLimitMb = Math.Max(0, options.MemoryLimitMb);
            server.Performance.CpuRateLimitPercent = Math.Clamp(options.CpuLimitPercent, 0, 100);
        }

        // Setting this flag makes later starts map the ports again, separately from the wizard's
        // one-off upnp step.
        server.PortForwarding.AutoMapOnStart = options.EnableUpnp;
        return server;
    }

    // ------------------------------------------------------------ run helpers
    public static readonly IReadOnlyList<ServerSetupStep> AllSteps = new List<ServerSetupStep>
    {
        new("steamcmd", "Prepare SteamCMD"),
        new("install", "Install server files"),
        new("config", "Apply default config"),
        new("firewall", "Windows Firewall rule"),
        new("create", "Create server entry"),
        new("upnp", "UPnP port forwarding"),
        new("schedule", "Daily restart + backup schedule"),
        new("discord", "Discord alerts"),
        new("start", "Start server")
    };

    /// <summary>Steps that apply to this setup run (skipped steps are reported as skipped).</summary>
    public bool IsStepApplicable(ServerSetupState state, GameProfile profile, string stepId)
    {
        var o = state.Options;
        // The "install" step applies for any provider whenever InstallFiles is set; a profile
        // without a managed download is handled inside the step itself. Firewall and UPnP need at
        // least one port, and unknown ids never apply.
        return stepId switch
        {
            "steamcmd" => o.InstallFiles && GameInstallProvider.IsSteamCmd(profile),
            "install" => o.InstallFiles,
            // Always applies: existing config files are kept; missing files get the profile's defaults.
            "config" => true,
            "firewall" => o.OpenFirewall && o.Ports.Count > 0,
            "create" => true,
            "upnp" => o.EnableUpnp && o.Ports.Count > 0,
            "schedule" => o.CreateSchedule,
            "discord" => o.EnableDiscordAlerts,
            "start" => o.StartWhenDone,
            _ => false
        };
    }

    /// <summary>
    /// Runs the applicable, not-yet-completed steps in order. `log` receives
    /// human-readable progress lines; `stepStatus` receives (stepId, status)
    /// with status Running/Done/Skipped/Failed/Cancelled. Throws on the first
    /// failing step (pending state keeps FailedStep for retry-from-failure).
    /// </summary>
    public async Task RunAsync(ServerSetupState state, Action<string> log,
        Action<string, string> stepStatus, CancellationToken cancellationToken)
    {
        // A missing profile throws before the output handlers are attached, so nothing is left
        // subscribed.
        var profile = _host.Profiles.Get(state.Options.GameId)
            ?? throw new InvalidOperationException("Game profile '" + state.Options.GameId + "' was not found.");
        var server = state.Server;
        // Installer and SteamCMD output is forwarded to the caller's log. These are host-wide
        // events, so any output they raise during the run reaches this log, and the finally block
        // detaches them.
        EventHandler<string> forward = (_, line) => log(line);
        _host.GameInstaller.OutputReceived += forward;
        _host.SteamCmd.OutputReceived += forward;
        try
        {
            foreach (var step in AllSteps)
            {
                // Cancellation is checked between steps as well as inside them.
                cancellationToken.ThrowIfCancellationRequested();
                // Applicability is checked before completion. A step that no longer applies under
                // the current options is reported Skipped even if it once finished.
                if (!IsStepApplicable(state, profile, step.Id)) { stepStatus(step.Id, "Skipped"); continue; }
                // On resume, steps recorded as completed are reported Done and are not run again.
                if (state.CompletedSteps.Contains(step.Id)) { stepStatus(step.Id, "Done"); continue; }

                stepStatus(step.Id, "Running");
                log("--- " + step.Title + " ---");
                try
                {
                    // A non-null note such as "Manual" or "3 file(s)" is shown as the step status
                    // instead of "Done".
                    var note = await RunStepAsync(step.Id, state, profile, server, log, cancellationToken).ConfigureAwait(false);
                    state.CompletedSteps.Add(step.Id);
                    state.FailedStep = null;
                    state.LastError = null;
                    stepStatus(step.Id, note ?? "Done");
                    // Saving after every success means a later failure resumes right after the
                    // last finished step.
                    SavePending(state);
                }
                catch (OperationCanceledException)
                {
                    stepStatus(step.Id, "Cancelled");
                    state.FailedStep = step.Id;
                    state.LastError = "Cancelled";
                    SavePending(state);
                    // Cancellation is rethrown unwrapped, unlike other failures, after FailedStep
                    // is recorded.
                    throw;
                }
                catch (Exception exception)
                {
                    state.FailedStep = step.Id;
                    state.LastError = exception.Message;
                    SavePending(state);
                    stepStatus(step.Id, "Failed");
                    log("ERROR in '" + step.Title + "': " + exception.Message);
                    // Only the SteamCMD and install steps get a hint derived from the exception
                    // text.
                    if (step.Id is "steamcmd" or "install")
                    {
                        var hint = TryInterpretSteamCmdError(exception.Message);
                        if (!string.IsNullOrWhiteSpace(hint)) log("Hint: " + hint);
                    }
                    // The wrapper carries the failing step, and the original exception is kept as
                    // its inner exception.
                    throw new ServerSetupStepException(step, exception);
                }
            }
            // The pending file is removed only after every step has passed. Any throw above leaves
            // it in place for a retry.
            ClearPending();
            log("Setup complete.");
        }
        finally
        {
            _host.GameInstaller.OutputReceived -= forward;
            _host.SteamCmd.OutputReceived -= forward;
        }
    }

    private async Task<string?> RunStepAsync(string stepId, ServerSetupState state, GameProfile profile,
        ServerInstance server, Action<string> log, CancellationToken ct)
    {
        // Returning null means plain "Done"; a string becomes the status text shown for the step.
        switch (stepId)
        {
            case "steamcmd":
                await _host.SteamCmd.EnsureInstalledAsync(ct).ConfigureAwait(false);
                log("SteamCMD is ready.");
                return null;
            case "install":
                // The folder is created even for manual installs, so the guidance points at a
                // directory that exists.
                Directory.CreateDirectory(server.InstallPath);
                // Without a managed provider, no download runs. The guidance is logged and kept as
                // a warning, and the step still counts as completed.
                if (!GameInstallProvider.SupportsManagedInstall(profile))
                {
                    var guidance = ManualInstallGuidance(profile, server.InstallPath);
                    log(guidance);
                    state.Warnings.Add(guidance);
                    return "Manual";
                }
                log($"Installing {profile.DisplayName} via {InstallMethodDescription(profile)} into {server.InstallPath}");
                await _host.GameInstaller.InstallOrUpdateAsync(server, profile, true, false, ct).ConfigureAwait(false);
                log("Install finished.");
                return null;
            case "config":
            {
                Directory.CreateDirectory(server.InstallPath);
                var written = 0;
                // Existing files are never overwritten. For a missing file, whatever LoadValues
                // returns for the template is saved as the new file.
                foreach (var template in profile.ConfigTemplates)
                {
                    try
                    {
                        var resolved = _host.ConfigTemplates.ResolvePath(server, template.FilePath);
                        if (File.Exists(resolved))
                        {
                            log("Keeping existing " + template.DisplayName + ": " + resolved);
                            continue;
                        }
                        _host.ConfigTemplates.SaveValues(server, template, _host.ConfigTemplates.LoadValues(server, template));
                        written++;
                        log("Wrote default " + template.DisplayName + ": " + resolved);
                    }
                    catch (Exception exception)
                    {
                        // A failing template is recorded as a warning and the loop continues, so
                        // one bad template does not fail the step.
                        state.Warnings.Add("Config '" + template.DisplayName + "': " + exception.Message);
                        log("Warning: could not write " + template.DisplayName + ": " + exception.Message);
                    }
                }
                if (profile.ConfigTemplates.Count == 0)
                {
                    log("This profile has no config templates; the installer's defaults are used.");
                }
                return written > 0 ? $"{written} file(s)" : "Defaults";
            }
            case "firewall":
                return await AddFirewallRulesAsync(server, profile, state, log, ct).ConfigureAwait(false);
            case "create":
                // The server is added only if its id is not already in the repository, so a retry
                // after a later failure does not create a duplicate entry.
                if (!_host.Repository.Servers.Any(s => s.Id.Equals(server.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    _host.Repository.UpsertServer(server);
                    await _host.SaveAsync().ConfigureAwait(false);
                }
                // The event and log line are written every time this step runs, including after a
                // retry.
                _host.Events.Add(server.Id, "Setup Wizard", $"Server '{server.Name}' created by the setup wizard ({profile.DisplayName}).", "Info");
                log("Server entry created: " + server.Name);
                return null;
            case "upnp":
                try
                {
                    var mappings = await _host.PortForwarding.MapAsync(server, ct).ConfigureAwait(false);
                    foreach (var mapping in mappings)
                    {
                        log($"UPnP {mapping.Request.Protocol} {mapping.Request.Port}: {(mapping.Success ? "OK" : "FAILED")} via {mapping.Method} - {mapping.Message}");
                    }
                    log("UPnP mappings will also be refreshed every time the server starts.");
                    // Each failed mapping is counted and reported as a warning, e.g. 2 failures
                    // give "2 failed". The step itself still succeeds.
                    var failed = mappings.Count(r => !r.Success);
                    if (failed > 0) state.Warnings.Add($"{failed} UPnP mapping(s) failed; forward those ports manually on your router.");
                    return failed == 0 ? "Mapped" : $"{failed} failed";
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // A missing/ignored UPnP gateway never kills the wizard.
                    var message = "UPnP mapping failed (" + exception.Message + "). Auto-map on start stays enabled; forward the ports manually if your router has no UPnP.";
                    state.Warnings.Add(message);
                    log("Warning: " + message);
                    return "Warning";
                }
            case "schedule":
                // RestartTime is validated inside BuildDefaultSchedule, which falls back to 04:00.
                var task = BuildDefaultSchedule(server, profile, state.Options.RestartTime);
                await new ScheduledTaskProfileService(_host).SaveProfileAsync(task).ConfigureAwait(false);
                log($"Created task chain '{task.Name}': {string.Join(" > ", task.Steps.Select(s => s.DisplayName))} daily at {task.TimeOfDay:hh\\:mm}.");
                return null;
            case "discord":
                // Without any webhook the alerts stay off, and the step ends with a warning
                // instead of a failure.
                var alertSettings = _host.Alerts.GetSettings();
                if (DiscordEventAlertService.GetWebhooks(alertSettings).Count == 0)
                {
                    var message = "Discord alerts were not enabled because no Discord webhook is configured. Add one under Discord Event Alerts.";
                    state.Warnings.Add(message);
                    log("Warning: " + message);
                    return "No webhook";
                }
                // These flags are global alert settings, so turning them on affects every server;
                // other alert flags are left as loaded.
                alertSettings.DiscordEventAlertsEnabled = true;
                alertSettings.DiscordNotifyCrash = true;
                alertSettings.DiscordNotifyUnexpectedStop = true;
                alertSettings.DiscordNotifyRestart = true;
                _host.Alerts.SaveSettings(alertSettings);
                _host.DiscordEvents.InvalidateSettings();
                log("Discord event alerts are on (crash, unexpected stop, restart). They apply to all servers.");
                return null;
            case "start":
                // The start runs through the shared operations runner under the label "Start
                // (Setup wizard)".
                await _host.Operations.RunAsync(server, "Start (Setup wizard)",
                    token => _host.Processes.StartAsync(server, token), ct).ConfigureAwait(false);
                log(server.Name + " started.");
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Daily task chain: for captured-console servers an optional in-game
    /// warning and world save, then stop, save-data-only backup, start.
    /// </summary>
    public static ScheduledTaskProfile BuildDefaultSchedule(ServerInstance server, GameProfile profile, string restartTime)
    {
        // Unparseable or out-of-day values fall back to 04:00. For example, "abc" fails to parse
        // and "-01:00" parses but is negative.
        if (!TimeSpan.TryParse(restartTime, out var timeOfDay) || timeOfDay < TimeSpan.Zero || timeOfDay >= TimeSpan.FromDays(1))
        {
            timeOfDay = new TimeSpan(4, 0, 0);
        }

        // Warning and save steps need console commands, so only captured-console profiles get
        // them.
        var hasCapturedConsole = string.Equals(profile.ProcessMode, "Captured", StringComparison.OrdinalIgnoreCase);
        var steps = new List<ScheduledTaskProfileStep>();
        // When both the broadcast and save commands exist, the chain has seven steps: warn, wait
        // 300 s, save, wait 15 s, stop, backup, start. Without them it is just stop, backup,
        // start.
        if (hasCapturedConsole && !string.IsNullOrWhiteSpace(profile.BroadcastCommandTemplate))
        {
            steps.Add(new ScheduledTaskProfileStep { Type = ScheduledTaskStepType.BroadcastMessage, Name = "Warn players", Value = "Server restarting in 5 minutes for daily maintenance." });
            steps.Add(new ScheduledTaskProfileStep { Type = ScheduledTaskStepType.WaitSeconds, Name = "Wait 5 minutes", Value = "300" });
        }
        if (hasCapturedConsole && !string.IsNullOrWhiteSpace(profile.SaveCommand))
        {
            steps.Add(new ScheduledTaskProfileStep { Type = ScheduledTaskStepType.SaveWorld, Name = "Save world" });
            steps.Add(new ScheduledTaskProfileStep { Type = ScheduledTaskStepType.WaitSeconds, Name = "Wait for save", Value = "15" });
        }
        steps.Add(new ScheduledTaskProfileStep { Type = ScheduledTaskStepType.StopServer, Name = "Stop server" });
        steps.Add(new ScheduledTaskProfileStep { Type = ScheduledTaskStepType.CreateBackup, Name = "Backup save data", Value = "SaveDataOnly" });
        steps.Add(new ScheduledTaskProfileStep { Type = ScheduledTaskStepType.StartServer, Name = "Start server" });

        return new ScheduledTaskProfile
        {
            Name = $"Daily restart + backup ({server.Name})",
            ServerId = server.Id,
            Enabled = true,
            ScheduleType = ScheduledTaskProfileScheduleType.DailyAtTime,
            TimeOfDay = timeOfDay,
            Steps = steps
        };
    }

    private static async Task<string?> AddFirewallRulesAsync(ServerInstance server, GameProfile profile,
        ServerSetupState state, Action<string> log, CancellationToken ct)
    {
        // Group by transport protocol so TCP+UDP ports share one rule per protocol.
        var groups = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase)
        {
            ["UDP"] = new(), ["TCP"] = new()
        };
        foreach (var (key, port) in server.Ports)
        {
            // Ports outside 1..65535 are left out of the firewall rules.
            if (port <= 0 || port > 65535) continue;
            // The protocol comes from the profile's default port with the same key, and defaults
            // to UDP when there is no match. For example, game=7777 UDP, query=7778 BOTH and
            // rcon=27015 TCP give UDP "7777,7778" and TCP "7778,27015".
            var protocol = profile.DefaultPorts.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase))?.Protocol?.Trim().ToUpperInvariant() ?? "UDP";
            if (protocol is "BOTH" or "TCP/UDP" or "UDP/TCP") { groups["UDP"].Add(port); groups["TCP"].Add(port); }
            else groups[protocol == "TCP" ? "TCP" : "UDP"].Add(port);
        }

        // Only letters, digits, space, hyphen, underscore and dot are kept, so the name cannot
        // contain a double quote that would end the quoted rule name on the command line.
        var baseName = new string(server.Name.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '.').ToArray()).Trim();
        // A name with no allowed characters falls back to the start of the server id.
        if (baseName.Length == 0) baseName = server.Id[..8];
        var commands = new List<string>();
        foreach (var (protocol, ports) in groups)
        {
            if (ports.Count == 0) continue;
            // Duplicate ports are removed and the rest sorted, so a port listed under two keys
            // appears once.
            var localPorts = string.Join(",", ports.Distinct().OrderBy(p => p));
            var ruleName = $"ValnoVik - {baseName} [{server.Id[..Math.Min(8, server.Id.Length)]}] ({protocol})";
            // The rule with the same name is deleted first, so rerunning the step replaces it
            // instead of adding duplicates. Its output is discarded because it fails whenever no
            // such rule exists.
            commands.Add($"netsh advfirewall firewall delete rule name=\"{ruleName}\" >nul 2>&1");
            commands.Add($"netsh advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol={protocol} localport={localPorts} profile=any");
            log($"Firewall: allow inbound {protocol} {localPorts} as \"{ruleName}\"");
        }
        // No rules were built, so nothing is started and no elevation prompt appears.
        if (commands.Count == 0) return "No ports";

        // Running as administrator with Verb needs UseShellExecute, so the output cannot be
        // captured and only the exit code is checked. The commands are joined with " & ", so each
        // one runs regardless of the previous one, and cmd's exit code reflects the last command.
        var startInfo = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c " + string.Join(" & ", commands),
            UseShellExecute = true,
            // One UAC prompt covers every rule in the batch.
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        try
        {
            log("Requesting administrator approval (UAC) to add the firewall rule...");
            // Process.Start can return null; that case is turned into an exception, which fails
            // the step.
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("netsh could not be started.");
            // Cancelling stops the wait only; the elevated process keeps running, and the
            // cancellation reaches RunAsync's handler.
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            if (process.ExitCode != 0)
            {
                var message = $"netsh returned exit code {process.ExitCode}; the firewall rule may not have been added.";
                state.Warnings.Add(message);
                log("Warning: " + message);
                return "Warning";
            }
            log("Firewall rule added.");
            return null;
        }
        catch (System.ComponentModel.Win32Exception win32) when (win32.NativeErrorCode == 1223)
        {
            // Treated as a warning, not a hard failure: the server can still
            // start, and Windows will show its own firewall prompt on first run.
            var message = "The elevation prompt was declined, so no firewall rule was added. Windows will ask to allow the server the first time it listens, or add the rule later.";
            // Native error 1223 is the cancelled-operation code raised when the elevation prompt
            // is declined. Other start failures propagate and fail the step.
            state.Warnings.Add(message);
            log("Warning: " + message);
            return "Declined";
        }
    }

    private static string? TryInterpretSteamCmdError(string message)
    {
        // Lowercasing makes every check case-insensitive. The checks run in order and the first
        // match wins, so a message mentioning both "login" and "network" gets the login hint.
        var lower = message.ToLowerInvariant();
        if (lower.Contains("disk") && lower.Contains("space"))
            return "Not enough disk space in the install folder. Free space or choose another folder, then Retry.";
        if (lower.Contains("no subscription") || lower.Contains("login"))
            return "This dedicated server needs a Steam account that owns it. Anonymous login is not enough for this game.";
        if (lower.Contains("timeout") || lower.Contains("network") || lower.Contains("connection"))
            return "Network problem talking to Steam. Check the connection, then Retry (SteamCMD resumes partial downloads).";
        if (lower.Contains("0x602") || lower.Contains("0x6"))
            return "SteamCMD update state error - Retry usually fixes it (downloads resume).";
        // Every path returns a non-empty hint, so RunAsync always logs one for the SteamCMD and
        // install steps.
        return "Retry resumes from this step; SteamCMD keeps partially downloaded files.";
    }
}
