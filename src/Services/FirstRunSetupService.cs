/*
 * Keeps first-run setup progress in a JSON file under the data root and decides whether setup
 * should run. Reads go through GetState, which returns a fresh state when the file is missing,
 * blank or unreadable. Writes go through WriteState, which writes a temporary file and moves it
 * over the real one. SaveProgress, MarkCompleted and MarkSkipped set timestamps and flags before
 * writing. MigrateLegacyCompletion turns a completion recorded only in settings into a saved
 * completed state. One lock per instance serializes the file access.
 */
using System;
using System.IO;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class FirstRunSetupService
{
    /// <summary>
    /// Web defaults give camelCase names, while case-insensitive matching, trailing commas and
    /// skipped comments let a hand-edited file still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private readonly string _statePath;
    private readonly object _lock = new();

    public FirstRunSetupService(AppPaths? paths = null)
    {
        // With no paths supplied, a default AppPaths is built; the data root is created up front
        // so later writes have a directory.
        paths ??= new AppPaths(null);
        Directory.CreateDirectory(paths.DataRoot);
        _statePath = paths.FirstRunSetupFile;
    }

    public string StatePath => _statePath;

    public FirstRunSetupState GetState()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_statePath))
                {
                    return new FirstRunSetupState();
                }

                var text = File.ReadAllText(_statePath);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return new FirstRunSetupState();
                }

                // A JSON null literal also yields a fresh state, and a negative step is clamped to
                // 0, so callers can use CurrentStep as an index from zero.
                var state = JsonSerializer.Deserialize<FirstRunSetupState>(text, JsonOptions) ?? new FirstRunSetupState();
                if (state.CurrentStep < 0)
                {
                    state.CurrentStep = 0;
                }

                return state;
            }
            catch
            {
                // Any read or parse failure, such as malformed JSON, is treated as no saved
                // progress, so setup starts over instead of failing.
                return new FirstRunSetupState();
            }
        }
    }

    public bool ShouldRun(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var state = GetState();
        // Any one of the three flags (Completed, Skipped, or the settings flag) stops setup from
        // running.
        return !state.Completed && !state.Skipped && !settings.FirstRunSetupComplete;
    }

    public void SaveProgress(FirstRunSetupState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        state.LastSavedUtc = DateTimeOffset.UtcNow;
        WriteState(state);
    }

    public void MarkCompleted(FirstRunSetupState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        state.Completed = true;
        state.Skipped = false;
        state.CompletedUtc = DateTimeOffset.UtcNow;
        state.CompletedAppVersion = GetAppVersion();
        // Reusing CompletedUtc makes both timestamps identical.
        state.LastSavedUtc = state.CompletedUtc;
        state.CurrentStep = 0;
        WriteState(state);
    }

    public void MarkSkipped(FirstRunSetupState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        state.Completed = false;
        state.Skipped = true;
        state.CompletedUtc = null;
        // Skipping still records the app version but clears CompletedUtc, so a skipped state never
        // looks completed.
        state.CompletedAppVersion = GetAppVersion();
        state.LastSavedUtc = DateTimeOffset.UtcNow;
        state.CurrentStep = 0;
        WriteState(state);
    }

    public void MigrateLegacyCompletion(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // This only acts when settings report completion but the file has neither flag, for
        // example when no state file exists. Once it has saved a completed state, later calls do
        // nothing.
        if (!settings.FirstRunSetupComplete)
        {
            return;
        }

        var state = GetState();
        if (state.Completed || state.Skipped)
        {
            return;
        }

        state.ControlCenterConfigured = true;
        state.SteamCmdPath = settings.SteamCmdPath;
        state.DefaultServersPath = settings.DefaultServersPath;
        state.DefaultBackupPath = settings.DefaultBackupPath;
        state.DefaultExportPath = settings.DefaultExportPath;
        state.StartResourceAlertsOnLaunch = settings.StartResourceAlertsOnLaunch;
        state.StartScheduledTasksOnLaunch = settings.StartScheduledTasksOnLaunch;
        state.ConfirmStartStopActions = settings.ConfirmStartStopActions;
        state.ConfirmDangerousActions = settings.ConfirmDangerousActions;
        state.EnableLocalApi = settings.ApiEnabled;
        state.ConnectCloudRelay = settings.CloudRelay.Enabled;
        MarkCompleted(state);
    }

    /// <summary>
    /// After the file is deleted, GetState returns a fresh state and ShouldRun depends only on the
    /// settings flag.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            if (File.Exists(_statePath))
            {
                File.Delete(_statePath);
            }
        }
    }

    private void WriteState(FirstRunSetupState state)
    {
        lock (_lock)
        {
            var dir = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Writing to a .tmp sibling and then moving it with overwrite replaces the file in one
            // step. A failed write leaves the previous file in place instead of a truncated one.
            var tmp = _statePath + ".tmp";
            var json = JsonSerializer.Serialize(state, JsonOptions);
            File.WriteAllText(tmp, json);
            File.Move(tmp, _statePath, overwrite: true);
        }
    }

    private static string GetAppVersion()
    {
        // Returns an empty string when the assembly carries no version.
        return typeof(FirstRunSetupService).Assembly.GetName().Version?.ToString() ?? string.Empty;
    }
}
