/*
 * Creates, validates, lists, restores, deletes and prunes ZIP backups of game server installs, and
 * works out when the next scheduled backup is due. A backup is first written to a ".creating"
 * working file. That file holds metadata JSON, payload entries grouped under "payload/..."
 * prefixes, and a manifest whose restore mappings tie each prefix to an absolute destination. Only
 * after validation is the file renamed to its final name, then optionally copied off-site and
 * pruned by retention. Restore runs the other way: full validation, a check of each mapping
 * against destinations the game profile allows, clearing the install folder for full-server
 * archives, then extraction per mapping, or from an "install/" prefix when no manifest exists.
 * Create and restore report every outcome to the event log and, where the policy allows, through
 * alerts, then rethrow failures.
 */
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVik.Models;

using ValnoVik.Services.Addons;

namespace ValnoVik.Services;

/// <summary>
/// Holds no mutable state of its own; settings are read from the repository on every call, so a
/// change to the backup folder or retention settings applies to the next operation without
/// rebuilding the service.
/// </summary>
public sealed class BackupService
{
    /// <summary>
    /// The same options serialize and deserialize the manifest, so camel-cased names and enum
    /// values written as strings round-trip; case-insensitive reading also accepts manifests whose
    /// property casing differs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Whether this entry exists decides how an archive is treated: with it, restore follows the
    /// manifest's mappings; without it, validation only warns and restore falls back to the legacy
    /// "install/" layout.
    /// </summary>
    private const string ManifestEntryName = "elsatia-backup-manifest.json";
    /// <summary>
    /// Supplies the default backup root used when the settings leave DefaultBackupPath blank.
    /// </summary>
    private readonly AppPaths _paths;
    private readonly JsonRepository _repository;
    private readonly GameProfileService _profiles;
    private readonly EventLogService _events;
    private readonly AlertNotificationService _alerts;

    public BackupService(AppPaths paths, JsonRepository repository, GameProfileService profiles, EventLogService events, AlertNotificationService alerts)
    {
        _paths = paths;
        _repository = repository;
        _profiles = profiles;
        _events = events;
        _alerts = alerts;
    }

    /// <summary>
    /// Convenience overload that takes the scope from the server's policy, or SaveDataOnly when no
    /// policy exists, and always records the trigger as Manual.
    /// </summary>
    public Task<string> CreateBackupAsync(ServerInstance server, CancellationToken cancellationToken = default)
    {
        var scope = server.BackupPolicy?.AutomaticBackupScope ?? BackupScope.SaveDataOnly;
        return CreateBackupAsync(server, scope, BackupTrigger.Manual, cancellationToken);
    }

    /// <summary>
    /// Archive creation runs on the thread pool, followed by the off-site copy and then the success
    /// alert. A failure at any of these steps is logged, reported as a failed-backup alert and
    /// rethrown, so callers still see the exception.
    /// </summary>
    public async Task<string> CreateBackupAsync(ServerInstance server, BackupScope scope, BackupTrigger trigger, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(server);

        try
        {
            // CreateBackupCore returns the final path, which may differ from the requested scope's
            // name when a save-data backup escalated to a full-server one.
            var backupPath = await Task.Run(() => CreateBackupCore(server, scope, trigger, cancellationToken), cancellationToken).ConfigureAwait(false);
            // TryCopyOffsite catches its own failures and logs them as warnings, so an off-site
            // problem does not turn a local backup that succeeded into a reported failure.
            await Task.Run(() => TryCopyOffsite(server, backupPath), cancellationToken).ConfigureAwait(false);
            await TrySendBackupAlertAsync(
                server,
                AlertEventType.BackupCreated,
                AlertSeverity.Success,
                "Server backup created",
                $"A {FormatScope(scope)} backup was created successfully.",
                Path.GetFileName(backupPath),
                server.BackupPolicy?.NotifyOnSuccess ?? true,
                cancellationToken).ConfigureAwait(false);
            return backupPath;
        }
        catch (Exception ex)
        {
            // Logged before the alert is attempted, so the failure is recorded even when
            // notification is disabled or the alert itself fails.
            _events.Add(server.Id, "Backup", $"Backup failed ({scope}, {trigger}): {ex.Message}", "Error");

            await TrySendBackupAlertAsync(
                server,
                AlertEventType.BackupFailed,
                AlertSeverity.Critical,
                "Server backup failed",
                $"The {FormatScope(scope)} backup could not be created.",
                ex.Message,
                server.BackupPolicy?.NotifyOnFailure ?? true,
                cancellationToken).ConfigureAwait(false);

            // Rethrow keeps the original stack; the working file was already removed inside
            // CreateBackupCore.
            throw;
        }
    }

