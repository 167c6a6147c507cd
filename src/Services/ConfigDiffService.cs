/*
 * Produces per-file line diffs between a stored config snapshot and the server's live config
 * folder. CompareSnapshotToCurrent resolves both folders through ConfigSnapshotService and the
 * folder shortcuts, and collects config-like files from each, keyed by slash-normalized relative
 * path. Every path found on either side goes to CompareFile, which reads both versions and treats
 * a missing side as empty. BuildLineDiff then aligns the lines with a longest-common-subsequence
 * table into Unchanged, Removed and Added entries.
 */
using System.Collections.Generic;
using System.IO;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class ConfigDiffService
{
    /// <summary>
    /// Case-insensitive, so "Game.INI" matches ".ini".
    /// </summary>
    private static readonly HashSet<string> AllowedConfigExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ini",
        ".json",
        ".cfg",
        ".conf",
        ".config",
        ".properties",
        ".yaml",
        ".yml",
        ".xml",
        ".txt",
        ".toml",
        ".lua"
    };

    private readonly AppHost _host;
    private readonly ConfigSnapshotService _snapshots;

    public ConfigDiffService(AppHost host)
    {
        _host = host;
        // Constructing the snapshot service also creates the snapshot root folder on disk.
        _snapshots = new ConfigSnapshotService(host);
    }

    public IReadOnlyList<ConfigDiffFileResult> CompareSnapshotToCurrent(
        ServerInstance server,
        string snapshotId,
        bool onlyChangedFiles = true)
    {
        var snapshot = _snapshots.GetSnapshotById(server, snapshotId)
                       ?? throw new InvalidOperationException("Snapshot was not found.");

        var snapshotFilesFolder = _snapshots.GetSnapshotFilesFolder(server, snapshot.Id);
        // Falls back to the install path only when the shortcut service returns null.
        var currentConfigFolder = _host.FolderShortcuts.GetConfigFolder(server) ?? server.InstallPath;

        if (!Directory.Exists(snapshotFilesFolder))
            throw new DirectoryNotFoundException("Snapshot files folder not found: " + snapshotFilesFolder);

        if (!Directory.Exists(currentConfigFolder))
            throw new DirectoryNotFoundException("Current config folder not found: " + currentConfigFolder);

        var oldFiles = GetConfigFiles(snapshotFilesFolder);
        var currentFiles = GetConfigFiles(currentConfigFolder);

        // Union of both sides' paths. A path present on only one side is still compared and yields
        // all-added or all-removed lines.
        var allPaths = oldFiles.Keys
            .Concat(currentFiles.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path)
            .ToList();

        var results = new List<ConfigDiffFileResult>();

        foreach (var relativePath in allPaths)
        {
            oldFiles.TryGetValue(relativePath, out var oldPath);
            currentFiles.TryGetValue(relativePath, out var currentPath);

            var result = CompareFile(relativePath, oldPath, currentPath);

            // With the default onlyChangedFiles, files whose result reports no changes are
            // dropped.
            if (!onlyChangedFiles || result.HasChanges)
                results.Add(result);
        }

        return results;
    }

    private static Dictionary<string, string> GetConfigFiles(string rootFolder)
    {
        // Keys are relative to the root and use forward slashes, so "cfg\a.ini" in one folder
        // matches "cfg/a.ini" in the other. Two files whose relative paths differ only by case
        // make ToDictionary throw ArgumentException.
        return Directory
            .EnumerateFiles(rootFolder, "*.*", SearchOption.AllDirectories)
            .Where(IsConfigFile)
            .ToDictionary(
                path => NormalizeRelativePath(Path.GetRelativePath(rootFolder, path)),
                path => path,
                StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsConfigFile(string path)
    {
        var extension = Path.GetExtension(path);

        if (!AllowedConfigExtensions.Contains(extension))
            return false;

        var info = new FileInfo(path);

        if (!info.Exists)
            return false;

        // Files over 25 MiB (26,214,400 bytes) are left out entirely, so on that side they appear
        // absent.
        if (info.Length > 25 * 1024 * 1024)
            return false;

        return true;
    }

    private static ConfigDiffFileResult CompareFile(
        string relativePath,
        string? snapshotPath,
        string? currentPath)
    {
        // A missing path or file reads as zero lines, which makes every line on the other side
        // Added or Removed.
        var oldLines = snapshotPath != null && File.Exists(snapshotPath)
            ? File.ReadAllLines(snapshotPath)
            : Array.Empty<string>();

        var newLines = currentPath != null && File.Exists(currentPath)
            ? File.ReadAllLines(currentPath)
            : Array.Empty<string>();

        return new ConfigDiffFileResult
        {
            RelativePath = relativePath,
            ExistsInSnapshot = snapshotPath != null && File.Exists(snapshotPath),
            ExistsInCurrent = currentPath != null && File.Exists(currentPath),
            Lines = BuildLineDiff(oldLines, newLines)
        };
    }

    /// <summary>
    /// table[i, j] holds the LCS length of oldLines from i onward and newLines from j onward. The
    /// extra last row and column stay 0 as the base case, so the table is filled bottom-up. It
    /// needs (old+1)×(new+1) ints, and lines compare ordinally, so case or whitespace changes count
    /// as edits.
    /// </summary>
    private static List<ConfigDiffLine> BuildLineDiff(string[] oldLines, string[] newLines)
    {
        var oldCount = oldLines.Length;
        var newCount = newLines.Length;

        // Simple line-by-line LCS table.
        // Good enough for small config files.
        var table = new int[oldCount + 1, newCount + 1];

        for (var oldIndex = oldCount - 1; oldIndex >= 0; oldIndex--)
        {
            for (var newIndex = newCount - 1; newIndex >= 0; newIndex--)
            {
                if (oldLines[oldIndex] == newLines[newIndex])
                {
                    table[oldIndex, newIndex] = table[oldIndex + 1, newIndex + 1] + 1;
                }
                else
                {
                    table[oldIndex, newIndex] = Math.Max(
                        table[oldIndex + 1, newIndex],
                        table[oldIndex, newIndex + 1]);
                }
            }
        }

        var result = new List<ConfigDiffLine>();
        int oldPointer = 0;
        int newPointer = 0;

        while (oldPointer < oldCount && newPointer < newCount)
        {
            if (oldLines[oldPointer] == newLines[newPointer])
            {
                // Line numbers are 1-based. Removed lines carry only an old number and added lines
                // only a new number.
                result.Add(new ConfigDiffLine
                {
                    Type = ConfigDiffLineType.Unchanged,
                    OldLineNumber = oldPointer + 1,
                    NewLineNumber = newPointer + 1,
                    Text = oldLines[oldPointer]
                });

                oldPointer++;
                newPointer++;
            }
            else if (table[oldPointer + 1, newPointer] >= table[oldPointer, newPointer + 1])
            {
                result.Add(new ConfigDiffLine
                {
                    Type = ConfigDiffLineType.Removed,
                    OldLineNumber = oldPointer + 1,
                    Text = oldLines[oldPointer]
                });

                oldPointer++;
            }
            else
            {
                result.Add(new ConfigDiffLine
                {
                    Type = ConfigDiffLineType.Added,
                    NewLineNumber = newPointer + 1,
                    Text = newLines[newPointer]
                });

                newPointer++;
            }
        }

        // Once one side runs out, whatever remains on the other side is all removals or all
        // additions.
        while (oldPointer < oldCount)
        {
            result.Add(new ConfigDiffLine
            {
                Type = ConfigDiffLineType.Removed,
                OldLineNumber = oldPointer + 1,
                Text = oldLines[oldPointer]
            });

            oldPointer++;
        }

        while (newPointer < newCount)
        {
            result.Add(new ConfigDiffLine
            {
                Type = ConfigDiffLineType.Added,
                NewLineNumber = newPointer + 1,
                Text = newLines[newPointer]
            });

            newPointer++;
        }

        return result;
    }

    private static string NormalizeRelativePath(string path)
        => path.Replace('\\', '/');
}
