/*
 * Stores the control-center settings as indented JSON in the app data folder, maps them to and
 * from AppSettings, and builds diagnostics zip archives. Every read goes through
 * TryReadSavedSettings, which returns default settings when the file is missing, blank, parses to
 * null or cannot be read, so GetSettings does not throw because of file content. A save writes a
 * .tmp sibling and then moves it over the real file. One lock object guards both paths within an
 * instance. A diagnostics export writes a system-info text and the top-level JSON data files not
 * excluded by name into a temp folder, then zips that folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class AppControlCenterSettingsService
{
    /// <summary>
    /// Web defaults give camelCase property names. Case-insensitive matching, trailing commas and
    /// skipped comments let a hand-edited file still parse.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private readonly string _dataFolder;
    private readonly string _settingsPath;
    /// <summary>
    /// Only serializes reads and writes made through this instance; another instance or process
    /// using the same path is not coordinated by it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// A null dataRoot is handed to AppPaths unchanged, and EnsureCreated is called before the two
    /// paths are captured.
    /// </summary>
    public AppControlCenterSettingsService(string? dataRoot = null)
    {
        var paths = new AppPaths(dataRoot);
        paths.EnsureCreated();

        _dataFolder = paths.DataRoot;
        _settingsPath = paths.ControlCenterSettingsFile;
    }

    public string DataFolder => _dataFolder;
    public string SettingsPath => _settingsPath;

    /// <summary>
    /// Only checks that the file exists; an empty or invalid file still reports true while
    /// GetSettings returns defaults.
    /// </summary>
    public bool HasSavedSettings => File.Exists(_settingsPath);

    /// <summary>
    /// A new default object is returned each time nothing can be read, so edits to it stay in
    /// memory until SaveSettings is called.
    /// </summary>
    public AppControlCenterSettings GetSettings()
    {
        return TryReadSavedSettings(out var settings)
            ? settings
            : new AppControlCenterSettings();
    }

    /// <summary>
    /// Stamps LastSavedUtc on the caller's object and creates every configured folder before the
    /// lock is taken. Blank folders are skipped; a folder that cannot be created throws before the
    /// settings file is touched.
    /// </summary>
    public void SaveSettings(AppControlCenterSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        settings.LastSavedUtc = DateTimeOffset.UtcNow;

        EnsureFolder(settings.DefaultServersFolder);
        EnsureFolder(settings.DefaultBackupFolder);
        EnsureFolder(settings.DefaultExportFolder);

        lock (_lock)
        {
            var body = JsonSerializer.Serialize(settings, JsonOptions);
            // The JSON is written to a .tmp file first and then moved over the target, so an
            // exception during the write leaves the previous settings file in place.
            var tempPath = _settingsPath + ".tmp";
            File.WriteAllText(tempPath, body);
            File.Move(tempPath, _settingsPath, overwrite: true);
        }
    }

    /// <summary>
    /// CreateSnapshot stamps LastSavedUtc, and the other overload then overwrites it with its own
    /// stamp at save time.
    /// </summary>
    public void SaveSettings(AppSettings settings)
    {
        SaveSettings(CreateSnapshot(settings));
    }

    /// <summary>
    /// Returns false and leaves target unchanged when no readable saved file exists; otherwise
    /// merges through ApplyTo.
    /// </summary>
    public bool TryImportInto(AppSettings target)
    {
        ArgumentNullException.ThrowIfNull(target);

        if (!TryReadSavedSettings(out var saved))
        {
            return false;
        }

        ApplyTo(target, saved);
        return true;
    }

    /// <summary>
    /// Values are copied as they are, with no trimming, and the *Path properties map to the *Folder
    /// properties.
    /// </summary>
    public static AppControlCenterSettings CreateSnapshot(AppSettings source)
    {
        ArgumentNullException.ThrowIfNull(source);

        return new AppControlCenterSettings
        {
            SteamCmdPath = source.SteamCmdPath,
            DefaultServersFolder = source.DefaultServersPath,
            DefaultBackupFolder = source.DefaultBackupPath,
            DefaultExportFolder = source.DefaultExportPath,
            StartResourceAlertsOnLaunch = source.StartResourceAlertsOnLaunch,
            StartScheduledTasksOnLaunch = source.StartScheduledTasksOnLaunch,
            ConfirmStartStopActions = source.ConfirmStartStopActions,
            ConfirmDangerousActions = source.ConfirmDangerousActions,
            LastSavedUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// A blank string in source keeps the target's current value, and any other string is trimmed
    /// first. For example, "  D:\Backups " becomes "D:\Backups", while "   " leaves the old backup
    /// path. The four flags always overwrite. Normalize runs last so it sees the merged values.
    /// </summary>
    public static void ApplyTo(AppSettings target, AppControlCenterSettings source)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);

        if (!string.IsNullOrWhiteSpace(source.SteamCmdPath))
        {
            target.SteamCmdPath = source.SteamCmdPath.Trim();
        }

        if (!string.IsNullOrWhiteSpace(source.DefaultServersFolder))
        {
            target.DefaultServersPath = source.DefaultServersFolder.Trim();
        }

        if (!string.IsNullOrWhiteSpace(source.DefaultBackupFolder))
        {
            target.DefaultBackupPath = source.DefaultBackupFolder.Trim();
        }

        if (!string.IsNullOrWhiteSpace(source.DefaultExportFolder))
        {
            target.DefaultExportPath = source.DefaultExportFolder.Trim();
        }

        target.StartResourceAlertsOnLaunch = source.StartResourceAlertsOnLaunch;
        target.StartScheduledTasksOnLaunch = source.StartScheduledTasksOnLaunch;
        target.ConfirmStartStopActions = source.ConfirmStartStopActions;
        target.ConfirmDangerousActions = source.ConfirmDangerousActions;

        target.Normalize();
    }

    public string GetAppFolder()
    {
        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Creates the folder as a side effect; the fallback is a ValnoVikExports folder on the user's
    /// desktop.
    /// </summary>
    public string GetDefaultDiagnosticsFolder()
    {
        // Settings are read from disk on every call. A saved export folder wins over the fallback
        // and is returned exactly as stored, without trimming.
        var settings = GetSettings();

        if (!string.IsNullOrWhiteSpace(settings.DefaultExportFolder))
        {
            EnsureFolder(settings.DefaultExportFolder);
            return settings.DefaultExportFolder;
        }

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var fallback = Path.Combine(desktop, "ValnoVikExports");
        EnsureFolder(fallback);
        return fallback;
    }

    /// <summary>
    /// A blank outputFolder uses GetDefaultDiagnosticsFolder. The file name carries local time to
    /// the second, so two exports in the same second share a name, and the later export deletes the
    /// earlier zip.
    /// </summary>
    public async Task<string> ExportDiagnosticsZipAsync(string? outputFolder = null, CancellationToken cancellationToken = default)
    {
        var destinationFolder = string.IsNullOrWhiteSpace(outputFolder)
            ? GetDefaultDiagnosticsFolder()
            : outputFolder;

        EnsureFolder(destinationFolder);

        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var zipPath = Path.Combine(destinationFolder, $"ValnoVik-Diagnostics-{stamp}.zip");

        // Each export gets its own GUID-named temp folder, so exports running at the same time do
        // not mix files. The finally block removes that folder whether zipping succeeds or throws.
        var tempFolder = Path.Combine(Path.GetTempPath(), "ValnoVikDiagnostics", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempFolder);

        try
        {
            await WriteSystemInfoAsync(tempFolder, cancellationToken);
            CopySafeDataFiles(tempFolder, cancellationToken);

            // ZipFile.CreateFromDirectory throws when the destination file already exists, so any
            // previous zip is deleted first.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            // With includeBaseDirectory false, system-info.txt and the Data folder sit at the root
            // of the archive.
            ZipFile.CreateFromDirectory(tempFolder, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
            return zipPath;
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempFolder))
                {
                    Directory.Delete(tempFolder, recursive: true);
                }
            }
            catch
            {
                // Best effort cleanup only.
            }
        }
    }

    /// <summary>
    /// Missing, blank, null-parsing and unreadable files all give false with defaults, so callers
    /// cannot tell a missing file from a corrupt one. The read happens under the same lock as the
    /// save, so within this instance it cannot run between the temp write and the move.
    /// </summary>
    private bool TryReadSavedSettings(out AppControlCenterSettings settings)
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_settingsPath))
                {
                    settings = new AppControlCenterSettings();
                    return false;
                }

                var body = File.ReadAllText(_settingsPath);

                if (string.IsNullOrWhiteSpace(body))
                {
                    settings = new AppControlCenterSettings();
                    return false;
                }

                // Deserialize returns null when the whole body is the JSON literal null.
                var parsed = JsonSerializer.Deserialize<AppControlCenterSettings>(body, JsonOptions);

                if (parsed is null)
                {
                    settings = new AppControlCenterSettings();
                    return false;
                }

                settings = parsed;
                return true;
            }
            catch
            {
                settings = new AppControlCenterSettings();
                return false;
            }
        }
    }

    /// <summary>
    /// The tool path is reported only as set or not set, while the three folder paths are written
    /// in full. The machine and user names are included. Settings are read again here, separately
    /// from any earlier read.
    /// </summary>
    private async Task WriteSystemInfoAsync(string tempFolder, CancellationToken cancellationToken)
    {
        var sb = new StringBuilder();

        sb.AppendLine("ValnoVik Diagnostics");
        sb.AppendLine("--------------------------------");
        sb.AppendLine($"Created Local: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"App Folder: {AppContext.BaseDirectory}");
        sb.AppendLine($"Data Folder: {_dataFolder}");
        sb.AppendLine($"OS: {Environment.OSVersion}");
        sb.AppendLine($".NET: {Environment.Version}");
        sb.AppendLine($"Machine: {Environment.MachineName}");
        sb.AppendLine($"User: {Environment.UserName}");
        sb.AppendLine($"Processor Count: {Environment.ProcessorCount}");
        sb.AppendLine($"64-bit OS: {Environment.Is64BitOperatingSystem}");
        sb.AppendLine($"64-bit Process: {Environment.Is64BitProcess}");

        var settings = GetSettings();

        sb.AppendLine();
        sb.AppendLine("Control Center Settings");
        sb.AppendLine("-----------------------");
        sb.AppendLine($"SteamCMD Path Set: {!string.IsNullOrWhiteSpace(settings.SteamCmdPath)}");
        sb.AppendLine($"Default Servers Folder: {settings.DefaultServersFolder}");
        sb.AppendLine($"Default Backup Folder: {settings.DefaultBackupFolder}");
        sb.AppendLine($"Default Export Folder: {settings.DefaultExportFolder}");
        sb.AppendLine($"Resource Alerts On Launch: {settings.StartResourceAlertsOnLaunch}");
        sb.AppendLine($"Scheduled Tasks On Launch: {settings.StartScheduledTasksOnLaunch}");
        sb.AppendLine($"Confirm Start/Stop: {settings.ConfirmStartStopActions}");
        sb.AppendLine($"Confirm Dangerous Actions: {settings.ConfirmDangerousActions}");

        var filePath = Path.Combine(tempFolder, "system-info.txt");
        await File.WriteAllTextAsync(filePath, sb.ToString(), cancellationToken);
    }

    /// <summary>
    /// Only top-level *.json files are considered, so subfolders and other extensions are left out.
    /// Cancellation is checked between files and throws, but a file that fails to copy is skipped.
    /// When the data folder is missing, no Data folder is added to the archive.
    /// </summary>
    private void CopySafeDataFiles(string tempFolder, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_dataFolder))
        {
            return;
        }

        var targetDataFolder = Path.Combine(tempFolder, "Data");
        Directory.CreateDirectory(targetDataFolder);

        foreach (var file in Directory.EnumerateFiles(_dataFolder, "*.json", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var fileName = Path.GetFileName(file);

            if (IsSensitiveDataFile(fileName))
            {
                continue;
            }

            var destination = Path.Combine(targetDataFolder, fileName);

            try
            {
                File.Copy(file, destination, overwrite: true);
            }
            catch
            {
                // Diagnostics should not fail because one support file cannot be read.
            }
        }
    }

    /// <summary>
    /// The name is lowered first, so matching ignores case. A name is excluded if it equals one of
    /// the listed names or contains one of the listed fragments. For example,
    /// "resource-alert-settings.json" contains "alert-settings" and "Alert-Webhook.json" contains
    /// "webhook", so both are left out.
    /// </summary>
    private static bool IsSensitiveDataFile(string fileName)
    {
        var lower = fileName.ToLowerInvariant();

        return lower == "settings.json"
            || lower == "servers.json"
            || lower == "schedules.json"
            || lower == "permission-users.json"
            || lower == "alert-settings.json"
            || lower.Contains("permission-users")
            || lower.Contains("alert-settings")
            || lower.Contains("webhook")
            || lower.Contains("credential")
            || lower.Contains("token")
            || lower.Contains("secret")
            || lower.Contains("password")
            || lower.Contains("license");
    }

    /// <summary>
    /// A blank folder means not configured and is skipped. Directory.CreateDirectory does nothing
    /// when the folder already exists.
    /// </summary>
    private static void EnsureFolder(string folder)
    {
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }
    }
}
