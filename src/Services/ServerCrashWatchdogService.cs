/*
 * Watches for servers whose status is Crashed and restarts those that opt in through
 * AutoRestartOnCrash, after a backoff delay and within an hourly cap. A ten-second timer drives
 * TickAsync, which forgets crash sightings for servers no longer crashed and passes each crashed
 * server to HandleCrashAsync. The first sighting of a crash records a time and may raise an alert.
 * Later ticks wait until the backoff has passed since that sighting, then start the server through
 * the operation coordinator and save the new status. Restart times, sightings and limit alerts are
 * kept only in memory, keyed by server id ignoring case.
 */
using ValnoVik.Models;
using ValnoVik.Services.Addons;

namespace ValnoVik.Services;

public sealed class ServerCrashWatchdogService : IDisposable
{
    private const string AutoRestartOnCrashKey = "AutoRestartOnCrash";
    private const string NotifyOnCrashKey = "NotifyOnCrash";
    private const string CrashRestartCooldownSecondsKey = "CrashRestartCooldownSeconds";
    private const string MaxCrashRestartsPerHourKey = "MaxCrashRestartsPerHour";

    private readonly JsonRepository _repository;
    private readonly ServerProcessService _processes;
    private readonly ServerOperationCoordinator _operations;
    private readonly EventLogService _events;
    private readonly Func<Task> _saveAsync;
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Restart attempt times per server, trimmed to the last hour before each check. The list's
    /// count is both the input to the limit check and the attempt number for the backoff.
    /// </summary>
    private readonly Dictionary<string, List<DateTimeOffset>> _restartHistory =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Records when a crashed server was first seen in its current crash, and an entry here means
    /// the countdown has started.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _crashFirstSeen =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Servers already alerted about the limit, so the limit alert is raised once until a later
    /// check falls below the limit.
    /// </summary>
    private readonly HashSet<string> _limitAlerted =
        new(StringComparer.OrdinalIgnoreCase);
    private bool _started;
    private bool _tickRunning;

    /// <summary>
    /// Raised on the timer thread (the consumer dispatches) when the watchdog
    /// wants a visible notification: a crash occurred and an automatic restart
    /// is scheduled, or the restart limit was reached.
    /// </summary>
    public event EventHandler<CrashWatchdogAlert>? AlertRaised;

