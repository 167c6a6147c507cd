/*
 * Drives time-based backups and daily restarts for every stored server from a one-minute timer.
 * Each tick walks a snapshot of the repository's servers and decides, per server, whether a backup
 * is due and then whether a daily restart is due. A backup is due under the backup policy's own
 * schedule, or under the server's daily backup setting when the policy's scheduling is off. Due
 * checks compare the current local minute with configured clock times, and compare stored UTC run
 * stamps after converting them to local time. Completed work updates those stamps and saves the
 * repository, which keeps a job from repeating within the same day or interval.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class SchedulerService : IDisposable
{
    private readonly JsonRepository _repository;
    private readonly GameProfileService _profiles;
    private readonly ServerRestartUpdateService _restartUpdates;
    private readonly BackupService _backups;
    private readonly EventLogService _events;
    /// <summary>
    /// Created stopped, so nothing fires until Start sets a due time and a period.
    /// </summary>
    private readonly System.Threading.Timer _timer;
    private bool _running;
    /// <summary>
    /// Stays set for the whole of a tick, so a timer callback that fires while the previous tick is
    /// still awaiting is dropped rather than run alongside it.
    /// </summary>
    private bool _tickRunning;
    public SchedulerService(JsonRepository repository, GameProfileService profiles, ServerRestartUpdateService restartUpdates, BackupService backups, EventLogService events)
    {
        _repository = repository; _profiles = profiles; _restartUpdates = restartUpdates; _backups = backups; _events = events;
        // The callback discards the returned task, so any exception must be handled inside
        // TickAsync.
        _timer = new System.Threading.Timer(_ => _ = TickAsync(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }
    public void Start()
    {
        if (_running)
        {
            return;
        }

        _running = true;
        // The first tick comes after 30 seconds, then one comes every minute. The one-minute
        // period matters because the daily checks match only a single clock minute.
        _timer.Change(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1));
    }
    private async Task TickAsync()
    {
        if (_tickRunning)
        {
            return;
        }

        _tickRunning = true;
        try
        {
            // ToList takes a snapshot, so saves made during a server's run do not disturb the
            // enumeration. Per-server failures are caught inside RunLegacyScheduleAsync, and
            // anything that reaches the catch below skips the remaining servers for this tick.
            foreach (var server in _repository.Servers.ToList())
            {
                await RunLegacyScheduleAsync(server).ConfigureAwait(false);
            }
        }
        catch (Exception error)
        {
            _events.Add("system", "Legacy Scheduler", error.Message, "Error");
        }
        finally
        {
            _tickRunning = false;
        }
    }

    private async Task RunLegacyScheduleAsync(ServerInstance server)
    {
        var schedule = server.Schedule;
        var now = DateTime.Now;

        // A missing policy is replaced by a default instance, which is written back to the server
        // only after a successful backup.
        var backupPolicy = server.BackupPolicy ?? new ServerBackupPolicy();
        backupPolicy.Normalize();

        var policyBackupDue = backupPolicy.Enabled &&
            backupPolicy.ScheduleEnabled &&
            IsBackupPolicyDue(backupPolicy, now);

        // The daily backup setting is used only when the policy's scheduling is switched off, so
        // the two schedules never both fire for one server.
        var legacyBackupDue = !backupPolicy.ScheduleEnabled &&
            schedule.DailyBackupEnabled &&
            IsDailyDue(schedule.DailyBackupTime, schedule.LastBackupUtc, now);

        if (policyBackupDue || legacyBackupDue)
        {
            try
            {
                var scope = policyBackupDue
                    ? backupPolicy.AutomaticBackupScope
                    : BackupScope.FullServer;

                await _backups.CreateBackupAsync(
                    server,
                    scope,
                    BackupTrigger.Scheduled).ConfigureAwait(false);

                // Both stamps get the same completion time. They are set only after
                // CreateBackupAsync returns, so a failed backup leaves them unchanged.
                var completedUtc = DateTime.UtcNow;
                schedule.LastBackupUtc = completedUtc;
                backupPolicy.LastScheduledBackupUtc = completedUtc;
                server.BackupPolicy = backupPolicy;
                _repository.UpsertServer(server);
                await _repository.SaveAsync().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                _events.Add(server.Id, "Backup Scheduler", error.Message, "Error");
            }
        }

        if (schedule.DailyRestartEnabled && IsDailyDue(schedule.DailyRestartTime, schedule.LastRestartUtc, now))
        {
            var profile = _profiles.Get(server.GameId);

            // A null profile gives null, not false, so the restart still runs. Only an explicit
            // false skips it, and the return ends this server's work for the tick.
            if (profile?.SupportsScheduledRestart == false)
            {
                return;
            }

            try
            {
                await _restartUpdates.RestartAsync(server).ConfigureAwait(false);
                schedule.LastRestartUtc = DateTime.UtcNow;
                _repository.UpsertServer(server);
                await _repository.SaveAsync().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                _events.Add(server.Id, "Legacy Scheduler", error.Message, "Error");
            }
        }
    }

    private static bool IsBackupPolicyDue(ServerBackupPolicy policy, DateTime now)
    {
        // Hourly compares local times. The daily and weekly branches pass the raw UTC stamp, which
        // IsDailyDue converts itself.
        var lastRun = policy.LastScheduledBackupUtc?.ToLocalTime();

        // Example for Hourly with HourlyInterval 6: a last run at 10:00 and a current time of
        // 16:00 differ by exactly 6 hours, so the backup is due. A server never backed up is due
        // on the first tick. Any frequency other than Hourly or Weekly falls through to the daily
        // time.
        return policy.ScheduleFrequency switch
        {
            BackupScheduleFrequency.Hourly =>
                lastRun is null || now - lastRun.Value >= TimeSpan.FromHours(policy.HourlyInterval),

            BackupScheduleFrequency.Weekly =>
                now.DayOfWeek == policy.WeeklyDay &&
                IsDailyDue(policy.WeeklyTime, policy.LastScheduledBackupUtc, now),

            _ =>
                IsDailyDue(policy.DailyTime, policy.LastScheduledBackupUtc, now)
        };
    }

    /// <summary>
    /// A run is due only during the minute that matches timeOfDay, and only if the last run fell on
    /// an earlier local date. Example: time "03:30", now 03:30, last run yesterday gives true,
    /// while a run earlier today gives false. A time that cannot be parsed never fires.
    /// </summary>
    private static bool IsDailyDue(string timeOfDay, DateTime? lastRunUtc, DateTime now)
    {
        if (!TimeSpan.TryParse(timeOfDay, out var time))
        {
            return false;
        }

        if (now.Hour != time.Hours || now.Minute != time.Minutes)
        {
            return false;
        }

        if (lastRunUtc.HasValue)
        {
            var lastLocal = lastRunUtc.Value.ToLocalTime();
            return lastLocal.Date < now.Date;
        }

        return true;
    }

    public void Dispose()
    {
        _timer.Dispose();
    }
}
