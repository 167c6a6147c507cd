/*
 * Moves, clones, exports and imports game server installations. The public methods wrap private
 * core routines: move, clone and export go through the host's operation runner, while import
 * registers its result itself. Move and clone share one pipeline: validate the paths, run a
 * preflight, stop the server, take a safety backup, copy with SHA-256 verification, rewrite
 * install-path references, then save. Export writes a zip with a server definition, a payload
 * under a fixed prefix and a manifest of per-file hashes; import checks every entry against that
 * manifest before registering a new server. On failure, created folders and records are removed,
 * and a server that was running is restarted.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVik.Models;

namespace ValnoVik.Services {
/// <summary>
/// Holds no mutable state beyond the host reference, so each call works only on its arguments and
/// on the host's repository, processes, backups and other services.
/// </summary>
public sealed class ServerMigrationService {
    /// <summary>
    /// Shared by the package JSON entries and by CloneServerDefinition's deep copy: web defaults
    /// with camelCase names, indented output, case-insensitive reads and enums written as names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Written last in each package, after the payload hashes are known, and looked up by this
    /// exact name on import.
    /// </summary>
    private const string ManifestEntryName = "manifest.json";
    private const string ServerEntryName = "server-definition.json";
    /// <summary>
    /// Every install file lives under this prefix in the zip; on import, entries outside it are
    /// ignored and the rest of the name, after the prefix, becomes the relative target path.
    /// </summary>
    private const string PayloadPrefix = "payload/install/";
    private readonly AppHost _host;
    public ServerMigrationService(AppHost host) { _host = host ?? throw new ArgumentNullException(nameof(host)); }
    /// <summary>
    /// Runs the inspection on the thread pool because BuildInventory walks the whole source tree
    /// synchronously. Problems come back in the result's Errors and Warnings instead of being
    /// thrown.
    /// </summary>
    public Task<ServerMigrationPreflightResult> PreflightAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken = default) => Task.Run(() => PreflightCore(sourcePath, destinationPath, cancellationToken), cancellationToken);
    /// <summary>
    /// Uses a wrapper pattern that CloneServerAsync and ExportPackageAsync repeat: the core routine
    /// runs inside the host's operation runner under a label, and its result is captured in a
    /// closure variable.
    /// </summary>
    public async Task<ServerMigrationResult> MoveServerAsync(ServerInstance server, string destinationPath, bool keepRollbackCopy, IProgress<ServerMigrationProgress>? progress = null, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(server);
        ServerMigrationResult? completed = null;
        await _host.Operations.RunAsync(server, "Server Migration", async token => { completed = await MoveServerCoreAsync(server, destinationPath, keepRollbackCopy, progress, token).ConfigureAwait(false); }, cancellationToken).ConfigureAwait(false);
        // If the runner finishes without having run the delegate to completion, completed is still
        // null and this throws, so callers never receive a null result.
        return completed ?? throw new InvalidOperationException("The server migration did not return a result.");
    }
    /// <summary>
    /// Same wrapper shape as MoveServerAsync; the operation is registered against the source
    /// server, because the clone does not exist yet.
    /// </summary>
    public async Task<ServerMigrationResult> CloneServerAsync(ServerInstance source, string newName, string destinationPath, int portOffset, IProgress<ServerMigrationProgress>? progress = null, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(source);
        ServerMigrationResult? completed = null;
        await _host.Operations.RunAsync(source, "Clone Server", async token => { completed = await CloneServerCoreAsync(source, newName, destinationPath, portOffset, progress, token).ConfigureAwait(false); }, cancellationToken).ConfigureAwait(false);
        return completed ?? throw new InvalidOperationException("The clone operation did not return a result.");
    }
    /// <summary>
    /// Same wrapper shape as MoveServerAsync, under the export label.
    /// </summary>
    public async Task<ServerMigrationResult> ExportPackageAsync(ServerInstance server, string packagePath, IProgress<ServerMigrationProgress>? progress = null, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(server);
        ServerMigrationResult? completed = null;
        await _host.Operations.RunAsync(server, "Export Migration Package", async token => { completed = await ExportPackageCoreAsync(server, packagePath, progress, token).ConfigureAwait(false); }, cancellationToken).ConfigureAwait(false);
        return completed ?? throw new InvalidOperationException("The export operation did not return a result.");
    }
    /// <summary>
    /// Import is not routed through the operation runner, since no existing server is involved. The
    /// package must already exist on disk before any work starts.
    /// </summary>
    public async Task<ServerMigrationResult> ImportPackageAsync(string packagePath, string destinationPath, string? requestedName, int portOffset, IProgress<ServerMigrationProgress>? progress = null, CancellationToken cancellationToken = default) {
        if (!File.Exists(packagePath)) throw new FileNotFoundException("Migration package was not found.", packagePath);
        // The destination must be missing or empty, so the catch block below can delete it
        // wholesale without destroying anything that was already there.
        string destination = NormalizeDirectory(destinationPath); EnsureDestinationReady(destination); ServerMigrationResult? result = null;
        try {
            // ImportPackageCore extracts and verifies the files and builds the server record, but
            // it returns with Succeeded false. Registration and saving happen here, so they stay
            // on this side of the thread-pool hop.
            result = await Task.Run(() => ImportPackageCore(packagePath, destination, requestedName, portOffset, progress, cancellationToken), cancellationToken).ConfigureAwait(false);
            if (result.CreatedServer == null) throw new InvalidDataException("The migration package did not create a server record.");
            _host.Repository.UpsertServer(result.CreatedServer); await _host.SaveAsync().ConfigureAwait(false);
            _host.Events.Add(result.CreatedServer.Id, "Migration", "Imported migration package: " + Path.GetFileName(packagePath));
            // This is the only place where an import is marked as succeeded, after the record is
            // saved and the event is logged.
            result.Succeeded = true; return result;
        } catch {
            // Removes the record if the core built one, covering a failure in saving or event
            // logging after UpsertServer. The extracted folder is then deleted, whatever stage
            // failed.
            if (result?.CreatedServer is not null) _host.Repository.RemoveServer(result.CreatedServer.Id);
            TryDeleteDirectory(destination); throw;
        }
    }
    /// <summary>
    /// Runs the full move and is meant to leave the server either fully at the destination or
    /// restored to its original path. The server object is changed in place, and the catch block
    /// restores the snapshot taken before any change.
    /// </summary>
    private async Task<ServerMigrationResult> MoveServerCoreAsync(ServerInstance server, string destinationPath, bool keepRollbackCopy, IProgress<ServerMigrationProgress>? progress, CancellationToken cancellationToken) {
        string source = NormalizeDirectory(server.InstallPath), destination = NormalizeDirectory(destinationPath);
        ValidateSourceAndDestination(source, destination);
        // Awaits the public preflight again with the normalized paths. Its counts feed the
        // progress reports and, after CopyDirectoryVerifiedAsync may update them, the result
        // totals.
        ServerMigrationPreflightResult preflight = await PreflightAsync(source, destination, cancellationToken).ConfigureAwait(false);
        ThrowIfPreflightFailed(preflight);
        // A JSON deep copy taken before anything changes. Settings, launch arguments and mods are
        // restored from it on failure, because RewriteInstallPathReferences edits those
        // collections on the live object.
        bool wasRunning = _host.Processes.IsRunning(server.Id); ServerInstance originalDefinition = CloneServerDefinition(server);
        string originalInstallPath = server.InstallPath; string? safetyBackup = null, rollbackPath = null; bool destinationCreated = false;
        // Starts from the preflight warnings; cleanup problems with the old folder are appended
        // later without failing the move.
        List<string> warnings = new List<string>(preflight.Warnings);
        try {
            // The server is stopped before the backup and the copy, so files are not changing
            // while they are hashed.
            if (wasRunning) { Report(progress, "Stopping server", server.Name, 0, preflight.SourceBytes, 0, preflight.SourceFiles); await _host.Processes.StopAsync(server, cancellationToken).ConfigureAwait(false); }
            Report(progress, "Creating safety backup", server.Name, 0, preflight.SourceBytes, 0, preflight.SourceFiles);
            // The backup path is only reported in the result; it is not used for rollback, which
            // relies on the untouched source folder instead.
            safetyBackup = await _host.Backups.CreateBackupAsync(server, BackupScope.FullServer, BackupTrigger.PreMigration, cancellationToken).ConfigureAwait(false);
            // If the copy fails, CopyDirectoryVerifiedAsync deletes the partial destination
            // itself, which is why destinationCreated is set only after it returns.
            await CopyDirectoryVerifiedAsync(source, destination, preflight, progress, cancellationToken).ConfigureAwait(false);
            // The new path is saved before the server restarts, so the process starts from the
            // destination.
            destinationCreated = true; server.InstallPath = destination; RewriteInstallPathReferences(server, source, destination); server.Status = ServerStatus.Stopped; _host.Repository.UpsertServer(server); await _host.SaveAsync().ConfigureAwait(false);
            // After starting, the code waits two seconds and checks that the process is still
            // alive. A server that exits at once counts as a failed migration and triggers the
            // rollback.
            if (wasRunning) { Report(progress, "Starting migrated server", server.Name, preflight.SourceBytes, preflight.SourceBytes, preflight.SourceFiles, preflight.SourceFiles); await _host.Processes.StartAsync(server, cancellationToken).ConfigureAwait(false); await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false); if (!_host.Processes.IsRunning(server.Id)) throw new InvalidOperationException("The migrated server stopped immediately after startup."); }
            else { ServerHealthCheckResult health = _host.Health.Check(server); if (health.Status == ServerHealthStatus.Critical) throw new InvalidOperationException("The migrated copy failed its health check: " + string.Join(" | ", health.Reasons)); }
            Report(progress, "Finalizing migration", source, preflight.SourceBytes, preflight.SourceBytes, preflight.SourceFiles, preflight.SourceFiles);
            // Only after the migrated copy has been started or health-checked is the old folder
            // touched. A rename or delete failure becomes a warning, because the server already
            // works at its new location.
            if (keepRollbackCopy) {
                rollbackPath = GetUniqueRollbackPath(source);
                try { Directory.Move(source, rollbackPath); }
                catch (Exception renameError) { warnings.Add("The migrated server is working, but the old folder could not be renamed. It remains at " + source + ". Reason: " + renameError.Message); }
            } else {
                try { Directory.Delete(source, true); } catch (Exception cleanupError) { warnings.Add("The migrated server is working, but the old folder could not be removed. It remains at " + source + ". Reason: " + cleanupError.Message); }
            }
            _host.Events.Add(server.Id, "Migration", $"Moved server from {source} to {destination}.");
            return new ServerMigrationResult { Operation = ServerMigrationOperation.Move, Succeeded = true, Message = "Server migration completed successfully.", SourcePath = source, DestinationPath = destination, RollbackPath = rollbackPath, SafetyBackupPath = safetyBackup, FileCount = preflight.SourceFiles, TotalBytes = preflight.SourceBytes, Warnings = warnings };
        } catch {
            // The cleanup stop is best effort; an error here must not hide the original exception
            // that is rethrown below.
            try { if (_host.Processes.IsRunning(server.Id)) await _host.Processes.StopAsync(server, cancellationToken).ConfigureAwait(false); } catch { }
            // Restores the values that RewriteInstallPathReferences changed. Mods are cloned again
            // from the snapshot, so the restored server does not share mod objects with
            // originalDefinition. The restored state is saved before the copied folder is deleted.
            server.InstallPath = originalInstallPath; server.Settings = new Dictionary<string, string>(originalDefinition.Settings, StringComparer.OrdinalIgnoreCase); server.ExtraLaunchArguments = originalDefinition.ExtraLaunchArguments.ToList(); server.Mods = CloneServerDefinition(originalDefinition).Mods; server.Status = ServerStatus.Stopped; _host.Repository.UpsertServer(server); await _host.SaveAsync().ConfigureAwait(false);
            // Deletes the copy only when the verified copy completed; an earlier failure either
            // created nothing or had its folder removed by CopyDirectoryVerifiedAsync.
            if (destinationCreated) TryDeleteDirectory(destination);
            // Restarts with CancellationToken.None, so a cancelled move still brings the original
            // server back. A restart failure is logged as an error event and not thrown, which
            // keeps the original exception.
            if (wasRunning && Directory.Exists(source)) { try { await _host.Processes.StartAsync(server, CancellationToken.None).ConfigureAwait(false); } catch (Exception startError) { _host.Events.Add(server.Id, "Migration", "Rollback restored the original path, but the original server could not be restarted: " + startError.Message, "Error"); } }
            throw;
        }
    }
    /// <summary>
    /// Copies the install folder to a new location and registers a separate server record with a
    /// new identity and shifted ports. The source record is never modified.
    /// </summary>
    private async Task<ServerMigrationResult> CloneServerCoreAsync(ServerInstance source, string newName, string destinationPath, int portOffset, IProgress<ServerMigrationProgress>? progress, CancellationToken cancellationToken) {
        string sourcePath = NormalizeDirectory(source.InstallPath), destination = NormalizeDirectory(destinationPath);
        ValidateSourceAndDestination(sourcePath, destination);
        // An empty or whitespace name defaults to the source name plus " Clone"; otherwise the
        // trimmed name must not match any existing server, ignoring case.
        string normalizedName = string.IsNullOrWhiteSpace(newName) ? source.Name + " Clone" : newName.Trim();
        if (_host.Repository.Servers.Any(server => string.Equals(server.Name, normalizedName, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("A server with that name already exists.");
        ServerMigrationPreflightResult preflight = await PreflightAsync(sourcePath, destination, cancellationToken).ConfigureAwait(false);
        ThrowIfPreflightFailed(preflight);
        // createdClone is assigned as soon as the definition copy exists, so the catch block can
        // remove a record even if failure comes after UpsertServer.
        bool wasRunning = _host.Processes.IsRunning(source.Id); string? safetyBackup = null; bool destinationCreated = false; ServerInstance? createdClone = null;
        try {
            if (wasRunning) { Report(progress, "Stopping source server", source.Name, 0, preflight.SourceBytes, 0, preflight.SourceFiles); await _host.Processes.StopAsync(source, cancellationToken).ConfigureAwait(false); }
            Report(progress, "Creating safety backup", source.Name, 0, preflight.SourceBytes, 0, preflight.SourceFiles);
            safetyBackup = await _host.Backups.CreateBackupAsync(source, BackupScope.FullServer, BackupTrigger.PreMigration, cancellationToken).ConfigureAwait(false);
            await CopyDirectoryVerifiedAsync(sourcePath, destination, preflight, progress, cancellationToken).ConfigureAwait(false); destinationCreated = true;
            // The clone gets a new 32-hex-digit id, the new name and path, rewritten path
            // references, a stopped status, AutoStart off and fresh timestamps. The old id and
            // auto-start flag are never carried over.
            ServerInstance clone = CloneServerDefinition(source); createdClone = clone; clone.Id = Guid.NewGuid().ToString("N"); clone.Name = normalizedName; clone.InstallPath = destination; RewriteInstallPathReferences(clone, sourcePath, destination); clone.Status = ServerStatus.Stopped; clone.AutoStart = false; clone.CreatedAtUtc = DateTime.UtcNow; clone.UpdatedAtUtc = DateTime.UtcNow;
            // Null is passed as the excluded id, so the source's own ports count as occupied. With
            // offset 0, a source port 7777 becomes 7778. The conflict scanner then has the final
            // say, and any error it reports aborts the clone.
            clone.Ports = CreateConflictFreePorts(source.Ports, portOffset, null); PortConflictScanResult conflicts = _host.PortConflicts.ScanCandidate(clone.Id, clone.Name, clone.GameId, clone.Ports); if (conflicts.HasErrors) throw new InvalidOperationException("The cloned server still has port conflicts: " + string.Join(" | ", conflicts.Issues.Select(issue => issue.Message)));
            _host.Repository.UpsertServer(clone); await _host.SaveAsync().ConfigureAwait(false);
            _host.Events.Add(source.Id, "Migration", $"Cloned server to {clone.Name} at {destination}.");
            // Warnings is the preflight's own list object, not a copy.
            return new ServerMigrationResult { Operation = ServerMigrationOperation.Clone, Succeeded = true, Message = "Server clone completed successfully.", SourcePath = sourcePath, DestinationPath = destination, SafetyBackupPath = safetyBackup, CreatedServer = clone, FileCount = preflight.SourceFiles, TotalBytes = preflight.SourceBytes, Warnings = preflight.Warnings };
        } catch {
            // Removes the clone's record and its copied folder; the source folder and the source
            // record are left as they were.
            if (createdClone is not null) _host.Repository.RemoveServer(createdClone.Id);
            if (destinationCreated) TryDeleteDirectory(destination);
            throw;
        } finally {
            // Runs on success and on failure alike, and only if the source was running and is no
            // longer running. CancellationToken.None makes the restart happen even after
            // cancellation.
            if (wasRunning && !_host.Processes.IsRunning(source.Id)) { try { await _host.Processes.StartAsync(source, CancellationToken.None).ConfigureAwait(false); } catch (Exception startError) { _host.Events.Add(source.Id, "Migration", "The source server could not be restarted after cloning: " + startError.Message, "Error"); } }
        }
    }
    /// <summary>
    /// Writes the package to a temporary ".creating" file and moves it into place only when the zip
    /// is complete, so a partial archive never carries the final name.
    /// </summary>
    private async Task<ServerMigrationResult> ExportPackageCoreAsync(ServerInstance server, string packagePath, IProgress<ServerMigrationProgress>? progress, CancellationToken cancellationToken) {
        string source = NormalizeDirectory(server.InstallPath); if (!Directory.Exists(source)) throw new DirectoryNotFoundException("The server install folder does not exist.");
        // Path.GetDirectoryName returns null for a bare root, which is rejected here because the
        // output folder must be created below.
        string output = Path.GetFullPath(packagePath); string? outputRoot = Path.GetDirectoryName(output); if (string.IsNullOrWhiteSpace(outputRoot)) throw new InvalidOperationException("Choose a valid migration package destination.");
        // Rejects a package path equal to or under the install folder, where the archive would be
        // inside the very tree being inventoried and zipped.
        if (output.Equals(source, StringComparison.OrdinalIgnoreCase) || output.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The migration package cannot be written inside the live server install folder.");
        // A leftover temporary file from an earlier attempt is removed first, because
        // ZipArchiveMode.Create cannot write over an existing file.
        Directory.CreateDirectory(outputRoot); string temporary = output + ".creating"; TryDeleteFile(temporary);
        bool wasRunning = _host.Processes.IsRunning(server.Id); string? safetyBackup = null;
        try {
            // This first inventory runs while the server may still be running and serves only the
            // free-space check, which is made against the uncompressed size plus the margin.
            SourceInventory inventory = BuildInventory(source, cancellationToken); EnsureFreeSpace(outputRoot, inventory.TotalBytes, "migration package");
            if (wasRunning) { Report(progress, "Stopping server", server.Name, 0, inventory.TotalBytes, 0, inventory.Files.Count); await _host.Processes.StopAsync(server, cancellationToken).ConfigureAwait(false); }
            Report(progress, "Creating safety backup", server.Name, 0, inventory.TotalBytes, 0, inventory.Files.Count);
            safetyBackup = await _host.Backups.CreateBackupAsync(server, BackupScope.FullServer, BackupTrigger.PreMigration, cancellationToken).ConfigureAwait(false);
            // The inventory is rebuilt after the stop and the backup, so the package reflects the
            // files at rest. An empty folder is refused only at this point.
            inventory = BuildInventory(source, cancellationToken); if (inventory.Files.Count == 0) throw new InvalidOperationException("The server install folder is empty.");
            // The packaged definition is always stopped with auto-start off, so an imported copy
            // never starts on its own.
            ServerInstance exportServer = CloneServerDefinition(server); exportServer.Status = ServerStatus.Stopped; exportServer.AutoStart = false;
            // Falls back to "unknown" when the assembly carries no version; the manifest's file
            // list is filled in during the loop below.
            ElsatiaMigrationManifest manifest = new ElsatiaMigrationManifest { ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown", SourceServerId = server.Id, SourceServerName = server.Name, GameId = server.GameId, FileCount = inventory.Files.Count, UncompressedBytes = inventory.TotalBytes };
            await Task.Run(() => {
                using (ZipArchive zip = ZipFile.Open(temporary, ZipArchiveMode.Create)) {
                    // The server definition goes first and the manifest last, because the manifest
                    // needs every file's hash. The import side looks both up by name, so their
                    // order in the archive does not matter there.
                    AddJsonEntry(zip, ServerEntryName, exportServer);
                    long completedBytes = 0; int completedFiles = 0;
                    foreach (SourceFile file in inventory.Files) {
                        cancellationToken.ThrowIfCancellationRequested();
                        string entryName = PayloadPrefix + file.RelativePath.Replace('\\', '/'); EnsureSafeArchiveEntry(entryName);
                        // The hash is taken from the same buffers that are written into the entry,
                        // so it describes exactly the bytes that were stored. Import later checks
                        // each extracted file against it.
                        ZipArchiveEntry entry = zip.CreateEntry(entryName, CompressionLevel.Optimal); string hash = CopyFileToZipAndHash(file.FullPath, entry, cancellationToken);
                        manifest.Files.Add(new ElsatiaMigrationFileEntry { RelativePath = file.RelativePath.Replace('\\', '/'), Length = file.Length, Sha256 = hash });
                        completedBytes += file.Length; completedFiles++; Report(progress, "Building migration package", file.RelativePath, completedBytes, inventory.TotalBytes, completedFiles, inventory.Files.Count);
                    }
                    // Relative paths are stored with forward slashes, both in the entry names and
                    // in the manifest, so packages made on Windows match entry names on any
                    // platform.
                    AddJsonEntry(zip, ManifestEntryName, manifest);
                }
            }, cancellationToken).ConfigureAwait(false);
            // Overwrites an existing file at the output path, and only after the zip has been
            // disposed and flushed.
            File.Move(temporary, output, true); _host.Events.Add(server.Id, "Migration", "Exported migration package: " + output);
            return new ServerMigrationResult { Operation = ServerMigrationOperation.Export, Succeeded = true, Message = "Migration package exported successfully.", SourcePath = source, DestinationPath = output, PackagePath = output, SafetyBackupPath = safetyBackup, FileCount = inventory.Files.Count, TotalBytes = inventory.TotalBytes };
        } catch {
            // Only the temporary file is removed; a previous package at the final path is left
            // untouched.
            TryDeleteFile(temporary); throw;
        } finally { if (wasRunning && !_host.Processes.IsRunning(server.Id)) { try { await _host.Processes.StartAsync(server, CancellationToken.None).ConfigureAwait(false); } catch (Exception startError) { _host.Events.Add(server.Id, "Migration", "The server could not be restarted after export: " + startError.Message, "Error"); } } }
    }
    /// <summary>
    /// Validates and extracts a package into destination and returns a prepared, unsaved server
    /// record. Any throw here leaves files behind, which the caller's catch block deletes.
    /// </summary>
    private ServerMigrationResult ImportPackageCore(string packagePath, string destination, string? requestedName, int portOffset, IProgress<ServerMigrationProgress>? progress, CancellationToken cancellationToken) {
        using (ZipArchive zip = ZipFile.OpenRead(packagePath)) {
            ZipArchiveEntry manifestEntry = zip.GetEntry(ManifestEntryName) ?? throw new InvalidDataException("Migration package manifest is missing.");
            ZipArchiveEntry serverEntry = zip.GetEntry(ServerEntryName) ?? throw new InvalidDataException("Migration package server definition is missing.");
            ElsatiaMigrationManifest manifest = ReadJsonEntry<ElsatiaMigrationManifest>(manifestEntry) ?? throw new InvalidDataException("Migration package manifest could not be read.");
            ServerInstance packageServer = ReadJsonEntry<ServerInstance>(serverEntry) ?? throw new InvalidDataException("Migration package server definition could not be read.");
            // Both the format identifier and version 1 must match exactly before any file is
            // written.
            if (!string.Equals(manifest.Format, "ValnoVik.MigrationPackage", StringComparison.Ordinal)) throw new InvalidDataException("The selected file is not an Elsatia migration package.");
            if (manifest.FormatVersion != 1) throw new InvalidDataException($"Migration package format {manifest.FormatVersion} is not supported.");
            // A package for a game whose profile is not installed is refused up front rather than
            // extracted.
            if (_host.Profiles.Get(packageServer.GameId) == null) throw new InvalidDataException("The required game profile '" + packageServer.GameId + "' is not installed.");
            // Space is checked against the manifest's uncompressed size, with the margin from
            // AddSafetyMargin.
            EnsureFreeSpace(destination, manifest.UncompressedBytes, "imported server"); Directory.CreateDirectory(destination);
            // Keys are normalized and compared without case, so two manifest paths differing only
            // in case collide; ToDictionary throws on such duplicates.
            Dictionary<string, ElsatiaMigrationFileEntry> expected = manifest.Files.ToDictionary(item => NormalizePackageRelativePath(item.RelativePath), item => item, StringComparer.OrdinalIgnoreCase);
            // Catches a manifest whose file list disagrees with its declared count, for example
            // when duplicates were merged out.
            if (expected.Count != manifest.FileCount) throw new InvalidDataException("Migration package file count does not match its manifest.");
            long completedBytes = 0; int completedFiles = 0; HashSet<string> imported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry entry in zip.Entries) {
                cancellationToken.ThrowIfCancellationRequested();
                // Skips the JSON entries and directory entries; a directory entry's name ends in
                // '/', which makes its Name empty.
                if (!entry.FullName.StartsWith(PayloadPrefix, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(entry.Name)) continue;
                EnsureSafeArchiveEntry(entry.FullName);
                string relative = NormalizePackageRelativePath(entry.FullName.Substring(PayloadPrefix.Length));
                // Every payload entry must appear in the manifest, and each may be extracted only
                // once. The imported set later proves that nothing listed was missing.
                if (!expected.TryGetValue(relative, out ElsatiaMigrationFileEntry? expectedFile)) throw new InvalidDataException("Migration package contains an unlisted payload file: " + relative);
                if (!imported.Add(relative)) throw new InvalidDataException("Migration package contains a duplicate payload file: " + relative);
                // Besides the entry-name check above, the resolved absolute target must still lie
                // under destination before anything is written.
                string target = Path.GetFullPath(Path.Combine(destination, relative.Replace('/', Path.DirectorySeparatorChar))); EnsurePathInsideRoot(destination, target);
                Directory.CreateDirectory(Path.GetDirectoryName(target) ?? destination);
                // FileMode.CreateNew makes a second write to the same path fail instead of
                // silently overwriting the first.
                using (Stream input = entry.Open()) using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
                using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)) {
                    byte[] buffer = new byte[1024 * 1024]; int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { cancellationToken.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); hash.AppendData(buffer, 0, read); }
                    // Length and hash are both checked after a flush. For example, a truncated
                    // entry fails on its length even before the hashes are compared.
                    output.Flush(true); string actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(); long length = new FileInfo(target).Length;
                    if (length != expectedFile.Length || !actual.Equals(expectedFile.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Imported file failed verification: " + relative);
                    completedBytes += length; completedFiles++; Report(progress, "Importing migration package", relative, completedBytes, manifest.UncompressedBytes, completedFiles, manifest.FileCount);
                }
            }
            // The error message lists at most ten of the missing paths, to keep it short.
            if (imported.Count != expected.Count) { IEnumerable<string> missing = expected.Keys.Except(imported, StringComparer.OrdinalIgnoreCase); throw new InvalidDataException("Migration package is missing payload files: " + string.Join(", ", missing.Take(10))); }
            string oldInstallPath = packageServer.InstallPath;
            // Path references are rewritten from the package's recorded install path to the new
            // destination. A name that is already taken gets a number suffix through
            // MakeUniqueName.
            packageServer.Id = Guid.NewGuid().ToString("N"); packageServer.Name = MakeUniqueName(string.IsNullOrWhiteSpace(requestedName) ? packageServer.Name : requestedName!.Trim()); packageServer.InstallPath = destination; RewriteInstallPathReferences(packageServer, oldInstallPath, destination); packageServer.Status = ServerStatus.Stopped; packageServer.AutoStart = false; packageServer.CreatedAtUtc = DateTime.UtcNow; packageServer.UpdatedAtUtc = DateTime.UtcNow;
            // Ports are shifted and de-conflicted against every registered server, as in a clone.
            packageServer.Ports = CreateConflictFreePorts(packageServer.Ports, portOffset, null);
            // Collections missing from older or hand-edited definitions get empty defaults.
            // Settings is always rebuilt with a case-insensitive comparer, as the rest of this
            // class expects.
            packageServer.Schedule ??= new ScheduleSettings(); packageServer.BackupPolicy ??= new ServerBackupPolicy(); packageServer.Mods ??= new List<ServerMod>(); packageServer.ExtraLaunchArguments ??= new List<string>(); packageServer.Settings = packageServer.Settings == null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>(packageServer.Settings, StringComparer.OrdinalIgnoreCase);
            PortConflictScanResult conflicts = _host.PortConflicts.ScanCandidate(packageServer.Id, packageServer.Name, packageServer.GameId, packageServer.Ports); if (conflicts.HasErrors) throw new InvalidOperationException("The imported server has unresolved port conflicts: " + string.Join(" | ", conflicts.Issues.Select(issue => issue.Message)));
            // Succeeded stays false on purpose; ImportPackageAsync sets it only after saving the
            // record.
            return new ServerMigrationResult { Operation = ServerMigrationOperation.Import, Succeeded = false, Message = "Migration package imported successfully.", SourcePath = packagePath, DestinationPath = destination, PackagePath = packagePath, CreatedServer = packageServer, FileCount = manifest.FileCount, TotalBytes = manifest.UncompressedBytes };
        }
    }
    /// <summary>
    /// Copies the tree file by file and re-hashes each source and target. Any failure deletes the
    /// whole destination before rethrowing, so callers see either a complete verified copy or no
    /// folder at all.
    /// </summary>
    private async Task CopyDirectoryVerifiedAsync(string source, string destination, ServerMigrationPreflightResult preflight, IProgress<ServerMigrationProgress>? progress, CancellationToken cancellationToken) {
        EnsureDestinationReady(destination);
        try { await Task.Run(() => {
            // If the tree changed since the preflight, the shared preflight object is updated, so
            // the caller's progress reports and result totals use the counts actually copied.
            SourceInventory inventory = BuildInventory(source, cancellationToken); if (inventory.Files.Count != preflight.SourceFiles || inventory.TotalBytes != preflight.SourceBytes) { preflight.SourceFiles = inventory.Files.Count; preflight.SourceBytes = inventory.TotalBytes; }
            Directory.CreateDirectory(destination); long completedBytes = 0; int completedFiles = 0;
            foreach (SourceFile file in inventory.Files) {
                // File.Copy with overwrite false, together with the empty-destination check, makes
                // a name collision fail the copy instead of replacing a file.
                cancellationToken.ThrowIfCancellationRequested(); string target = Path.GetFullPath(Path.Combine(destination, file.RelativePath)); EnsurePathInsideRoot(destination, target); Directory.CreateDirectory(Path.GetDirectoryName(target) ?? destination); File.Copy(file.FullPath, target, false);
                // Each file is read twice more to compare hashes, so verification costs about
                // three reads per byte copied.
                string sourceHash = ComputeSha256(file.FullPath, cancellationToken), targetHash = ComputeSha256(target, cancellationToken); if (!sourceHash.Equals(targetHash, StringComparison.OrdinalIgnoreCase) || new FileInfo(target).Length != file.Length) throw new IOException("Copied file failed verification: " + file.RelativePath);
                completedBytes += file.Length; completedFiles++; Report(progress, "Copying and verifying", file.RelativePath, completedBytes, inventory.TotalBytes, completedFiles, inventory.Files.Count);
            }
        }, cancellationToken).ConfigureAwait(false); } catch { TryDeleteDirectory(destination); throw; }
    }
    /// <summary>
    /// Turns every validation problem into an entry in Errors instead of an exception. Missing
    /// free-space information is only a warning, so network or removable destinations can still go
    /// ahead.
    /// </summary>
    private ServerMigrationPreflightResult PreflightCore(string sourcePath, string destinationPath, CancellationToken cancellationToken) {
        ServerMigrationPreflightResult result = new ServerMigrationPreflightResult(); string source, destination;
        // Path errors stop the preflight early, since none of the later checks make sense without
        // valid paths.
        try { source = NormalizeDirectory(sourcePath); destination = NormalizeDirectory(destinationPath); ValidateSourceAndDestination(source, destination); } catch (Exception error) { result.Errors.Add(error.Message); return result; }
        if (!Directory.Exists(source)) { result.Errors.Add("The source server install folder does not exist."); return result; }
        try { SourceInventory inventory = BuildInventory(source, cancellationToken); result.SourceBytes = inventory.TotalBytes; result.SourceFiles = inventory.Files.Count; if (inventory.Files.Count == 0) result.Errors.Add("The source server folder is empty."); } catch (Exception error) { result.Errors.Add("Could not inspect the source folder: " + error.Message); }
        try { EnsureDestinationReady(destination); } catch (Exception error) { result.Errors.Add(error.Message); }
        // Measures the destination itself or its nearest existing ancestor. For example, 10 GiB of
        // source needs 11 GiB plus 64 MiB free.
        try { string? root = Directory.Exists(destination) ? destination : FindExistingParent(destination); if (!string.IsNullOrWhiteSpace(root)) { DriveInfo drive = new DriveInfo(root); if (drive.IsReady) { result.AvailableDestinationBytes = drive.AvailableFreeSpace; long required = AddSafetyMargin(result.SourceBytes); if (drive.AvailableFreeSpace < required) result.Errors.Add($"The destination needs at least {FormatBytes(required)} free, but only {FormatBytes(drive.AvailableFreeSpace)} is available."); } } } catch { result.Warnings.Add("Destination free space could not be measured. Network and removable drives may not report capacity."); }
        return result;
    }
    /// <summary>
    /// Maps each named port to a free port near the source value shifted by the offset.
    /// Non-positive values are passed through unchanged and never reserved.
    /// </summary>
    private Dictionary<string, int> CreateConflictFreePorts(IReadOnlyDictionary<string, int> sourcePorts, int portOffset, string? excludedServerId) {
        // The offset is clamped to 0 to 50000, so negative offsets become 0.
        int requestedOffset = Math.Clamp(portOffset, 0, 50000);
        // Collects every positive port of every server except excludedServerId; with null, every
        // server counts.
        HashSet<int> occupied = _host.Repository.Servers.Where(server => string.IsNullOrWhiteSpace(excludedServerId) || !server.Id.Equals(excludedServerId, StringComparison.OrdinalIgnoreCase)).SelectMany(server => server.Ports.Values).Where(port => port > 0).ToHashSet();
        HashSet<int> assigned = new HashSet<int>(); Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, int> kvp in sourcePorts) {
            string key = kvp.Key; int source = kvp.Value; if (source <= 0) { result[key] = source; continue; }
            // The candidate is clamped into 1 to 65535, then probed upward past occupied ports and
            // ports already assigned in this call. For example, 60000 plus 10000 is clamped to
            // 65535.
            int candidate = Math.Clamp(source + requestedOffset, 1, 65535);
            while ((occupied.Contains(candidate) || assigned.Contains(candidate)) && candidate < 65535) candidate++;
            // Reaching 65535 without finding a free port throws and names the key and the original
            // port.
            if (occupied.Contains(candidate) || assigned.Contains(candidate)) throw new InvalidOperationException($"No available port could be found for {key} near {source}.");
            result[key] = candidate; assigned.Add(candidate);
        }
        return result;
    }
    /// <summary>
    /// Returns the trimmed name or, if it is taken (ignoring case), the first free numbered form:
    /// "Alpha" becomes "Alpha 2", then "Alpha 3". A blank name becomes "Imported Server".
    /// </summary>
    private string MakeUniqueName(string requestedName) {
        string baseName = string.IsNullOrWhiteSpace(requestedName) ? "Imported Server" : requestedName.Trim();
        HashSet<string> existing = _host.Repository.Servers.Select(server => server.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!existing.Contains(baseName)) return baseName;
        int number = 2; while (existing.Contains(baseName + " " + number)) number++; return baseName + " " + number;
    }
    /// <summary>
    /// Rewrites the old install path inside every setting value, launch argument and mod
    /// InstalledPath. Blank paths skip the rewrite, since an empty search string cannot be
    /// replaced.
    /// </summary>
    private static void RewriteInstallPathReferences(ServerInstance server, string oldInstallPath, string newInstallPath) {
        if (string.IsNullOrWhiteSpace(oldInstallPath) || string.IsNullOrWhiteSpace(newInstallPath)) return;
        foreach (string key in server.Settings.Keys.ToList()) server.Settings[key] = ReplacePathReference(server.Settings[key], oldInstallPath, newInstallPath);
        server.ExtraLaunchArguments = server.ExtraLaunchArguments.Select(argument => ReplacePathReference(argument, oldInstallPath, newInstallPath)).ToList();
        foreach (ServerMod mod in server.Mods) mod.InstalledPath = ReplacePathReference(mod.InstalledPath, oldInstallPath, newInstallPath);
    }
    /// <summary>
    /// Plain, case-insensitive text replacement, done a second time with forward slashes. For
    /// example, with old C:\S and new D:\T, both C:\S\a and C:/S/a become the new path. When the
    /// path has no backslashes, the second pass is skipped.
    /// </summary>
    private static string ReplacePathReference(string value, string oldInstallPath, string newInstallPath) {
        if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
        string result = value.Replace(oldInstallPath, newInstallPath, StringComparison.OrdinalIgnoreCase);
        string normalizedOld = oldInstallPath.Replace('\\', '/'), normalizedNew = newInstallPath.Replace('\\', '/');
        if (!normalizedOld.Equals(oldInstallPath, StringComparison.Ordinal)) result = result.Replace(normalizedOld, normalizedNew, StringComparison.OrdinalIgnoreCase);
        return result;
    }
    /// <summary>
    /// Deep copy by a JSON round trip with JsonOptions; Notes is assigned directly from the
    /// original afterwards.
    /// </summary>
    private static ServerInstance CloneServerDefinition(ServerInstance server) { ServerInstance clone = JsonSerializer.Deserialize<ServerInstance>(JsonSerializer.Serialize(server, JsonOptions), JsonOptions) ?? throw new InvalidOperationException("Could not clone the server definition."); clone.Notes = server.Notes; return clone; }
    private static void AddJsonEntry<T>(ZipArchive zip, string entryName, T value) { using (Stream stream = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open()) JsonSerializer.Serialize(stream, value, JsonOptions); }
    private static T? ReadJsonEntry<T>(ZipArchiveEntry entry) { using (Stream stream = entry.Open()) return JsonSerializer.Deserialize<T>(stream, JsonOptions); }
    /// <summary>
    /// Streams the file into the zip entry in 1 MiB chunks and hashes the same buffers. It returns
    /// the SHA-256 as lowercase hex, matching what the manifest stores.
    /// </summary>
    private static string CopyFileToZipAndHash(string sourcePath, ZipArchiveEntry entry, CancellationToken cancellationToken) { using (FileStream input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan)) using (Stream output = entry.Open()) using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)) { byte[] buffer = new byte[1024 * 1024]; int read; while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { cancellationToken.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); hash.AppendData(buffer, 0, read); } return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(); } }
    /// <summary>
    /// The same chunked SHA-256 as above, without writing anywhere; used to verify copies.
    /// </summary>
    private static string ComputeSha256(string path, CancellationToken cancellationToken) { using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan)) using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)) { byte[] buffer = new byte[1024 * 1024]; int read; while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { cancellationToken.ThrowIfCancellationRequested(); hash.AppendData(buffer, 0, read); } return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(); } }
    /// <summary>
    /// Walks the tree depth-first with an explicit stack and skips directories and files that are
    /// reparse points, so links are neither followed nor copied. Relative paths come from the
    /// normalized root.
    /// </summary>
    private static SourceInventory BuildInventory(string sourceRoot, CancellationToken cancellationToken) { string root = NormalizeDirectory(sourceRoot); List<SourceFile> files = new List<SourceFile>(); Stack<string> pending = new Stack<string>(); pending.Push(root); while (pending.Count > 0) { cancellationToken.ThrowIfCancellationRequested(); string current = pending.Pop(); foreach (string directory in Directory.EnumerateDirectories(current)) { cancellationToken.ThrowIfCancellationRequested(); DirectoryInfo info = new DirectoryInfo(directory); if ((info.Attributes & FileAttributes.ReparsePoint) == 0) pending.Push(directory); } foreach (string file in Directory.EnumerateFiles(current)) { cancellationToken.ThrowIfCancellationRequested(); FileInfo info = new FileInfo(file); if ((info.Attributes & FileAttributes.ReparsePoint) == 0) files.Add(new SourceFile(info.FullName, Path.GetRelativePath(root, info.FullName), info.Length)); } } return new SourceInventory(files, files.Sum(file => file.Length)); }
    /// <summary>
    /// Joins all preflight errors into a single exception message.
    /// </summary>
    private static void ThrowIfPreflightFailed(ServerMigrationPreflightResult result) { if (!result.CanProceed) throw new InvalidOperationException("Migration preflight failed: " + string.Join(" | ", result.Errors)); }
    /// <summary>
    /// A missing destination is acceptable; an existing one must have no files or subfolders.
    /// </summary>
    private static void EnsureDestinationReady(string destination) { if (!Directory.Exists(destination)) return; if (Directory.EnumerateFileSystemEntries(destination).Any()) throw new InvalidOperationException("The destination folder already exists and is not empty. Choose a new empty folder."); }
    /// <summary>
    /// Both paths are expected already normalized. Drive roots, equal paths, and either path nested
    /// inside the other are refused.
    /// </summary>
    private static void ValidateSourceAndDestination(string source, string destination) {
        if (string.IsNullOrWhiteSpace(source)) throw new InvalidOperationException("The source install path is not configured.");
        if (string.IsNullOrWhiteSpace(destination)) throw new InvalidOperationException("Choose a destination folder.");
        if (IsRootDirectory(source) || IsRootDirectory(destination)) throw new InvalidOperationException("A drive root cannot be used directly as a server source or destination. Choose a folder on the drive.");
        if (source.Equals(destination, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The destination must be different from the source folder.");
        // Adding the separator keeps sibling names apart: C:\Srv2 is not inside C:\Srv, but
        // C:\Srv\New is.
        string sourcePrefix = source + Path.DirectorySeparatorChar, destinationPrefix = destination + Path.DirectorySeparatorChar;
        if (destination.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The destination cannot be inside the source server folder.");
        if (source.StartsWith(destinationPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The source server folder cannot be inside the destination.");
    }
    /// <summary>
    /// Expands environment variables, makes the path absolute and drops trailing separators. A root
    /// keeps its own form, so "C:\" stays "C:\" while "C:\Games\" becomes "C:\Games". Blank input
    /// gives an empty string.
    /// </summary>
    private static string NormalizeDirectory(string? path) {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim()));
        string? root = Path.GetPathRoot(full);
        if (!string.IsNullOrWhiteSpace(root) && full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Equals(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return root;
        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
    private static bool IsRootDirectory(string path) { string? root = Path.GetPathRoot(path); return !string.IsNullOrWhiteSpace(root) && path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Equals(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Converts backslashes to slashes, trims slashes at both ends, then applies the safety check
    /// to the result.
    /// </summary>
    private static string NormalizePackageRelativePath(string path) { string normalized = path.Replace('\\', '/').Trim('/'); EnsureSafeArchiveEntry(normalized); return normalized; }
    /// <summary>
    /// Refuses blank names, names with a leading slash, "../" anywhere, a bare "..", and any colon,
    /// which would permit drive-qualified paths.
    /// </summary>
    private static void EnsureSafeArchiveEntry(string entryName) { string normalized = entryName.Replace('\\', '/'); if (string.IsNullOrWhiteSpace(normalized) || normalized.StartsWith("/", StringComparison.Ordinal) || normalized.Contains("../", StringComparison.Ordinal) || normalized.Equals("..", StringComparison.Ordinal) || normalized.Contains(":", StringComparison.Ordinal)) throw new InvalidDataException("Migration package contains an unsafe path: " + entryName); }
    /// <summary>
    /// The candidate must equal the root or begin with the root plus a separator, compared without
    /// case.
    /// </summary>
    private static void EnsurePathInsideRoot(string rootPath, string candidatePath) { string root = NormalizeDirectory(rootPath), full = Path.GetFullPath(candidatePath); string rootWithSeparator = root + Path.DirectorySeparatorChar; if (!full.Equals(root, StringComparison.OrdinalIgnoreCase) && !full.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Migration package attempted to write outside the destination folder."); }
    /// <summary>
    /// Climbs to the nearest ancestor that exists. If none is found, it falls back to the path's
    /// root, then to the application's base folder.
    /// </summary>
    private static string FindExistingParent(string path) { DirectoryInfo? current = new DirectoryInfo(path); while (current != null && !current.Exists) current = current.Parent; return current?.FullName ?? Path.GetPathRoot(path) ?? AppContext.BaseDirectory; }
    /// <summary>
    /// Only the shortage IOException escapes; any other failure while probing the drive is
    /// swallowed, so capacity that cannot be measured never blocks the operation.
    /// </summary>
    private static void EnsureFreeSpace(string destinationPath, long bytes, string description) { try { string? root = FindExistingParent(destinationPath); if (string.IsNullOrWhiteSpace(root)) return; DriveInfo drive = new DriveInfo(root); if (!drive.IsReady) return; long required = AddSafetyMargin(bytes); if (drive.AvailableFreeSpace < required) throw new IOException($"There is not enough free space for the {description}. Required: {FormatBytes(required)}. Available: {FormatBytes(drive.AvailableFreeSpace)}."); } catch (IOException) { throw; } catch { } }
    /// <summary>
    /// Adds 10% plus 64 MiB, and caps the result at long.MaxValue. For example, 1000 MiB needs 1164
    /// MiB; zero or negative input needs 64 MiB.
    /// </summary>
    private static long AddSafetyMargin(long bytes) { if (bytes <= 0) return 64L * 1024L * 1024L; double required = bytes * 1.10 + (64L * 1024L * 1024L); return required >= long.MaxValue ? long.MaxValue : (long)required; }
    /// <summary>
    /// Appends a local timestamp marker in yyyyMMdd-HHmmss form, then "-2", "-3" and so on until no
    /// file or folder has that name.
    /// </summary>
    private static string GetUniqueRollbackPath(string source) { string marker = DateTime.Now.ToString("yyyyMMdd-HHmmss"); string candidate = source + ".pre-migration-" + marker; int index = 2; while (Directory.Exists(candidate) || File.Exists(candidate)) { candidate = source + ".pre-migration-" + marker + "-" + index; index++; } return candidate; }
    /// <summary>
    /// Divides by 1024 up to TB. For example, 1536 gives "1.5 KB" and 500 gives "500 B"; negative
    /// values show as 0.
    /// </summary>
    private static string FormatBytes(long bytes) { string[] units = ["B", "KB", "MB", "GB", "TB"]; double value = Math.Max(0, bytes); int unit = 0; while (value >= 1024d && unit < units.Length - 1) { value /= 1024d; unit++; } return unit == 0 ? $"{value:0} {units[unit]}" : $"{value:0.0} {units[unit]}"; }
    /// <summary>
    /// Does nothing when no progress sink was supplied.
    /// </summary>
    private static void Report(IProgress<ServerMigrationProgress>? progress, string stage, string item, long completedBytes, long totalBytes, int completedFiles, int totalFiles) { if (progress != null) progress.Report(new ServerMigrationProgress { Stage = stage, CurrentItem = item, CompletedBytes = completedBytes, TotalBytes = totalBytes, CompletedFiles = completedFiles, TotalFiles = totalFiles }); }
    /// <summary>
    /// Best-effort cleanup; errors are swallowed, so cleanup never replaces the exception being
    /// handled.
    /// </summary>
    private static void TryDeleteDirectory(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }
    private static void TryDeleteFile(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    /// <summary>
    /// One inventory item: its absolute path, its path relative to the scanned root, and its size
    /// at scan time.
    /// </summary>
    private sealed record SourceFile(string FullPath, string RelativePath, long Length);
    /// <summary>
    /// The files of one scan and the sum of their lengths, taken together so counts and totals stay
    /// consistent.
    /// </summary>
    private sealed record SourceInventory(List<SourceFile> Files, long TotalBytes);
}
}