    public ServerCrashWatchdogService(
        JsonRepository repository,
        ServerProcessService processes,
        ServerOperationCoordinator operations,
        EventLogService events,
        Func<Task> saveAsync)
    {
        _repository = repository;
        _processes = processes;
        _operations = operations;
        _events = events;
        _saveAsync = saveAsync;
        _timer = new System.Threading.Timer(_ => _ = TickAsync(), null,
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        // The first check comes after ten seconds and then one comes every ten seconds, so delays
        // are honoured only to within about one period.
        _timer.Change(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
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
            var crashedIds = _repository.Servers
                .Where(server => server.Status == ServerStatus.Crashed)
                .Select(server => server.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Clears sightings for servers that have left the Crashed state, so a later crash
            // starts a fresh countdown and notice.
            foreach (var id in _crashFirstSeen.Keys
                .Where(id => !crashedIds.Contains(id))
                .ToList())
            {
                _crashFirstSeen.Remove(id);
            }

            foreach (var server in _repository.Servers
                .Where(server => server.Status == ServerStatus.Crashed)
                .ToList())
            {
                await HandleCrashAsync(server).ConfigureAwait(false);
            }
        }
        finally
        {
            _tickRunning = false;
        }
    }

    private async Task HandleCrashAsync(ServerInstance server)
    {
        if (!GetBoolSetting(server, AutoRestartOnCrashKey))
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Cooldown defaults to 30 seconds within 5 to 3600, and the hourly cap defaults to 3
        // within 1 to 50. The backoff ceiling is never below the cooldown.
        var cooldown = GetIntSetting(server, CrashRestartCooldownSecondsKey, 30, 5, 3600);
        var maximumRestarts = GetIntSetting(server, MaxCrashRestartsPerHourKey, 3, 1, 50);
        var maximumBackoff = Math.Max(cooldown, _repository.Settings.CrashRestartMaxBackoffSeconds);
        var notify = GetBoolSetting(server, NotifyOnCrashKey, true);

        if (!_restartHistory.TryGetValue(server.Id, out var history))
        {
            history = new List<DateTimeOffset>();
            _restartHistory[server.Id] = history;
        }

        // Entries older than one hour drop out, so the cap is a sliding window rather than a clock
        // hour.
        history.RemoveAll(time => now - time > TimeSpan.FromHours(1));

        if (CrashRestartBackoff.IsLimitReached(history, now, maximumRestarts))
        {
            if (_limitAlerted.Add(server.Id))
            {
                var message =
                    $"Auto-restart limit reached ({maximumRestarts}/hour). Manual attention required.";
                _events.Add(server.Id, "CrashWatchdog", message, "Error");
                RaiseAlert(server, message, isError: true);
            }
            return;
        }

        _limitAlerted.Remove(server.Id);

        // Example: one restart in the last hour with a cap of 3 gives attempt 1, which the notice
        // reports as "attempt 2 of 3".
        var attempt = history.Count;
        var backoff = CrashRestartBackoff.ComputeDelay(attempt, cooldown, maximumBackoff);

        if (!_crashFirstSeen.TryGetValue(server.Id, out var firstSeen))
        {
            _crashFirstSeen[server.Id] = now;
            if (notify)
            {
                var message =
                    $"Server crashed. Automatic restart in {FormatDelay(backoff)} " +
                    $"(attempt {attempt + 1} of {maximumRestarts} this hour).";
                _events.Add(server.Id, "CrashWatchdog", message, "Warning");
                RaiseAlert(server, message, isError: false);
            }
            return;
        }

        // The wait is measured from the first sighting, so the real wait is the backoff plus up to
        // one tick after the crash is noticed.
        if (now - firstSeen < backoff)
        {
            return;
        }

        _crashFirstSeen.Remove(server.Id);
        if (notify)
        {
            _events.Add(server.Id, "CrashWatchdog", "Attempting automatic restart after crash.", "Warning");
        }

        try
        {
            // The attempt is recorded before the start call, so busy and failed attempts also
            // count toward the hourly cap.
            history.Add(now);
            await _operations.RunAsync(
                server,
                "Crash Recovery",
                async token => await _processes.StartAsync(server, token)).ConfigureAwait(false);
            server.Status = ServerStatus.Running;
            _repository.UpsertServer(server);
            await _saveAsync().ConfigureAwait(false);
        }
        catch (ServerOperationBusyException busy)
        {
            // Status stays Crashed and the sighting has already been removed, so the next tick
            // begins a new countdown and notice.
            _events.Add(server.Id, "CrashWatchdog", busy.Message, "Warning");
        }
        catch (Exception error)
        {
            // Error takes the server out of the Crashed set, so the watchdog stops retrying it.
            server.Status = ServerStatus.Error;
            _repository.UpsertServer(server);
            await _saveAsync().ConfigureAwait(false);
            _events.Add(server.Id, "CrashWatchdog", error.Message, "Error");
        }
    }

    private void RaiseAlert(ServerInstance server, string message, bool isError)
    {
        try
        {
            // Handler exceptions are swallowed so that a failing alert consumer cannot break the
            // tick.
            AlertRaised?.Invoke(this, new CrashWatchdogAlert(server.Id, server.Name, message, isError));
        }
        catch (Exception error)
        {
            QuietLog.Ignored(error, "RaiseAlert");
        }
    }

    /// <summary>
    /// Example: 90 seconds gives "1.5 min" and 45 seconds gives "45 s".
    /// </summary>
    private static string FormatDelay(TimeSpan delay)
    {
        return delay.TotalMinutes >= 1
            ? $"{delay.TotalMinutes:0.#} min"
            : $"{delay.TotalSeconds:0} s";
    }

    /// <summary>
    /// A present but unparsable value reads as false, and only a missing key falls back to the
    /// default.
    /// </summary>
    private static bool GetBoolSetting(ServerInstance server, string key, bool defaultValue = false) =>
        server.Settings.TryGetValue(key, out var raw)
            ? bool.TryParse(raw, out var parsed) && parsed
            : defaultValue;

    private static int GetIntSetting(
        ServerInstance server,
        string key,
        int defaultValue,
        int min,
        int max) =>
        server.Settings.TryGetValue(key, out var raw) &&
        int.TryParse(raw, out var parsed)
            ? Math.Clamp(parsed, min, max)
            : defaultValue;

    public void Dispose()
    {
        _timer.Dispose();
    }
}
