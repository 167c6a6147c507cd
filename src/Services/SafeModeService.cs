/*
 * Keeps a JSON record of startup attempts and crashes in a Stability folder under the default data
 * root. A separate request file forces the next launch into safe mode. MarkStartupStarted raises a
 * failure count that only MarkStartupSuccessful resets, so a launch that never reaches the latter
 * counts as a failure. ShouldRecommendSafeMode reads that count and the recent crash times. The
 * restart methods start a new copy of the executable and exit this one.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ValnoVik.Services;

/// <summary>
/// Tracks startup attempts and crashes on this machine and lets the application restart in safe mode.
/// </summary>
public static class SafeModeService
{
    /// <summary>
    /// Guards the read-modify-write of the state file within this process only.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static bool IsActive { get; private set; }

    private static string StabilityFolder =>
        Path.Combine(AppPaths.DefaultDataRoot, "Stability");

    private static string SafeModeRequestFile =>
        Path.Combine(StabilityFolder, "safe-mode.request");

    private static string StateFile =>
        Path.Combine(StabilityFolder, "startup-state.json");

    /// <summary>
    /// Safe mode is on if the flag is given in any case or a previous launch left a request file.
    /// The request is consumed even when the flag is also present, so it applies to one launch
    /// only.
    /// </summary>
    public static bool ResolveStartupMode(string[] commandLineArgs)
    {
        var explicitSafeMode = commandLineArgs.Any(argument =>
            string.Equals(argument, "--safe-mode", StringComparison.OrdinalIgnoreCase));
        var requestedByPreviousLaunch = ConsumeSafeModeRequest();

        IsActive = explicitSafeMode || requestedByPreviousLaunch;
        return IsActive;
    }

    /// <summary>
    /// True with two or more crashes in the last 15 minutes, or two or more launches since the last
    /// success. For example, crashes 3 and 10 minutes ago give 2 and recommend safe mode.
    /// </summary>
    public static bool ShouldRecommendSafeMode()
    {
        var state = LoadState();
        var cutoff = DateTimeOffset.UtcNow.AddMinutes(-15);
        return state.CrashUtc.Count(value => value >= cutoff) >= 2 ||
               state.ConsecutiveStartupFailures >= 2;
    }

    public static void RequestSafeMode()
    {
        Directory.CreateDirectory(StabilityFolder);
        // The content is only a timestamp. Only the file's existence is checked.
        File.WriteAllText(SafeModeRequestFile, DateTimeOffset.UtcNow.ToString("O"));
    }

    public static void ClearSafeModeRequest()
    {
        try
        {
            if (File.Exists(SafeModeRequestFile))
            {
                File.Delete(SafeModeRequestFile);
            }
        }
        catch
        {
        }
    }

    public static void MarkStartupStarted(bool safeMode)
    {
        lock (Sync)
        {
            var state = LoadState();
            state.LastStartupUtc = DateTimeOffset.UtcNow;
            state.StartupInProgress = true;
            state.LastStartupSafeMode = safeMode;
            // Counted as a failure up front and capped at 20, so a crash or kill before success
            // leaves the count raised.
            state.ConsecutiveStartupFailures = Math.Min(20, state.ConsecutiveStartupFailures + 1);
            SaveState(state);
        }
    }

    public static void MarkStartupSuccessful()
    {
        lock (Sync)
        {
            var state = LoadState();
            state.LastSuccessfulStartupUtc = DateTimeOffset.UtcNow;
            state.StartupInProgress = false;
            state.ConsecutiveStartupFailures = 0;
            // Drops crash times older than seven days.
            state.CrashUtc.RemoveAll(value => value < DateTimeOffset.UtcNow.AddDays(-7));
            SaveState(state);
        }
    }

    public static void RecordCrash(Exception exception, string source)
    {
        lock (Sync)
        {
            var state = LoadState();
            state.LastCrashUtc = DateTimeOffset.UtcNow;
            state.LastCrashSource = source;
            // FullName can be null for some types, so the short name is the fallback.
            state.LastCrashType = exception.GetType().FullName ?? exception.GetType().Name;
            state.CrashUtc.Add(DateTimeOffset.UtcNow);
            // Keeps only the last seven days, and at most the 50 newest entries.
            state.CrashUtc = state.CrashUtc
                .Where(value => value >= DateTimeOffset.UtcNow.AddDays(-7))
                .TakeLast(50)
                .ToList();
            SaveState(state);
        }
    }

    public static void RestartInSafeMode()
    {
        // Writes the request file and also passes the flag, so either one turns safe mode on in
        // the new process.
        RequestSafeMode();
        RestartApplication("--safe-mode");
    }

    public static void RestartNormally()
    {
        // The request file is removed first so the normal start does not consume it and enter safe
        // mode.
        ClearSafeModeRequest();
        RestartApplication(string.Empty);
    }

    /// <summary>
    /// Returns true whenever the file existed, even if deleting it fails.
    /// </summary>
    private static bool ConsumeSafeModeRequest()
    {
        if (!File.Exists(SafeModeRequestFile))
        {
            return false;
        }

        try
        {
            File.Delete(SafeModeRequestFile);
        }
        catch
        {
        }

        return true;
    }

    private static void RestartApplication(string arguments)
    {
        // Falls back to the current process's main module if the WinForms path is null.
        var executablePath = Application.ExecutablePath
            ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? throw new InvalidOperationException("The application executable could not be located.");
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = arguments,
            UseShellExecute = true,
            WorkingDirectory = AppContext.BaseDirectory
        };
        // The new process starts before this one exits with code 0, so both run together briefly.
        Process.Start(startInfo);
        Environment.Exit(0);
    }

    public static string GetStateSummary()
    {
        var state = LoadState();
        return $"Consecutive startup failures: {state.ConsecutiveStartupFailures}; " +
               $"crashes in the last 15 minutes: {state.CrashUtc.Count(value => value >= DateTimeOffset.UtcNow.AddMinutes(-15))}.";
    }

    /// <summary>
    /// A missing, unreadable or malformed file gives a fresh record with zero counts.
    /// </summary>
    private static StartupState LoadState()
    {
        try
        {
            if (!File.Exists(StateFile))
            {
                return new StartupState();
            }

            return JsonSerializer.Deserialize<StartupState>(File.ReadAllText(StateFile), JsonOptions)
                   ?? new StartupState();
        }
        catch
        {
            return new StartupState();
        }
    }

    /// <summary>
    /// Writes a temp file and moves it over the real one, so a failed write leaves the previous
    /// state file intact. All errors are ignored.
    /// </summary>
    private static void SaveState(StartupState state)
    {
        try
        {
            Directory.CreateDirectory(StabilityFolder);
            var tempPath = StateFile + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(state, JsonOptions));
            File.Move(tempPath, StateFile, overwrite: true);
        }
        catch
        {
        }
    }

    private sealed class StartupState
    {
        public DateTimeOffset? LastStartupUtc { get; set; }
        public DateTimeOffset? LastSuccessfulStartupUtc { get; set; }
        public DateTimeOffset? LastCrashUtc { get; set; }
        public bool StartupInProgress { get; set; }
        public bool LastStartupSafeMode { get; set; }
        public int ConsecutiveStartupFailures { get; set; }
        public string LastCrashSource { get; set; } = string.Empty;
        public string LastCrashType { get; set; } = string.Empty;
        /// <summary>
        /// Crash times in the order they were added, oldest first.
        /// </summary>
        public List<DateTimeOffset> CrashUtc { get; set; } = new();
    }
}
