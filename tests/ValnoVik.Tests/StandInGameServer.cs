/*
 * Starts python3 on gameserver.py in the given working folder, with GAMESERVER_FLAVOR set, a zero
 * startup delay and any caller overrides. Lines from stdout and stderr are collected in one
 * concurrent queue by asynchronous read handlers. The constructor blocks until a line containing
 * "Server started." arrives. Tests then poll that queue with WaitForLine and write console
 * commands with Send. Dispose sends "stop", waits up to 3 s and kills the process if it is still
 * running.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ValnoVik.Tests;

/// <summary>
/// Runs stubs/gameserver/gameserver.py in a folder of its own for one test: environment settings,
/// its output lines, console commands on stdin, and stop on dispose.
/// </summary>
internal sealed class StandInGameServer : IDisposable
{
    private readonly Process _process;
    private readonly ConcurrentQueue<string> _lines = new();

    public StandInGameServer(string flavor, string folder, IDictionary<string, string>? env = null, params string[] arguments)
    {
        Folder = folder;
        var start = new ProcessStartInfo("python3")
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // -u makes Python's output unbuffered, so each line reaches the handlers when it is
        // printed. The arguments are joined with single spaces and are not quoted.
        start.Arguments = "-u \"" + Script + "\" " + string.Join(" ", arguments);
        start.EnvironmentVariables["GAMESERVER_FLAVOR"] = flavor;
        start.EnvironmentVariables["GAMESERVER_STARTUP_DELAY"] = "0";
        // Caller entries are applied after the two defaults, so they can override the flavor or
        // the delay.
        foreach (var pair in env ?? new Dictionary<string, string>()) start.EnvironmentVariables[pair.Key] = pair.Value;
        _process = Process.Start(start)!;
        // Both streams feed the same queue, so lines are ordered by arrival. A null Data marks the
        // end of a stream and is skipped.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // This waits up to the default 15 s and throws if the process exits first, so a
        // constructed instance has always printed its start line.
        WaitForLine("Server started.");
    }

    public string Folder { get; }

    /// <summary>
    /// Returns a copy of the lines collected so far; lines that arrive later do not appear in it.
    /// </summary>
    public IReadOnlyList<string> Lines => _lines.ToList();

    public static string Script => Path.Combine(RepositoryRoot, "stubs", "gameserver", "gameserver.py");

    public static string RepositoryRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "gameserver", "gameserver.py"))) dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("stubs/gameserver not found above the test output.");
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port, which is read and then released for the
        // caller to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public string WaitForLine(string text, int timeoutMs = 15000)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            // Searches every line seen so far, including old ones, so an earlier match is returned
            // again. Callers that wait for a repeated message must use text that is unique to it.
            var line = _lines.FirstOrDefault(l => l.Contains(text));
            if (line != null) return line;
            // The queue is checked again after HasExited because the handlers may have added the
            // line just before the process ended.
            if (_process.HasExited && !_lines.Any(l => l.Contains(text)))
                throw new InvalidOperationException("The stand-in server exited: " + string.Join("\n", _lines));
            Thread.Sleep(50);
        }
        throw new TimeoutException($"No line with '{text}' in:\n" + string.Join("\n", _lines));
    }

    public void Send(string command)
    {
        _process.StandardInput.WriteLine(command);
        _process.StandardInput.Flush();
    }

    public void Dispose()
    {
        try
        {
            // Send can throw if the process has ended or its stdin has closed. Any exception here
            // is swallowed so that _process.Dispose is always reached.
            if (!_process.HasExited)
            {
                Send("stop");
                if (!_process.WaitForExit(3000)) _process.Kill();
            }
        }
        catch (Exception)
        {
        }
        _process.Dispose();
    }
}
