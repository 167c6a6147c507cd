/*
 * Schedules and runs per-server maintenance plans, keeping the plans and the run history as JSON
 * lists on disk. A timer calls CheckDuePlansSafeAsync, which starts each enabled, idle plan whose
 * NextRunUtc has passed through RunPlanAsync. RunNowAsync enters the same path for manual runs.
 * RunPlanAsync registers a cancellation source in _running, writes a history entry and hands
 * ExecutePlanAsync to the host's operation runner, then records the outcome and computes the next
 * run. ExecutePlanAsync may postpone for quiet hours or online players; otherwise it warns
 * players, stops the server, backs up, updates, restarts and health-checks, and restores the
 * backup on failure when the plan asks for rollback. Every file read-modify-write happens under
 * _fileLock, and the timer does nothing until Start has been called.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Runs fully automated maintenance plans: player-aware postponement, warnings, backup,
/// update, restart, health validation, logging, and optional rollback.
/// </summary>
public sealed class MaintenanceService : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names. Enums are written as their names rather than
    /// numbers, and case-insensitive reading accepts either casing in hand-edited files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly AppHost _host;
    private readonly string _plansPath;
    private readonly string _historyPath;
    /// <summary>
    /// Guards every load-modify-save of both the plans file and the history file, so two updates
    /// inside this instance cannot interleave and lose each other's changes.
    /// </summary>
    private readonly object _fileLock = new();
    /// <summary>
    /// Single slot taken with a zero timeout, so a timer tick that arrives while a due check is
    /// still in progress is skipped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _dueCheckGate = new(1, 1);
    /// <summary>
    /// Cancellation sources of plans currently executing, keyed by plan Id without regard to case,
    /// to match the Id comparisons used on stored plans. Cancel, IsRunning and DeletePlanAsync
    /// treat the presence of a key as running.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _running =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Threading.Timer _timer;
    private readonly SteamServerQueryService _playerQuery = new();
    /// <summary>
    /// _started is set once by Start. _disposed is set by Dispose, after which Start and
    /// RunPlanAsync throw.
    /// </summary>
    private bool _started;
    private bool _disposed;

    /// <summary>
    /// Raised synchronously from Report on whatever thread is running the plan, so handlers run on
    /// that thread.
    /// </summary>
    public event EventHandler<MaintenanceProgressEventArgs>? ProgressChanged;
    public event EventHandler? PlansChanged;

    public MaintenanceService(AppHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _plansPath = host.Paths.MaintenancePlansFile;
        _historyPath = host.Paths.MaintenanceHistoryFile;
        // Created stopped, with infinite due time and period, and armed by Start. The callback
        // discards the returned task, so CheckDuePlansSafeAsync has to catch its own errors.
        _timer = new System.Threading.Timer(_ => _ = CheckDuePlansSafeAsync(), null,
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Start()
    {
        ThrowIfDisposed();
        // A second call does nothing.
        if (_started)
            return;

        _started = true;
        // Clears stale running flags and fills missing next-run times before the first tick reads
        // the plans.
        NormalizeStoredPlans();
        // The first due check comes 10 seconds after start and then every 30 seconds, so a plan
        // can fire up to about 30 seconds after its NextRunUtc.
        _timer.Change(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30));
    }

    public IReadOnlyList<MaintenancePlan> GetPlans()
    {
        lock (_fileLock)
        {
            // Reloads from disk on every call. Plans without a next run, such as disabled or
            // manual-only ones, sort last through MaxValue, with ties broken by name.
            return LoadPlansNoLock()
                .OrderBy(plan => plan.NextRunUtc ?? DateTimeOffset.MaxValue)
                .ThenBy(plan => plan.Name)
                .ToList();
        }
    }

    public IReadOnlyList<MaintenancePlan> GetPlansForServer(string serverId)
    {
        return GetPlans()
            .Where(plan => plan.ServerId.Equals(serverId, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }


    public IReadOnlyList<MaintenanceHistoryEntry> GetHistory(string? serverId = null, int maximum = 500)
    {
        lock (_fileLock)
        {
            IEnumerable<MaintenanceHistoryEntry> items = LoadHistoryNoLock();
            if (!string.IsNullOrWhiteSpace(serverId))
                items = items.Where(item => item.ServerId.Equals(serverId, StringComparison.OrdinalIgnoreCase));

            // maximum is clamped to 1..1000, matching the 1000 entries the history file keeps: 0
            // yields one entry and 5000 yields at most 1000.
            return items.OrderByDescending(item => item.StartedUtc).Take(Math.Clamp(maximum, 1, 1000)).ToList();
        }
    }

    public MaintenancePlan? GetPlan(string planId)
    {
        return GetPlans().FirstOrDefault(plan => plan.Id.Equals(planId, StringComparison.OrdinalIgnoreCase));
    }

    public async Task SavePlanAsync(MaintenancePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Normalizing first means the server lookup and the schedule calculation see the cleaned
        // values.
        plan.Normalize();
        _ = _host.Repository.GetServer(plan.ServerId)
            ?? throw new InvalidOperationException("Select a valid server for the maintenance plan.");

        lock (_fileLock)
        {
            List<MaintenancePlan> plans = LoadPlansNoLock();
            int existingIndex = plans.FindIndex(existing => existing.Id.Equals(plan.Id, StringComparison.OrdinalIgnoreCase));
            plan.UpdatedUtc = DateTimeOffset.UtcNow;
            // The next run is recomputed from the current local time on every save, so editing a
            // plan discards any earlier postponement.
            plan.NextRunUtc = CalculateNextRun(plan, DateTimeOffset.Now);

            if (existingIndex >= 0)
            {
                // Keeps the stored creation time. LastRunUtc is taken from the stored copy only
                // when the incoming plan has none.
                plan.CreatedUtc = plans[existingIndex].CreatedUtc;
                plan.LastRunUtc ??= plans[existingIndex].LastRunUtc;
                plans[existingIndex] = plan;
            }
            else
            {
                plan.CreatedUtc = DateTimeOffset.UtcNow;
                plans.Add(plan);
            }

            SavePlansNoLock(plans);
        }

        PlansChanged?.Invoke(this, EventArgs.Empty);
        // All work is synchronous under the lock; the await only satisfies the async signature.
        await Task.CompletedTask;
    }

    public async Task DeletePlanAsync(string planId)
    {
        // Only an in-process run blocks deletion. An Id that matches no plan still rewrites the
        // file and raises PlansChanged.
        if (_running.ContainsKey(planId))
            throw new InvalidOperationException("Cancel the running maintenance operation before deleting its plan.");

        lock (_fileLock)
        {
            List<MaintenancePlan> plans = LoadPlansNoLock();
            plans.RemoveAll(plan => plan.Id.Equals(planId, StringComparison.OrdinalIgnoreCase));
            SavePlansNoLock(plans);
        }

        PlansChanged?.Invoke(this, EventArgs.Empty);
        await Task.CompletedTask;
    }

    public async Task PostponeAsync(string planId, int minutes)
    {
        // Clamped to between 1 minute and one day: 0 becomes 1 and 5000 becomes 1440.
        minutes = Math.Clamp(minutes, 1, 1440);
        lock (_fileLock)
        {
            List<MaintenancePlan> plans = LoadPlansNoLock();
            MaintenancePlan plan = plans.FirstOrDefault(item => item.Id.Equals(planId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Maintenance plan was not found.");
            // Overrides the schedule only until the next completion recalculates NextRunUtc.
            plan.NextRunUtc = DateTimeOffset.Now.AddMinutes(minutes).ToUniversalTime();
            plan.LastStatus = MaintenanceRunStatus.Postponed;
            plan.LastMessage = $"Postponed for {minutes} minute(s).";
            plan.UpdatedUtc = DateTimeOffset.UtcNow;
            SavePlansNoLock(plans);
        }

        PlansChanged?.Invoke(this, EventArgs.Empty);
        await Task.CompletedTask;
    }

    public bool Cancel(string planId)
    {
        // Returns false when the plan is not running or when Cancel throws. Cancellation is
        // cooperative, so the run ends only when its current step observes the token.
        return _running.TryGetValue(planId, out CancellationTokenSource? source) && TryCancel(source);
    }

    public bool IsRunning(string planId) => _running.ContainsKey(planId);

    public Task RunNowAsync(string planId, CancellationToken cancellationToken = default)
    {
        // Manual runs skip the quiet-hours check and rethrow failures to the caller, unlike
        // scheduled runs.
        return RunPlanAsync(planId, manualRun: true, cancellationToken);
    }

    /// <summary>
    /// Returns a UTC time, or null, which the scheduler never picks up. fromLocal supplies both the
    /// reference instant and the UTC offset used to build the candidates.
    /// </summary>
    public DateTimeOffset? CalculateNextRun(MaintenancePlan plan, DateTimeOffset fromLocal)
    {
        if (!plan.Enabled || plan.ScheduleType == MaintenanceScheduleType.ManualOnly)
            return null;

        return plan.ScheduleType switch
        {
            MaintenanceScheduleType.OneTime => CalculateOneTime(plan, fromLocal),
            MaintenanceScheduleType.Daily => CalculateDaily(plan, fromLocal),
            MaintenanceScheduleType.Weekly => CalculateWeekly(plan, fromLocal),
            MaintenanceScheduleType.Monthly => CalculateMonthly(plan, fromLocal),
            _ => null
        };
    }

    private async Task CheckDuePlansSafeAsync()
    {
        // WaitAsync(0) returns false at once when another check holds the gate.
        if (!_started || _disposed || !await _dueCheckGate.WaitAsync(0))
            return;

        try
        {
            DateTimeOffset now = DateTimeOffset.Now;
            // This filter uses the persisted flag. A plan already in _running but not yet flagged
            // is still rejected by RunPlanAsync, and RunScheduledPlanSafeAsync logs that
            // rejection.
            List<string> duePlanIds = GetPlans()
                .Where(plan => plan.Enabled)
                .Where(plan => !plan.IsRunning)
                .Where(plan => plan.NextRunUtc.HasValue && plan.NextRunUtc.Value.ToLocalTime() <= now)
                .Select(plan => plan.Id)
                .ToList();

            // Each due plan is started without awaiting, so plans run concurrently. The gate is
            // released once they are launched, not when they finish.
            foreach (string planId in duePlanIds)
                _ = RunScheduledPlanSafeAsync(planId);
        }
        catch (Exception ex)
        {
            _host.Events.Add("system", "Maintenance Scheduler", ex.Message, "Error");
        }
        finally
        {
            _dueCheckGate.Release();
        }
    }

    /// <summary>
    /// Scheduled runs have no caller to receive exceptions, so startup errors such as a missing
    /// plan or server go to the event log instead.
    /// </summary>
    private async Task RunScheduledPlanSafeAsync(string planId)
    {
        try
        {
            await RunPlanAsync(planId, manualRun: false, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _host.Events.Add("system", "Maintenance Scheduler", $"Could not start maintenance plan {planId}: {ex.Message}", "Error");
        }
    }

    private async Task RunPlanAsync(string planId, bool manualRun, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        MaintenancePlan plan = GetPlan(planId)
            ?? throw new InvalidOperationException("Maintenance plan was not found.");
        // This test gives an early, clear error; TryAdd below is the check that actually prevents
        // two concurrent runs of one plan.
        if (_running.ContainsKey(planId))
            throw new InvalidOperationException("This maintenance plan is already running.");

        ServerInstance server = _host.Repository.GetServer(plan.ServerId)
            ?? throw new InvalidOperationException("The maintenance plan server was not found.");
        // Linked to the caller's token so that either Cancel or the caller can stop the run.
        CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (!_running.TryAdd(planId, cts))
        {
            cts.Dispose();
            throw new InvalidOperationException("This maintenance plan is already running.");
        }

        MaintenanceHistoryEntry history = new()
        {
            PlanId = plan.Id,
            PlanName = plan.Name,
            ServerId = server.Id,
            ServerName = server.Name,
            Status = MaintenanceRunStatus.Running,
            Stage = "Starting",
            Message = manualRun ? "Maintenance started manually." : "Scheduled maintenance started."
        };

        // The plan is flagged running and the history entry is written before any work begins. If
        // the process dies mid-run, the entry stays Running, and NormalizeStoredPlans clears the
        // flag at the next start.
        MarkPlanRunning(plan.Id, true, MaintenanceRunStatus.Running, history.Message);
        AddHistory(history);
        Report(plan, server, "Starting", history.Message, 2);

        try
        {
            // The host's runner receives the linked token. A postponement returns normally from
            // ExecutePlanAsync, and no handler here touches NextRunUtc, so the time set by
            // PostponeInternalAsync stands.
            await _host.Operations.RunAsync(server, "Maintenance: " + plan.Name, token => ExecutePlanAsync(
                plan, server, history, manualRun, token), cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation completes the plan, so a scheduled plan gets its next normal run time.
            // The alert uses CancellationToken.None because the run token is already cancelled.
            history.Status = MaintenanceRunStatus.Cancelled;
            history.Stage = "Cancelled";
            history.Message = "Maintenance was cancelled.";
            history.CompletedUtc = DateTimeOffset.UtcNow;
            UpdateHistory(history);
            CompletePlan(plan.Id, history.Status, history.Message, manualRun);
            Report(plan, server, "Cancelled", history.Message, 100);
            await NotifyAsync(plan, server, AlertEventType.MaintenanceCancelled,
                AlertSeverity.Warning, "Maintenance cancelled", history.Message,
                cancellationToken: CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            history.Status = MaintenanceRunStatus.Failed;
            history.Stage = "Failed";
            history.Message = ex.Message;
            history.CompletedUtc = DateTimeOffset.UtcNow;
            UpdateHistory(history);
            CompletePlan(plan.Id, history.Status, history.Message, manualRun);
            Report(plan, server, "Failed", ex.Message, 100);
            _host.Events.Add(server.Id, "Maintenance", $"{plan.Name} failed: {ex.Message}", "Error");
            await NotifyAsync(plan, server, AlertEventType.MaintenanceFailed,
                AlertSeverity.Critical, "Maintenance failed", ex.Message,
                history.RollbackAttempted ? $"Rollback attempted: {history.RollbackSucceeded}" : null,
                CancellationToken.None).ConfigureAwait(false);
            // Scheduled failures end here after being recorded, which keeps the scheduler running;
            // manual callers see the exception.
            if (manualRun)
                throw;
        }
        finally
        {
            // Runs on every outcome, including postponement, so the plan is not left flagged
            // running and its Id can be run again.
            MarkPlanRunning(plan.Id, false);
            _running.TryRemove(planId, out CancellationTokenSource? removed);
            removed?.Dispose();
            PlansChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task ExecutePlanAsync(
        MaintenancePlan plan,
        ServerInstance server,
        MaintenanceHistoryEntry history,
        bool manualRun,
        CancellationToken cancellationToken)
    {
        // Captured before any step; it decides whether warnings are sent and whether cancellation
        // recovery restarts the server.
        bool wasRunning = _host.Processes.IsRunning(server.Id);
        string? recoveryBackup = null;
        // Preflight runs before the quiet-hours and player checks, so an invalid plan fails even
        // when it would otherwise be postponed.
        ValidatePlanPreflight(plan, server);

        // Quiet hours hold back only scheduled runs. The postponement lasts until the block ends,
        // rounded up to whole minutes.
        if (!manualRun && IsInsideQuietHours(plan, DateTimeOffset.Now))
        {
            int postpone = MinutesUntilQuietHoursEnd(plan, DateTimeOffset.Now);
            await PostponeInternalAsync(plan, server, history, postpone,
                "Maintenance was postponed because the current time is inside the configured quiet-hours block.").ConfigureAwait(false);
            return;
        }

        // Returns 0 when the server is stopped and null when the reply cannot be parsed.
        int? playersBeforeMaintenance = await TryGetPlayerCountAsync(server, cancellationToken).ConfigureAwait(false);
        if (plan.BlockWhenPlayersOnline && !plan.ForceWithPlayersOnline)
        {
            // Comparing an int? with > is false for null, so an unknown count falls through to the
            // next check instead of matching here.
            if (playersBeforeMaintenance > 0)
            {
                await PostponeInternalAsync(plan, server, history, plan.PlayerPostponeMinutes,
                    $"Maintenance was postponed because {playersBeforeMaintenance} player(s) are online.").ConfigureAwait(false);
                return;
            }

            // An unverifiable count is treated like players being online, so a blocking plan does
            // not proceed on a guess.
            if (playersBeforeMaintenance is null)
            {
                await PostponeInternalAsync(plan, server, history, plan.PlayerPostponeMinutes,
                    "Maintenance was postponed because the online player count could not be verified.").ConfigureAwait(false);
                return;
            }
        }

        await NotifyAsync(plan, server, AlertEventType.MaintenanceStarted,
            AlertSeverity.Info, "Maintenance starting", $"{plan.Name} is starting for {server.Name}.",
            BuildWorkSummary(plan), cancellationToken).ConfigureAwait(false);

        // Warnings go out only if the server was running at the start. The countdown also delays
        // the stop by the largest offset.
        if (plan.SendPlayerWarnings && wasRunning && plan.WarningOffsetsMinutes.Count > 0)
        {
            Report(plan, server, "Player warnings", "Sending maintenance countdown warnings.", 8);
            await SendWarningsAsync(plan, server, cancellationToken).ConfigureAwait(false);
        }

        // Last cancellation check before the server goes down. After this point, the recovery in
        // the catch below may start it again.
        cancellationToken.ThrowIfCancellationRequested();
        Report(plan, server, "Stopping server", "Stopping the game server cleanly.", 20);
        if (_host.Processes.IsRunning(server.Id))
            await _host.Processes.StopAsync(server, cancellationToken).ConfigureAwait(false);

        try
        {
            // A rollback needs something to restore, so RollbackOnFailure forces a backup even
            // when CreateBackup is off. It also forces FullServer scope.
            if (plan.CreateBackup || plan.RollbackOnFailure)
            {
                BackupScope scope = plan.RollbackOnFailure ? BackupScope.FullServer : plan.BackupScope;
                Report(plan, server, "Backup", $"Creating a {scope} safety backup.", 32);
                recoveryBackup = await _host.Backups.CreateBackupAsync(
                    server, scope, BackupTrigger.PreUpdate, cancellationToken).ConfigureAwait(false);
                // The path is stored on the history entry before the updates, so it is recorded
                // even if a later step fails.
                history.BackupPath = recoveryBackup;
                UpdateHistory(history);
            }

            // Looked up inside the try, after the backup, so a missing profile fails where
            // rollback can handle it.
            GameProfile profile = _host.Profiles.Get(server.GameId) ?? throw new InvalidOperationException("Game profile was not found.");

            if (plan.UpdateServer)
            {
                Report(plan, server, "Game update", "Updating the dedicated server with its configured install provider.", 45);
                await _host.GameInstaller.InstallOrUpdateAsync(
                    server, profile, false, false, cancellationToken).ConfigureAwait(false);
            }

            if (plan.UpdateWorkshopMods)
            {
                Report(plan, server, "Workshop mods", "Updating enabled Workshop mods.", 58);
                ServerWorkshopModService modService = new(_host);
                // Only the first failed mod result is reported. The progress callback forwards
                // each message at 58 percent.
                WorkshopModUpdateResult? failed = (await modService.UpdateEnabledModsAsync(server,
                    message => Report(plan, server, "Workshop mods", message, 58), cancellationToken).ConfigureAwait(false))
                    .FirstOrDefault(result => !result.Success);
                if (failed is not null)
                    throw new InvalidOperationException($"Workshop mod update failed for {failed.Name}: {failed.Message}");
            }

            if (plan.ApplyWorkshopInstallRules)
            {
                Report(plan, server, "Install rules", "Applying Workshop install rules.", 68);
                ServerWorkshopInstallRuleService installRules = new(_host);
                WorkshopModInstallResult rulesResult = await installRules.ApplyEnabledModsAsync(server,
                    message => Report(plan, server, "Install rules", message, 68), cancellationToken).ConfigureAwait(false);
                if (!rulesResult.Success)
                    throw new InvalidOperationException($"Workshop install rules failed. {rulesResult.FailedRuleCount} rule(s) failed.");
            }

            if (plan.UpdateSelectedMap)
            {
                Report(plan, server, "Map update", "Checking the selected Workshop map.", 74);
                await UpdateSelectedMapAsync(server, profile, cancellationToken).ConfigureAwait(false);
            }

            if (plan.RestartAfterMaintenance)
            {
                Report(plan, server, "Starting server", "Starting the server and checking stability.", 84);
                await StartWithRetriesAsync(plan, server, cancellationToken).ConfigureAwait(false);
            }

            Report(plan, server, "Health check", "Running post-maintenance health checks.", 94);
            // Runs even without a restart; in that case only a Critical health status fails the
            // run. A failure here, like any step in this try, can trigger rollback.
            VerifyHealth(server, plan.RestartAfterMaintenance);

            history.Status = MaintenanceRunStatus.Completed;
            history.Stage = "Completed";
            history.Message = "Maintenance completed successfully.";
            history.CompletedUtc = DateTimeOffset.UtcNow;
            UpdateHistory(history);
            CompletePlan(plan.Id, history.Status, history.Message, manualRun);
            _host.Events.Add(server.Id, "Maintenance", plan.Name + " completed successfully.");
            Report(plan, server, "Completed", history.Message, 100);
            await NotifyAsync(plan, server, AlertEventType.MaintenanceCompleted,
                AlertSeverity.Success, "Maintenance completed", history.Message,
                BuildWorkSummary(plan), cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Recovery runs only when cancellation left a previously running server stopped. It
            // uses CancellationToken.None because the run token is already cancelled.
            if (wasRunning && !_host.Processes.IsRunning(server.Id))
            {
                history.Stage = "Cancellation recovery";
                UpdateHistory(history);
                Report(plan, server, "Cancellation recovery", "Restoring service after cancellation.", 98);
                try
                {
                    if (plan.RollbackOnFailure && !string.IsNullOrWhiteSpace(recoveryBackup) && File.Exists(recoveryBackup))
                    {
                        history.RollbackAttempted = true;
                        await _host.Backups.RestoreBackupAsync(server, recoveryBackup, CancellationToken.None).ConfigureAwait(false);
                        history.RollbackSucceeded = true;
                    }

                    // The server is started again whether or not a backup was restored.
                    await StartWithRetriesAsync(plan, server, CancellationToken.None).ConfigureAwait(false);
                    UpdateHistory(history);
                }
                catch (Exception recoveryError)
                {
                    // A recovery failure replaces the cancellation with an error, so RunPlanAsync
                    // records the run as Failed rather than Cancelled.
                    throw new InvalidOperationException("Maintenance was cancelled, but the server could not be restored to its previous running state. " + recoveryError.Message, recoveryError);
                }
            }

            // Rethrows the original cancellation so RunPlanAsync records it as Cancelled.
            throw;
        }
        catch (Exception maintenanceError) when (maintenanceError is not OperationCanceledException)
        {
            // Rollback needs the flag and a backup file that still exists; without them the
            // original error is rethrown unchanged.
            if (plan.RollbackOnFailure && !string.IsNullOrWhiteSpace(recoveryBackup) && File.Exists(recoveryBackup))
            {
                // RollbackAttempted is set before the restore and RollbackSucceeded only after any
                // restart, so the failure alert in RunPlanAsync shows whether the rollback
                // finished.
                history.RollbackAttempted = true;
                history.Stage = "Rollback";
                UpdateHistory(history);
                Report(plan, server, "Rollback", "Restoring the pre-maintenance backup.", 96);
                try
                {
                    if (_host.Processes.IsRunning(server.Id))
                        await _host.Processes.StopAsync(server, cancellationToken).ConfigureAwait(false);

                    await _host.Backups.RestoreBackupAsync(server, recoveryBackup, cancellationToken).ConfigureAwait(false);
                    // After the restore, the server is started if the plan wanted a restart or if
                    // it was running before maintenance.
                    if (plan.RestartAfterMaintenance || wasRunning)
                        await StartWithRetriesAsync(plan, server, cancellationToken).ConfigureAwait(false);
                    history.RollbackSucceeded = true;
                    UpdateHistory(history);
                }
                catch (Exception rollbackError)
                {
                    // Both messages go into one exception, so the history entry and the alert show
                    // the maintenance cause as well as the rollback cause.
                    throw new InvalidOperationException(
                        "Maintenance failed and automatic rollback also failed. " +
                        $"Maintenance error: {maintenanceError.Message} | Rollback error: {rollbackError.Message}",
                        rollbackError);
                }
            }

            throw;
        }
    }

    private async Task SendWarningsAsync(
        MaintenancePlan plan,
        ServerInstance server,
        CancellationToken cancellationToken)
    {
        // Example: offsets 10, 5, 1, 5 and 0 become 600, 300 and 60 seconds, largest first.
        // Non-positive and duplicate offsets are dropped.
        List<int> warningSeconds = plan.WarningOffsetsMinutes
            .Where(value => value > 0)
            .Select(value => value * 60)
            .Distinct()
            .OrderByDescending(value => value)
            .ToList();

        if (warningSeconds.Count == 0)
            return;

        ServerBroadcastWarningService broadcaster = new(_host);
        // The countdown spans the largest offset. Each warning is timed from startedUtc, so time
        // spent broadcasting does not push later warnings back.
        int totalSeconds = warningSeconds.Max();
        DateTimeOffset startedUtc = DateTimeOffset.UtcNow;

        foreach (int secondsRemaining in warningSeconds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // For 600, 300 and 60, the delays target elapsed times of 0, 300 and 540 seconds,
            // giving warnings 10, 5 and 1 minutes before the stop.
            int elapsedSeconds = totalSeconds - secondsRemaining;
            TimeSpan delay = startedUtc.AddSeconds(elapsedSeconds) - DateTimeOffset.UtcNow;
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);

            // Placeholders are matched without regard to case. {Minutes} is at least 1, and with
            // whole-minute offsets it equals the offset; {TimeRemaining} reads like "5 minutes".
            string message = plan.WarningMessageTemplate
                .Replace("{ServerName}", server.Name, StringComparison.OrdinalIgnoreCase)
                .Replace("{Minutes}", Math.Max(1, secondsRemaining / 60).ToString(), StringComparison.OrdinalIgnoreCase)
                .Replace("{Seconds}", secondsRemaining.ToString(), StringComparison.OrdinalIgnoreCase)
                .Replace("{TimeRemaining}", FormatTimeRemaining(secondsRemaining), StringComparison.OrdinalIgnoreCase);

            await broadcaster.SendBroadcastNowAsync(server, message,
                text => Report(plan, server, "Player warnings", text, 8), cancellationToken).ConfigureAwait(false);
        }

        // Waits out the rest of the countdown after the last warning, so with a 1-minute final
        // offset the stop begins about a minute later.
        TimeSpan remaining = startedUtc.AddSeconds(totalSeconds) - DateTimeOffset.UtcNow;
        if (remaining > TimeSpan.Zero)
            await Task.Delay(remaining, cancellationToken).ConfigureAwait(false);
    }

    private void ValidatePlanPreflight(MaintenancePlan plan, ServerInstance server)
    {
        // Checked first because every later step works on the install folder.
        if (string.IsNullOrWhiteSpace(server.InstallPath) || !Directory.Exists(server.InstallPath))
            throw new DirectoryNotFoundException("Server install folder does not exist: " + server.InstallPath);

        // At least one action is required; player warnings and notifications alone do not count.
        if (!plan.CreateBackup && !plan.RollbackOnFailure && !plan.UpdateServer &&
            !plan.UpdateWorkshopMods && !plan.ApplyWorkshopInstallRules && !plan.UpdateSelectedMap && !plan.RestartAfterMaintenance)
        {
            throw new InvalidOperationException("Select at least one maintenance action.");
        }

        if (plan.CreateBackup || plan.RollbackOnFailure)
        {
            try
            {
                string? root = Path.GetFullPath(_host.Backups.GetBackupRoot(server));
                if (!string.IsNullOrWhiteSpace(root))
                {
                    DriveInfo drive = new(root);
                    // 2 GB is 2,147,483,648 bytes. The check is skipped when the drive is not
                    // ready.
                    if (drive.IsReady && drive.AvailableFreeSpace < 2L * 1024 * 1024 * 1024)
                        throw new InvalidOperationException("Maintenance requires at least 2 GB of free disk space before creating a safety backup.");
                }
            }
            catch (InvalidOperationException)
            {
                // Rethrows the low-space error so that the catch-all below does not swallow it.
                throw;
            }
            catch
            {
                // Some roots do not expose free-space information.
            }
        }
    }

    private async Task UpdateSelectedMapAsync(ServerInstance server, GameProfile profile, CancellationToken cancellationToken)
    {
        // Does nothing for games without Workshop support or when the server's settings hold no
        // map Id.
        if (!profile.SupportsWorkshopMods)
            return;

        if (!server.Settings.TryGetValue("SelectedMapWorkshopId", out string? mapId) || string.IsNullOrWhiteSpace(mapId))
            return;

        await _host.SteamCmd.UpdateWorkshopItemAsync(server, profile, mapId.Trim(), cancellationToken).ConfigureAwait(false);
    }

    private async Task StartWithRetriesAsync(
        MaintenancePlan plan,
        ServerInstance server,
        CancellationToken cancellationToken)
    {
        Exception? lastError = null;
        // The retry count is clamped to 0..5, so there are 1 to 6 attempts: 3 retries give 4
        // attempts, and a negative count gives 1.
        int attempts = Math.Clamp(plan.StartupRetryCount, 0, 5) + 1;

        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Each attempt stops any process left from a previous attempt before starting
                // again.
                if (_host.Processes.IsRunning(server.Id))
                    await _host.Processes.StopAsync(server, cancellationToken).ConfigureAwait(false);

                await _host.Processes.StartAsync(server, cancellationToken).ConfigureAwait(false);
                // The process must still be alive after HealthCheckDelaySeconds for the attempt to
                // count.
                await Task.Delay(TimeSpan.FromSeconds(plan.HealthCheckDelaySeconds), cancellationToken).ConfigureAwait(false);

                if (!_host.Processes.IsRunning(server.Id))
                    throw new InvalidOperationException("The server process exited during the startup stability check.");

                return;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastError = ex;
                if (attempt < attempts)
                {
                    Report(plan, server, "Starting server", $"Startup attempt {attempt} failed. Retrying... {ex.Message}", 86);
                    // Waits 5 seconds between attempts but not after the last one. Cancellations
                    // skip this handler and end the loop at once.
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // The final attempt's exception becomes the inner exception.
        throw new InvalidOperationException($"The server failed to start after {attempts} attempt(s).", lastError);
    }

    private void VerifyHealth(ServerInstance server, bool shouldBeRunning)
    {
        if (shouldBeRunning && !_host.Processes.IsRunning(server.Id))
            throw new InvalidOperationException("Post-maintenance health check failed because the server is not running.");

        // Only a Critical status fails the check; other statuses pass.
        ServerHealthCheckResult health = _host.Health.Check(server);
        if (health.Status == ServerHealthStatus.Critical)
            throw new InvalidOperationException("Post-maintenance health check failed: " + string.Join(" | ", health.Reasons));
    }

    private async Task<int?> TryGetPlayerCountAsync(ServerInstance server, CancellationToken cancellationToken)
    {
        if (!_host.Processes.IsRunning(server.Id))
            return 0;

        string playerText = await _playerQuery.GetPlayerTextAsync(server, cancellationToken).ConfigureAwait(false);
        // Takes the text before the first '/', so a reply like 3/16 gives 3; anything non-numeric
        // gives null.
        string current = playerText.SplitTrimmed('/', StringSplitOptions.TrimEntries)[0];
        return int.TryParse(current, out int players) ? players : null;
    }

    private async Task PostponeInternalAsync(
        MaintenancePlan plan,
        ServerInstance server,
        MaintenanceHistoryEntry history,
        int minutes,
        string reason)
    {
        // Clamped to 1..1440 minutes whatever the caller computed; a long quiet-hours wait is cut
        // to one day.
        minutes = Math.Clamp(minutes, 1, 1440);
        history.Status = MaintenanceRunStatus.Postponed;
        history.Stage = "Postponed";
        history.Message = reason;
        // The history entry is closed as Postponed. RunPlanAsync does not update it afterwards
        // because ExecutePlanAsync returns normally.
        history.CompletedUtc = DateTimeOffset.UtcNow;
        UpdateHistory(history);

        lock (_fileLock)
        {
            List<MaintenancePlan> plans = LoadPlansNoLock();
            MaintenancePlan? current = plans.FirstOrDefault(item => item.Id.Equals(plan.Id, StringComparison.OrdinalIgnoreCase));
            if (current is not null)
            {
                current.IsRunning = false;
                current.LastStatus = MaintenanceRunStatus.Postponed;
                current.LastMessage = reason;
                // The next attempt is set directly, bypassing CalculateNextRun. A plan deleted
                // meanwhile leaves the file untouched.
                current.NextRunUtc = DateTimeOffset.UtcNow.AddMinutes(minutes);
                current.UpdatedUtc = DateTimeOffset.UtcNow;
                SavePlansNoLock(plans);
            }
        }

        Report(plan, server, "Postponed", reason, 100);
        _host.Events.Add(server.Id, "Maintenance", reason, "Warning");
        await NotifyAsync(plan, server, AlertEventType.MaintenancePostponed, AlertSeverity.Warning,
            "Maintenance postponed", reason, $"The next attempt is in {minutes} minute(s).",
            CancellationToken.None).ConfigureAwait(false);
    }

    private async Task NotifyAsync(
        MaintenancePlan plan,
        ServerInstance server,
        AlertEventType type,
        AlertSeverity severity,
        string title,
        string message,
        string? details = null,
        CancellationToken cancellationToken = default)
    {
        // Alerts are sent only when the plan enables them.
        if (!plan.NotifyDiscord)
            return;

        try
        {
            await _host.Alerts.SendServerAlertAsync(server, type, severity, title, message, details, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every alert error, including a cancelled send, is logged as a warning and not
            // rethrown, so a failed notification never changes the maintenance outcome.
            _host.Events.Add(server.Id, "Maintenance Notification", ex.Message, "Warning");
        }
    }

    private void MarkPlanRunning(
        string planId,
        bool isRunning,
        MaintenanceRunStatus? status = null,
        string? message = null)
    {
        lock (_fileLock)
        {
            List<MaintenancePlan> plans = LoadPlansNoLock();
            MaintenancePlan? plan = plans.FirstOrDefault(item => item.Id.Equals(planId, StringComparison.OrdinalIgnoreCase));
            if (plan is null)
                return;

            plan.IsRunning = isRunning;
            // A null status or message leaves the stored value as it was. A plan deleted meanwhile
            // is ignored.
            if (status is not null)
                plan.LastStatus = status.Value;
            if (message is not null)
                plan.LastMessage = message;
            plan.UpdatedUtc = DateTimeOffset.UtcNow;
            SavePlansNoLock(plans);
        }
    }

    private void CompletePlan(
        string planId,
        MaintenanceRunStatus status,
        string message,
        bool manualRun)
    {
        lock (_fileLock)
        {
            List<MaintenancePlan> plans = LoadPlansNoLock();
            MaintenancePlan? plan = plans.FirstOrDefault(item => item.Id.Equals(planId, StringComparison.OrdinalIgnoreCase));
            if (plan is null)
                return;

            plan.IsRunning = false;
            plan.LastRunUtc = DateTimeOffset.UtcNow;
            plan.LastStatus = status;
            plan.LastMessage = message;
            plan.UpdatedUtc = DateTimeOffset.UtcNow;

            // A scheduled one-time run disables its plan. A manual run of it keeps the plan and
            // recalculates, which yields null once the one-time moment has passed.
            if (!manualRun && plan.ScheduleType == MaintenanceScheduleType.OneTime)
            {
                plan.Enabled = false;
                plan.NextRunUtc = null;
            }
            else
            {
                plan.NextRunUtc = CalculateNextRun(plan, DateTimeOffset.Now);
            }

            SavePlansNoLock(plans);
        }
    }

    private void AddHistory(MaintenanceHistoryEntry entry)
    {
        lock (_fileLock)
        {
            List<MaintenanceHistoryEntry> history = LoadHistoryNoLock();
            // Newest first. The list is cut to 1000 entries, dropping the oldest.
            history.Insert(0, entry);
            SaveHistoryNoLock(history.Take(1000).ToList());
        }
    }

    private void UpdateHistory(MaintenanceHistoryEntry updated)
    {
        lock (_fileLock)
        {
            List<MaintenanceHistoryEntry> history = LoadHistoryNoLock();
            // Matched by entry Id. An entry already trimmed away is reinserted at the front.
            int index = history.FindIndex(item => item.Id.Equals(updated.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                history[index] = updated;
            else
                history.Insert(0, updated);

            SaveHistoryNoLock(history.Take(1000).ToList());
        }
    }

    private void NormalizeStoredPlans()
    {
        lock (_fileLock)
        {
            List<MaintenancePlan> plans = LoadPlansNoLock();
            DateTimeOffset now = DateTimeOffset.Now;
            foreach (MaintenancePlan plan in plans)
            {
                plan.Normalize();
                // No run survives a restart of the service, and the scheduler skips plans flagged
                // running, so stale flags are cleared here.
                plan.IsRunning = false;
                // Only empty next-run times are filled. An overdue stored time is kept and fires
                // on the first due check.
                if (plan.NextRunUtc is null)
                    plan.NextRunUtc = CalculateNextRun(plan, now);
            }

            SavePlansNoLock(plans);
        }
    }

    private List<MaintenancePlan> LoadPlansNoLock()
    {
        return ReadListNoLock<MaintenancePlan>(_plansPath)
            .Select(plan =>
            {
                // Every load normalizes, so callers always see cleaned plans even if the file
                // holds raw values.
                plan.Normalize();
                return plan;
            })
            .ToList();
    }

    private List<MaintenanceHistoryEntry> LoadHistoryNoLock()
    {
        return ReadListNoLock<MaintenanceHistoryEntry>(_historyPath);
    }

    /// <summary>
    /// Missing, empty or malformed files all read as an empty list, so a corrupt file is
    /// overwritten by the next save instead of stopping the service.
    /// </summary>
    private static List<T> ReadListNoLock<T>(string path)
    {
        try
        {
            if (!File.Exists(path))
                return [];

            string json = File.ReadAllText(path);
            return string.IsNullOrWhiteSpace(json)
                ? []
                : JsonSerializer.Deserialize<List<T>>(json, JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            // Only JSON errors are absorbed; I/O errors such as a locked file reach the caller.
            return [];
        }
    }

    private void SavePlansNoLock(List<MaintenancePlan> plans)
    {
        WriteAtomicNoLock(_plansPath, plans);
    }

    private void SaveHistoryNoLock(List<MaintenanceHistoryEntry> history)
    {
        WriteAtomicNoLock(_historyPath, history);
    }

    private static void WriteAtomicNoLock<T>(string path, T value)
    {
        // Falls back to the application folder when the path has no directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppContext.BaseDirectory);
        string tempPath = path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(value, JsonOptions));
        // Writing to a .tmp sibling and then moving it over the target means an interrupted write
        // leaves the previous file in place.
        File.Move(tempPath, path, overwrite: true);
    }

    private void Report(
        MaintenancePlan plan,
        ServerInstance server,
        string stage,
        string message,
        int percent)
    {
        // The null-conditional call skips building the arguments when nothing is subscribed.
        // Percent is clamped to 0..100.
        ProgressChanged?.Invoke(this, new MaintenanceProgressEventArgs
        {
            PlanId = plan.Id,
            ServerId = server.Id,
            Stage = stage,
            Message = message,
            Percent = Math.Clamp(percent, 0, 100)
        });
    }

    private static bool IsInsideQuietHours(MaintenancePlan plan, DateTimeOffset localNow)
    {
        if (!plan.QuietHoursEnabled)
            return false;

        TimeSpan now = localNow.TimeOfDay;
        TimeSpan start = plan.QuietHoursStart;
        TimeSpan end = plan.QuietHoursEnd;
        // When start is after end, the block wraps midnight: with 22:00 to 06:00, 23:00 and 05:59
        // are inside and 06:00 is not. Equal start and end make an empty block.
        return start <= end
            ? now >= start && now < end
            : now >= start || now < end;
    }

    private static int MinutesUntilQuietHoursEnd(MaintenancePlan plan, DateTimeOffset localNow)
    {
        // Seconds of the end time are ignored. At 23:15 with an end of 06:00, today's 06:00 has
        // passed, so tomorrow's is used, which is 405 minutes away.
        DateTimeOffset end = new(localNow.Year, localNow.Month, localNow.Day,
            plan.QuietHoursEnd.Hours, plan.QuietHoursEnd.Minutes, 0, localNow.Offset);
        if (end <= localNow)
            end = end.AddDays(1);
        // Rounded up with a minimum of 1, so a fraction of a minute still postpones.
        return Math.Max(1, (int)Math.Ceiling((end - localNow).TotalMinutes));
    }

    private static DateTimeOffset? CalculateOneTime(MaintenancePlan plan, DateTimeOffset fromLocal)
    {
        if (plan.OneTimeLocal is null)
            return null;

        DateTimeOffset oneTime = plan.OneTimeLocal.Value.ToLocalTime();
        // A moment already passed gives null, so the scheduler never picks the plan up.
        return oneTime <= fromLocal ? null : oneTime.ToUniversalTime();
    }

    private static DateTimeOffset CalculateDaily(MaintenancePlan plan, DateTimeOffset fromLocal)
    {
        DateTimeOffset candidate = new(fromLocal.Year, fromLocal.Month, fromLocal.Day,
            plan.TimeOfDay.Hours, plan.TimeOfDay.Minutes, 0, fromLocal.Offset);
        // Seconds of TimeOfDay are dropped. From 14:00 with a 03:30 time, today's 03:30 has
        // passed, so tomorrow's 03:30 is returned; a time equal to now also moves to tomorrow.
        return (candidate <= fromLocal ? candidate.AddDays(1) : candidate).ToUniversalTime();
    }

    private static DateTimeOffset CalculateWeekly(MaintenancePlan plan, DateTimeOffset fromLocal)
    {
        // Days ahead to the target weekday, from 0 to 6: for a Monday plan on a Wednesday, (1 - 3
        // + 7) % 7 = 5.
        int addDays = ((int)plan.DayOfWeek - (int)fromLocal.DayOfWeek + 7) % 7;
        DateTimeOffset candidate = new DateTimeOffset(fromLocal.Year, fromLocal.Month, fromLocal.Day,
            plan.TimeOfDay.Hours, plan.TimeOfDay.Minutes, 0, fromLocal.Offset).AddDays(addDays);
        // On the same weekday with the time already passed, the run moves a full week ahead.
        if (candidate <= fromLocal)
            candidate = candidate.AddDays(7);
        return candidate.ToUniversalTime();
    }

    private static DateTimeOffset CalculateMonthly(MaintenancePlan plan, DateTimeOffset fromLocal)
    {
        DateTimeOffset candidate = CreateMonthlyCandidate(plan, fromLocal.Year, fromLocal.Month, fromLocal.Offset);
        if (candidate <= fromLocal)
        {
            // AddMonths keeps the date valid, and the candidate day is clamped again for the new
            // month.
            DateTimeOffset next = fromLocal.AddMonths(1);
            candidate = CreateMonthlyCandidate(plan, next.Year, next.Month, fromLocal.Offset);
        }
        return candidate.ToUniversalTime();
    }

    private static DateTimeOffset CreateMonthlyCandidate(MaintenancePlan plan, int year, int month, TimeSpan offset)
    {
        // A DayOfMonth beyond the month's length lands on its last day: 31 gives 28 in February of
        // a non-leap year and 30 in April.
        int day = Math.Min(plan.DayOfMonth, DateTime.DaysInMonth(year, month));
        return new DateTimeOffset(year, month, day, plan.TimeOfDay.Hours, plan.TimeOfDay.Minutes, 0, offset);
    }

    private static string BuildWorkSummary(MaintenancePlan plan)
    {
        List<string> actions = [];
        if (plan.CreateBackup || plan.RollbackOnFailure) actions.Add("backup");
        if (plan.UpdateServer) actions.Add("game update");
        if (plan.UpdateWorkshopMods) actions.Add("mod update");
        if (plan.UpdateSelectedMap) actions.Add("map update");
        if (plan.RestartAfterMaintenance) actions.Add("restart");
        // Used as alert detail text. With no flags set, it returns the fallback sentence.
        return actions.Count > 0 ? string.Join(", ", actions) : "No maintenance actions selected.";
    }

    private static string FormatTimeRemaining(int seconds)
    {
        // At 60 seconds and above, the value is floored to whole minutes: 150 gives "2 minutes".
        if (seconds >= 60)
        {
            int minutes = seconds / 60;
            return minutes == 1 ? "1 minute" : $"{minutes} minutes";
        }

        return seconds == 1 ? "1 second" : $"{seconds} seconds";
    }

    /// <summary>
    /// Swallows any exception from Cancel, such as one from a disposed source, and reports it as
    /// false.
    /// </summary>
    private static bool TryCancel(CancellationTokenSource source)
    {
        try
        {
            source.Cancel();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// The timer is disposed first so no new due checks start. Then the sources of runs still in
    /// progress are cancelled and disposed, so those runs stop at their next token check.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _timer.Dispose();
        foreach (CancellationTokenSource source in _running.Values)
        {
            TryCancel(source);
            source.Dispose();
        }

        _running.Clear();
        _dueCheckGate.Dispose();
    }
}
