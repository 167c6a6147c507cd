/*
 * Records per-server performance points on a timer and serves them back as time series, summary
 * stats, CSV files and event markers. Each timer tick runs SampleAllAsync, which builds one point
 * per server from process metrics and a player query, appends it to the raw JSON-lines file and
 * rolls completed buckets into the 5-minute and hourly files; every six hours Prune rewrites each
 * file without points older than its tier keeps. GetSeries picks a tier from the window length and
 * averages the raw points for buckets not yet rolled up. Every read and write of a server's files
 * runs under a per-server lock keyed by the same reduced id that names its folder, so sampling,
 * reading and pruning of one server do not interleave.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Samples every server every 30 seconds and keeps three series per server, one JSON line per
/// point: raw samples for 24 hours, 5-minute averages for 30 days and hourly averages for a year.
/// Up is 0..1, CPU is percent of the whole machine, RAM is MB.
/// </summary>
public sealed class PerformanceHistoryService : IDisposable
{
    /// <summary>
    /// Timer period after the first 5-second delay.
    /// </summary>
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Index 0 must stay the raw tier with a zero bucket: GetSeries tests for a zero bucket, RollUp
    /// skips the first entry, and Floor would divide by zero ticks if raw points were bucketed.
    /// </summary>
    private static readonly (string Name, TimeSpan Bucket, TimeSpan Retention)[] Tiers =
    [
        ("raw", TimeSpan.Zero, TimeSpan.FromHours(24)),
        ("5min", TimeSpan.FromMinutes(5), TimeSpan.FromDays(30)),
        ("hourly", TimeSpan.FromHours(1), TimeSpan.FromDays(365)),
    ];

    private readonly AppHost _host;
    private readonly string _root;
    private readonly SteamServerQueryService _query = new();
    /// <summary>
    /// One lock object per reduced server id; entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _locks = new();
    private System.Threading.Timer? _timer;
    /// <summary>
    /// 1 while a pass runs, so a tick that fires during a slow pass returns at once instead of
    /// running a second pass alongside it.
    /// </summary>
    private int _sampling;
    /// <summary>
    /// MinValue makes the first completed pass prune straight away.
    /// </summary>
    private DateTime _lastPruneUtc = DateTime.MinValue;

    public PerformanceHistoryService(AppHost host)
    {
        _host = host;
        _root = Path.Combine(host.Paths.DataRoot, "PerformanceHistory");
        Directory.CreateDirectory(_root);
    }

    public void Start()
    {
        // The ??= keeps repeated Start calls from creating a second timer; the returned task is
        // discarded, so each pass handles its own errors.
        _timer ??= new System.Threading.Timer(_ => _ = SampleAllAsync(), null, TimeSpan.FromSeconds(5), SampleInterval);
    }

    private async Task SampleAllAsync()
    {
        // Exchange returns the previous value; 1 means another pass still holds the flag.
        if (Interlocked.Exchange(ref _sampling, 1) == 1) return;
        try
        {
            // A snapshot of the list, so servers added or removed during the awaits below do not
            // disturb the loop.
            foreach (var server in _host.Repository.Servers.ToList())
            {
                // A server that is not running, or whose reading fails early, still gets a point
                // with only this time set, so downtime stays in the series.
                var point = new PerformancePoint { T = DateTimeOffset.UtcNow };
                try
                {
                    var process = _host.Processes.TryGetProcess(server.Id);
                    var sample = ProcessMetricsSampler.Shared.Sample(process);
                    if (sample.IsRunning)
                    {
                        point.Up = 1;
                        // A running point always carries CPU (the health checks read it); the
                        // first reading of a process has no baseline yet and counts as 0 %.
                        point.CpuAvg = point.CpuMax = Math.Round(sample.CpuPercent, 1);
                        point.RamAvg = point.RamMax = Math.Round(sample.RamMb, 1);
                        // The player query is cut off after 4 seconds so one unreachable server
                        // cannot hold up the whole pass.
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                        // The text must be "current/max", e.g. "3/16" gives 3 players of 16; any
                        // other shape leaves the player fields unset.
                        var players = (await _query.GetPlayerTextAsync(server, cts.Token).ConfigureAwait(false)).Split('/');
                        if (players.Length == 2 && int.TryParse(players[0], out var current) && int.TryParse(players[1], out var max))
                        {
                            point.PlayersAvg = point.PlayersMax = current;
                            point.MaxPlayers = max;
                        }
                    }
                }
                catch { /* a failed reading keeps the point with what was read */ }

                try
                {
                    // Append and RollUp share one lock hold, so RollUp reads a raw file that
                    // already has this point and no reader sees the raw file ahead of its rollups.
                    lock (LockFor(server.Id))
                    {
                        Append(server.Id, "raw", [point]);
                        RollUp(server.Id, point.T);
                    }
                }
                catch { /* history must never break the timer */ }
            }

            // _lastPruneUtc is only touched while the sampling flag is held, so two passes cannot
            // both decide to prune.
            if (DateTime.UtcNow - _lastPruneUtc > TimeSpan.FromHours(6))
            {
                _lastPruneUtc = DateTime.UtcNow;
                Prune();
            }
        }
        finally
        {
            Interlocked.Exchange(ref _sampling, 0);
        }
    }

    /// <summary>
    /// Up to 24 hours reads the raw samples, up to 30 days the 5-minute averages, beyond that the
    /// hourly ones. Buckets not rolled up yet are averaged from the raw samples.
    /// </summary>
    public IReadOnlyList<PerformancePoint> GetSeries(string id, TimeSpan window)
    {
        var cutoff = DateTimeOffset.UtcNow - window;
        // A window of exactly 24 hours still reads raw; e.g. 7 days uses the 5-minute tier and 90
        // days the hourly one.
        var tier = window <= TimeSpan.FromHours(24) ? Tiers[0] : window <= TimeSpan.FromDays(30) ? Tiers[1] : Tiers[2];
        lock (LockFor(id))
        {
            var raw = Read(id, "raw");
            if (tier.Bucket == TimeSpan.Zero)
                return raw.Where(p => p.T >= cutoff).OrderBy(p => p.T).ToList();
            var rolled = Read(id, tier.Name);
            // The first bucket start missing from the rolled file; e.g. a last 5-minute point at
            // 10:05 gives 10:10, and raw points from 10:10 on, including the unfinished current
            // bucket, are averaged here.
            var after = rolled.Count == 0 ? DateTimeOffset.MinValue : rolled.Max(p => p.T) + tier.Bucket;
            var tail = Aggregate(raw.Where(p => p.T >= after), tier.Bucket);
            // A bucket is kept when its end passes the cutoff, so a bucket that only partly
            // overlaps the window is still shown.
            return rolled.Concat(tail).Where(p => p.T + tier.Bucket > cutoff).OrderBy(p => p.T).ToList();
        }
    }

    /// <summary>
    /// Crashes (unexpected exits and the crash watchdog's reports, one per minute at most) and
    /// completed restarts from the event log, oldest first.
    /// </summary>
    public IEnumerable<PerformanceMarker> GetMarkers(string id, DateTimeOffset since)
    {
        var markers = new List<PerformanceMarker>();
        // Oldest first so the one-minute crash check below compares against crashes already added.
        foreach (var e in _host.Events.ReadRecent(500, id).OrderBy(e => e.CreatedAtUtc))
        {
            // The stored time is marked as UTC so the conversion does not apply the local offset.
            var at = new DateTimeOffset(DateTime.SpecifyKind(e.CreatedAtUtc, DateTimeKind.Utc));
            if (at < since) continue;
            var kind = MarkerKind(e);
            if (kind is null) continue;
            // Crashes at 10:00:00 and 10:00:40 give one marker; one at 10:01:10 is 70 seconds
            // after the first kept crash and is added.
            if (kind == "Crash" && markers.Any(m => m.Kind == "Crash" && at - m.T < TimeSpan.FromMinutes(1))) continue;
            markers.Add(new PerformanceMarker { T = at, Kind = kind, Message = e.Message });
        }
        return markers;
    }

    private static string? MarkerKind(ServerEvent e)
    {
        // Crash is tested first, so an event that also looks like a restart counts as a crash.
        if (HealthCenterService.IsCrashEvent(e)
            || (e.Type == "Process" && e.Severity == "Error" && e.Message.StartsWith("Server exited", StringComparison.OrdinalIgnoreCase)))
            return "Crash";
        var restarted = e.Type switch
        {
            "Restart" or "Schedule" => e.Message.IndexOf("restart", StringComparison.OrdinalIgnoreCase) >= 0
                                       && e.Message.IndexOf("completed", StringComparison.OrdinalIgnoreCase) >= 0,
            "CrashWatchdog" => e.Message.StartsWith("Attempting automatic restart", StringComparison.OrdinalIgnoreCase),
            ServerPerformanceService.EventType => e.Severity != "Error",
            _ => false
        };
        return restarted ? "Restart" : null;
    }

    /// <summary>
    /// Null metrics are left out of means and peaks, and a peak falls back to the average when a
    /// point has no max; Up values 1, 1, 0, 1 give 75 % uptime, and no points give 0.
    /// </summary>
    public static PerformanceStats ComputeStats(IReadOnlyList<PerformancePoint> points)
    {
        static double? Mean(IEnumerable<double?> values)
        {
            var list = values.Where(v => v.HasValue).Select(v => v!.Value).ToList();
            return list.Count == 0 ? null : list.Average();
        }
        static double? Peak(IEnumerable<double?> values)
        {
            var list = values.Where(v => v.HasValue).Select(v => v!.Value).ToList();
            return list.Count == 0 ? null : list.Max();
        }
        return new PerformanceStats
        {
            Points = points.Count,
            UptimePercent = points.Count == 0 ? 0 : points.Average(p => p.Up) * 100,
            CpuAvg = Mean(points.Select(p => p.CpuAvg)),
            CpuPeak = Peak(points.Select(p => p.CpuMax ?? p.CpuAvg)),
            RamAvg = Mean(points.Select(p => p.RamAvg)),
            RamPeak = Peak(points.Select(p => p.RamMax ?? p.RamAvg)),
            PlayersAvg = Mean(points.Select(p => p.PlayersAvg)),
            PlayersPeak = Peak(points.Select(p => p.PlayersMax ?? p.PlayersAvg)),
        };
    }

    public static void ExportCsv(string path, string serverName, IReadOnlyList<PerformancePoint> points)
    {
        static string FormatNumber(double? v) => v?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
        // Only the server name can hold commas, quotes or line breaks; it is quoted with doubled
        // inner quotes, while the other columns are invariant-culture numbers or a fixed date
        // format.
        var name = serverName.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + serverName.Replace("\"", "\"\"") + "\"" : serverName;
        var csv = new StringBuilder();
        csv.AppendLine("Server,Time (UTC),Up %,CPU avg %,CPU max %,RAM avg MB,RAM max MB,Players avg,Players max,Max players");
        foreach (var p in points)
            csv.AppendLine(string.Join(",", name, p.T.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                FormatNumber(p.Up * 100), FormatNumber(p.CpuAvg), FormatNumber(p.CpuMax), FormatNumber(p.RamAvg), FormatNumber(p.RamMax), FormatNumber(p.PlayersAvg), FormatNumber(p.PlayersMax),
                p.MaxPlayers?.ToString(CultureInfo.InvariantCulture) ?? ""));
        // UTF-8 without a byte order mark.
        File.WriteAllText(path, csv.ToString(), new UTF8Encoding(false));
    }

    public int? GetPeakPlayers24h(string id)
    {
        // LINQ Max over nullable doubles skips nulls and gives null for an empty series, so a day
        // without player readings returns null; e.g. 7.4 rounds to 7.
        var peak = GetSeries(id, TimeSpan.FromHours(24)).Select(p => p.PlayersMax ?? p.PlayersAvg).Max();
        return peak is { } value ? (int)Math.Round(value) : null;
    }

    /// <summary>Writes every completed bucket that the 5-minute and hourly series lack.</summary>
    private void RollUp(string id, DateTimeOffset now)
    {
        var raw = Read(id, "raw");
        foreach (var tier in Tiers.Skip(1))
        {
            // The start of the bucket holding now; e.g. at 10:07 with 5-minute buckets it is
            // 10:05, so only raw points before 10:05 are rolled and the running bucket waits.
            var current = Floor(now, tier.Bucket);
            var rolled = Read(id, tier.Name);
            // An empty rolled file starts from MinValue, so every completed bucket still in the
            // raw file is written at once.
            var after = rolled.Count == 0 ? DateTimeOffset.MinValue : rolled.Max(p => p.T) + tier.Bucket;
            var complete = Aggregate(raw.Where(p => p.T >= after && p.T < current), tier.Bucket);
            if (complete.Count > 0) Append(id, tier.Name, complete);
        }
    }

    /// <summary>
    /// Up is averaged, so a bucket where 8 of 10 samples were up gets 0.8; maxima fall back to
    /// averages, and MaxPlayers takes the last known value in the bucket.
    /// </summary>
    private static List<PerformancePoint> Aggregate(IEnumerable<PerformancePoint> points, TimeSpan bucket)
    {
        static double? Mean(IEnumerable<double?> v) => v.Any(x => x.HasValue) ? v.Where(x => x.HasValue).Average(x => x!.Value) : null;
        static double? Max(IEnumerable<double?> v) => v.Any(x => x.HasValue) ? v.Where(x => x.HasValue).Max(x => x!.Value) : null;
        return points
            .GroupBy(p => Floor(p.T, bucket))
            .OrderBy(g => g.Key)
            .Select(g => new PerformancePoint
            {
                T = g.Key,
                Up = g.Average(p => p.Up),
                CpuAvg = Mean(g.Select(p => p.CpuAvg)),
                CpuMax = Max(g.Select(p => p.CpuMax ?? p.CpuAvg)),
                RamAvg = Mean(g.Select(p => p.RamAvg)),
                RamMax = Max(g.Select(p => p.RamMax ?? p.RamAvg)),
                PlayersAvg = Mean(g.Select(p => p.PlayersAvg)),
                PlayersMax = Max(g.Select(p => p.PlayersMax ?? p.PlayersAvg)),
                MaxPlayers = g.LastOrDefault(p => p.MaxPlayers.HasValue)?.MaxPlayers,
            })
            .ToList();
    }

    /// <summary>
    /// Subtracts the remainder of the UTC ticks; e.g. 10:07:30 with a 5-minute bucket gives
    /// 10:05:00 at offset zero.
    /// </summary>
    private static DateTimeOffset Floor(DateTimeOffset t, TimeSpan bucket)
        => new(t.UtcTicks - t.UtcTicks % bucket.Ticks, TimeSpan.Zero);

    private List<PerformancePoint> Read(string id, string tier)
    {
        var path = PathFor(id, tier);
        var points = new List<PerformancePoint>();
        // A missing file reads as empty; the whole file is read on each call and damaged lines are
        // skipped.
        if (!File.Exists(path)) return points;
        foreach (var line in File.ReadLines(path))
        {
            try
            {
                var point = JsonSerializer.Deserialize<PerformancePoint>(line);
                if (point is not null) points.Add(point);
            }
            catch { /* skip a damaged line */ }
        }
        return points;
    }

    /// <summary>
    /// AppendAllLines creates the file when it does not exist yet.
    /// </summary>
    private void Append(string id, string tier, IEnumerable<PerformancePoint> points)
        => File.AppendAllLines(PathFor(id, tier), points.Select(p => JsonSerializer.Serialize(p)));

    private void Prune()
    {
        foreach (var folder in Directory.EnumerateDirectories(_root))
        {
            // Folder names are already reduced ids, and reducing them again in LockFor yields the
            // same text, so Prune takes the same lock as sampling and reading.
            var id = Path.GetFileName(folder);
            foreach (var tier in Tiers)
            {
                try
                {
                    lock (LockFor(id))
                    {
                        var path = PathFor(id, tier.Name);
                        if (!File.Exists(path)) continue;
                        var cutoff = DateTimeOffset.UtcNow - tier.Retention;
                        var kept = Read(id, tier.Name).Where(p => p.T >= cutoff).Select(p => JsonSerializer.Serialize(p)).ToList();
                        // The kept lines go to a temporary file that then replaces the original,
                        // so a failed write leaves the old file whole.
                        File.WriteAllLines(path + ".tmp", kept);
                        File.Move(path + ".tmp", path, overwrite: true);
                    }
                }
                catch { /* retention never breaks the timer */ }
            }
        }
    }

    private string PathFor(string id, string tier)
    {
        // Keeps letters, digits, '-' and '_', e.g. "srv 1/a" becomes "srv1a"; LockFor reduces ids
        // the same way, so each folder has exactly one lock.
        var safe = new string(id.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        var folder = Path.Combine(_root, safe.Length == 0 ? "unknown" : safe);
        // The folder is created on every call, reads included, so later appends and moves always
        // find it.
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, tier + ".jsonl");
    }

    private object LockFor(string id)
    {
        var safe = new string(id.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        return _locks.GetOrAdd(safe, _ => new object());
    }

    /// <summary>
    /// Stops the timer from firing again; a pass already running finishes on its own.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
