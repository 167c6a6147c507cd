/*
 * Saves, lists, restores and deletes copies of a server's config files together with its ports,
 * launch arguments and settings. Each snapshot has its own folder under the snapshot root, grouped
 * by server id, holding a files subfolder that mirrors the config folder plus a manifest.json.
 * GetSnapshots rebuilds the list by reading every manifest, so a folder without a readable
 * manifest is invisible to lookups. RestoreSnapshotAsync first takes a safety snapshot through
 * CreateSnapshotAsync, then copies each manifest entry back and can write the saved metadata back
 * into the server. Relative paths are normalized and checked before any copy.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class ConfigSnapshotService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Matched case-insensitively against FileInfo.Extension in IsConfigFile.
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
    private readonly string _rootFolder;

    public ConfigSnapshotService(AppHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _rootFolder = host.Paths.ConfigSnapshots;
        // Created eagerly, so constructing this service touches the disk.
        Directory.CreateDirectory(_rootFolder);
    }

    public IReadOnlyList<ConfigSnapshotManifest> GetSnapshots(ServerInstance server)
    {
        var serverFolder = GetServerSnapshotFolder(server);

        if (!Directory.Exists(serverFolder))
            return Array.Empty<ConfigSnapshotManifest>();

        // Searches recursively and keeps only manifests whose ServerId matches, ignoring case.
        // Unreadable or unparsable manifests drop out as null, and results are sorted newest first
        // by CreatedUtc.
        return Directory
            .EnumerateFiles(serverFolder, "manifest.json", SearchOption.AllDirectories)
            .Select(TryReadManifest)
            .Where(snapshot => snapshot != null)
            .Cast<ConfigSnapshotManifest>()
            .Where(snapshot => snapshot.ServerId.Equals(server.Id, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(snapshot => snapshot.CreatedUtc)
            .ToList();
    }

    public ConfigSnapshotManifest? GetSnapshotById(ServerInstance server, string snapshotId)
    {
        // A blank id returns null without touching the disk.
        if (string.IsNullOrWhiteSpace(snapshotId))
            return null;

        // Re-reads every manifest of the server on each call. Ids match ignoring case.
        return GetSnapshots(server)
            .FirstOrDefault(snapshot => snapshot.Id.Equals(snapshotId, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// The id passes through SafeFolderName, so for example "a/b" maps to the folder "a_b".
    /// </summary>
    public string GetSnapshotFolder(ServerInstance server, string snapshotId)
    {
        return Path.Combine(
            GetServerSnapshotFolder(server),
            SafeFolderName(snapshotId));
    }

    public string GetSnapshotFilesFolder(ServerInstance server, string snapshotId)
    {
        return Path.Combine(
            GetSnapshotFolder(server, snapshotId),
            "files");
    }

    public async Task<ConfigSnapshotManifest> CreateSnapshotAsync(
        ServerInstance server,
        string name,
        string? reason,
        CancellationToken cancellationToken = default)
    {
        if (server == null)
            throw new ArgumentNullException(nameof(server));

        if (_host.FolderShortcuts == null)
            throw new InvalidOperationException("Server folder shortcut service is not initialized. Check AppHost setup.");

        var configFolder = _host.FolderShortcuts.GetConfigFolder(server);

        if (string.IsNullOrWhiteSpace(configFolder) || !Directory.Exists(configFolder))
            throw new DirectoryNotFoundException("Config folder does not exist: " + configFolder);

        // Made absolute so the relative paths computed below resolve against a fully qualified
        // root.
        configFolder = Path.GetFullPath(configFolder);

        // Files are filtered by extension, size and excluded folder names in IsConfigFile. An
        // empty result throws before any snapshot folder is created.
        var sourceFiles = Directory
            .EnumerateFiles(configFolder, "*.*", SearchOption.AllDirectories)
            .Select(path => new FileInfo(path))
            .Where(file => file.Exists)
            .Where(IsConfigFile)
            .ToList();

        if (sourceFiles.Count == 0)
            throw new InvalidOperationException("No config files were found in: " + configFolder);

        // Ports, launch arguments and settings are copied into new collections, so later edits to
        // the server do not change this manifest. The default name uses local time.
        var snapshot = new ConfigSnapshotManifest
        {
            ServerId = server.Id,
            ServerName = server.Name,
            GameId = server.GameId,
            Name = string.IsNullOrWhiteSpace(name)
                ? "Config Snapshot - " + DateTime.Now.ToString("yyyy-MM-dd HHmm")
                : name.Trim(),
            Reason = reason,
            SourceConfigFolder = configFolder,
            CreatedUtc = DateTimeOffset.UtcNow,
            Ports = new Dictionary<string, int>(server.Ports),
            ExtraLaunchArguments = server.ExtraLaunchArguments.ToList(),
            Settings = new Dictionary<string, string>(server.Settings)
        };

        var snapshotFolder = GetSnapshotFolder(server, snapshot.Id);
        var filesFolder = Path.Combine(snapshotFolder, "files");

        Directory.CreateDirectory(filesFolder);

        foreach (var sourceFile in sourceFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var relativePath = NormalizeRelativePath(Path.GetRelativePath(configFolder, sourceFile.FullName));

            // Entries that fail the path check are skipped silently and are not listed in the
            // manifest.
            if (!IsSafeRelativePath(relativePath))
                continue;

            var destinationPath = GetSafeCombinedPath(filesFolder, relativePath);
            var destinationFolder = Path.GetDirectoryName(destinationPath);

            if (!string.IsNullOrWhiteSpace(destinationFolder))
                Directory.CreateDirectory(destinationFolder);

            // FileShare.ReadWrite allows copying a file that another process still has open for
            // writing.
            using var sourceStream = File.Open(
                sourceFile.FullName,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);

            using var destinationStream = File.Create(destinationPath);

            await sourceStream.CopyToAsync(destinationStream, cancellationToken);

            // SizeBytes and TotalBytes use the length seen at enumeration, not the number of bytes
            // actually copied.
            snapshot.Files.Add(new ConfigSnapshotFile
            {
                RelativePath = relativePath,
                SizeBytes = sourceFile.Length,
                LastWriteUtc = sourceFile.LastWriteTimeUtc
            });

            snapshot.TotalBytes += sourceFile.Length;
        }

        snapshot.FileCount = snapshot.Files.Count;

        // Reached when every file was skipped by the path check. The created folder is then left
        // in place without a manifest.
        if (snapshot.FileCount == 0)
            throw new InvalidOperationException("No valid config files were found in: " + configFolder);

        // The manifest is written last, so a cancelled or failed copy leaves a folder without a
        // manifest, which GetSnapshots never lists.
        var manifestPath = Path.Combine(snapshotFolder, "manifest.json");

        var json = JsonSerializer.Serialize(snapshot, JsonOptions);

        await File.WriteAllTextAsync(
            manifestPath,
            json,
            cancellationToken);

        return snapshot;
    }

    public async Task<ConfigSnapshotRestoreResult> RestoreSnapshotAsync(
        ServerInstance server,
        string snapshotId,
        bool restoreServerMetadata,
        CancellationToken cancellationToken = default)
    {
        var snapshot = GetSnapshotById(server, snapshotId);

        if (snapshot == null)
            throw new InvalidOperationException("Snapshot was not found.");

        if (_host.FolderShortcuts == null)
            throw new InvalidOperationException("Server folder shortcut service is not initialized. Check AppHost setup.");

        var configFolder = _host.FolderShortcuts.GetConfigFolder(server);

        if (string.IsNullOrWhiteSpace(configFolder))
            throw new DirectoryNotFoundException("Config folder path is missing for this server.");

        configFolder = Path.GetFullPath(configFolder);

        var filesFolder = GetSnapshotFilesFolder(server, snapshot.Id);

        if (!Directory.Exists(filesFolder))
            throw new DirectoryNotFoundException("Snapshot files folder does not exist: " + filesFolder);

        // Recreates the config folder if it is gone, so a restore can repopulate a deleted folder.
        Directory.CreateDirectory(configFolder);

        try
        {
            // Takes a safety snapshot of the current state before anything is overwritten, and it
            // appears as a normal snapshot in later listings. Any exception is swallowed,
            // including "no config files" for an empty folder and cancellation; cancellation then
            // surfaces at the first ThrowIfCancellationRequested below.
            await CreateSnapshotAsync(
                server,
                "Before Rollback - " + DateTime.Now.ToString("yyyy-MM-dd HHmm"),
                "Automatic safety snapshot before restoring: " + snapshot.Name,
                cancellationToken);
        }
        catch
        {
            // Rollback should still be possible even if the safety snapshot fails.
        }

        var result = new ConfigSnapshotRestoreResult();

        foreach (var file in snapshot.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var relativePath = NormalizeRelativePath(file.RelativePath);

            // Unsafe entries are reported under their original path, while missing ones below are
            // reported under the normalized path.
            if (!IsSafeRelativePath(relativePath))
            {
                result.MissingSnapshotFileCount++;
                result.MissingSnapshotFiles.Add(file.RelativePath);
                continue;
            }

            var sourcePath = GetSafeCombinedPath(filesFolder, relativePath);
            // GetSafeCombinedPath throws InvalidOperationException if a resolved path leaves its
            // root, which ends the restore with earlier files already copied.
            var destinationPath = GetSafeCombinedPath(configFolder, relativePath);

            if (!File.Exists(sourcePath))
            {
                result.MissingSnapshotFileCount++;
                result.MissingSnapshotFiles.Add(relativePath);
                continue;
            }

            var destinationFolder = Path.GetDirectoryName(destinationPath);

            if (!string.IsNullOrWhiteSpace(destinationFolder))
                Directory.CreateDirectory(destinationFolder);

            using var sourceStream = File.Open(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);

            // File.Create truncates an existing file, so each restored file fully replaces the
            // current one. Config files not listed in the manifest are left untouched.
            using var destinationStream = File.Create(destinationPath);

            await sourceStream.CopyToAsync(destinationStream, cancellationToken);

            result.RestoredFileCount++;
            result.RestoredFiles.Add(relativePath);
        }

        // Metadata is replaced wholesale, not merged: ports, arguments and settings absent from
        // the snapshot are removed. The server is then upserted and the host saved.
        if (restoreServerMetadata)
        {
            server.Ports.Clear();
            foreach (var port in snapshot.Ports)
                server.Ports[port.Key] = port.Value;

            server.ExtraLaunchArguments.Clear();
            server.ExtraLaunchArguments.AddRange(snapshot.ExtraLaunchArguments);

            server.Settings.Clear();
            foreach (var setting in snapshot.Settings)
                server.Settings[setting.Key] = setting.Value;

            _host.Repository.UpsertServer(server);
            await _host.SaveAsync();
        }

        return result;
    }

    public bool DeleteSnapshot(ServerInstance server, string snapshotId)
    {
        // Deletes the snapshot folder with all its contents, and returns false when no such folder
        // exists.
        var folder = GetSnapshotFolder(server, snapshotId);

        if (!Directory.Exists(folder))
            return false;

        Directory.Delete(folder, recursive: true);
        return true;
    }

    private string GetServerSnapshotFolder(ServerInstance server)
        => Path.Combine(
            _rootFolder,
            SafeFolderName(server.Id));

    /// <summary>
    /// Any read or parse failure yields null, so one bad manifest does not break the listing.
    /// </summary>
    private static ConfigSnapshotManifest? TryReadManifest(string manifestPath)
    {
        try
        {
            var json = File.ReadAllText(manifestPath);

            return JsonSerializer.Deserialize<ConfigSnapshotManifest>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private static bool IsConfigFile(FileInfo file)
    {
        if (!AllowedConfigExtensions.Contains(file.Extension))
            return false;

        if (file.Length > 25 * 1024 * 1024)
            return false;

        var fullPath = file.FullName;

        // These checks scan the whole absolute path, including segments above the config folder,
        // for a directory named Logs or Backups, ignoring case.
        if (fullPath.Contains(Path.DirectorySeparatorChar + "Logs" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return false;

        if (fullPath.Contains(Path.DirectorySeparatorChar + "Backups" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return false;

        // Under a Saved directory only .ini files are kept: Saved/Config/Game.ini passes, while
        // Saved/world.json does not.
        if (fullPath.Contains(Path.DirectorySeparatorChar + "Saved" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !file.Extension.Equals(".ini", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Turns backslashes into forward slashes and strips leading slashes, so "\cfg\a.ini" becomes
    /// "cfg/a.ini".
    /// </summary>
    private static string NormalizeRelativePath(string path)
        => path
            .Replace('\\', '/')
            .TrimStart('/');

    /// <summary>
    /// Rejects blank paths, rooted paths and any ".." segment, such as in "cfg/../x.ini". Empty
    /// segments from doubled slashes are ignored.
    /// </summary>
    private static bool IsSafeRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return false;

        if (Path.IsPathRooted(relativePath))
            return false;

        var parts = NormalizeRelativePath(relativePath).Split('/', StringSplitOptions.RemoveEmptyEntries);

        return !parts.Any(part => part.Equals("..", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves the path against the absolute root and throws if the result does not start with
    /// that root, ignoring case.
    /// </summary>
    private static string GetSafeCombinedPath(string rootFolder, string relativePath)
    {
        var fullRoot = Path.GetFullPath(rootFolder);
        var combined = Path.GetFullPath(Path.Combine(fullRoot, relativePath));

        if (!combined.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Unsafe snapshot path detected: " + relativePath);

        return combined;
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name on the current platform with an
    /// underscore.
    /// </summary>
    private static string SafeFolderName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();

        foreach (var character in invalid)
            value = value.Replace(character, '_');

        return value;
    }
}
