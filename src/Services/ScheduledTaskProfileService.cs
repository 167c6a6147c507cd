/*
 * Stores scheduled task profiles as one indented JSON list in a single file and runs their steps
 * against servers from the host's repository. All file access goes through LoadProfilesNoLock and
 * SaveProfilesNoLock inside a lock on one shared object. Each public operation reloads the whole
 * file, changes it and writes it back, so nothing is cached between calls. RunDueProfilesAsync
 * fills in missing next-run times and picks the due profiles under the lock, then runs each one
 * through RunProfileAsync outside it. RunProfileAsync marks the profile running, runs its enabled
 * steps in order until the first failure, stores the last and next run times, clears the flag and
 * records an event.
 */
using ValnoVik.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValnoVik.Services;

public sealed class ScheduledTaskProfileService
{
    /// <summary>
    /// Enums are written by name, so stored values do not depend on the numeric order of enum
    /// members.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly AppHost _host;
    private readonly string _profilesPath;
    /// <summary>
    /// Guards every load-modify-save sequence on the profiles file. It is held only for synchronous
    /// file work and is released before any step runs.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Set by each load and checked by the next save. A save after a failed read throws, so an
    /// unreadable file is never replaced by the empty list the failed load returned.
    /// </summary>
    private bool _lastLoadFailed;

    public ScheduledTaskProfileService(AppHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _host.Paths.EnsureCreated();
        _profilesPath = _host.Paths.ScheduledTaskProfilesFile;
    }

    /// <summary>
    /// Returns a new list read from disk. Changing the returned objects changes nothing stored
    /// unless a profile is passed back to SaveProfileAsync.
    /// </summary>
    public List<ScheduledTaskProfile> GetProfiles()
    {
        lock (_lock)
        {
            return LoadProfilesNoLock();
        }
    }

