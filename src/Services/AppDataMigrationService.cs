/*
 * Copies a fixed list of JSON files and the ConfigSnapshots tree from
 * AppPaths.LegacyPortableDataRoot into paths.DataRoot, but only when that root is the default one.
 * A static lock serializes calls within the process. A marker file in the target root makes later
 * calls return early. Each copy catches its own errors, so one unreadable item does not stop the
 * others or the caller.
 */
namespace ValnoVik.Services;

/// <summary>
/// Copies remaining safe data from older portable installs into the default
/// data location once. Existing files there are never overwritten.
/// </summary>
public static class AppDataMigrationService
{
    private static readonly object Sync = new();
    /// <summary>
    /// Once this marker exists no further copy runs; because existing files are skipped, a run
    /// after it is removed would only fill in missing files.
    /// </summary>
    private const string MigrationMarkerFileName = ".legacy-data-migrated-v1";

    /// <summary>
    /// Only these names are copied from the legacy root; any other file there is ignored.
    /// </summary>
    private static readonly string[] LegacyFiles =
    {
        "alert-history.json",
        "alert-settings.json",
        "app-control-center-settings.json",
        "first-run-setup-state.json",
        "permission-users.json",
        "resource-alert-settings.json",
        "resource-alert-state.json",
        "scheduled-task-profiles.json",
        "server-status-timeline.json"
    };

    private static readonly string[] LegacyDirectories =
    {
        "ConfigSnapshots"
    };

    public static void MigrateLegacyData(AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        lock (Sync)
        {
            var sourceRoot = AppPaths.LegacyPortableDataRoot;
            var targetRoot = paths.DataRoot;
            var markerPath = Path.Combine(targetRoot, MigrationMarkerFileName);

            // The copy is skipped when a custom data root is in use, the marker already exists,
            // the legacy folder is absent, or both roots resolve to the same folder.
            if (!PathsEqual(targetRoot, AppPaths.DefaultDataRoot) ||
                File.Exists(markerPath) ||
                !Directory.Exists(sourceRoot) ||
                PathsEqual(sourceRoot, targetRoot))
            {
                return;
            }

            Directory.CreateDirectory(targetRoot);

            foreach (var fileName in LegacyFiles)
            {
                TryCopyFile(
                    Path.Combine(sourceRoot, fileName),
                    Path.Combine(targetRoot, fileName));
            }

            foreach (var folderName in LegacyDirectories)
            {
                TryCopyDirectory(
                    Path.Combine(sourceRoot, folderName),
                    Path.Combine(targetRoot, folderName));
            }

            // The marker is written even when individual copies failed, so those items are not
            // retried on later calls.
            try
            {
                File.WriteAllText(
                    markerPath,
                    $"Migrated from {sourceRoot}{Environment.NewLine}Completed UTC: {DateTimeOffset.UtcNow:O}{Environment.NewLine}");
            }
            catch
            {
                // Copying existing files must not block the app if the marker cannot be written.
            }
        }
    }

    /// <summary>
    /// Skips when the source is missing or the destination already exists. Passing overwrite false
    /// also makes the copy throw, and the exception be caught, if a destination file appears
    /// between the check and the copy.
    /// </summary>
    private static void TryCopyFile(string source, string destination)
    {
        try
        {
            if (!File.Exists(source) || File.Exists(destination))
            {
                return;
            }

            var parent = Path.GetDirectoryName(destination);

            if (!string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }

            File.Copy(source, destination, overwrite: false);
        }
        catch
        {
            // A file that cannot be copied is skipped.
        }
    }

    /// <summary>
    /// The first pass recreates every subfolder, including empty ones. The second copies files and
    /// skips any that exist. A single try surrounds both passes, so an exception ends the copy of
    /// the remaining entries in this tree.
    /// </summary>
    private static void TryCopyDirectory(string source, string destination)
    {
        try
        {
            if (!Directory.Exists(source))
            {
                return;
            }

            Directory.CreateDirectory(destination);

            foreach (var directory in Directory.EnumerateDirectories(
                         source,
                         "*",
                         SearchOption.AllDirectories))
            {
                // For example, source "X\ConfigSnapshots" and directory "X\ConfigSnapshots\a\b"
                // give "a\b".
                var relative = Path.GetRelativePath(source, directory);
                Directory.CreateDirectory(Path.Combine(destination, relative));
            }

            foreach (var file in Directory.EnumerateFiles(
                         source,
                         "*",
                         SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(source, file);
                var targetFile = Path.Combine(destination, relative);

                if (File.Exists(targetFile))
                {
                    continue;
                }

                var parent = Path.GetDirectoryName(targetFile);

                if (!string.IsNullOrWhiteSpace(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                File.Copy(file, targetFile, overwrite: false);
            }
        }
        catch
        {
            // Existing files win; an unreadable optional snapshot must not block startup.
        }
    }

    /// <summary>
    /// Both paths are resolved to full paths and trailing separators are trimmed, so "C:\Data\"
    /// equals "C:\Data", and case is ignored. Any resolution error returns false, which skips
    /// migration in the default-root check but lets it continue in the same-folder check.
    /// </summary>
    private static bool PathsEqual(string first, string second)
    {
        try
        {
            var left = Path.GetFullPath(first)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var right = Path.GetFullPath(second)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            return left.Equals(right, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
