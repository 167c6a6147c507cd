/*
 * Checks each server's resources on every pass and raises an alert when a metric stays past its
 * limit. CheckAllAsync first runs the performance guard's auto-restart evaluation for every
 * server. Then, if alerts are enabled, it passes each server to CheckServerAsync. That method
 * looks up the process once and runs whichever of the missing-process, CPU, RAM and disk checks
 * the settings enable. Every check reduces its reading to a breach flag and calls
 * EvaluateThresholdAsync. That method keeps a per-server, per-metric counter and last-alert time
 * in a JSON state file. Settings and state are separate JSON files guarded by one lock.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class ResourceAlertService
{
    private readonly AppHost _host;
    private readonly AlertNotificationService _alerts;
    /// <summary>
    /// Serializes access to both the settings file and the state file, but each load or save takes
    /// it separately.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Created here rather than taken from the host, and used only for the auto-restart pass at the
    /// start of CheckAllAsync.
    /// </summary>
    private readonly ServerPerformanceService _performanceGuard = new();
    private readonly string _settingsPath;
    private readonly string _statePath;

    /// <summary>
    /// Shared by both files. Enums are written by name, so persisted metric types read as text.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    public ResourceAlertService(AppHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _alerts = new AlertNotificationService(host.Paths.DataRoot);
        // Ensures the folders exist before the settings and state paths are read or written.
        host.Paths.EnsureCreated();
        _settingsPath = host.Paths.ResourceAlertSettingsFile;
        _statePath = host.Paths.ResourceAlertStateFile;
    }

    /// <summary>
    /// Never throws. A missing, blank, unreadable or malformed file, or a JSON null, all yield
    /// default settings, so a broken file acts as defaults until the next save.
    /// </summary>
    public ResourceAlertSettings GetSettings()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_settingsPath))
                {
                    return new ResourceAlertSettings();
                }

                var json = File.ReadAllText(_settingsPath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new ResourceAlertSettings();
                }

                return JsonSerializer.Deserialize<ResourceAlertSettings>(json, JsonOptions)
                       ?? new ResourceAlertSettings();
            }
            catch
            {
                return new ResourceAlertSettings();
            }
        }
    }

    /// <summary>
    /// Clamps three values into range before writing. For example, a 5-second interval is stored as
    /// 15 and 0 required checks as 1. The caller's object is changed in place, and write errors are
    /// not caught.
    /// </summary>
    public void SaveSettings(ResourceAlertSettings settings)
    {
        settings.CheckIntervalSeconds = Math.Clamp(settings.CheckIntervalSeconds, 15, 3600);
        settings.ConsecutiveChecksRequired = Math.Clamp(settings.ConsecutiveChecksRequired, 1, 20);
        settings.AlertCooldownMinutes = Math.Clamp(settings.AlertCooldownMinutes, 1, 1440);

        lock (_lock)
        {
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            File.WriteAllText(_settingsPath, json);
        }
    }

    /// <summary>
    /// The auto-restart pass runs for every server even when alerts are disabled. Settings are read
    /// only after it, and a disabled configuration returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ResourceAlertCheckResult>> CheckAllAsync(
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        // ToList takes a snapshot, so this loop does not enumerate the live collection across
        // awaits.
        foreach (var guardedServer in _host.Repository.Servers.ToList())
        {
            await _performanceGuard.EvaluateAutoRestartAsync(
                _host,
                guardedServer,
                log,
                cancellationToken);
        }

        // Read once, and the same settings object is used for every server in this pass.
        var settings = GetSettings();
        if (!settings.Enabled)
        {
            return Array.Empty<ResourceAlertCheckResult>();
        }

        var results = new List<ResourceAlertCheckResult>();

        foreach (var server in _host.Repository.Servers)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var serverResults = await CheckServerAsync(server, settings, log, cancellationToken);
            results.AddRange(serverResults);
        }

        return results;
    }

    /// <summary>
    /// Adds a result only for checks that ran and got a reading. An empty list can mean that all
    /// checks are disabled or that none could sample.
    /// </summary>
    public async Task<IReadOnlyList<ResourceAlertCheckResult>> CheckServerAsync(
        ServerInstance server,
        ResourceAlertSettings settings,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        var results = new List<ResourceAlertCheckResult>();
        // Looked up once and shared by all checks for this server. Lookup errors become null.
        var process = TryGetServerProcess(server);

        // Runs even without a process, because that absence is what it detects.
        if (settings.MissingProcessEnabled)
        {
            var missing = await CheckMissingProcessAsync(server, process, settings, log, cancellationToken);
            if (missing != null)
            {
                results.Add(missing);
            }
        }

        // CPU and RAM need a live process. When it has exited, their counters in the state file
        // are left as they were.
        if (process != null && !process.HasExited)
        {
            if (settings.CpuEnabled)
            {
                var cpu = await CheckCpuAsync(server, process, settings, log, cancellationToken);
                if (cpu != null)
                {
                    results.Add(cpu);
                }
            }

            if (settings.RamEnabled)
            {
                var ram = await CheckRamAsync(server, process, settings, log, cancellationToken);
                if (ram != null)
                {
                    results.Add(ram);
                }
            }
        }

        // Depends only on the install path, not on the process.
        if (settings.DiskEnabled)
        {
            var disk = await CheckDiskAsync(server, settings, log, cancellationToken);
            if (disk != null)
            {
                results.Add(disk);
            }
        }

        return results;
    }

    private Process? TryGetServerProcess(ServerInstance server)
    {
        try
        {
            return _host.Processes.TryGetProcess(server.Id);
        }
        catch
        {
            return null;
        }
    }

    private async Task<ResourceAlertCheckResult?> CheckMissingProcessAsync(
        ServerInstance server,
        Process? process,
        ResourceAlertSettings settings,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // Missing means the stored status reads Running (matched by name, ignoring case) while
        // there is no process or it has exited. Any other status counts as OK and resets the
        // counter.
        var missingProcess =
            server.Status.ToString().Equals("Running", StringComparison.OrdinalIgnoreCase) &&
            (process == null || process.HasExited);

        return await EvaluateThresholdAsync(
            server,
            ResourceAlertMetricType.MissingProcess,
            missingProcess,
            missingProcess ? "Missing" : "OK",
            "Server process missing",
            $"{server.Name} is marked as running, but no active process was found.",
            $"Server status: {server.Status}",
            settings,
            log,
            cancellationToken);
    }

    private async Task<ResourceAlertCheckResult?> CheckCpuAsync(
        ServerInstance server,
        Process process,
        ResourceAlertSettings settings,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // Null when the sampler has no CPU baseline yet. The check is then skipped without
        // touching the counter.
        var cpu = TryGetCpuPercent(server, process);
        if (cpu == null)
        {
            return null;
        }

        // At or above the limit is a breach, so 90.0 against a threshold of 90 counts.
        var exceeded = cpu.Value >= settings.CpuThresholdPercent;

        return await EvaluateThresholdAsync(
            server,
            ResourceAlertMetricType.CpuPercent,
            exceeded,
            $"{cpu.Value:0.0}%",
            "CPU usage high",
            $"{server.Name} CPU usage is high.",
            $"CPU: {cpu.Value:0.0}% | Threshold: {settings.CpuThresholdPercent:0.0}%",
            settings,
            log,
            cancellationToken);
    }

    private async Task<ResourceAlertCheckResult?> CheckRamAsync(
        ServerInstance server,
        Process process,
        ResourceAlertSettings settings,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        double ramMb;
        try
        {
            // Uses the same shared sampler as the CPU check. Any sampling error skips the RAM
            // check.
            var currentSample = ProcessMetricsSampler.Shared.Sample(process);
            if (!currentSample.IsRunning)
            {
                return null;
            }

            ramMb = currentSample.RamMb;
        }
        catch
        {
            return null;
        }

        var exceeded = ramMb >= settings.RamThresholdMb;

        return await EvaluateThresholdAsync(
            server,
            ResourceAlertMetricType.RamMb,
            exceeded,
            $"{ramMb:0} MB",
            "RAM usage high",
            $"{server.Name} RAM usage is high.",
            $"RAM: {ramMb:0} MB | Threshold: {settings.RamThresholdMb:0} MB",
            settings,
            log,
            cancellationToken);
    }

    private async Task<ResourceAlertCheckResult?> CheckDiskAsync(
        ServerInstance server,
        ResourceAlertSettings settings,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // Skipped when the install folder is unset or does not exist.
        if (string.IsNullOrWhiteSpace(server.InstallPath) || !Directory.Exists(server.InstallPath))
        {
            return null;
        }

        try
        {
            var root = server.InstallPath;
            if (string.IsNullOrWhiteSpace(root))
            {
                return null;
            }

            // Built from the install path, so it measures the volume that holds that folder.
            var drive = new DriveInfo(root);
            // Bytes to GiB: 53,687,091,200 bytes gives 50.0.
            var freeGb = drive.AvailableFreeSpace / 1024d / 1024d / 1024d;
            // Low disk is a breach at or below the limit, the reverse direction of CPU and RAM.
            var exceeded = freeGb <= settings.DiskFreeThresholdGb;

            return await EvaluateThresholdAsync(
                server,
                ResourceAlertMetricType.DiskFreeGb,
                exceeded,
                $"{freeGb:0.0} GB free",
                "Disk space low",
                $"{server.Name} disk space is low.",
                $"Free disk: {freeGb:0.0} GB | Threshold: {settings.DiskFreeThresholdGb:0.0} GB | Drive: {root}",
                settings,
                log,
                cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    private static double? TryGetCpuPercent(ServerInstance server, Process process)
    {
        var sample = ProcessMetricsSampler.Shared.Sample(process);
        return sample.IsRunning && sample.HasCpuBaseline
            ? sample.CpuPercent
            : null;
    }

    /// <summary>
    /// Loads the whole state list, then updates or creates the entry for this server and metric. It
    /// saves the whole list and then notifies if needed. Example with 3 required checks and a
    /// 30-minute cooldown: breaches on checks 1 and 2 raise the count to 1 and 2 with no alert.
    /// Check 3 reaches 3 and alerts if no alert went out in the last 30 minutes. One OK check
    /// resets the count to 0.
    /// </summary>
    private async Task<ResourceAlertCheckResult?> EvaluateThresholdAsync(
        ServerInstance server,
        ResourceAlertMetricType metricType,
        bool thresholdExceeded,
        string valueText,
        string alertTitle,
        string alertMessage,
        string alertDetails,
        ResourceAlertSettings settings,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // A key such as "serverId:CpuPercent", matched ignoring case.
        var key = BuildStateKey(server.Id, metricType);
        var states = LoadStates();

        var state = states.FirstOrDefault(existing =>
            existing.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

        var stateExists = state != null;
        // A new entry is added to the list only after it is updated, so it is saved together with
        // the existing ones.
        state ??= new ResourceAlertRuntimeState
        {
            Key = key,
            ServerId = server.Id,
            MetricType = metricType
        };

        if (thresholdExceeded)
        {
            // The count keeps rising while breaches continue. After an alert, ongoing breaches
            // alert again once the cooldown passes, without needing a fresh run of breaches.
            state.ConsecutiveFailureCount++;
        }
        else
        {
            state.ConsecutiveFailureCount = 0;
        }

        state.LastValue = valueText;
        state.LastCheckedUtc = DateTimeOffset.UtcNow;

        var consecutiveThresholdReached =
            state.ConsecutiveFailureCount >= settings.ConsecutiveChecksRequired;

        // With no earlier alert, the cooldown counts as passed.
        var cooldownPassed =
            !state.LastAlertUtc.HasValue ||
            DateTimeOffset.UtcNow - state.LastAlertUtc.Value >= TimeSpan.FromMinutes(settings.AlertCooldownMinutes);

        var shouldAlert =
            thresholdExceeded &&
            consecutiveThresholdReached &&
            cooldownPassed;

        if (shouldAlert)
        {
            // Saved before the notification is sent, so the cooldown starts even if sending
            // throws.
            state.LastAlertUtc = DateTimeOffset.UtcNow;
        }

        if (!stateExists)
        {
            states.Add(state);
        }

        SaveStates(states);

        // A result is returned for every evaluation, alert or not. Message shows the value only
        // while breached.
        var result = new ResourceAlertCheckResult
        {
            ServerId = server.Id,
            ServerName = server.Name,
            MetricType = metricType,
            ThresholdExceeded = thresholdExceeded,
            AlertTriggered = shouldAlert,
            Message = thresholdExceeded ? $"{metricType}: {valueText}" : $"{metricType}: OK",
            Details = alertDetails
        };

        if (shouldAlert)
        {
            log?.Invoke($"Resource alert: {server.Name} - {alertTitle} - {alertDetails}");
            // Missing-process alerts are sent as critical, and the other metrics as warnings.
            await _alerts.SendServerAlertAsync(
                server,
                thresholdExceeded ? AlertEventType.ResourceThresholdExceeded : AlertEventType.ResourceThresholdNormal,
                metricType == ResourceAlertMetricType.MissingProcess ? AlertSeverity.Critical : AlertSeverity.Warning,
                alertTitle,
                alertMessage,
                alertDetails,
                cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// Fails soft like the settings read. Any problem yields an empty list, and the next save then
    /// drops all counters and cooldowns.
    /// </summary>
    private List<ResourceAlertRuntimeState> LoadStates()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_statePath))
                {
                    return new List<ResourceAlertRuntimeState>();
                }

                var json = File.ReadAllText(_statePath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new List<ResourceAlertRuntimeState>();
                }

                return JsonSerializer.Deserialize<List<ResourceAlertRuntimeState>>(json, JsonOptions)
                       ?? new List<ResourceAlertRuntimeState>();
            }
            catch
            {
                return new List<ResourceAlertRuntimeState>();
            }
        }
    }

    /// <summary>
    /// Overwrites the file in place. Write errors are not caught and reach the calling check.
    /// </summary>
    private void SaveStates(List<ResourceAlertRuntimeState> states)
    {
        lock (_lock)
        {
            var json = JsonSerializer.Serialize(states, JsonOptions);
            File.WriteAllText(_statePath, json);
        }
    }

    private static string BuildStateKey(string serverId, ResourceAlertMetricType metricType)
    {
        return $"{serverId}:{metricType}";
    }
}
