/*
 * Keeps a per-server crash history and performance trends, and turns them into logged alerts and
 * on-demand health summaries. Start must be called to subscribe to the shared event log, seed
 * recent crashes from it and start a timer. Crashes arrive from log events, from that seed and
 * from status changes into Crashed seen on each tick. All three routes go through RecordCrash,
 * which drops near-duplicates. Each tick checks for a crash loop (3 crashes in 30 minutes) and for
 * memory-growth and high-CPU anomalies. RaiseOnce limits each server-and-kind alert to one per
 * quiet period.
 */
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>One detected anomaly (a real event, not just a colored LED).</summary>
public sealed class HealthAnomaly
{
    /// <summary>
    /// Kind is also part of the RaiseOnce de-dupe key ("memory" or "cpu"). Of the Severity values,
    /// only "Error" makes OverallSeverity Critical.
    /// </summary>
    public string Kind { get; init; } = "";
    public string Severity { get; init; } = "Warning";
    public string Message { get; init; } = "";
}

public sealed class ServerHealthSummary
{
    public required ServerInstance Server { get; init; }
    public ServerHealthCheckResult? Check { get; init; }
    public PerformanceStats Stats24h { get; init; } = new();
    public double? RamTrendPercent { get; init; }
    public int CrashesLastHour { get; init; }
    public bool CrashLoop { get; init; }
    public List<HealthAnomaly> Anomalies { get; init; } = new();
    public ModBackupInfo? LastModBackup { get; init; }

    /// <summary>
    /// Critical wins over Warning. A single "Warning" memory anomaly with a healthy or null Check
    /// gives "Warning", and no anomalies with no warning-level check gives "OK".
    /// </summary>
    public string OverallSeverity
        => CrashLoop || Anomalies.Any(a => a.Severity == "Error") || Check?.Status == ServerHealthStatus.Critical
            ? "Critical"
            : Anomalies.Count > 0 || Check?.Status == ServerHealthStatus.Warning ? "Warning" : "OK";
}

public sealed class HealthCenterService : IDisposable
{
    public static readonly TimeSpan CrashLoopWindow = TimeSpan.FromMinutes(30);
    public const int CrashLoopThreshold = 3;
    public const double MemoryGrowthAlertPercent = 40;
    public const double HighCpuPercent = 90;
    public const string EventType = "Health Center";

    private readonly AppHost _host;
    private readonly object _gate = new();
    /// <summary>
    /// Crash timestamps per server id, guarded by _gate; each list is pruned only when a new crash
    /// is added.
    /// </summary>
    private readonly Dictionary<string, List<DateTimeOffset>> _crashes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the status seen on the previous tick. A server without an entry compares against the
    /// enum's default value.
    /// </summary>
    private readonly Dictionary<string, ServerStatus> _lastStatus = new(StringComparer.OrdinalIgnoreCase);
    // De-dupe: one alert per (server, kind) per quiet period.
    private readonly Dictionary<string, DateTimeOffset> _alerted = new(StringComparer.OrdinalIgnoreCase);
    private System.Threading.Timer _timer;
    /// <summary>
    /// Set to 1 with Interlocked while a tick runs, so a timer callback that overlaps a running
    /// tick returns at once.
    /// </summary>
    private int _ticking;
    private bool _subscribed;
    private bool _disposed;

    /// <summary>Raised on crash loops so the UI can offer "restore mods from the last backup".</summary>
    public event EventHandler<string> CrashLoopDetected;

    public HealthCenterService(AppHost host)
    {
        _host = host;
    }