    /// <summary>
    /// Matches the server id ignoring case and sorts by Name with the default string comparer.
    /// </summary>
    public List<ScheduledTaskProfile> GetProfilesForServer(string serverId)
    {
        return GetProfiles()
            .Where(profile => profile.ServerId.Equals(serverId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(profile => profile.Name)
            .ToList();
    }

    /// <summary>
    /// Inserts or replaces by id, ignoring case. The whole stored object is swapped for the
    /// caller's, including its IsRunning and LastRunUtc values.
    /// </summary>
    public async Task SaveProfileAsync(ScheduledTaskProfile profile)
    {
        lock (_lock)
        {
            var profiles = LoadProfilesNoLock();
            var index = profiles.FindIndex(existing => existing.Id.Equals(profile.Id, StringComparison.OrdinalIgnoreCase));

            // Any NextRunUtc the caller set is replaced. A disabled or ManualOnly profile gets
            // null here, so RunDueProfilesAsync never picks it.
            profile.NextRunUtc = CalculateNextRun(profile, DateTimeOffset.Now);

            if (index >= 0)
            {
                profiles[index] = profile;
            }
            else
            {
                profiles.Add(profile);
            }

            SaveProfilesNoLock(profiles);
        }

        await Task.CompletedTask;
    }

    public async Task DeleteProfileAsync(string profileId)
    {
        lock (_lock)
        {
            var profiles = LoadProfilesNoLock();
            // Removes every entry with a matching id. An unknown id rewrites the file unchanged.
            profiles = profiles
                .Where(profile => !profile.Id.Equals(profileId, StringComparison.OrdinalIgnoreCase))
                .ToList();

            SaveProfilesNoLock(profiles);
        }

        await Task.CompletedTask;
    }

    public async Task RunDueProfilesAsync(
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        List<ScheduledTaskProfile> dueProfiles;

        lock (_lock)
        {
            var now = DateTimeOffset.Now;
            var profiles = LoadProfilesNoLock();

            // Only profiles without a next-run time get one here, computed from now. For interval,
            // daily and weekly schedules the new time is later than now, so such a profile is not
            // due in this same pass. Disabled and manual profiles get null again.
            foreach (var profile in profiles)
            {
                if (profile.NextRunUtc is null)
                {
                    profile.NextRunUtc = CalculateNextRun(profile, now);
                }
            }

            // Writes even when nothing was filled in, and throws here if the load failed.
            SaveProfilesNoLock(profiles);

            // A profile still flagged IsRunning is skipped, so one run does not overlap itself.
            // The due test compares the stored time against the local now taken above.
            dueProfiles = profiles
                .Where(profile => profile.Enabled)
                .Where(profile => !profile.IsRunning)
                .Where(profile => profile.ScheduleType != ScheduledTaskProfileScheduleType.ManualOnly)
                .Where(profile => profile.NextRunUtc is not null && profile.NextRunUtc <= now)
                .ToList();
        }

        // Runs happen outside the lock, because steps can take minutes and file access must not
        // wait on them. Each profile is looked up again by id, so one deleted in the meantime
        // fails and is logged instead of running.
        foreach (var profile in dueProfiles)
        {
            // Cancellation between profiles stops the rest and propagates to the caller.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Only the id is passed, so the run works on the current stored copy. A profile
                // deleted since selection makes RunProfileAsync throw.
                await RunProfileAsync(profile.Id, log, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Step failures do not reach this catch, because RunProfileAsync reports them in
                // its result. This catch handles a missing profile or server, or a failed read or
                // write. The next run is pushed forward so the profile is not due again on the
                // very next pass.
                log?.Invoke($"Scheduled task failed: {profile.Name}. {exception.Message}");

                lock (_lock)
                {
                    var profiles = LoadProfilesNoLock();
                    var stored = profiles.FirstOrDefault(existing =>
                        existing.Id.Equals(profile.Id, StringComparison.OrdinalIgnoreCase));

                    // A profile deleted in the meantime has nothing left to update.
                    if (stored is not null)
                    {
                        stored.NextRunUtc = CalculateNextRun(stored, DateTimeOffset.Now);
                        SaveProfilesNoLock(profiles);
                    }
                }
            }
        }
    }

    public async Task<ScheduledTaskProfileRunResult> RunProfileAsync(
        string profileId,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        // The running flag is stored before any other work, which keeps RunDueProfilesAsync from
        // picking this profile while it runs. The returned object is a fresh copy loaded from
        // disk.
        var profile = MarkRunning(profileId, isRunning: true)
            ?? throw new InvalidOperationException("Scheduled task profile was not found.");

        string? lastFailure = null;
        // Used only by the outer catch. If the server lookup fails there is no server object, so
        // an empty ServerId is reported under "system".
        var eventServerId = string.IsNullOrWhiteSpace(profile.ServerId) ? "system" : profile.ServerId;

        try
        {
            var server = _host.Repository.Servers.FirstOrDefault(s =>
                s.Id.Equals(profile.ServerId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Scheduled task server was not found.");

            log?.Invoke($"Scheduled task started: {profile.Name} -> {server.Name}");

            var result = new ScheduledTaskProfileRunResult();

            // Disabled steps are skipped and not counted in StepCount.
            foreach (var step in profile.Steps.Where(step => step.Enabled))
            {
                cancellationToken.ThrowIfCancellationRequested();

                result.StepCount++;
                log?.Invoke($"> {step.DisplayName}");

                // This catch also takes an OperationCanceledException thrown inside a step.
                // Cancellation during a step therefore ends the loop as a failed step and does not
                // propagate.
                try
                {
                    await RunStepAsync(server, step, log, cancellationToken);
                    result.AddInfo($"OK: {step.DisplayName}");
                    log?.Invoke("OK");
                }
                catch (Exception exception)
                {
                    result.AddFailure($"{step.DisplayName}: {exception.Message}");
                    lastFailure = $"{step.DisplayName}: {exception.Message}";
                    log?.Invoke($"FAILED: {exception.Message}");
                    // The first failing step stops all later steps. The exception is not rethrown,
                    // so the run times are still saved and the result is returned.
                    break;
                }

                // The blank separator line is logged only after a step that succeeded.
                log?.Invoke(string.Empty);
            }

            // LastRunUtc is set even when a step failed. The next run is computed after it, so
            // interval schedules count from this run: with a 6 hour interval and a run ending at
            // 14:05 local time, the next run is 20:05.
            profile.LastRunUtc = DateTimeOffset.UtcNow;
            profile.NextRunUtc = CalculateNextRun(profile, DateTimeOffset.Now);
            // Replaces the stored entry with this copy, which was loaded before the steps ran. Any
            // profile edits saved during the run are overwritten. If the profile was deleted
            // meanwhile, nothing is written.
            SaveUpdatedProfile(profile, isRunning: false);

            log?.Invoke(result.Success
                ? $"Scheduled task completed: {profile.Name}"
                : $"Scheduled task failed: {profile.Name}");

            // Trim drops the trailing space from the failure text when lastFailure is null.
            _host.Events.Add(
                server.Id,
                "ScheduledTask",
                result.Success
                    ? $"Scheduled task completed: {profile.Name} ({result.StepCount} step(s))."
                    : $"Scheduled task failed: {profile.Name}. {lastFailure}".Trim(),
                result.Success ? "Info" : "Error");

            return result;
        }
        catch (Exception exception)
        {
            // Clears the running flag for any exception, including cancellation. Without this the
            // profile would stay flagged and RunDueProfilesAsync would skip it.
            MarkRunning(profileId, isRunning: false);

            // Cancellation is rethrown without recording an error event.
            if (exception is not OperationCanceledException)
            {
                _host.Events.Add(
                    eventServerId,
                    "ScheduledTask",
                    $"Scheduled task failed: {profile.Name}. {exception.Message}",
                    "Error");
            }

            throw;
        }
    }

    private async Task RunStepAsync(
        ServerInstance server,
        ScheduledTaskProfileStep step,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // Each case awaits one service call. An unknown type throws NotSupportedException, which
        // RunProfileAsync records as a failed step.
        switch (step.Type)
        {
            case ScheduledTaskStepType.CreateConfigSnapshot:
                await CreateConfigSnapshotAsync(server, step, cancellationToken);
                break;

            case ScheduledTaskStepType.SendConsoleCommand:
                await SendConsoleCommandAsync(server, step, cancellationToken);
                break;

            case ScheduledTaskStepType.BroadcastRestartWarnings:
                await BroadcastRestartWarningsAsync(server, step, log, cancellationToken);
                break;

            case ScheduledTaskStepType.WaitSeconds:
                await WaitSecondsAsync(step, cancellationToken);
                break;

            case ScheduledTaskStepType.StopServer:
                await _host.Processes.StopAsync(server, cancellationToken);
                break;

            case ScheduledTaskStepType.StartServer:
                await _host.Processes.StartAsync(server, cancellationToken);
                break;

            case ScheduledTaskStepType.RestartServer:
                // A restart is a stop, a fixed 10 second pause, then a start. Cancellation during
                // the pause leaves the server stopped.
                await _host.Processes.StopAsync(server, cancellationToken);
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                await _host.Processes.StartAsync(server, cancellationToken);
                break;

            case ScheduledTaskStepType.UpdateServer:
                await UpdateServerAsync(server, cancellationToken);
                break;

            case ScheduledTaskStepType.UpdateWorkshopMods:
                await UpdateWorkshopModsAsync(server, log, cancellationToken);
                break;

            case ScheduledTaskStepType.ApplyWorkshopInstallRules:
                await ApplyWorkshopInstallRulesAsync(server, log, cancellationToken);
                break;

            case ScheduledTaskStepType.RunPreflight:
                RunPreflight(server);
                break;

            case ScheduledTaskStepType.BroadcastMessage:
                // The raw step value is passed as the broadcast text, without trimming or a check
                // for empty text.
                await new ServerBroadcastWarningService(_host).SendBroadcastNowAsync(server, step.Value, log, cancellationToken);
                break;

            case ScheduledTaskStepType.SaveWorld:
                await SaveWorldAsync(server, step, log);
                break;

            case ScheduledTaskStepType.CreateBackup:
                await CreateBackupAsync(server, step, log, cancellationToken);
                break;

            case ScheduledTaskStepType.CustomCommand:
                // Custom commands use the same path as console commands, so an empty value fails
                // the step the same way.
                await SendConsoleCommandAsync(server, step, cancellationToken);
                break;

            case ScheduledTaskStepType.UpdateMods:
                await new ModManagerService(_host).UpdateAllAsync(server, log, cancellationToken);
                break;

            default:
                throw new NotSupportedException($"Unsupported scheduled task step: {step.Type}");
        }
    }

    private async Task BroadcastRestartWarningsAsync(
        ServerInstance server,
        ScheduledTaskProfileStep step,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // Defaults to 900 seconds when Value is not an integer. After clamping, "5" becomes 30,
        // "10000" becomes 7200 and an empty value stays 900.
        var delaySeconds = 900;

        if (int.TryParse(step.Value, out var parsedDelay))
        {
            delaySeconds = parsedDelay;
        }

        delaySeconds = Math.Clamp(delaySeconds, 30, 7200);

        var warningService = new ServerBroadcastWarningService(_host);
        await warningService.SendRestartWarningsAsync(server, delaySeconds, log, cancellationToken);
    }

    private async Task SaveWorldAsync(ServerInstance server, ScheduledTaskProfileStep step, Action<string>? log)
    {
        // Fallback order: the trimmed step value, then the game profile's SaveCommand, then
        // "save".
        var saveCommand = step.Value?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(saveCommand))
        {
            var profile = _host.Profiles.Get(server.GameId);
            saveCommand = string.IsNullOrWhiteSpace(profile?.SaveCommand) ? "save" : profile.SaveCommand.Trim();
        }

        // A stopped server is not treated as a failure, so the step still counts as OK.
        if (!_host.Processes.IsRunning(server.Id))
        {
            log?.Invoke("Server is not running; save skipped.");
            return;
        }

        log?.Invoke($"Sending save command: {saveCommand}");
        // No cancellation token is passed to the command send.
        await _host.Processes.SendCommandAsync(server.Id, saveCommand);
    }

    private async Task CreateBackupAsync(
        ServerInstance server,
        ScheduledTaskProfileStep step,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // Value is parsed as a BackupScope ignoring case, and numeric text is also accepted by
        // Enum.TryParse. Otherwise the server policy's automatic scope is used, and SaveDataOnly
        // if there is no policy.
        var scope = Enum.TryParse<BackupScope>(step.Value?.Trim(), true, out var parsedScope)
            ? parsedScope
            : server.BackupPolicy?.AutomaticBackupScope ?? BackupScope.SaveDataOnly;

        var result = await _host.Backups.CreateBackupAsync(
            server,
            scope,
            BackupTrigger.Scheduled,
            cancellationToken);

        log?.Invoke($"Backup created ({scope}): {result}");
    }

    private async Task CreateConfigSnapshotAsync(
        ServerInstance server,
        ScheduledTaskProfileStep step,
        CancellationToken cancellationToken)
    {
        var service = new ConfigSnapshotService(_host);

        // A default name uses local time to the minute, so two snapshots in the same minute get
        // the same name.
        var name = string.IsNullOrWhiteSpace(step.Value)
            ? $"Scheduled Snapshot - {DateTime.Now:yyyy-MM-dd HHmm}"
            : step.Value;

        await service.CreateSnapshotAsync(
            server,
            name,
            $"Created by scheduled task step: {step.DisplayName}",
            cancellationToken);
    }

    private async Task SendConsoleCommandAsync(
        ServerInstance server,
        ScheduledTaskProfileStep step,
        CancellationToken cancellationToken)
    {
        // A missing command throws, which fails the step and stops the rest of the profile.
        if (string.IsNullOrWhiteSpace(step.Value))
        {
            throw new InvalidOperationException("Console command is missing.");
        }

        await _host.Processes.SendCommandAsync(server.Id, step.Value);
        await Task.CompletedTask;
    }

    private static async Task WaitSecondsAsync(
        ScheduledTaskProfileStep step,
        CancellationToken cancellationToken)
    {
        // Defaults to 10 seconds, then clamps to 1 to 3600: "0" waits 1 second and "7200" waits
        // 3600.
        if (!int.TryParse(step.Value, out var seconds))
        {
            seconds = 10;
        }

        seconds = Math.Clamp(seconds, 1, 3600);

        await Task.Delay(TimeSpan.FromSeconds(seconds), cancellationToken);
    }

    private async Task UpdateServerAsync(ServerInstance server, CancellationToken cancellationToken)
    {
        var profile = _host.Profiles.Get(server.GameId);
        // A missing game profile throws before the installer is called, so no update event is
        // recorded.
        if (profile is null)
        {
            throw new InvalidOperationException($"Game profile was not found for: {server.GameId}");
        }

        await _host.GameInstaller.InstallOrUpdateAsync(server, profile, true, cancellationToken);

        _host.Events.Add(
            server.Id,
            "Update",
            "Dedicated server update applied (scheduled task, SteamCMD update + validate finished).");
    }

    private async Task UpdateWorkshopModsAsync(
        ServerInstance server,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        var service = new ServerWorkshopModService(_host);
        await service.UpdateEnabledModsAsync(server, log, cancellationToken);
    }

    private async Task ApplyWorkshopInstallRulesAsync(
        ServerInstance server,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        var service = new ServerWorkshopInstallRuleService(_host);
        var result = await service.ApplyEnabledModsAsync(server, log, cancellationToken);

        // Turns a failed result into an exception so RunProfileAsync records the step as failed.
        if (!result.Success)
        {
            throw new InvalidOperationException($"Install rules failed. Failures: {result.FailedRuleCount}");
        }
    }

    private void RunPreflight(ServerInstance server)
    {
        var preflight = new ServerPreflightService(_host);
        var result = preflight.Check(server);

        if (!result.CanStart)
        {
            // Only blocking items are listed; non-blocking items do not appear in the message.
            var messages = string.Join(
                Environment.NewLine,
                result.Items
                    .Where(item => item.IsBlocking)
                    .Select(item => $"{item.Name}: {item.Message}"));

            throw new InvalidOperationException($"Preflight failed.{Environment.NewLine}{messages}");
        }
    }

    /// <summary>
    /// Returns null without writing when the id is missing, otherwise the loaded object with the
    /// flag stored.
    /// </summary>
    private ScheduledTaskProfile? MarkRunning(string profileId, bool isRunning)
    {
        lock (_lock)
        {
            var profiles = LoadProfilesNoLock();
            var profile = profiles.FirstOrDefault(existing =>
                existing.Id.Equals(profileId, StringComparison.OrdinalIgnoreCase));

            if (profile is null)
            {
                return null;
            }

            profile.IsRunning = isRunning;
            SaveProfilesNoLock(profiles);

            return profile;
        }
    }

    private void SaveUpdatedProfile(ScheduledTaskProfile updatedProfile, bool isRunning)
    {
        lock (_lock)
        {
            var profiles = LoadProfilesNoLock();
            var index = profiles.FindIndex(existing =>
                existing.Id.Equals(updatedProfile.Id, StringComparison.OrdinalIgnoreCase));

            // A profile deleted during the run is not restored.
            if (index < 0)
            {
                return;
            }

            updatedProfile.IsRunning = isRunning;
            profiles[index] = updatedProfile;
            SaveProfilesNoLock(profiles);
        }
    }

    private List<ScheduledTaskProfile> LoadProfilesNoLock()
    {
        // Reset first so each save reflects only the most recent load.
        _lastLoadFailed = false;
        try
        {
            // A missing or blank file counts as an empty list and not a failure, so the first save
            // can create the file.
            if (!File.Exists(_profilesPath))
            {
                return [];
            }

            var json = File.ReadAllText(_profilesPath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return [];
            }

            // A JSON literal null also gives an empty list. Any read or parse exception falls to
            // the catch, sets the flag and makes the next save throw.
            return JsonSerializer.Deserialize<List<ScheduledTaskProfile>>(json, JsonOptions) ?? [];
        }
        catch
        {
            _lastLoadFailed = true;
            return [];
        }
    }

    private void SaveProfilesNoLock(List<ScheduledTaskProfile> profiles)
    {
        // Callers see this exception inside their locked section, and nothing is written.
        if (_lastLoadFailed)
        {
            throw new InvalidOperationException("Scheduled task profiles could not be read, so they were not saved.");
        }

        var json = JsonSerializer.Serialize(profiles, JsonOptions);
        // The whole file is rewritten with the full list each time.
        File.WriteAllText(_profilesPath, json);
    }

    /// <summary>
    /// fromLocal is a local-time now. A disabled profile or an unknown schedule type gets null.
    /// </summary>
    private static DateTimeOffset? CalculateNextRun(ScheduledTaskProfile profile, DateTimeOffset fromLocal)
    {
        if (!profile.Enabled)
        {
            return null;
        }

        return profile.ScheduleType switch
        {
            ScheduledTaskProfileScheduleType.ManualOnly => null,
            ScheduledTaskProfileScheduleType.EveryXHours => CalculateNextIntervalRun(profile, fromLocal),
            ScheduledTaskProfileScheduleType.DailyAtTime => CalculateNextDailyRun(profile, fromLocal),
            ScheduledTaskProfileScheduleType.WeeklyAtTime => CalculateNextWeeklyRun(profile, fromLocal),
            ScheduledTaskProfileScheduleType.Cron => CalculateNextCronRun(profile, fromLocal),
            _ => null
        };
    }

    private static DateTimeOffset? CalculateNextCronRun(ScheduledTaskProfile profile, DateTimeOffset fromLocal)
    {
        // An invalid or empty cron expression gives null. The profile is then never due, and
        // RunDueProfilesAsync tries again on each pass.
        if (!CronSchedule.TryParse(profile.CronExpression, out var cronSchedule, out _) || cronSchedule is null)
        {
            return null;
        }

        var next = cronSchedule.GetNextOccurrence(fromLocal.LocalDateTime);
        if (next is null)
        {
            return null;
        }

        // The occurrence is treated as local wall time and given the local UTC offset for that
        // moment.
        var localNext = DateTime.SpecifyKind(next.Value, DateTimeKind.Local);
        var offset = TimeZoneInfo.Local.GetUtcOffset(localNext);
        return new DateTimeOffset(localNext, offset);
    }

    private static DateTimeOffset CalculateNextIntervalRun(ScheduledTaskProfile profile, DateTimeOffset fromLocal)
    {
        // Interval hours are clamped to 1 to 720, so 0 becomes 1 and 1000 becomes 720.
        var intervalHours = Math.Clamp(profile.IntervalHours, 1, 720);

        // A profile that has never run becomes due one interval after now.
        if (profile.LastRunUtc is null)
        {
            return fromLocal.AddHours(intervalHours);
        }

        var lastRunLocal = profile.LastRunUtc.Value.ToLocalTime();
        var next = lastRunLocal.AddHours(intervalHours);

        // Steps forward from the last run to the first slot strictly after now. With a last run at
        // 02:00, an interval of 6 and now at 15:00, the slots are 08:00, 14:00 and 20:00, so 20:00
        // is returned.
        while (next <= fromLocal)
        {
            next = next.AddHours(intervalHours);
        }

        return next;
    }

    private static DateTimeOffset CalculateNextDailyRun(ScheduledTaskProfile profile, DateTimeOffset fromLocal)
    {
        var date = fromLocal.Date;
        // TimeOfDay is added to the midnight of fromLocal's date and given fromLocal's offset.
        var candidate = date + profile.TimeOfDay;
        var candidateOffset = new DateTimeOffset(candidate, fromLocal.Offset);

        // A time equal to now counts as passed. With TimeOfDay 03:00 and now at 10:00, the result
        // is 03:00 tomorrow; with now at 02:00, it is 03:00 today.
        if (candidateOffset <= fromLocal)
        {
            candidateOffset = candidateOffset.AddDays(1);
        }

        return candidateOffset;
    }

    private static DateTimeOffset CalculateNextWeeklyRun(ScheduledTaskProfile profile, DateTimeOffset fromLocal)
    {
        var today = fromLocal.Date;
        var todayCandidate = today + profile.TimeOfDay;

        // Days ahead to the target weekday, from 0 to 6. For a Monday target on a Friday, (1 - 5 +
        // 7) % 7 gives 3.
        var daysUntilTarget = ((int)profile.DayOfWeek - (int)fromLocal.DayOfWeek + 7) % 7;
        // If today is the target day but the time has passed or is now, the run moves a full week
        // ahead.
        if (daysUntilTarget == 0 && new DateTimeOffset(todayCandidate, fromLocal.Offset) <= fromLocal)
        {
            daysUntilTarget = 7;
        }

        var candidate = todayCandidate.AddDays(daysUntilTarget);

        // Today's offset is carried to the target date unchanged.
        return new DateTimeOffset(candidate, fromLocal.Offset);
    }
}
