/*
 * Launches each server's executable from its game profile, tracks one process per server id, and
 * reports its output, start and exit through events. Launch builds tokens and arguments, starts
 * the process and registers a Tracked record. StartAsync then saves the pid and start time on the
 * server and completes Started, which HandleExitAsync waits for, so an exit is never written
 * before the start. StopAsync sends the console stop command, then kills. IsRunning falls back to
 * TryAdopt, which takes over a recorded process that is still alive and polls it until it exits.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using ValnoVik.Models;
using ValnoVik.Services.GameTools;

namespace ValnoVik.Services;

/// <summary>
/// Starts, watches and stops the server processes. Output of a captured process is raised as
/// "[serverId] text" lines and kept in a per-server tail; console commands go to its stdin. The
/// process id is recorded on the server, so another ValnoVik process (or this one after a
/// restart) can adopt a server that is still running.
/// </summary>
public sealed class ServerProcessService : IDisposable
{
    /// <summary>
    /// Result of GetRecordedProcessState; None means no parseable pid is saved on the server.
    /// </summary>
    public enum RecordedProcessState
    {
        None,
        Running,
        Gone,
        Unknown
    }

    /// <summary>
    /// Setting keys under which the pid and its start time are saved; ClearRecordedProcess removes
    /// both.
    /// </summary>
    private const string ProcessIdKey = "Process.Id";
    private const string ProcessStartKey = "Process.StartTimeUtc";
    /// <summary>
    /// Lines kept per server for ReadConsoleTail; AppendOutput drops the oldest beyond this.
    /// </summary>
    private const int TailLines = 1000;
    /// <summary>
    /// How long StopAsync waits for the stop command to end the process before it kills;
    /// KillWaitTimeout then bounds the wait after the kill.
    /// </summary>
    private static readonly TimeSpan GracefulStopTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan KillWaitTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Per-process state shared by the launch, stop, console input and exit paths.
    /// </summary>
    private sealed class Tracked
    {
        public required ServerInstance Server { get; init; }
        public required Process Process { get; init; }
        public bool Adopted { get; init; }
        public bool Captured { get; init; }
        /// <summary>
        /// Set by StopAsync or Dispose and read on the exit thread, where it decides between
        /// Stopped and Crashed.
        /// </summary>
        public volatile bool StopRequested;
        /// <summary>
        /// Serializes stdin writes, so a command and the stop command never interleave.
        /// </summary>
        public readonly SemaphoreSlim InputLock = new(1, 1);
        /// <summary>
        /// Started completes when StartAsync has finished its bookkeeping, or at once for an
        /// adopted process. Exited completes at the end of HandleExitAsync, and IsRunning and the
        /// stop waits watch it.
        /// </summary>
        public readonly TaskCompletionSource<bool> Started = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<bool> Exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Swapped from 0 to 1 by Interlocked, so only the first of the exit paths handles the
        /// exit.
        /// </summary>
        public int ExitHandled;
    }

    private readonly JsonRepository _repository;
    private readonly GameProfileService _profiles;
    private readonly EventLogService _events;
    /// <summary>
    /// One record per server id, compared without case; HandleExitAsync removes it, and Launch
    /// replaces it.
    /// </summary>
    private readonly ConcurrentDictionary<string, Tracked> _tracked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tails are kept after the process exits, so the last output stays readable.
    /// </summary>
    private readonly ConcurrentDictionary<string, Queue<string>> _tails = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pid last found not running per server, so TryAdopt doesn't query the same dead record on
    /// every IsRunning call.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _adoptionChecked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cancelled by Dispose; it ends the adoption pollers and blocks new adoptions.
    /// </summary>
    private readonly CancellationTokenSource _disposed = new();

    public ServerProcessService(JsonRepository repository, GameProfileService profiles, EventLogService events)
    {
        _repository = repository;
        _profiles = profiles;
        _events = events;
    }

    public event EventHandler<ServerInstance>? ProcessStarted;
    public event EventHandler<string>? ProcessExited;
    public event EventHandler<string>? OutputReceived;
    public event EventHandler<ServerInstance>? ServerChanged;

    /// <summary>
    /// A failing start hook aborts the start; a failing stop hook only adds a warning and the stop
    /// goes on.
    /// </summary>
    public Func<ServerInstance, CancellationToken, Task>? BeforeStartAsync { get; set; }
    public Func<ServerInstance, CancellationToken, Task>? BeforeStopAsync { get; set; }

    /// <summary>
    /// Only the instance that owns automation records the exit of a process it adopted, so two
    /// ValnoVik processes watching the same server don't both write it.
    /// </summary>
    public Func<bool> IsAutomationOwner { get; set; } = () => true;

    /// <summary>
    /// When false, Dispose leaves launched processes running, and their saved pid lets a later
    /// session adopt them.
    /// </summary>
    public bool KillServersOnDispose { get; set; } = true;

    public async Task StartAsync(ServerInstance server, CancellationToken cancellationToken)
    {
        // Also true when a still-running recorded process could be adopted, so no second copy is
        // launched.
        if (IsRunning(server.Id)) return;

        var profile = _profiles.Get(server.GameId)
                      ?? throw new InvalidOperationException($"Game profile '{server.GameId}' was not found.");
        var previousStatus = server.Status;
        SetStatus(server, ServerStatus.Starting);
        Tracked tracked;
        try
        {
            if (BeforeStartAsync is { } beforeStart) await beforeStart(server, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            tracked = Launch(server, profile);
        }
        catch
        {
            // A failed start restores the previous status, except that Running becomes Stopped.
            SetStatus(server, previousStatus == ServerStatus.Running ? ServerStatus.Stopped : previousStatus);
            throw;
        }

        var process = tracked.Process;
        try
        {
            // Pid and start time together let GetRecordedProcessState tell this process from a
            // later one that reuses the pid.
            server.Settings[ProcessIdKey] = process.Id.ToString(CultureInfo.InvariantCulture);
        var startTime = TryGetStartTimeUtc(process);
        if (startTime is not null) server.Settings[ProcessStartKey] = startTime.Value.ToString("O", CultureInfo.InvariantCulture);
            else server.Settings.Remove(ProcessStartKey);
            server.Status = ServerStatus.Running;
            server.UpdatedAtUtc = DateTime.UtcNow;
            _repository.UpsertServer(server);
            await _repository.SaveAsync().ConfigureAwait(false);

            _events.Add(server.Id, "Process", $"Server started (PID {process.Id}).", "Info");
            ProcessStarted?.Invoke(this, server);
            ServerChanged?.Invoke(this, server);
        }
        finally
        {
            // An exit that came during the bookkeeping above is reported after it.
            tracked.Started.TrySetResult(true);
        }
    }

    public async Task StopAsync(ServerInstance server, CancellationToken cancellationToken)
    {
        // IsRunning comes first because it may adopt a recorded process and add it to _tracked.
        if (!IsRunning(server.Id) || !_tracked.TryGetValue(server.Id, out var tracked))
        {
            // Nothing runs: the saved state is brought in line.
            if (server.Status is not (ServerStatus.Stopped or ServerStatus.Unknown) || server.Settings.ContainsKey(ProcessIdKey))
            {
                // A Stopped or Unknown server without a saved pid is left untouched; any other
                // status, or any saved pid, is reset to Stopped and saved.
                server.Status = ServerStatus.Stopped;
                ClearRecordedProcess(server);
                _repository.UpsertServer(server);
                await _repository.SaveAsync().ConfigureAwait(false);
                ServerChanged?.Invoke(this, server);
            }
            return;
        }

        // Set before every other step, so the exit, whether from the stop command or the kill, is
        // recorded as Stopped rather than Crashed.
        tracked.StopRequested = true;
        SetStatus(server, ServerStatus.Stopping);
        if (BeforeStopAsync is { } beforeStop)
        {
            // Only a cancellation by the caller's own token ends the stop; other hook failures are
            // logged as warnings.
            try { await beforeStop(server, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception error) { _events.Add(server.Id, "Process", "Pre-stop step failed: " + error.Message, "Warning"); }
        }

        // Only captured processes have a stdin; adopted and console-window processes go straight
        // to the kill.
        if (tracked.Captured && !tracked.Process.HasExited)
        {
            try
            {
                await WriteLineAsync(tracked, GetStopCommand(server), cancellationToken).ConfigureAwait(false);
                // WaitAsync returns false after the timeout without throwing; a cancelled token
                // throws out of StopAsync before any kill.
                await WaitAsync(tracked.Exited.Task, GracefulStopTimeout, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException or InvalidOperationException or ObjectDisposedException)
            {
                // The console is gone; the kill below ends the process.
            }
        }

        // Exited, not HasExited, is checked so the stop also waits for HandleExitAsync to save the
        // Stopped state.
        if (!tracked.Exited.Task.IsCompleted)
        {
            try
            {
                if (!tracked.Process.HasExited) tracked.Process.Kill();
            }
            catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // Exited between the check and the kill.
            }

            if (!await WaitAsync(tracked.Exited.Task, KillWaitTimeout, cancellationToken).ConfigureAwait(false))
                throw new InvalidOperationException($"{server.Name} did not exit after it was killed.");
        }
    }

    /// <summary>
    /// True while the tracked exit hasn't been handled. Without an entry, the recorded pid is tried
    /// for adoption, so this call can add to _tracked.
    /// </summary>
    public bool IsRunning(string serverId)
    {
        if (_tracked.TryGetValue(serverId, out var tracked)) return !tracked.Exited.Task.IsCompleted;
        return TryAdopt(serverId);
    }

    /// <summary>
    /// IsRunning runs first so an adoptable process gets its entry before the lookup.
    /// </summary>
    public bool IsAdopted(string serverId) => IsRunning(serverId) && _tracked.TryGetValue(serverId, out var tracked) && tracked.Adopted;

    public Process? TryGetProcess(string serverId) =>
        IsRunning(serverId) && _tracked.TryGetValue(serverId, out var tracked) ? tracked.Process : null;

    /// <summary>
    /// Copied to a list so callers can enumerate it while processes come and go.
    /// </summary>
    public IEnumerable<Process> GetRunningProcesses() =>
        _tracked.Values.Where(tracked => !tracked.Exited.Task.IsCompleted).Select(tracked => tracked.Process).ToList();

    public IReadOnlyList<string> ReadConsoleTail(ServerInstance server, int lineCount)
    {
        if (!_tails.TryGetValue(server.Id, out var tail)) return Array.Empty<string>();
        // Locks the same queue that AppendOutput writes. With 1000 lines and lineCount 50 it skips
        // 950 and returns the last 50; a negative count returns none, and one above the size
        // returns all.
        lock (tail) return tail.Skip(Math.Max(0, tail.Count - Math.Max(0, lineCount))).ToList();
    }

    public async Task SendCommandAsync(string serverId, string command, CancellationToken cancellationToken = default)
    {
        if (!IsRunning(serverId) || !_tracked.TryGetValue(serverId, out var tracked))
            throw new InvalidOperationException("The server is not running.");
        if (!tracked.Captured)
            throw new InvalidOperationException(tracked.Adopted
                ? "This server was adopted from an earlier session and has no console in this process."
                : "This server runs in its own console window and has no captured console.");
        await WriteLineAsync(tracked, command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether the process recorded on the server still runs: Gone when it has exited or its id now
    /// belongs to another program, Unknown when that can't be read.
    /// </summary>
    public RecordedProcessState GetRecordedProcessState(ServerInstance server)
    {
        // None also when the saved id doesn't parse as an invariant integer.
        if (!server.Settings.TryGetValue(ProcessIdKey, out var rawId) || !int.TryParse(rawId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var processId))
            return RecordedProcessState.None;
        try
        {
            // No process with that id throws ArgumentException, which is mapped to Gone below.
            using var process = Process.GetProcessById(processId);
            if (process.HasExited) return RecordedProcessState.Gone;
            // A start time more than 2 seconds away from the saved one means the pid belongs to
            // another program; if either time can't be read, the process counts as Running.
            if (server.Settings.TryGetValue(ProcessStartKey, out var rawStart) &&
                DateTime.TryParse(rawStart, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var recordedStart) &&
                TryGetStartTimeUtc(process) is { } actualStart &&
                Math.Abs((actualStart - recordedStart.ToUniversalTime()).TotalSeconds) > 2)
                return RecordedProcessState.Gone;
            return RecordedProcessState.Running;
        }
        catch (ArgumentException)
        {
            return RecordedProcessState.Gone;
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // The process exists but couldn't be inspected, so its state is left open.
            return RecordedProcessState.Unknown;
        }
    }

    public static void ClearRecordedProcess(ServerInstance server)
    {
        server.Settings.Remove(ProcessIdKey);
        server.Settings.Remove(ProcessStartKey);
    }

    private Tracked Launch(ServerInstance server, GameProfile profile)
    {
        var executable = _profiles.ResolveExecutable(profile, server);
        // ExecutableFromPath profiles skip the file check and leave the lookup to the process
        // start.
        if (!profile.ExecutableFromPath && !File.Exists(executable))
            throw new FileNotFoundException("Server executable not found: " + executable, executable);

        var tokens = BuildTokens(server);
        // Defaults to the install path, with raw token values. An empty or relative result is
        // combined with InstallPath, so "bin" becomes InstallPath/bin.
        var workingDirectory = TemplateEngine.Apply(string.IsNullOrWhiteSpace(profile.WorkingDirectory) ? "{installPath}" : profile.WorkingDirectory, tokens);
        if (string.IsNullOrWhiteSpace(workingDirectory) || !Path.IsPathRooted(workingDirectory))
            workingDirectory = Path.Combine(server.InstallPath, workingDirectory ?? string.Empty);

        // Any ProcessMode other than ConsoleWindow (case ignored) redirects all three streams and
        // hides the window; a ConsoleWindow server keeps its own console and gets no commands.
        var captured = !profile.ProcessMode.Equals("ConsoleWindow", StringComparison.OrdinalIgnoreCase);
        var startInfo = new ProcessStartInfo(executable, BuildArguments(server, profile, tokens))
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = captured,
            RedirectStandardInput = captured,
            RedirectStandardOutput = captured,
            RedirectStandardError = captured,
        };
        if (captured)
        {
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;
        }

        // EnableRaisingEvents is needed for the Exited event to fire.
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var tracked = new Tracked { Server = server, Process = process, Captured = captured };
        if (captured)
        {
            process.OutputDataReceived += (_, e) => { if (e.Data is not null) AppendOutput(server.Id, e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data is not null) AppendOutput(server.Id, e.Data); };
        }

        // Handled on the thread pool; HandleExitAsync then waits there until StartAsync completes
        // Started.
        process.Exited += (_, _) => _ = Task.Run(() => HandleExitAsync(tracked));
        if (!process.Start()) throw new InvalidOperationException("The server process could not be started: " + executable);
        // Registered only after a successful start, replacing any earlier record; the adoption
        // memo goes because the new pid supersedes the old one.
        _tracked[server.Id] = tracked;
        _adoptionChecked.TryRemove(server.Id, out _);
        if (captured)
        {
            // Redirected streams can only be read after Start, so reading begins here.
            process.StandardInput.AutoFlush = true;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        // Priority, affinity and limits are applied after the start, so the process may run
        // briefly without them.
        ApplyPerformance(server, process);
        // A process that ended before Exited was wired up is handled here.
        if (process.HasExited) _ = HandleExitAsync(tracked);
        return tracked;
    }

    /// <summary>
    /// The launch template with the server's tokens, the server's extra arguments, then the
    /// per-game launch rules.
    /// </summary>
    private static string BuildArguments(ServerInstance server, GameProfile profile, IReadOnlyDictionary<string, string> tokens)
    {
        // Token values are escaped only for the command line; the working directory used them
        // unescaped.
        var escaped = tokens.ToDictionary(pair => pair.Key, pair => GameProfileService.EscapeTokenValue(pair.Value), StringComparer.OrdinalIgnoreCase);
        var arguments = new StringBuilder(TemplateEngine.Apply(profile.LaunchTemplate, escaped).Trim());
        foreach (var argument in server.ExtraLaunchArguments ?? [])
        {
            if (string.IsNullOrWhiteSpace(argument)) continue;
            // For example, my map is passed as "my map", while -name="a b" is kept as written.
            var value = argument.Trim();
            // One argument per entry: an entry with spaces is quoted unless it carries its own quotes.
            if (value.Any(char.IsWhiteSpace) && !value.Contains('"')) value = "\"" + value + "\"";
            arguments.Append(' ').Append(value);
        }

        // The game rules each rewrite the whole line in this order; the ARK cluster directory is
        // created before its arguments are added.
        var line = arguments.ToString();
        line = ArkTools.ApplyLaunch(line, server);
        line = ValheimTools.ApplyLaunch(line, server);
        line = SourceGameTools.ApplyLaunch(line, server);
        ArkClusterService.EnsureClusterDirectory(server);
        line = ArkClusterService.ApplyLaunchArguments(line, server);
        return line.Trim();
    }

    /// <summary>
    /// Built-in tokens, then ports, then server settings (a setting may replace a built-in one).
    /// Launch arguments get them escaped for use inside a quoted argument.
    /// </summary>
    private static Dictionary<string, string> BuildTokens(ServerInstance server)
    {
        // serverIp carries the same value as bindIp.
        var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["installPath"] = server.InstallPath,
            ["serverName"] = server.Name,
            ["gameId"] = server.GameId,
            ["bindIp"] = ServerNetworkAddressService.GetBindIp(server),
            ["publicIp"] = ServerNetworkAddressService.GetPublicIp(server),
            ["serverIp"] = ServerNetworkAddressService.GetBindIp(server),
        };
        foreach (var port in server.Ports) tokens[port.Key] = port.Value.ToString(CultureInfo.InvariantCulture);
        // Settings go last, so a setting with the same key as a port or built-in token replaces
        // it; a null value becomes an empty string.
        foreach (var setting in server.Settings) tokens[setting.Key] = setting.Value ?? string.Empty;
        return tokens;
    }

    private void ApplyPerformance(ServerInstance server, Process process)
    {
        var settings = server.Performance;
        if (settings is null) return;
        try
        {
            // An empty, unparseable or Normal class leaves the priority untouched; parsing ignores
            // case.
            if (!string.IsNullOrWhiteSpace(settings.PriorityClass) &&
                Enum.TryParse<ProcessPriorityClass>(settings.PriorityClass, true, out var priority) &&
                priority != ProcessPriorityClass.Normal)
                process.PriorityClass = priority;
        }
        catch (Exception error)
        {
            _events.Add(server.Id, "Process", $"Priority {settings.PriorityClass} could not be applied: {error.Message}", "Warning");
        }

        // Only CPUs from 0 to min(ProcessorCount, 64) − 1 count, 64 being the bits of the long
        // mask. On 8 CPUs, [0, 2, 2, 99] keeps 0 and 2 and gives mask 1 | 4 = 5.
        var cpus = (settings.AffinityCpus ?? []).Where(cpu => cpu >= 0 && cpu < Math.Min(Environment.ProcessorCount, 64)).Distinct().ToList();
        if (cpus.Count > 0)
        {
            try
            {
                process.ProcessorAffinity = (IntPtr)cpus.Aggregate(0L, (mask, cpu) => mask | (1L << cpu));
            }
            catch (Exception error)
            {
                _events.Add(server.Id, "Process", "CPU affinity could not be applied: " + error.Message, "Warning");
            }
        }

        // A CPU rate of 0, or 100 and above, sets no cap. Off Windows, a single warning is added
        // and the method ends.
        if (settings.MemoryLimitMb > 0 || settings.CpuRateLimitPercent is > 0 and < 100)
        {
            if (!OperatingSystem.IsWindows())
            {
                _events.Add(server.Id, "Process", "Memory and CPU limits need Windows job objects and were not applied on this system.", "Warning");
                return;
            }

            try { JobLimits.Apply(process, settings.MemoryLimitMb, settings.CpuRateLimitPercent); }
            catch (Exception error) { _events.Add(server.Id, "Process", "Memory/CPU limits could not be applied: " + error.Message, "Warning"); }
        }
    }

    private void AppendOutput(string serverId, string text)
    {
        // The server id prefix is kept in the tail as well as in the raised line.
        var line = $"[{serverId}] {text}";
        var tail = _tails.GetOrAdd(serverId, _ => new Queue<string>());
        lock (tail)
        {
            // Trimmed after every line, so the queue never holds more than TailLines.
            tail.Enqueue(line);
            while (tail.Count > TailLines) tail.Dequeue();
        }

        // Subscriber errors are swallowed, so the output reader keeps running.
        try { OutputReceived?.Invoke(this, line); }
        catch (Exception error) { QuietLog.Ignored(error, "ServerProcessService.OutputReceived"); }
    }

    private async Task HandleExitAsync(Tracked tracked)
    {
        // First caller wins: the Exited event, the HasExited check in Launch and the adoption
        // poller may all arrive here.
        if (Interlocked.Exchange(ref tracked.ExitHandled, 1) != 0) return;
        // Waits until StartAsync has saved Running, so Stopped or Crashed is written after it, not
        // before.
        await tracked.Started.Task.ConfigureAwait(false);
        var process = tracked.Process;
        int? exitCode = null;
        try
        {
            // Lets the output readers reach the end of the streams before the exit is reported.
            if (!tracked.Adopted) process.WaitForExit();
            // Adopted processes aren't read for an exit code, so the crash message says it is
            // unknown.
            if (!tracked.Adopted) exitCode = process.ExitCode;
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }

        // The entry is removed only while it still maps to this Tracked, so a relaunch registered
        // meanwhile is kept.
        var serverId = tracked.Server.Id;
        ((ICollection<KeyValuePair<string, Tracked>>)_tracked).Remove(new KeyValuePair<string, Tracked>(serverId, tracked));
        try
        {
            // On dispose without killing, the record stays so the next process can adopt the server.
            if (_disposed.IsCancellationRequested && !tracked.StopRequested) return;
            // An adopted process that exits on its own is written only by the automation owner; a
            // requested stop is always written.
            if (tracked.Adopted && !tracked.StopRequested && !IsAutomationOwner()) return;

            // The stored copy is used when present; otherwise the object captured at launch or
            // adoption.
            var server = _repository.GetServer(serverId) ?? tracked.Server;
            if (tracked.StopRequested)
            {
                server.Status = ServerStatus.Stopped;
                _events.Add(serverId, "Process", "Server stopped.", "Info");
            }
            else
            {
                server.Status = ServerStatus.Crashed;
                _events.Add(serverId, "Process", exitCode is null
                    ? "Server exited unexpectedly (adopted process; exit code unknown)."
                    : $"Server exited with code {exitCode}.", "Error");
            }

            ClearRecordedProcess(server);
            server.UpdatedAtUtc = DateTime.UtcNow;
            _repository.UpsertServer(server);
            // A failed save only adds a warning, and the events below are still raised.
            try { await _repository.SaveAsync().ConfigureAwait(false); }
            catch (Exception error) { _events.Add(serverId, "Process", "Saving the server state failed: " + error.Message, "Warning"); }

            try
            {
                ProcessExited?.Invoke(this, serverId);
                ServerChanged?.Invoke(this, server);
            }
            catch (Exception error)
            {
                QuietLog.Ignored(error, "ServerProcessService.HandleExit");
            }
        }
        finally
        {
            // Completed on every path, early returns included, so StopAsync and Dispose don't wait
            // for the full timeout; only adopted handles are disposed here.
            tracked.Exited.TrySetResult(true);
            if (tracked.Adopted) process.Dispose();
        }
    }

    /// <summary>
    /// Takes over a server whose recorded process still runs (started by an earlier session or
    /// another ValnoVik process). It has no console here; its exit is found by polling.
    /// </summary>
    private bool TryAdopt(string serverId)
    {
        // After Dispose nothing is adopted.
        if (_disposed.IsCancellationRequested) return false;
        var server = _repository.GetServer(serverId);
        if (server is null || !server.Settings.TryGetValue(ProcessIdKey, out var rawId) || !int.TryParse(rawId, out var processId)) return false;
        // A record already found gone is not read again until it changes.
        if (_adoptionChecked.TryGetValue(serverId, out var checkedId) && checkedId == processId) return false;
        // A gone or unreadable record is memoized by pid, so it is not queried again until another
        // pid is saved.
        if (GetRecordedProcessState(server) != RecordedProcessState.Running)
        {
            _adoptionChecked[serverId] = processId;
            return false;
        }

        Process process;
        // Opened again because GetRecordedProcessState disposes its own handle; a process gone in
        // between is not adopted.
        try { process = Process.GetProcessById(processId); }
        catch (ArgumentException) { return false; }

        var tracked = new Tracked { Server = server, Process = process, Adopted = true };
        // Adopted records never pass through StartAsync, so Started is completed here, or
        // HandleExitAsync would never get past its wait.
        tracked.Started.TrySetResult(true);
        // Another thread registered this server first: this handle is dropped and that record's
        // state is returned.
        if (!_tracked.TryAdd(serverId, tracked))
        {
            process.Dispose();
            return IsRunning(serverId);
        }

        // Poller: every 2 seconds it refreshes the process and also checks the pid. It stops on
        // exit, a vanished pid or a read error; on Dispose it returns without reporting the exit.
        _ = Task.Run(async () =>
        {
            while (!_disposed.IsCancellationRequested)
            {
                try
                {
                    process.Refresh();
                    // Compared with false, so an unreadable pid (null) keeps the polling going.
                    if (process.HasExited || GetRecordedProcessIdAlive(processId) == false) break;
                    await Task.Delay(TimeSpan.FromSeconds(2), _disposed.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { break; }
            }

            if (!_disposed.IsCancellationRequested) await HandleExitAsync(tracked).ConfigureAwait(false);
        });
        return true;
    }

    /// <summary>
    /// True while alive, false when no process has the id or it has exited, null when it can't be
    /// read.
    /// </summary>
    private static bool? GetRecordedProcessIdAlive(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException) { return false; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Null when the start time can't be read; callers then skip the start-time check or the saved
    /// value.
    /// </summary>
    private static DateTime? TryGetStartTimeUtc(Process process)
    {
        try { return process.StartTime.ToUniversalTime(); }
        catch (Exception) { return null; }
    }

    /// <summary>Minecraft stops on "stop"; the other consoles take "quit".</summary>
    private static string GetStopCommand(ServerInstance server) =>
        MinecraftTools.IsJava(server.GameId) || MinecraftTools.IsBedrock(server.GameId) ? "stop" : "quit";

    private static async Task WriteLineAsync(Tracked tracked, string command, CancellationToken cancellationToken)
    {
        // Only the lock wait honours the token; the write and flush don't take it.
        await tracked.InputLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await tracked.Process.StandardInput.WriteLineAsync(command).ConfigureAwait(false);
            await tracked.Process.StandardInput.FlushAsync().ConfigureAwait(false);
        }
        finally
        {
            tracked.InputLock.Release();
        }
    }

    /// <summary>
    /// True when the task finishes first, false on timeout, and it throws when the token cancels;
    /// the awaited task itself is never cancelled.
    /// </summary>
    private static async Task<bool> WaitAsync(Task task, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var delay = Task.Delay(timeout, cancellationToken);
        if (await Task.WhenAny(task, delay).ConfigureAwait(false) == task) return true;
        cancellationToken.ThrowIfCancellationRequested();
        return false;
    }

    private void SetStatus(ServerInstance server, ServerStatus status)
    {
        // No event is raised when the status is unchanged.
        if (server.Status == status) return;
        server.Status = status;
        ServerChanged?.Invoke(this, server);
    }

    public void Dispose()
    {
        if (_disposed.IsCancellationRequested) return;
        // Only processes launched here are killed; adopted ones keep running under their saved
        // record.
        var running = _tracked.Values.Where(tracked => !tracked.Adopted && !tracked.Exited.Task.IsCompleted).ToList();
        if (KillServersOnDispose)
        {
            foreach (var tracked in running)
            {
                // _disposed is cancelled only after the wait, so these exits still go past
                // HandleExitAsync's dispose check and are saved as Stopped.
                tracked.StopRequested = true;
                try { if (!tracked.Process.HasExited) tracked.Process.Kill(); }
                catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }

            // Waits at most 10 seconds in total; a process still running then is left as it is.
            Task.WaitAll(running.Select(tracked => tracked.Exited.Task).ToArray(), TimeSpan.FromSeconds(10));
        }

        _disposed.Cancel();
    }

    /// <summary>Windows job object limits: committed memory and a hard CPU rate cap.</summary>
    private static class JobLimits
    {
        private const int ExtendedLimitInformation = 9;
        private const int CpuRateControlInformation = 15;
        private const uint LimitProcessMemory = 0x100;
        private const uint CpuRateEnable = 0x1;
        private const uint CpuRateHardCap = 0x4;

        /// <summary>
        /// These layouts mirror the Win32 structures field for field; their order and types must
        /// not change, since the marshalled sizes depend on them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BasicLimits
        {
            public long PerProcessUserTimeLimit;
            public long PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize;
            public UIntPtr MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass;
            public uint SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IoCounters
        {
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ExtendedLimits
        {
            public BasicLimits Basic;
            public IoCounters Io;
            public UIntPtr ProcessMemoryLimit;
            public UIntPtr JobMemoryLimit;
            public UIntPtr PeakProcessMemoryUsed;
            public UIntPtr PeakJobMemoryUsed;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CpuRate
        {
            public uint ControlFlags;
            public uint Rate;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr attributes, string? name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, int length);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref CpuRate info, int length);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Creates an unnamed job, sets the requested limits and assigns the process to it; any
        /// failing call throws Win32Exception with the last error.
        /// </summary>
        public static void Apply(Process process, long memoryLimitMb, int cpuRatePercent)
        {
            var job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
            try
            {
                if (memoryLimitMb > 0)
                {
                    // The limit is in bytes: 2048 MB gives 2048 × 1024 × 1024 = 2,147,483,648.
                    var limits = new ExtendedLimits
                    {
                        Basic = new BasicLimits { LimitFlags = LimitProcessMemory },
                        ProcessMemoryLimit = (UIntPtr)(ulong)(memoryLimitMb * 1024 * 1024),
                    };
                    if (!SetInformationJobObject(job, ExtendedLimitInformation, ref limits, Marshal.SizeOf<ExtendedLimits>()))
                        throw new System.ComponentModel.Win32Exception();
                }

                // A 25% cap is passed as Rate 2500; the check repeats the caller's range, so 0 or
                // 100 and above set no rate.
                if (cpuRatePercent is > 0 and < 100)
                {
                    // The rate is in hundredths of a percent of all processors.
                    var rate = new CpuRate { ControlFlags = CpuRateEnable | CpuRateHardCap, Rate = (uint)(cpuRatePercent * 100) };
                    if (!SetInformationJobObject(job, CpuRateControlInformation, ref rate, Marshal.SizeOf<CpuRate>()))
                        throw new System.ComponentModel.Win32Exception();
                }

                // Any limit set above takes effect only once the process is assigned to the job
                // here.
                if (!AssignProcessToJobObject(job, process.Handle)) throw new System.ComponentModel.Win32Exception();
            }
            finally
            {
                // The job lives on while the process is in it.
                CloseHandle(job);
            }
        }
    }
}