    public void Start()
    {
        // The subscription and log seed happen once per instance under _gate. The timer is
        // recreated whenever Stop has cleared it.
        if (_disposed) return;
        lock (_gate)
        {
            if (!_subscribed)
            {
                // The ONE crash signal: the crash watchdog's events in the shared log.
                _host.Events.EventAdded += OnEvent;
                _subscribed = true;
                // Monitor locks are re-entrant, so the lock RecordCrash takes on _gate succeeds
                // while this lock is still held.
                SeedFromLog();
            }
        }
        // The first tick comes after 20 seconds, then one every 15 seconds.
        _timer ??= new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(15));
    }

    public void Stop()
    {
        // Only the timer stops; the event subscription stays, so log crashes are still recorded.
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>Seeds crash history from the shared log so the count survives a restart.</summary>
    private void SeedFromLog()
    {
        try
        {
            // Only entries inside the 30-minute loop window are seeded. CreatedAtUtc is marked Utc
            // so the DateTimeOffset gets a zero offset. Any failure leaves the history as it
            // stands.
            var cutoff = DateTime.UtcNow - CrashLoopWindow;
            foreach (var e in _host.Events.ReadRecent(500))
            {
                if (e.CreatedAtUtc < cutoff) continue;
                if (IsCrashEvent(e))
                    RecordCrash(e.ServerId, new DateTimeOffset(DateTime.SpecifyKind(e.CreatedAtUtc, DateTimeKind.Utc)));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A crash is either a "CrashWatchdog" event whose message starts with "Server crashed" or any
    /// "Crash" event. Either kind needs a server id.
    /// </summary>
    public static bool IsCrashEvent(ServerEvent e)
        => !string.IsNullOrWhiteSpace(e.ServerId)
           && ((string.Equals(e.Type, "CrashWatchdog", StringComparison.OrdinalIgnoreCase)
                && e.Message.StartsWith("Server crashed", StringComparison.OrdinalIgnoreCase))
               || string.Equals(e.Type, "Crash", StringComparison.OrdinalIgnoreCase));

    private void OnEvent(object sender, ServerEvent e)
    {
        // The crash is stamped with the current time, not the event's CreatedAtUtc.
        if (IsCrashEvent(e))
            RecordCrash(e.ServerId, DateTimeOffset.UtcNow);
    }

    public void RecordCrash(string serverId, DateTimeOffset at)
    {
        lock (_gate)
        {
            // Duration makes the 20-second check work in both directions. With 10:00:00 recorded,
            // a sighting at 10:00:15 is dropped and one at 10:00:25 is added. After adding,
            // entries more than an hour older than the new one are removed.
            if (!_crashes.TryGetValue(serverId, out var list))
                _crashes[serverId] = list = new List<DateTimeOffset>();
            // Dedupe: the event handler and the tick can both see the same crash.
            if (list.Any(t => (at - t).Duration() < TimeSpan.FromSeconds(20)))
                return;
            list.Add(at);
            list.RemoveAll(t => at - t > TimeSpan.FromHours(1));
        }
    }

    public int CrashCount(string serverId, TimeSpan window)
    {
        // Counts timestamps at or after now minus the window. Stale entries that were never pruned
        // fall outside the 30-minute and 1-hour windows used here.
        var cutoff = DateTimeOffset.UtcNow - window;
        lock (_gate)
            return _crashes.TryGetValue(serverId, out var list) ? list.Count(t => t >= cutoff) : 0;
    }

    public bool IsCrashLoop(string serverId)
        => CrashCount(serverId, CrashLoopWindow) >= CrashLoopThreshold;

    private void Tick()
    {
        // Ticks do nothing while automation is inactive or after Dispose.
        if (_disposed || !_host.AutomationActive) return;
        if (System.Threading.Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            // Iterates a snapshot of the server list, so changes made to the repository during the
            // loop do not affect this pass.
            foreach (var server in _host.Repository.Servers.ToList())
            {
                var status = server.Status;
                lock (_gate)
                {
                    // A Running→Crashed transition is a crash even between the watchdog's polls.
                    _lastStatus.TryGetValue(server.Id, out var previous);
                    _lastStatus[server.Id] = status;
                    // Only the change into Crashed counts, so a server that stays Crashed for many
                    // ticks records a single crash.
                    if (status == ServerStatus.Crashed && previous != ServerStatus.Crashed)
                        RecordCrash(server.Id, DateTimeOffset.UtcNow);
                }

                // The loop alert fires at most once per hour per server. It adds an Error event,
                // names the last mod backup if one exists, and raises CrashLoopDetected.
                if (IsCrashLoop(server.Id))
                    RaiseOnce(server, "crashloop", TimeSpan.FromHours(1), () =>
                    {
                        var backup = LastModBackup(server);
                        var note = backup != null
                            ? $" The last mod change was {backup.CreatedLocal:g}; open Health & Update Center to roll it back."
                            : "";
                        _host.Events.Add(server.Id, EventType,
                            $"Crash loop: {CrashCount(server.Id, CrashLoopWindow)} crashes in 30 minutes.{note}", "Error");
                        CrashLoopDetected?.Invoke(this, server.Id);
                    });

                // Anomalies are judged on the last 6 hours of history, and each kind is re-alerted
                // at most every 6 hours.
                foreach (var anomaly in DetectAnomalies(server, _host.PerformanceHistory.GetSeries(server.Id, TimeSpan.FromHours(6))))
                    RaiseOnce(server, anomaly.Kind, TimeSpan.FromHours(6),
                        () => _host.Events.Add(server.Id, EventType, anomaly.Message, anomaly.Severity));
            }
        }
        catch
        {
        }
        finally
        {
            System.Threading.Volatile.Write(ref _ticking, 0);
        }
    }

    private void RaiseOnce(ServerInstance server, string kind, TimeSpan quiet, Action raise)
    {
        // The alert time is stored under the lock before raise runs, so the callback runs without
        // holding _gate. An alert whose callback throws still counts as sent for the whole quiet
        // period.
        var key = server.Id + "|" + kind;
        lock (_gate)
        {
            if (_alerted.TryGetValue(key, out var last) && DateTimeOffset.UtcNow - last < quiet)
                return;
            _alerted[key] = DateTimeOffset.UtcNow;
        }
        raise();
    }

    /// <summary>Trend analysis over recent history: memory growth without a restart, sustained CPU.</summary>
    public static List<HealthAnomaly> DetectAnomalies(ServerInstance server, IReadOnlyList<PerformancePoint> series)
    {
        var anomalies = new List<HealthAnomaly>();
        // Only samples with Up above 0.5 count, in time order, so downtime does not dilute the
        // trends.
        var running = series
            .Where(p => p.Up > 0.5)
            .OrderBy(p => p.T)
            .ToList();

        if (RamGrowthPercent(running) is { } grew && grew >= MemoryGrowthAlertPercent)
            anomalies.Add(new HealthAnomaly
            {
                Kind = "memory",
                Message = $"Memory use grew {grew:0}% over the last few hours without a restart (possible memory leak). " +
                          "Consider a scheduled restart."
            });

        // The CPU window is the 30 minutes ending at the newest running sample, or at now if there
        // are none. At least 20 CPU readings are needed: 20 readings averaging 92 raise an alert,
        // but 19 readings raise none. Severity keeps its "Warning" default.
        var recent = (running.Count > 0 ? running[^1].T : DateTimeOffset.UtcNow) - TimeSpan.FromMinutes(30);
        var cpu = running.Where(p => p.T >= recent && p.CpuAvg.HasValue).Select(p => p.CpuAvg!.Value).ToList();
        if (cpu.Count >= 20 && cpu.Average() >= HighCpuPercent)
            anomalies.Add(new HealthAnomaly
            {
                Kind = "cpu",
                Message = $"CPU has averaged {cpu.Average():0}% for 30 minutes."
            });

        return anomalies;
    }

    /// <summary>
    /// Memory growth across the most recent stretch of running samples (gaps under
    /// 10 minutes), as a percentage of the baseline — null if the signal is absent,
    /// sparse, or too short to trust.
    /// </summary>
    public static double? RamGrowthPercent(IReadOnlyList<PerformancePoint> running)
    {
        var stretch = new List<PerformancePoint>();
        // Walks back from the newest sample and stops at the first gap over 10 minutes. The gap is
        // measured before samples without RAM are filtered out.
        for (var i = running.Count - 1; i >= 0; i--)
        {
            if (stretch.Count > 0 && stretch[^1].T - running[i].T > TimeSpan.FromMinutes(10))
                break;
            stretch.Add(running[i]);
        }
        stretch.Reverse();
        stretch = stretch.Where(p => (p.RamAvg ?? 0) > 0).ToList();

        // Example: 40 points spanning 3 hours give quarter = 10. A baseline averaging 1000 and a
        // latest quarter averaging 1500 give 50%. With 16 points the quarter is 4.
        if (stretch.Count < 16 || stretch[^1].T - stretch[0].T < TimeSpan.FromHours(2))
            return null; // not enough history yet
        var quarter = Math.Max(4, stretch.Count / 4);
        var baseline = stretch.Take(quarter).Average(p => p.RamAvg!.Value);
        var latest = stretch.Skip(stretch.Count - quarter).Average(p => p.RamAvg!.Value);
        return baseline <= 0 ? null : (latest - baseline) / baseline * 100;
    }

    public ModBackupInfo LastModBackup(ServerInstance server)
    {
        // Returns the first backup ListBackups yields. Any failure becomes null.
        try { return new ModManagerService(_host).ListBackups(server).FirstOrDefault(); }
        catch { return null; }
    }

    public ServerHealthSummary Summarize(ServerInstance server)
    {
        ServerHealthCheckResult check = null;
        // A failing health check leaves Check null, so it adds nothing to OverallSeverity. Stats
        // cover 24 hours, while the trend and anomalies use only the last 6.
        try { check = _host.Health.Check(server); } catch { }
        var series = _host.PerformanceHistory.GetSeries(server.Id, TimeSpan.FromHours(24));
        var recent = series.Where(p => p.T >= DateTimeOffset.UtcNow - TimeSpan.FromHours(6)).ToList();
        return new ServerHealthSummary
        {
            Server = server,
            Check = check,
            Stats24h = PerformanceHistoryService.ComputeStats(series),
            RamTrendPercent = RamGrowthPercent(recent.Where(p => p.Up > 0.5).OrderBy(p => p.T).ToList()),
            CrashesLastHour = CrashCount(server.Id, TimeSpan.FromHours(1)),
            CrashLoop = IsCrashLoop(server.Id),
            LastModBackup = LastModBackup(server),
            Anomalies = DetectAnomalies(server, recent),
        };
    }

    /// <summary>
    /// Restores the most recent mod-manager backup and clears the crash history.
    /// The rollback tool the crash-loop alert points users at.
    /// </summary>
    public async Task RollBackLastModChangeAsync(ServerInstance server, Action<string> log, CancellationToken ct)
    {
        // Throws when no backup exists. Crash history is cleared only after the restore completes;
        // if the restore throws, the history stays.
        var backup = LastModBackup(server) ?? throw new InvalidOperationException("No mod backup exists for this server.");
        await new ModManagerService(_host).RestoreBackupAsync(server, backup.Path, log, ct).ConfigureAwait(false);
        lock (_gate) _crashes.Remove(server.Id);
        _host.Events.Add(server.Id, EventType,
            $"Rolled back mods to the backup from {backup.CreatedLocal:g}.", "Warning");
    }

    /// <summary>One-click: backup, update and restart.</summary>
    public Task BackupUpdateRestartAsync(ServerInstance server, CancellationToken ct)
        => _host.Operations.RunAsync(server, "Backup, update and restart",
            token => _host.RestartUpdates.RestartAsync(server, token), ct);

    /// <summary>The manager's own version check (existing UpdateService / update manifest).</summary>
    public static Task<UpdateCheckResult> CheckAppUpdateAsync(CancellationToken ct)
        => new UpdateService("https://updates.example/api/updates/server-manager").CheckForUpdateAsync(ct);

    public void Dispose()
    {
        // The flag is set first, so a tick already queued returns at once. Errors while
        // unsubscribing are ignored.
        _disposed = true;
        Stop();
        if (_subscribed)
        {
            try { _host.Events.EventAdded -= OnEvent; } catch { }
        }
    }
}