    /// <summary>
    /// Full validation decompresses every entry and hashes the whole file, so it is pushed to the
    /// thread pool; the returned result carries errors instead of throwing.
    /// </summary>
    public Task<BackupValidationResult> ValidateBackupAsync(string backupPath, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => ValidateBackupCore(backupPath, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// The order of steps matters: existence and install path are checked first, then full
    /// validation, then the manifest's destinations are vetted. Only after all of that is anything
    /// on disk deleted or overwritten.
    /// </summary>
    public async Task RestoreBackupAsync(ServerInstance server, string zipPath, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(server);
        try
        {
            if (!File.Exists(zipPath))
            {
                throw new FileNotFoundException("Backup file not found.", zipPath);
            }
            if (string.IsNullOrWhiteSpace(server.InstallPath))
            {
                throw new InvalidOperationException("Server install path is not configured.");
            }

            // Validation also runs the unsafe-entry-name check on every entry, so an archive with
            // absolute or "../" entry names is rejected here before any extraction.
            var validation = await ValidateBackupAsync(zipPath, cancellationToken).ConfigureAwait(false);
            if (!validation.IsValid)
            {
                throw new InvalidDataException("The backup did not pass validation and will not be restored. " + string.Join(" | ", validation.Errors));
            }

            // A legacy archive has no manifest, so mapping checks and clearing are skipped and
            // RestoreLegacyArchive writes only inside the install folder.
            if (validation.Manifest is not null)
            {
                ValidateRestoreMappings(server, validation.Manifest);
                // A full-server backup's single mapping points at the install folder, so files
                // added since the backup would survive extraction unless the folder is emptied
                // first. If clearing fails or is cancelled midway, extraction does not run.
                if (validation.Manifest.Scope == BackupScope.FullServer)
                {
                    await Task.Run(() => ClearDirectoryContents(server.InstallPath, cancellationToken), cancellationToken).ConfigureAwait(false);
                }
            }

            // The manifest from validation is passed in, so the archive's manifest is not parsed a
            // second time.
            await Task.Run(() => RestoreBackupCore(server, zipPath, validation.Manifest, cancellationToken), cancellationToken).ConfigureAwait(false);
            _events.Add(server.Id, "Recovery", "Restored backup: " + zipPath);
            await TrySendBackupAlertAsync(
                server,
                AlertEventType.RecoveryCompleted,
                AlertSeverity.Success,
                "Server recovery completed",
                "The selected backup was restored successfully.",
                Path.GetFileName(zipPath),
                server.BackupPolicy?.NotifyOnSuccess ?? true,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _events.Add(server.Id, "Recovery", "Backup restore failed: " + ex.Message, "Error");
            await TrySendBackupAlertAsync(
                server,
                AlertEventType.RecoveryFailed,
                AlertSeverity.Critical,
                "Server recovery failed",
                "The selected backup could not be restored.",
                ex.Message,
                server.BackupPolicy?.NotifyOnFailure ?? true,
                cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// A missing file returns without logging. An existing file outside this server's backup root
    /// throws instead of being deleted, so a path from another server or another folder cannot be
    /// removed through this call.
    /// </summary>
    public async Task DeleteBackupAsync(ServerInstance server, string backupPath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(backupPath))
        {
            return;
        }

        // Both sides are made absolute before the comparison, so relative paths or "..\" segments
        // in backupPath are resolved before the containment check.
        var serverBackupRoot = Path.GetFullPath(GetServerBackupRoot(server));
        var candidate = Path.GetFullPath(backupPath);
        EnsurePathInsideRoot(serverBackupRoot, candidate, "The selected file is outside this server's backup folder.");
        await Task.Run(() => File.Delete(candidate), cancellationToken).ConfigureAwait(false);
        _events.Add(server.Id, "Backup", "Deleted backup: " + Path.GetFileName(candidate));
    }
    /// <summary>
    /// Best-effort copy to the configured off-site folder, followed by off-site retention. Every
    /// exception is caught and logged as a warning, so this method never fails the caller.
    /// </summary>
    private void TryCopyOffsite(ServerInstance server, string backupPath)
    {
        var settings = _repository.Settings;
        // Off-site copying needs both the flag and a non-blank folder; either one missing makes
        // this a silent no-op.
        if (!settings.OffsiteBackupEnabled || string.IsNullOrWhiteSpace(settings.OffsiteBackupFolder))
        {
            return;
        }

        try
        {
            if (!Directory.Exists(settings.OffsiteBackupFolder))
            {
                // An offline / unmounted network location is almost always the cause, and a
                // silently-vanishing backup copy would be dangerous in exactly that situation.
                _events.Add(server.Id, "Backup", "Off-site copy skipped: the off-site folder does not exist.", "Warning");
                return;
            }

            // The folder is named from both name and id, with invalid file-name characters
            // replaced by '_', so two servers with the same display name still get separate
            // off-site folders.
            var safeFolderName = new string((server.Name + "-" + server.Id).Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
            var offsiteLocation = Path.Combine(settings.OffsiteBackupFolder, "ValnoVik-Backups", safeFolderName);
            Directory.CreateDirectory(offsiteLocation);
            var destination = Path.Combine(offsiteLocation, Path.GetFileName(backupPath));
            var partialDestination = destination + ".partial";

            // Copy-then-rename. A direct copy over the destination could leave a truncated
            // file under the real name; an off-site backup must never look complete when it is
            // not. File.Copy(overwrite: true) also handles a same-named backup being recreated.
            File.Copy(backupPath, partialDestination, overwrite: true);
            // A size check is the only verification of the copy; on mismatch the partial file is
            // removed and the IOException goes to the outer catch as a warning.
            if (new FileInfo(partialDestination).Length != new FileInfo(backupPath).Length)
            {
                File.Delete(partialDestination);
                throw new IOException("the copied file size did not match");
            }

            // The rename happens only after the size check, so a file under the final ".zip" name
            // is always a full-length copy; leftover ".partial" files do not match the "*.zip"
            // pattern used below.
            File.Move(partialDestination, destination, overwrite: true);
            _events.Add(server.Id, "Backup", "Off-site copy saved: " + Path.GetFileName(destination));

            // Off-site retention uses its own keep count.
            var offsiteItems = Directory.EnumerateFiles(offsiteLocation, "*.zip", SearchOption.TopDirectoryOnly)
                .Select(file => new BackupRetentionPolicy.Item(file, File.GetLastWriteTimeUtc(file)));

            // Age-based pruning applies off-site only when local retention is enabled; otherwise 0
            // is passed as the age limit and the off-site keep count is the policy input that
            // remains.
            foreach (var item in BackupRetentionPolicy.SelectForDeletion(
                         offsiteItems,
                         settings.OffsiteBackupKeepCount,
                         settings.BackupRetentionEnabled ? settings.BackupRetentionMaxAgeDays : 0,
                         DateTimeOffset.UtcNow))
            {
                try { File.Delete(item.Path); }
                catch (Exception ex) { QuietLog.Ignored(ex, "TryCopyOffsite"); }
            }
        }
        catch (Exception ex)
        {
            // The message names only the failure; the local backup already exists and its path was
            // returned to the caller.
            _events.Add(server.Id, "Backup", "Off-site copy failed: " + ex.Message, "Warning");
        }
    }
    /// <summary>
    /// Deletes local backups that are past the keep count or older than the age limit. The newest
    /// archive and the newest archive that passes validation are kept in all cases.
    /// </summary>
    public Task CleanupOldBackupsAsync(ServerInstance server, int maxBackupsToKeep, int maxAgeDays, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // Both limits are clamped to at least 1, so 0 or negative settings cannot mean "delete
            // everything"; maxAgeDays = 0 becomes a one-day cutoff.
            var keepCount = Math.Max(1, maxBackupsToKeep);
            var maxAge = Math.Max(1, maxAgeDays);
            // Example: with maxAgeDays 30, any archive whose local last-write time is more than 30
            // days before now counts as too old.
            var cutoffLocal = DateTime.Now.AddDays(-maxAge);
            var files = Directory.Exists(GetServerBackupRoot(server))
                ? Directory.EnumerateFiles(GetServerBackupRoot(server), "*.zip", SearchOption.TopDirectoryOnly)
                    .Select(path => new FileInfo(path))
                    .Where(file => file.Exists)
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .ToList()
                : [];

            // With zero or one archive there is nothing that could be deleted without losing the
            // only backup.
            if (files.Count <= 1)
            {
                return;
            }

            // Retention may delete old backups, but must never delete the only backup that can
            // actually restore. Keep checking newest-first until at least one recent valid ZIP
            // exists; if every recent ZIP fails validation, stop cleanup entirely.
            var newestValid = files
                .Take(keepCount)
                .FirstOrDefault(file => ValidateBackupCore(file.FullName, cancellationToken).IsValid);
            // Only the newest keepCount archives are probed, and each probe fully decompresses and
            // hashes that archive. A cancellation during a probe is reported by the validator as
            // an error, so that archive counts as invalid here.
            if (newestValid is null)
            {
                _events.Add(server.Id, "Backup", "Retention cleanup skipped because no recent backup passed validation.", "Warning");
                return;
            }

            // Example: keepCount 3, five archives, files[0] fails validation and files[1] passes.
            // Indexes 3 and 4 are deleted for count; indexes 2 and older are also deleted if too
            // old; 0 and 1 are kept.
            for (var index = 0; index < files.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = files[index];
                // The cutoff comes from local time and is compared with the local LastWriteTime,
                // so both sides are in the same time base.
                var tooOld = file.LastWriteTime < cutoffLocal;
                var outsideCount = index >= keepCount;

                if (tooOld || outsideCount)
                {
                    // Index 0 is the newest archive by write time; it is skipped even when it
                    // fails validation or is older than the cutoff.
                    if (index == 0 || ReferenceEquals(file, newestValid))
                    {
                        continue;
                    }

                    try
                    {
                        File.Delete(file.FullName);
                        _events.Add(server.Id, "Backup", "Deleted old backup by retention policy: " + file.Name);
                    }
                    catch (Exception ex)
                    {
                        _events.Add(server.Id, "Backup", "Could not delete old backup: " + file.Name + " - " + ex.Message, "Warning");
                    }
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Reads each archive's manifest but does not decompress payloads, so listing stays cheap;
    /// newest first by manifest creation time, or file write time for legacy archives.
    /// </summary>
    public IReadOnlyList<ServerBackupInfo> ListBackups(ServerInstance server)
    {
        var root = GetServerBackupRoot(server);
        if (!Directory.Exists(root))
        {
            return Array.Empty<ServerBackupInfo>();
        }

        return Directory
            .EnumerateFiles(root, "*.zip", SearchOption.TopDirectoryOnly)
            .Select(BuildBackupInfo)
            .OrderByDescending(item => item.CreatedUtc)
            .ToList();
    }

    /// <summary>
    /// Count, total size and latest time come from ListBackups; free space is best effort and stays
    /// 0 when the drive cannot be queried.
    /// </summary>
    public BackupStorageSummary GetStorageSummary(ServerInstance server)
    {
        var backups = ListBackups(server);
        var root = GetServerBackupRoot(server);
        long available = 0;
        try
        {
            var drive = Path.GetFullPath(root);
            if (!string.IsNullOrWhiteSpace(drive))
            {
                // The full path of the backup root is passed to DriveInfo; any exception from the
                // lookup leaves available at 0.
                available = new DriveInfo(drive).AvailableFreeSpace;
            }
        }
        catch
        {
            // No space metadata should not prevent backup selection.
        }

        return new BackupStorageSummary
        {
            BackupCount = backups.Count,
            TotalBytes = backups.Sum(item => item.SizeBytes),
            LastBackupUtc = backups.Count == 0 ? null : backups.Max(item => item.CreatedUtc),
            AvailableBytes = available
        };
    }

    public string GetBackupRoot(ServerInstance server)
    {
        return GetServerBackupRoot(server);
    }

    /// <summary>
    /// Turns an id produced by ToBackupId back into an absolute path inside this server's backup
    /// root. It throws for malformed ids, for paths that leave the root, and for files that do not
    /// exist.
    /// </summary>
    public string ResolveBackupPath(ServerInstance server, string backupId)
    {
        var root = GetServerBackupRoot(server);
        // A malformed id makes FromBackupId or base64 decoding throw before any path is built.
        var file = FromBackupId(backupId);
        if (!file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            file += ".zip";
        }

        // Only the file-name part is kept, so directory parts in a decoded id are dropped before
        // the file name is joined to the root.
        file = Path.GetFileName(file);
        var fullRoot = Path.GetFullPath(root);
        var candidate = Path.GetFullPath(Path.Combine(fullRoot, file));
        // This is a second check after GetFileName, so a name such as ".." still cannot resolve
        // outside the root.
        EnsurePathInsideRoot(fullRoot, candidate, "Invalid backup id.");

        if (!File.Exists(candidate))
        {
            throw new FileNotFoundException("Backup file was not found.", candidate);
        }

        return candidate;
    }

    /// <summary>
    /// Returns null when the policy or its schedule is disabled. Otherwise the next time is
    /// computed from the policy's frequency, with 03:45 local time as the fallback when the stored
    /// time cannot be parsed.
    /// </summary>
    public DateTimeOffset? CalculateNextScheduledBackup(ServerInstance server, DateTimeOffset? now = null)
    {
        var policy = server.BackupPolicy ?? new ServerBackupPolicy();
        policy.Normalize();
        if (!policy.Enabled || !policy.ScheduleEnabled)
        {
            return null;
        }

        var current = now ?? DateTimeOffset.Now;
        switch (policy.ScheduleFrequency)
        {
            case BackupScheduleFrequency.Hourly:
                // Hourly scheduling counts from the last scheduled run, when one is recorded,
                // rather than from now.
                return NextHourly(current, policy.LastScheduledBackupUtc, policy.HourlyInterval);
            case BackupScheduleFrequency.Weekly:
                return NextWeekly(current, policy.WeeklyDay, ParseTime(policy.WeeklyTime, new TimeSpan(3, 45, 0)));
            default:
                return NextDaily(current, ParseTime(policy.DailyTime, new TimeSpan(3, 45, 0)));
        }
    }

    /// <summary>
    /// Runs synchronously on the caller's thread pool task. It builds the archive under a
    /// ".creating" name, validates it, renames it and then runs retention; any failure removes the
    /// working file and rethrows.
    /// </summary>
    private string CreateBackupCore(ServerInstance server, BackupScope scope, BackupTrigger trigger, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(server.InstallPath))
        {
            throw new InvalidOperationException("Server install path is not configured.");
        }

        var profile = _profiles.Get(server.GameId) ?? throw new InvalidOperationException("Game profile not found.");
        // Local time to the second; two backups in the same second fall back to
        // GetUniqueBackupPath's numeric suffix.
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var safeName = GetSafeServerName(server);
        var serverBackupRoot = GetServerBackupRoot(server);
        // This check runs before the folder is created, so a full-server backup can never end up
        // archiving its own backup folder.
        EnsureBackupDestinationOutsideInstall(server.InstallPath, serverBackupRoot);
        Directory.CreateDirectory(serverBackupRoot);

        var scopeName = scope == BackupScope.ConfigurationOnly ? "config" : scope == BackupScope.FullServer ? "full" : "save-data";
        // Produces a name such as "<safe name>-<timestamp>-save-data.zip"; the scope word matches
        // FormatScope's choices except that "config" and "full" are shorter.
        var backupPath = GetUniqueBackupPath(serverBackupRoot, safeName, timestamp + "-" + scopeName);
        // Writing under a different extension keeps a half-written archive out of the "*.zip"
        // listings and retention until the final rename.
        var workingPath = backupPath + ".creating";
        var manifest = new BackupManifest
        {
            ServerId = server.Id,
            ServerName = server.Name,
            GameId = server.GameId,
            Scope = scope,
            Trigger = trigger,
            ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown",
            CreatedUtc = DateTimeOffset.UtcNow
        };

        try
        {
            // The archive must be disposed before validation reads it back, which is why
            // validation sits outside this using block.
            using (var zip = ZipFile.Open(workingPath, ZipArchiveMode.Create))
            {
                // Server and profile JSON are written first; they do not count toward
                // manifest.FileCount, which tracks payload files only.
                AddMetadata(zip, server, profile);

                if (scope == BackupScope.ConfigurationOnly)
                {
                    AddConfigurationFiles(zip, server, profile, manifest, cancellationToken);
                }
                else if (scope == BackupScope.FullServer)
                {
                    AddSourcePath(zip, server.InstallPath, "payload/install", server.InstallPath, manifest, cancellationToken);
                }
                else
                {
                    AddProfileBackupPaths(zip, server, profile, manifest, cancellationToken);

                    // Save-data backups must never silently contain zero files — a ZIP with
                    // nothing but metadata "passes" validation and then restores nothing.
                    // If the profile's declared save-data paths matched nothing on disk, the
                    // safe answer is to back up the full server instead of an empty archive.
                    if (manifest.FileCount == 0 && scope == BackupScope.SaveDataOnly)
                    {
                        _events.Add(server.Id, "Backup", "Save-data backup found no files at the game profile backup paths; falling back to a full-server backup. Check the game profile BackupPaths.", "Warning");
                        AddSourcePath(zip, server.InstallPath, "payload/install", server.InstallPath, manifest, cancellationToken);
                        manifest.Scope = BackupScope.FullServer;
                    }
                }

                // Reached for a config-only backup with no config files found, or for a
                // full-server or fallback backup of an empty or unreadable install folder.
                if (manifest.FileCount == 0)
                {
                    throw new InvalidOperationException(scope == BackupScope.ConfigurationOnly
                        ? "No configuration files were found for this server."
                        : "No files were found for the selected backup scope.");
                }

                // The manifest is written last so its FileCount, byte total and restore mappings
                // reflect every payload entry already added.
                var manifestEntry = zip.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
                using (var stream = manifestEntry.Open())
                {
                    JsonSerializer.Serialize(stream, manifest, JsonOptions);
                }
            }

            // Validation always runs and also hashes the file. Its result is enforced only when
            // the policy asks for post-create validation, which is the default when no policy
            // exists.
            var validation = ValidateBackupCore(workingPath, cancellationToken);
            if ((server.BackupPolicy?.ValidateAfterCreate ?? true) && !validation.IsValid)
            {
                throw new InvalidDataException("The newly created backup failed validation: " + string.Join(" | ", validation.Errors));
            }

            // Only the save-data fallback changes manifest.Scope, so this branch renames a
            // "-save-data" archive to "-full".
            if (manifest.Scope != scope)
            {
                // A save-data backup that found no declared save paths escalated to a
                // full-server backup. Name and report the archive for what it actually is.
                scope = manifest.Scope;
                backupPath = GetUniqueBackupPath(serverBackupRoot, safeName, timestamp + "-full");
            }

            // overwrite is false, so a file created at the final name since GetUniqueBackupPath
            // ran makes the move throw rather than replace it.
            File.Move(workingPath, backupPath, overwrite: false);
            _events.Add(server.Id, "Backup", $"Created {FormatScope(scope)} backup ({trigger}): {backupPath}");

            // Retention runs after the rename so the new archive is part of the listing, normally
            // as the newest at index 0; it blocks this worker thread until cleanup completes.
            if (_repository.Settings.BackupRetentionEnabled)
            {
                AsyncBridge.RunSync(() => CleanupOldBackupsAsync(server, _repository.Settings.BackupRetentionMaxBackupsPerServer, _repository.Settings.BackupRetentionMaxAgeDays, cancellationToken));
            }

            return backupPath;
        }
        catch
        {
            // Also runs when the failure comes after the rename, where the working file no longer
            // exists and TryDelete does nothing.
            TryDelete(workingPath);
            throw;
        }
    }

    private static void AddMetadata(ZipArchive zip, ServerInstance server, GameProfile profile)
    {
        AddJsonEntry(zip, "metadata/server.json", server);
        AddJsonEntry(zip, "metadata/game-profile.json", profile);
    }

    /// <summary>
    /// Each value becomes its own compressed entry; the stream is disposed before the next entry is
    /// created, which ZipArchive in create mode requires.
    /// </summary>
    private static void AddJsonEntry<T>(ZipArchive zip, string entryName, T value)
    {
        var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
        using var stream = entry.Open();
        JsonSerializer.Serialize(stream, value, JsonOptions);
    }

    /// <summary>
    /// Adds each declared save path once, plus Minecraft Java world folders. A numbered prefix per
    /// source keeps two sources with the same folder or file name from sharing entries.
    /// </summary>
    private void AddProfileBackupPaths(ZipArchive zip, ServerInstance server, GameProfile profile, BackupManifest manifest, CancellationToken cancellationToken)
    {
        var index = 0;
        var installRoot = NormalizeFullPath(server.InstallPath);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The sequence is lazy, so placeholders and relative paths are resolved as the loop
        // reaches each item.
        var paths = profile.BackupPaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => ResolveProfilePath(path, server));

        // Minecraft Java's world folders live inside the install folder. Add the level folder
        // named in server.properties, its _nether/_the_end siblings and any other folder that
        // holds a level.dat.
        if (GameInstallProvider.IsMinecraftJava(profile))
        {
            paths = paths.Concat(GetMinecraftWorldFolders(server));
        }

        foreach (var sourcePath in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var normalized = NormalizeFullPath(sourcePath);
            // Paths are compared after full-path normalization and case-insensitively, so a world
            // folder that is both declared in the profile and found by the Minecraft scan is
            // archived once.
            if (!seen.Add(normalized))
            {
                continue;
            }

            // Never package the whole server install folder as a save-data backup. The explicit
            // Full Server Backup option already owns that job, and keeping these scopes separate
            // avoids duplicate huge archives.
            if (normalized.Equals(installRoot, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Example: a first source ".../world" becomes "payload/save-data/000-world", the next
            // "001-...". The index advances only for sources that got this far, including ones
            // that match nothing on disk.
            var entryPrefix = $"payload/save-data/{index:000}-{SafeEntryName(Path.GetFileName(sourcePath))}";
            AddSourcePath(zip, sourcePath, entryPrefix, sourcePath, manifest, cancellationToken);
            index++;
        }
    }

    /// <summary>
    /// The <c>level-name</c> from server.properties, or <c>world</c> when it is missing or unreadable.
    /// </summary>
    private static string ReadMinecraftLevelName(ServerInstance server)
    {
        try
        {
            var propertiesPath = Path.Combine(server.InstallPath, "server.properties");
            if (File.Exists(propertiesPath))
            {
                // The first "level-name=" line with a usable value wins. A line written with a
                // space before "=" does not match and is treated as absent.
                foreach (var rawLine in File.ReadLines(propertiesPath))
                {
                    var line = rawLine.Trim();
                    // Comment lines start with '#', so they never match this prefix.
                    if (line.StartsWith("level-name=", StringComparison.OrdinalIgnoreCase))
                    {
                        var value = line["level-name=".Length..].Trim();
                        if (value.Length > 0 && value.IndexOfAny(Path.GetInvalidPathChars()) < 0)
                        {
                            return value;
                        }
                    }
                }
            }
        }
        catch (IOException ex) { QuietLog.Ignored(ex, "ReadMinecraftLevelName"); }
        catch (UnauthorizedAccessException ex) { QuietLog.Ignored(ex, "ReadMinecraftLevelName"); }
        return "world";
    }

    /// <summary>
    /// Yields the configured level and its "_nether" and "_the_end" siblings when they exist, then
    /// every direct child folder holding level.dat; the same folder may be yielded twice, and the
    /// caller removes repeats.
    /// </summary>
    private static IEnumerable<string> GetMinecraftWorldFolders(ServerInstance server)
    {
        if (string.IsNullOrWhiteSpace(server.InstallPath) || !Directory.Exists(server.InstallPath))
        {
            yield break;
        }

        var level = ReadMinecraftLevelName(server);
        // A level name with separators can point below the install folder; the path is made
        // absolute and only used when that directory exists.
        foreach (var name in new[] { level, level + "_nether", level + "_the_end" })
        {
            var path = Path.GetFullPath(Path.Combine(server.InstallPath, name));
            if (Directory.Exists(path))
            {
                yield return path;
            }
        }

        // The configured level may have been moved or renamed out-of-band, so level.dat marks
        // real world folders generically. Only direct children are checked.
        string[] children;
        try { children = Directory.GetDirectories(server.InstallPath); }
        catch (IOException) { yield break; }
        catch (UnauthorizedAccessException) { yield break; }

        foreach (var child in children)
        {
            if (File.Exists(Path.Combine(child, "level.dat")))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Archives every config file and config template target declared by the profile; paths that do
    /// not exist on disk add nothing.
    /// </summary>
    private void AddConfigurationFiles(ZipArchive zip, ServerInstance server, GameProfile profile, BackupManifest manifest, CancellationToken cancellationToken)
    {
        // Duplicates are removed on the raw strings before resolution, so two spellings of the
        // same file are both processed, each under its own prefix.
        var configPaths = profile.ConfigFiles
            .Select(item => item.Path)
            .Concat(profile.ConfigTemplates.Select(item => item.FilePath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Unlike the save-data loop, the index advances for every path, so numbering follows the
        // declared order even when some files are missing.
        var index = 0;
        foreach (var rawPath in configPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var filePath = ResolveProfilePath(rawPath, server);
            var prefix = $"payload/config/{index:000}-{SafeEntryName(Path.GetFileName(filePath))}";
            AddSourcePath(zip, filePath, prefix, filePath, manifest, cancellationToken);
            index++;
        }
    }

    /// <summary>
    /// Adds either a directory tree or a single file, updating the manifest's file count and
    /// uncompressed bytes. A restore mapping is recorded only when something was actually archived;
    /// a path that is neither a file nor a directory adds nothing.
    /// </summary>
    private static void AddSourcePath(ZipArchive zip, string sourcePath, string entryPrefix, string restoreDestination, BackupManifest manifest, CancellationToken cancellationToken)
    {
        if (Directory.Exists(sourcePath))
        {
            // The prefix always ends in exactly one "/", so a directory mapping for "000-world/"
            // never matches entries of "001-world_nether/" at restore time.
            var normalizedPrefix = NormalizeEntryPrefix(entryPrefix);
            var before = manifest.FileCount;
            // Walk the tree manually: unreadable directories and files are skipped, and
            // whatever is readable still gets captured.
            foreach (var file in EnumerateFilesSafe(sourcePath))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var relativePath = Path.GetRelativePath(sourcePath, file);
                // Entry names always use "/" whatever the host separator, so restore can split
                // them reliably after the prefix.
                var entryName = normalizedPrefix + relativePath.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
                try
                {
                    var info = new FileInfo(file);
                    zip.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal);
                    manifest.FileCount++;
                    manifest.UncompressedBytes += info.Length;
                }
                catch (IOException) { /* Skip files that are locked or unreadable. */ }
                catch (UnauthorizedAccessException) { }
            }

            // A directory whose files were all unreadable produces no mapping, so restore will not
            // create or touch that destination.
            if (manifest.FileCount > before)
            {
                manifest.RestoreMappings.Add(new BackupRestoreMapping
                {
                    EntryPrefix = normalizedPrefix,
                    DestinationPath = Path.GetFullPath(restoreDestination),
                    IsDirectory = true
                });
            }
        }
        else if (File.Exists(sourcePath))
        {
            // Example: a config file "server.cfg" at index 0 becomes entry
            // "payload/config/000-server.cfg/server.cfg". Unlike the directory branch, read errors
            // here are not caught and fail the whole backup.
            var entryName = NormalizeEntryPrefix(entryPrefix) + SafeEntryName(Path.GetFileName(sourcePath));
            var info = new FileInfo(sourcePath);
            zip.CreateEntryFromFile(sourcePath, entryName, CompressionLevel.Optimal);
            manifest.FileCount++;
            manifest.UncompressedBytes += info.Length;
            manifest.RestoreMappings.Add(new BackupRestoreMapping
            {
                EntryPrefix = entryName,
                DestinationPath = Path.GetFullPath(restoreDestination),
                IsDirectory = false
            });
        }
    }

    /// <summary>
    /// Iterative depth-first walk with an explicit stack. A folder whose listing fails contributes
    /// nothing, and its subfolders are not visited, but siblings continue.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesSafe(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            string[] files;
            try { files = Directory.EnumerateFiles(current).ToArray(); }
            catch { files = Array.Empty<string>(); }
            // Each folder's listing is taken in full before any file is yielded, so the
            // enumeration handle is not held open while the caller compresses files.
            foreach (var file in files) { yield return file; }
            string[] subDirectories;
            try { subDirectories = Directory.EnumerateDirectories(current).ToArray(); }
            catch { subDirectories = Array.Empty<string>(); }
            foreach (var sub in subDirectories) { pending.Push(sub); }
        }
    }

    /// <summary>
    /// Never throws for a bad archive: every problem becomes an entry in Errors, and IsValid is
    /// true only when none were recorded. Legacy archives without a manifest pass with a warning.
    /// </summary>
    private static BackupValidationResult ValidateBackupCore(string backupPath, CancellationToken cancellationToken)
    {
        var result = new BackupValidationResult { BackupPath = backupPath };
        if (!File.Exists(backupPath))
        {
            result.Errors.Add("Backup file does not exist.");
            return result;
        }

        try
        {
            var fileInfo = new FileInfo(backupPath);
            result.CompressedBytes = fileInfo.Length;
            // The hash covers the whole file before the ZIP is opened, so an unreadable file fails
            // here with its IO message.
            result.Sha256 = ComputeSha256(backupPath, cancellationToken);

            using var zip = ZipFile.OpenRead(backupPath);
            var manifestEntry = zip.GetEntry(ManifestEntryName);
            // A missing manifest is only a warning; a manifest that deserializes to null is an
            // error.
            if (manifestEntry is null)
            {
                result.Warnings.Add("This is a legacy backup without an Elsatia backup manifest. The archive was tested, but detailed restore mapping is unavailable.");
            }
            else
            {
                using var stream = manifestEntry.Open();
                result.Manifest = JsonSerializer.Deserialize<BackupManifest>(stream, JsonOptions);
                if (result.Manifest is null)
                {
                    result.Errors.Add("Backup manifest could not be read.");
                }
            }

            var buffer = new byte[64 * 1024];
            foreach (var entry in zip.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Entries with an empty Name are folder entries; they have no data and are not
                // counted.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    continue;
                }

                // Throws on the first unsafe name; the InvalidDataException is caught below and
                // ends validation with that single error.
                EnsureSafeArchiveEntry(entry.FullName);
                using var stream = entry.Open();

                // ZipArchiveEntry.Length/CompressedLength are headers, not proof that the deflate
                // payload is readable. Stream every entry to verify zlib integrity and the CRC.
                int read;
                do
                {
                    read = stream.Read(buffer, 0, buffer.Length);
                } while (read > 0);

                result.EntryCount++;
                result.UncompressedBytes += entry.Length;
            }

            if (result.EntryCount == 0)
            {
                result.Errors.Add("Backup archive is empty.");
            }

            // EntryCount includes the two metadata files and the manifest, so a healthy archive
            // has EntryCount = FileCount + 3; only a manifest claiming more files than the archive
            // holds is an error.
            if (result.Manifest is not null && result.Manifest.FileCount > 0 && result.Manifest.FileCount > result.EntryCount)
            {
                result.Errors.Add("Backup manifest reports more files than the archive contains.");
            }
        }
        catch (InvalidDataException ex)
        {
            result.Errors.Add("ZIP validation failed: " + ex.Message);
        }
        catch (Exception ex)
        {
            // Includes cancellation, since OperationCanceledException is an Exception: a cancelled
            // validation returns with that message as an error rather than throwing.
            result.Errors.Add(ex.Message);
        }

        result.IsValid = result.Errors.Count == 0;
        return result;
    }

    /// <summary>
    /// Throws unless every restore destination in the manifest is the install folder, a path
    /// declared by the profile, or, for Minecraft Java, a direct child folder of the install
    /// folder; the backup's game id must also match when present.
    /// </summary>
    private void ValidateRestoreMappings(ServerInstance server, BackupManifest manifest)
    {
        var profile = _profiles.Get(server.GameId) ?? throw new InvalidOperationException("Game profile not found.");
        // The install folder itself is always allowed, which is what a full-server mapping
        // targets.
        var allowedDestinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            NormalizeFullPath(server.InstallPath)
        };

        // Destinations are resolved with the current server's placeholders, so a backup is
        // accepted only where its paths line up with this server's current layout.
        foreach (var rawPath in profile.BackupPaths.Concat(profile.ConfigFiles.Select(item => item.Path)).Concat(profile.ConfigTemplates.Select(item => item.FilePath)).Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            allowedDestinations.Add(NormalizeFullPath(ResolveProfilePath(rawPath, server)));
        }

        // Minecraft Java world folders are direct children of the install folder; allow
        // directory mappings that restore into such a folder.
        if (GameInstallProvider.IsMinecraftJava(profile))
        {
            foreach (var mapping in manifest.RestoreMappings)
            {
                var destination = NormalizeFullPath(mapping.DestinationPath);
                var parent = Path.GetDirectoryName(destination);
                if (mapping.IsDirectory && parent is not null && NormalizeFullPath(parent).Equals(NormalizeFullPath(server.InstallPath), StringComparison.OrdinalIgnoreCase))
                {
                    allowedDestinations.Add(destination);
                }
            }
        }

        // Both sides use NormalizeFullPath, so a trailing separator or different casing does not
        // make a valid destination fail.
        foreach (var mapping in manifest.RestoreMappings)
        {
            var destination = NormalizeFullPath(mapping.DestinationPath);
            if (!allowedDestinations.Contains(destination))
            {
                throw new InvalidDataException("The backup requests a restore destination that is not part of the selected server profile: " + mapping.DestinationPath);
            }
        }

        // Checked after the destinations, and skipped when the manifest has no game id.
        if (!string.IsNullOrWhiteSpace(manifest.GameId) && !manifest.GameId.Equals(server.GameId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"This backup belongs to game profile '{manifest.GameId}', not '{server.GameId}'.");
        }
    }

    private static string NormalizeFullPath(string path)
    {
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Chooses between manifest-driven and legacy extraction; a manifest with no mappings is
    /// handled as legacy too.
    /// </summary>
    private static void RestoreBackupCore(ServerInstance server, string zipPath, BackupManifest? manifest, CancellationToken cancellationToken)
    {
        using var zip = ZipFile.OpenRead(zipPath);

        // Legacy extraction only reads entries under "install/", so an archive with neither a
        // manifest nor that prefix restores nothing.
        if (manifest is null || manifest.RestoreMappings.Count == 0)
        {
            RestoreLegacyArchive(server, zip, cancellationToken);
            return;
        }

        foreach (var mapping in manifest.RestoreMappings)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (mapping.IsDirectory)
            {
                RestoreDirectoryMapping(zip, mapping, cancellationToken);
            }
            else
            {
                RestoreFileMapping(zip, mapping);
            }
        }
    }

    /// <summary>
    /// Extracts every file entry under the mapping's prefix into the destination folder,
    /// overwriting existing files; files already there that the archive lacks are left alone.
    /// </summary>
    private static void RestoreDirectoryMapping(ZipArchive zip, BackupRestoreMapping mapping, CancellationToken cancellationToken)
    {
        var destinationRoot = Path.GetFullPath(mapping.DestinationPath);
        Directory.CreateDirectory(destinationRoot);
        var prefix = NormalizeEntryPrefix(mapping.EntryPrefix);

        // Matching ignores case, the same way the destination allow-list and root checks compare
        // paths.
        foreach (var entry in zip.Entries.Where(entry => entry.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }

            // Example: prefix "payload/install/" and entry "payload/install/mods/a.jar" give
            // "mods/a.jar" below the destination.
            var relative = entry.FullName[prefix.Length..].Replace('/', Path.DirectorySeparatorChar);
            var destination = Path.GetFullPath(Path.Combine(destinationRoot, relative));
            // Checked on the fully resolved path, so an entry name that resolves outside the
            // destination throws before anything is written for it.
            EnsurePathInsideRoot(destinationRoot, destination, "Backup entry escapes restore folder: " + entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? destinationRoot);
            entry.ExtractToFile(destination, overwrite: true);
        }
    }

    /// <summary>
    /// For file mappings EntryPrefix holds the complete entry name, as written by AddSourcePath's
    /// file branch.
    /// </summary>
    private static void RestoreFileMapping(ZipArchive zip, BackupRestoreMapping mapping)
    {
        // A missing entry throws; mappings already restored before this one stay restored.
        var entry = zip.GetEntry(mapping.EntryPrefix) ?? throw new InvalidDataException("Backup entry is missing: " + mapping.EntryPrefix);
        var destination = Path.GetFullPath(mapping.DestinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? AppContext.BaseDirectory);
        entry.ExtractToFile(destination, overwrite: true);
    }

    /// <summary>
    /// Read-only flags are cleared on top-level files because File.Delete refuses read-only files.
    /// Files inside subfolders have their flags cleared too before each subfolder is removed with a
    /// recursive delete. A missing folder is created so the extraction that follows has a target.
    /// </summary>
    private static void ClearDirectoryContents(string directory, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
            return;
        }

        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
        }

        foreach (var subdirectory in Directory.EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var nestedFile in Directory.EnumerateFiles(subdirectory, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(nestedFile, FileAttributes.Normal);
            }

            Directory.Delete(subdirectory, recursive: true);
        }
    }

    /// <summary>
    /// Handles archives without a manifest: entries under "install/" are written into the install
    /// folder, and everything else is ignored.
    /// </summary>
    private static void RestoreLegacyArchive(ServerInstance server, ZipArchive zip, CancellationToken cancellationToken)
    {
        var installRoot = Path.GetFullPath(server.InstallPath);
        Directory.CreateDirectory(installRoot);

        // The prefix match ignores case, and the folder entry "install/" itself is skipped below
        // because its relative part is empty.
        foreach (var entry in zip.Entries.Where(entry => entry.FullName.StartsWith("install/", StringComparison.OrdinalIgnoreCase)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = entry.FullName["install/".Length..];
            if (string.IsNullOrWhiteSpace(relative) || string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }

            var destination = Path.GetFullPath(Path.Combine(installRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            EnsurePathInsideRoot(installRoot, destination, "Backup entry escapes install folder: " + entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? installRoot);
            entry.ExtractToFile(destination, overwrite: true);
        }
    }

    /// <summary>
    /// Builds the list row from the manifest and entry names only. IsValid here just means the
    /// archive opened and claims at least one file, which is weaker than ValidateBackupCore.
    /// </summary>
    private ServerBackupInfo BuildBackupInfo(string path)
    {
        var info = new FileInfo(path);
        BackupManifest? manifest = null;
        var isValid = false;
        var status = "Not validated";
        var fileCount = 0;

        try
        {
            using var zip = ZipFile.OpenRead(path);
            var manifestEntry = zip.GetEntry(ManifestEntryName);
            if (manifestEntry is not null)
            {
                using var stream = manifestEntry.Open();
                manifest = JsonSerializer.Deserialize<BackupManifest>(stream, JsonOptions);
            }

            // The manifest's payload count is preferred; legacy archives count every non-folder
            // entry instead.
            fileCount = manifest?.FileCount ?? zip.Entries.Count(entry => !string.IsNullOrEmpty(entry.Name));
            isValid = fileCount > 0;
            // Listing a backup must never decompress every entry in every archive: a server with
            // dozens of backups would hammer the disk and pin the UI thread. Full validation is
            // available separately on demand (and when creating a backup).
            status = manifest is null ? "Legacy / unchecked" : "Ready / unchecked";
        }
        catch (Exception ex)
        {
            status = "Unreadable: " + ex.Message;
        }

        // Legacy archives use the file's last write time, read as local time, and are shown as
        // full-server backups with an Imported trigger.
        var createdUtc = manifest?.CreatedUtc ?? new DateTimeOffset(info.LastWriteTime);
        return new ServerBackupInfo(
            Id: ToBackupId(info.Name),
            Name: Path.GetFileNameWithoutExtension(info.Name),
            CreatedAt: createdUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
            CreatedUtc: createdUtc,
            Size: FormatFileSize(info.Length),
            SizeBytes: info.Length,
            Path: info.FullName,
            Scope: manifest?.Scope ?? BackupScope.FullServer,
            Trigger: manifest?.Trigger ?? BackupTrigger.Imported,
            IsValid: isValid,
            ValidationStatus: status,
            FileCount: fileCount,
            Sha256: string.Empty);
    }

    /// <summary>
    /// Per-server folder under either the configured backup path or the application default; the
    /// server part comes from GetSafeServerName.
    /// </summary>
    private string GetServerBackupRoot(ServerInstance server)
    {
        var root = string.IsNullOrWhiteSpace(_repository.Settings.DefaultBackupPath)
            ? _paths.Backups
            : _repository.Settings.DefaultBackupPath.Trim();
        return Path.Combine(root, GetSafeServerName(server));
    }

    /// <summary>
    /// Expands environment variables first, then fills placeholders. Server ports and then server
    /// settings are added last, so a setting key such as "installPath" overrides the built-in
    /// value; relative results are taken from the install folder.
    /// </summary>
    private static string ResolveProfilePath(string path, ServerInstance server)
    {
        var expanded = Environment.ExpandEnvironmentVariables(path);
        var placeholders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["installPath"] = server.InstallPath,
            ["serverName"] = server.Name,
            ["gameId"] = server.GameId,
            ["bindIp"] = ServerNetworkAddressService.GetBindIp(server),
            ["publicIp"] = ServerNetworkAddressService.GetPublicIp(server),
            ["serverIp"] = ServerNetworkAddressService.GetBindIp(server),
            // Resolved from server.properties like Minecraft does, so declared world backup
            // paths stay correct on servers that renamed their world.
            ["worldName"] = ReadMinecraftLevelName(server),
            ["levelName"] = ReadMinecraftLevelName(server)
        };

        // Keys are case-insensitive, so a port named "GAMEID" replaces the built-in gameId value.
        foreach (var port in server.Ports)
        {
            placeholders[port.Key] = port.Value.ToString();
        }

        foreach (var item in server.Settings)
        {
            placeholders[item.Key] = item.Value ?? string.Empty;
        }

        // TemplateEngine fills the placeholders; a result that is still relative is then anchored
        // at the install folder.
        expanded = TemplateEngine.Apply(expanded, placeholders);
        if (!Path.IsPathRooted(expanded))
        {
            expanded = Path.Combine(server.InstallPath, expanded);
        }

        return Path.GetFullPath(expanded);
    }

    /// <summary>
    /// Replaces invalid file-name characters with '_' and trims; a name that ends up blank falls
    /// back to the server id.
    /// </summary>
    private static string GetSafeServerName(ServerInstance server)
    {
        var value = new string((server.Name ?? string.Empty).Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(value) ? server.Id : value;
    }

    /// <summary>
    /// A name is free only if neither the ZIP nor its ".creating" working file exists, so a backup
    /// still being written is never collided with.
    /// </summary>
    private static string GetUniqueBackupPath(string serverBackupRoot, string safeName, string suffix)
    {
        var candidate = Path.Combine(serverBackupRoot, safeName + "-" + suffix + ".zip");
        if (!File.Exists(candidate) && !File.Exists(candidate + ".creating"))
        {
            return candidate;
        }

        // Example: if "<base>.zip" is taken, "<base>-2.zip" is tried next, up to "-999"; after
        // that the method throws.
        for (var i = 2; i < 1000; i++)
        {
            candidate = Path.Combine(serverBackupRoot, $"{safeName}-{suffix}-{i}.zip");
            if (!File.Exists(candidate) && !File.Exists(candidate + ".creating"))
            {
                return candidate;
            }
        }

        throw new IOException("Could not create a unique backup filename.");
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit reaches TB.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var index = 0;
        while (value >= 1024 && index < suffixes.Length - 1)
        {
            value /= 1024;
            index++;
        }

        // Example: 500 gives "500 B"; 1536 gives "1.5 KB".
        return index == 0 ? $"{value:0} {suffixes[index]}" : $"{value:0.0} {suffixes[index]}";
    }

    /// <summary>
    /// URL-safe base64 of the UTF-8 file name with padding removed, so the id can travel in a URL
    /// path segment; FromBackupId reverses it.
    /// </summary>
    private static string ToBackupId(string fileName)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(fileName)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Restores the padding removed by ToBackupId before decoding.
    /// </summary>
    private static string FromBackupId(string backupId)
    {
        var padded = backupId.Replace('-', '+').Replace('_', '/');
        // A base64 string without padding can have length remainder 0, 2 or 3; a remainder of 1
        // cannot come from ToBackupId and is rejected. Example: a 5-byte name encodes to 7
        // characters after trimming, so one "=" is added.
        padded += (padded.Length % 4) switch
        {
            2 => "==",
            3 => "=",
            0 => string.Empty,
            _ => throw new InvalidOperationException("Invalid backup id.")
        };
        return Encoding.UTF8.GetString(Convert.FromBase64String(padded));
    }

    /// <summary>
    /// Example: "payload\install\" or "/payload/install" both become "payload/install/".
    /// </summary>
    private static string NormalizeEntryPrefix(string value)
    {
        return value.Replace('\\', '/').Trim('/') + "/";
    }

    /// <summary>
    /// Also replaces both slash characters, which may be valid on some systems, so the result is
    /// always one path segment; a blank result becomes "backup-item".
    /// </summary>
    private static string SafeEntryName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        safe = safe.Replace('\\', '_').Replace('/', '_').Trim();
        return string.IsNullOrWhiteSpace(safe) ? "backup-item" : safe;
    }

    /// <summary>
    /// Rejects names starting with "/", any "../" segment, a bare "..", and any ":" such as a drive
    /// letter.
    /// </summary>
    private static void EnsureSafeArchiveEntry(string entryName)
    {
        var normalized = entryName.Replace('\\', '/');
        if (normalized.StartsWith("/", StringComparison.Ordinal) || normalized.Contains("../", StringComparison.Ordinal) || normalized.Equals("..", StringComparison.Ordinal) || normalized.Contains(":", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Archive contains an unsafe entry path: " + entryName);
        }
    }

    /// <summary>
    /// Reads in 1 MB chunks with a sequential-scan hint, checking cancellation after each chunk;
    /// returns lowercase hex.
    /// </summary>
    private static string ComputeSha256(string path, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            incremental.AppendData(buffer, 0, read);
        }

        return Convert.ToHexString(incremental.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Example: install "D:\srv" rejects "D:\srv" and "D:\srv\backups" but allows "D:\srv-backups",
    /// because the prefix test includes the separator.
    /// </summary>
    private static void EnsureBackupDestinationOutsideInstall(string installPath, string backupPath)
    {
        var root = Path.GetFullPath(installPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var candidate = Path.GetFullPath(backupPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootWithSeparator = root + Path.DirectorySeparatorChar;
        if (candidate.Equals(root, StringComparison.OrdinalIgnoreCase) || candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The backup folder cannot be inside the live server install folder. Choose a separate backup location in the Control Center.");
        }
    }

    /// <summary>
    /// Accepts the root itself or anything below it; the candidate is resolved with
    /// Path.GetFullPath, so ".." segments are collapsed before the comparison.
    /// </summary>
    private static void EnsurePathInsideRoot(string rootPath, string candidatePath, string errorMessage)
    {
        var root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var candidate = Path.GetFullPath(candidatePath);
        // The appended separator stops a sibling such as "...\ServerA2" from passing as inside
        // "...\ServerA".
        var rootWithSeparator = root + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) && !string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(errorMessage);
        }
    }

    /// <summary>
    /// Swallows every exception so cleanup never replaces the exception that triggered it.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Cleanup should not hide the original backup failure.
        }
    }

    /// <summary>
    /// Sends nothing when the policy turns notifications off; any send failure, cancellation
    /// included, is logged as a warning and never thrown.
    /// </summary>
    private async Task TrySendBackupAlertAsync(
        ServerInstance server,
        AlertEventType type,
        AlertSeverity severity,
        string title,
        string message,
        string details,
        bool notify,
        CancellationToken cancellationToken)
    {
        if (!notify)
        {
            return;
        }

        try
        {
            await _alerts.SendServerAlertAsync(server, type, severity, title, message, details, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _events.Add(server.Id, "Backup Notification", ex.Message, "Warning");
        }
    }

    /// <summary>
    /// Any value other than the two named scopes is described as save-data.
    /// </summary>
    private static string FormatScope(BackupScope scope)
    {
        return scope switch
        {
            BackupScope.ConfigurationOnly => "configuration-only",
            BackupScope.FullServer => "full-server",
            _ => "save-data"
        };
    }

    /// <summary>
    /// Keeps only hours and minutes from the parsed value; seconds and any day part are dropped,
    /// and text that does not parse yields the fallback.
    /// </summary>
    private static TimeSpan ParseTime(string value, TimeSpan fallback)
    {
        return TimeSpan.TryParse(value, out var parsed) ? new TimeSpan(parsed.Hours, parsed.Minutes, 0) : fallback;
    }

    /// <summary>
    /// The interval is clamped to 1 to 168 hours (one week).
    /// </summary>
    private static DateTimeOffset NextHourly(DateTimeOffset now, DateTime? lastScheduledBackupUtc, int intervalHours)
    {
        var safeInterval = Math.Clamp(intervalHours, 1, 168);
        // The stored value is treated as UTC whatever its Kind, then shifted to local time so it
        // compares with now.
        var candidate = lastScheduledBackupUtc.HasValue
            ? new DateTimeOffset(DateTime.SpecifyKind(lastScheduledBackupUtc.Value, DateTimeKind.Utc)).ToLocalTime().AddHours(safeInterval)
            : now.AddHours(safeInterval);

        // Example: last run 01:00, interval 6, now 14:00: 07:00 and 13:00 are not after now, so
        // 19:00 is returned.
        while (candidate <= now)
        {
            candidate = candidate.AddHours(safeInterval);
        }

        return candidate;
    }

    /// <summary>
    /// Today's slot if it is still ahead, otherwise the same time tomorrow, using now's offset.
    /// </summary>
    private static DateTimeOffset NextDaily(DateTimeOffset now, TimeSpan time)
    {
        var candidate = new DateTimeOffset(now.Year, now.Month, now.Day, time.Hours, time.Minutes, 0, now.Offset);
        return candidate > now ? candidate : candidate.AddDays(1);
    }

    /// <summary>
    /// Returns the next occurrence of the given weekday and time that is strictly after now.
    /// </summary>
    private static DateTimeOffset NextWeekly(DateTimeOffset now, DayOfWeek day, TimeSpan time)
    {
        // Example: now Wednesday (3), target Monday (1): (1 - 3 + 7) % 7 = 5 days; a result of 0
        // with the time already passed moves a full week ahead.
        var daysUntil = ((int)day - (int)now.DayOfWeek + 7) % 7;
        var candidate = new DateTimeOffset(now.Year, now.Month, now.Day, time.Hours, time.Minutes, 0, now.Offset).AddDays(daysUntil);
        return candidate > now ? candidate : candidate.AddDays(7);
    }
    /// <summary>
    /// One row of ListBackups output. CreatedAt is the local-time display string for CreatedUtc,
    /// Size is the formatted SizeBytes, and Sha256 is left empty by BuildBackupInfo.
    /// </summary>
    public sealed record ServerBackupInfo(
        string Id,
        string Name,
        string CreatedAt,
        DateTimeOffset CreatedUtc,
        string Size,
        long SizeBytes,
        string Path,
        BackupScope Scope,
        BackupTrigger Trigger,
        bool IsValid,
        string ValidationStatus,
        int FileCount,
        string Sha256);
}
