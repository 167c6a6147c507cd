/*
 * Caches per-process CPU and memory readings in one shared sampler, so many callers polling the
 * same processes share the same readings. Sample keys an entry by process id and resets it when
 * the process start time changes. Inside the two-second minimum interval it returns the cached
 * reading. Otherwise it refreshes the process and derives CPU percent from the processor time used
 * since the previous reading. Each entry is locked while it is read or updated, and entries not
 * sampled for five minutes are pruned at most once a minute.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ValnoVik.Services;

/// <summary>
/// IsRunning false marks the Empty result used for null, exited or unreadable processes.
/// HasCpuBaseline is false on the first reading of a process, when CpuPercent is 0.
/// </summary>
public readonly record struct ProcessMetricsSample(
    double CpuPercent,
    long RamBytes,
    bool HasCpuBaseline,
    bool IsRunning)
{
    public static ProcessMetricsSample Empty { get; } = new(0, 0, false, false);
    public double RamMb => RamBytes / 1024d / 1024d;
    public double RamGb => RamBytes / 1024d / 1024d / 1024d;
}

/// <summary>
/// Central process-metrics cache. The interval is the process-wide guardrail against high CPU use
/// when many feature instances poll simultaneously.
/// </summary>
public sealed class ProcessMetricsSampler
{
    public static ProcessMetricsSampler Shared { get; } = new();

    public static readonly TimeSpan MinimumSampleInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(5);

    private sealed class Entry
    {
        /// <summary>
        /// This is the start time of the process the entry describes; a different start time under
        /// the same id means a new process has reused the id.
        /// </summary>
        public DateTime StartTime;
        public DateTimeOffset LastSampleUtc;
        public TimeSpan LastCpuTime;
        public ProcessMetricsSample Last = ProcessMetricsSample.Empty;

        public void Reset(DateTime startTime)
        {
            StartTime = startTime;
            LastSampleUtc = default;
            LastCpuTime = default;
            Last = ProcessMetricsSample.Empty;
        }
    }

    /// <summary>
    /// Keyed by process id. An entry stays until its process is seen to have exited or the prune
    /// removes it.
    /// </summary>
    private readonly ConcurrentDictionary<int, Entry> _entries = new();
    private long _lastPruneTicks;

    public ProcessMetricsSample Sample(Process? process)
    {
        if (process == null) return ProcessMetricsSample.Empty;

        int processId;
        try
        {
            processId = process.Id;
            if (process.HasExited)
            {
                _entries.TryRemove(processId, out _);
                return ProcessMetricsSample.Empty;
            }
        }
        catch { return ProcessMetricsSample.Empty; }

        var now = DateTimeOffset.UtcNow;
        PruneIfDue(now);
        var entry = _entries.GetOrAdd(processId, _ => new Entry());
        // Locking the entry serializes concurrent samples of one process without blocking samples
        // of other processes.
        lock (entry)
        {
            try
            {
                var startTime = process.StartTime;
                if (entry.StartTime != startTime)
                    entry.Reset(startTime);

                // Inside the interval the previous reading is returned without calling Refresh,
                // which bounds how often the process is queried.
                if (entry.LastSampleUtc != default && now - entry.LastSampleUtc < MinimumSampleInterval)
                    return entry.Last;

                process.Refresh();
                var cpuTime = process.TotalProcessorTime;
                var ramBytes = Math.Max(0, process.WorkingSet64);
                var cpuPercent = 0d;
                var hasCpuBaseline = false;

                if (entry.LastSampleUtc != default)
                {
                    var elapsedMs = (now - entry.LastSampleUtc).TotalMilliseconds;
                    var usedMs = (cpuTime - entry.LastCpuTime).TotalMilliseconds;
                    if (elapsedMs > 0)
                    {
                        // This is the CPU share of the whole machine: 500 ms used over 2000 ms on
                        // 4 processors gives 500 / 2000 / 4 * 100 = 6.25%.
                        cpuPercent = usedMs / elapsedMs / Environment.ProcessorCount * 100d;
                        if (double.IsNaN(cpuPercent) || double.IsInfinity(cpuPercent)) cpuPercent = 0;
                        cpuPercent = Math.Clamp(cpuPercent, 0, 100);
                        hasCpuBaseline = true;
                    }
                }

                entry.LastCpuTime = cpuTime;
                entry.LastSampleUtc = now;
                entry.Last = new ProcessMetricsSample(cpuPercent, ramBytes, hasCpuBaseline, IsRunning: true);
                return entry.Last;
            }
            catch { return ProcessMetricsSample.Empty; }
        }
    }

    public int TrackedProcessCount => _entries.Count;

    private void PruneIfDue(DateTimeOffset now)
    {
        var lastPruneTicks = Interlocked.Read(ref _lastPruneTicks);
        // _lastPruneTicks starts at 0, so the first sample triggers a prune pass.
        if (now.UtcTicks - lastPruneTicks < TimeSpan.FromMinutes(1).Ticks) return;
        // The compare-exchange lets only one of several racing threads claim the pass; the others
        // return.
        if (Interlocked.CompareExchange(ref _lastPruneTicks, now.UtcTicks, lastPruneTicks) != lastPruneTicks) return;
        foreach (var item in _entries)
        {
            // Entries that never completed a reading keep a default LastSampleUtc and are skipped
            // here.
            if (item.Value.LastSampleUtc != default && now - item.Value.LastSampleUtc > StaleAfter)
                _entries.TryRemove(item.Key, out _);
        }
    }
}
