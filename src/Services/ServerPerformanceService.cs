/*
 * Restarts a server whose process has stayed at or above its CPU or RAM thresholds for long
 * enough, and this only advances across repeated calls. Each call samples the process through the
 * shared sampler. The first moment of an unbroken breach is kept in _breachSince, and that record
 * is dropped whenever a sample is clean or the guard is off. Once the breach has lasted
 * SustainedMinutes and the last restart is older than CooldownMinutes, the call stamps
 * _lastRestart, logs and records an event, and runs the restart through host.Operations.
 */
using System.Collections.Concurrent;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// The sustained-load auto-restart guard of ServerPerformanceSettings: a server whose CPU or RAM
/// stays at or above its thresholds for SustainedMinutes is restarted, at most once per
/// CooldownMinutes. Breach and restart times live in memory.
/// </summary>
public sealed class ServerPerformanceService
{
    public const string EventType = "Auto-Restart";

    /// <summary>ProcessPriorityClass names offered for a server; index 2 is Normal.</summary>
    public static readonly string[] AllowedPriorities = ["Idle", "BelowNormal", "Normal", "AboveNormal", "High"];

    /// <summary>
    /// Start of the current unbroken breach per server id, compared without case; a single clean
    /// sample removes it, so the count starts over.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _breachSince = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last auto-restart per server; entries are never removed, so the cooldown also spans separate
    /// breaches.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastRestart = new(StringComparer.OrdinalIgnoreCase);

    public async Task EvaluateAutoRestartAsync(AppHost host, ServerInstance server, Action<string>? log, CancellationToken cancellationToken)
    {
        try
        {
            var settings = server.Performance;
            var process = host.Processes.TryGetProcess(server.Id);
            if (settings is null || !settings.AutoRestartEnabled || process is null)
            {
                _breachSince.TryRemove(server.Id, out _);
                return;
            }

            var sample = ProcessMetricsSampler.Shared.Sample(process);
            var reasons = new List<string>();
            // CPU is judged only when the sample reports a baseline, so a sample without one can
            // never trigger a restart by CPU.
            if (settings.AutoRestartOnCpu && sample.HasCpuBaseline && sample.CpuPercent >= settings.AutoRestartCpuPercent)
                reasons.Add($"CPU {sample.CpuPercent:0.#}% >= {settings.AutoRestartCpuPercent:0.#}%");
            if (settings.AutoRestartOnRam && sample.IsRunning && sample.RamMb >= settings.AutoRestartRamMb)
                reasons.Add($"RAM {sample.RamMb:0} MB >= {settings.AutoRestartRamMb} MB");
            if (reasons.Count == 0)
            {
                _breachSince.TryRemove(server.Id, out _);
                return;
            }

            var now = DateTimeOffset.UtcNow;
            // GetOrAdd keeps the earliest time. With the first breach at t=0 and SustainedMinutes
            // 5, every call before t=5 min returns here. A negative setting counts as 0, so the
            // first breaching sample already qualifies.
            var since = _breachSince.GetOrAdd(server.Id, now);
            if (now - since < TimeSpan.FromMinutes(Math.Max(0, settings.SustainedMinutes))) return;
            if (_lastRestart.TryGetValue(server.Id, out var last) && now - last < TimeSpan.FromMinutes(Math.Max(0, settings.CooldownMinutes))) return;
            // A busy server keeps its breach record, so the restart happens on a later call once
            // the other operation is done.
            if (host.Operations.IsBusy(server.Id)) return;

            // Stamped before the restart is awaited, so calls that overlap the restart are held
            // back by the cooldown as well as by IsBusy.
            _lastRestart[server.Id] = now;
            _breachSince.TryRemove(server.Id, out _);
            var message = $"Auto-restart: {string.Join(", ", reasons)} for {Math.Max(0, settings.SustainedMinutes)} minute(s).";
            log?.Invoke($"{server.Name}: {message}");
            host.Events.Add(server.Id, EventType, message, "Warning");
            await host.Operations.RunAsync(server, "Auto-Restart",
                token => host.RestartUpdates.RestartAsync(server, token), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // Any failure, including a cancelled restart, is only reported; the inner try keeps a
            // failing logger or event store from escaping the method.
            try
            {
                log?.Invoke($"{server.Name}: auto-restart failed: {error.Message}");
                host.Events.Add(server.Id, EventType, "Auto-restart failed: " + error.Message, "Error");
            }
            catch { }
        }
    }
}
