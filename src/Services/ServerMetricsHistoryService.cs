/*
 * Records one sample per server into a JSON-lines file named after the server id and returns the
 * samples filtered by time. A timer set up by Start fires SampleAllAsync, which reads process
 * state, CPU, RAM and a player count and appends one line per server. About every six hours it
 * also rewrites each file to drop samples older than Retention. Appends, reads and pruning of one
 * server's file share a per-id lock object, so they do not interleave.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Polls each server roughly once a minute and keeps a 7-day rolling history
/// (uptime, players, CPU, RAM) as one JSON line per sample.
/// </summary>
public sealed class ServerMetricsSample
{
    public DateTimeOffset T { get; set; }
    public bool Running { get; set; }
    /// <summary>
    /// Null when the server is not running, or when the player query fails or returns text that is
    /// not "current/max".
    /// </summary>
    public int? Players { get; set; }
    public int? MaxPlayers { get; set; }
    /// <summary>
    /// Rounded to one decimal, and left at 0 (like RamMb) when the server is not running.
    /// </summary>
    public double Cpu { get; set; }
    public long RamMb { get; set; }
}

public sealed class ServerMetricsHistoryService : IDisposable
{
    public static readonly TimeSpan Retention = TimeSpan.FromDays(7);

    private readonly AppHost _host;
    private readonly string _root;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Used as a 0/1 flag with Interlocked, which works on an int here.
    /// </summary>
    private int _sampling;
    /// <summary>
    /// MinValue makes the first sampling pass prune straight away.
    /// </summary>
    private DateTime _lastPruneUtc = DateTime.MinValue;
    private readonly SteamServerQueryService _query = new();
    private readonly ProcessResourceMonitor _monitor = new();
    private readonly ConcurrentDictionary<string, object> _locks = new();

    public ServerMetricsHistoryService(AppHost host)
    {
        _host = host;
        _root = Path.Combine(host.Paths.DataRoot, "MetricsHistory");
        Directory.CreateDirectory(_root);
    }

    public void Start()
    {
        // The first tick comes 20 seconds after Start and then every minute, and ??= keeps
        // repeated Start calls from creating a second timer. The returned task is discarded, so
        // the timer never waits for a pass to finish; overlapping ticks are handled inside
        // SampleAllAsync.
        _timer ??= new System.Threading.Timer(
            _ => _ = SampleAllAsync(),
            null,
            TimeSpan.FromSeconds(20),
            TimeSpan.FromMinutes(1));
    }

    public async Task SampleAllAsync()
    {
        // Guard against overlapping ticks while a slow query is in flight.
        if (Interlocked.Exchange(ref _sampling, 1) == 1) return;
        try
        {
            // ToList takes a snapshot, so servers added or removed during a pass do not disturb
            // the loop.
            foreach (var server in _host.Repository.Servers.ToList())
            {
                var sample = new ServerMetricsSample { T = DateTimeOffset.UtcNow };
                try
                {
                    var process = _host.Processes.TryGetProcess(server.Id);
                    sample.Running = process is not null && !process.HasExited;
                    if (sample.Running)
                    {
                        var usage = _monitor.GetUsage(process!);
                        sample.Cpu = Math.Round(usage.CpuPercent, 1);
                        sample.RamMb = usage.RamMb;

                        // Each player query gets at most 4 seconds, so one unresponsive server
                        // delays the pass by that much instead of stalling it.
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                        var players = (await _query.GetPlayerTextAsync(server, cts.Token)).Split('/');
                        // Example: the text "3/16" gives Players 3 and MaxPlayers 16, while any
                        // other shape leaves both null.
                        if (players.Length == 2
                            && int.TryParse(players[0], out var cur)
                            && int.TryParse(players[1], out var max))
                        {
                            sample.Players = cur;
                            sample.MaxPlayers = max;
                        }
                    }
                }
                catch { /* keep the line, unknown values stay null/0 */ }

                // Appended even after a failure, so each server gets one line per pass.
                Append(server.Id, sample);
            }

            // Runs after the appends, at most once every six hours.
            if (DateTime.UtcNow - _lastPruneUtc > TimeSpan.FromHours(6))
            {
                _lastPruneUtc = DateTime.UtcNow;
                Prune();
            }
        }
        finally
        {
            // Cleared in finally, so a pass that throws cannot block every later tick.
            Interlocked.Exchange(ref _sampling, 0);
        }
    }

    public IReadOnlyList<ServerMetricsSample> GetHistory(string serverId, TimeSpan window)
    {
        var path = PathFor(serverId);
        if (!File.Exists(path))
            return Array.Empty<ServerMetricsSample>();

        var cutoff = DateTimeOffset.UtcNow - window;
        var result = new List<ServerMetricsSample>();
        // Reading under the same lock as Append and Prune means a file is never read while a line
        // is being added or while it is being replaced.
        lock (LockFor(serverId))
        {
            foreach (var line in File.ReadLines(path))
            {
                try
                {
                    var sample = JsonSerializer.Deserialize<ServerMetricsSample>(line);
                    if (sample is not null && sample.T >= cutoff)
                        result.Add(sample);
                }
                catch { /* skip corrupt line */ }
            }
        }

        return result;
    }

    public static double UptimePercent(IReadOnlyList<ServerMetricsSample> samples)
    {
        // Percentage of samples taken while running: 45 running out of 60 gives 75, and an empty
        // list gives 0 instead of dividing by zero.
        return samples.Count == 0 ? 0 : samples.Count(s => s.Running) * 100.0 / samples.Count;
    }

    private void Append(string serverId, ServerMetricsSample sample)
    {
        lock (LockFor(serverId))
        {
            File.AppendAllText(PathFor(serverId), JsonSerializer.Serialize(sample) + Environment.NewLine);
        }
    }

    private void Prune()
    {
        var cutoff = DateTimeOffset.UtcNow - Retention;
        foreach (var file in Directory.EnumerateFiles(_root, "*.jsonl"))
        {
            var serverId = Path.GetFileNameWithoutExtension(file);
            try
            {
                lock (LockFor(serverId))
                {
                    var kept = File.ReadLines(file)
                        .Where(line =>
                        {
                            try
                            {
                                var s = JsonSerializer.Deserialize<ServerMetricsSample>(line);
                                return s is not null && s.T >= cutoff;
                            }
                            catch { return false; }
                        })
                        .ToList();
                    // Lines that fail to parse are dropped along with expired ones. The kept lines
                    // go to a temp file, which then replaces the original.
                    File.WriteAllLines(file + ".tmp", kept);
                    File.Move(file + ".tmp", file, overwrite: true);
                }
            }
            catch { /* never let retention break the timer */ }
        }
    }

    private string PathFor(string serverId)
    {
        // Keep only safe characters so the id cannot leave the history folder.
        var safe = new string(serverId.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        // Example: the id "srv/01" becomes "srv01.jsonl", and an id with no allowed characters
        // maps to "unknown.jsonl".
        return Path.Combine(_root, (safe.Length == 0 ? "unknown" : safe) + ".jsonl");
    }

    /// <summary>
    /// GetOrAdd gives each id one lock object that is kept for the service's lifetime.
    /// </summary>
    private object LockFor(string serverId) => _locks.GetOrAdd(serverId, _ => new object());

    public void Dispose()
    {
        // Only the timer is released; a pass already in progress is not awaited.
        _timer?.Dispose();
    }
}
