/*
 * Packs a server's mod list into a ZIP archive and restores such an archive onto another server.
 * The archive holds a manifest.json, plus one payload entry for each managed mod whose installed
 * files exist. ExportAsync builds a ModListPackage from the Workshop service's list and
 * server.Mods, writes each payload under "payload/NNNN-name", and writes the manifest last.
 * ImportAsync reads and validates the manifest through ReadManifestAsync, merges the Workshop IDs,
 * then reopens the archive, extracts each payload and hands it to the host's mod service. Each
 * direction works in its own GUID-named folder under the system temp path, which a finally block
 * deletes.
 */
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Moves a server's mod lineup between machines in a single package.
/// The package includes custom Workshop IDs and the files for installed managed
/// mods when those files are available on the source server.
/// </summary>
public sealed class ModListTransferService
{
    /// <summary>
    /// The same entry name is used when writing the manifest in ExportAsync and when looking it up
    /// in ReadManifestAsync.
    /// </summary>
    private const string ManifestEntryName = "manifest.json";
    /// <summary>
    /// 4 MiB, which is 4,194,304 bytes, checked against the manifest's uncompressed length before
    /// any JSON is read.
    /// </summary>
    private const long MaximumManifestBytes = 4L * 1024L * 1024L;
    /// <summary>
    /// 8 GiB, which is 8,589,934,592 bytes, checked per payload entry against its uncompressed
    /// length during import.
    /// </summary>
    private const long MaximumPayloadBytes = 8L * 1024L * 1024L * 1024L;
    /// <summary>
    /// Applied separately to the Workshop list and the managed list in ValidatePackage, so a
    /// package may hold up to 5000 of each.
    /// </summary>
    private const int MaximumModCount = 5000;
    /// <summary>
    /// Web defaults give camelCase property names. The string enum converter writes enum values
    /// such as SourceType by name, and case-insensitive matching reads them back either way. Export
    /// and import share these options so a written manifest round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new JsonStringEnumConverter()
        }
    };

    private readonly AppHost _host;
    private readonly ServerWorkshopModService _workshop;

    public ModListTransferService(AppHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // Built from the same host and used for the Workshop app ID and for reading and saving the
        // server's Workshop list.
        _workshop = new ServerWorkshopModService(host);
    }

    /// <summary>
    /// Opens the package read-only, locates manifest.json and rejects a length of zero or above 4
    /// MiB. It then deserializes and validates the manifest, returning it with any null mod lists
    /// replaced by empty lists. A missing file throws FileNotFoundException; any other rejection
    /// throws InvalidOperationException.
    /// </summary>
    public async Task<ModListPackage> ReadManifestAsync(string packagePath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(packagePath))
            throw new FileNotFoundException("The mod list package was not found.", packagePath);

        using FileStream packageStream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 80 * 1024, useAsync: true);
        using ZipArchive archive = new ZipArchive(packageStream, ZipArchiveMode.Read, leaveOpen: false);
        ZipArchiveEntry manifestEntry = archive.GetEntry(ManifestEntryName)
            ?? throw new InvalidOperationException("The selected file is not an Obli mod list package because manifest.json is missing.");

        if (manifestEntry.Length <= 0 || manifestEntry.Length > MaximumManifestBytes)
            throw new InvalidOperationException("The mod list manifest is empty or too large.");

        using Stream manifestStream = manifestEntry.Open();
        // A manifest containing the JSON literal null deserializes to null, which ValidatePackage
        // turns into an exception; that is what makes the null-forgiving return hold.
        ModListPackage? package = await JsonSerializer.DeserializeAsync<ModListPackage>(manifestStream, JsonOptions, cancellationToken);
        ValidatePackage(package);
        return package!;
    }

    /// <summary>
    /// Writes the package to packagePath, replacing any existing file. If any step fails or is
    /// cancelled, the partial package is deleted and the exception is rethrown.
    /// </summary>
    public async Task ExportAsync(
        ServerInstance server,
        GameProfile? profile,
        string packagePath,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(server);
        // Without this check, zipping a mod folder that lies under the install path could pick up
        // the package file that is being written.
        if (!string.IsNullOrWhiteSpace(server.InstallPath) && IsPathInsideOrEqual(server.InstallPath, packagePath))
            throw new InvalidOperationException("Save the mod list outside the game server install folder so the export cannot include itself.");

        // A bare file name yields an empty directory, meaning the current directory, so nothing
        // needs creating.
        string directory = Path.GetDirectoryName(packagePath) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // The GUID in "N" format (32 hex digits) gives each call its own folder, so concurrent
        // exports do not share temp zips.
        string tempRoot = Path.Combine(Path.GetTempPath(), "ValnoVik", "mod-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);

        try
        {
            // For these servers the Workshop app ID is left empty and no Workshop mods are listed;
            // only managed mods go into the package.
            bool arkAscendedOnly = ModInstallService.IsArkAscendedServer(server);
            var package = new ModListPackage
            {
                GameId = server.GameId,
                GameName = profile?.DisplayName ?? server.GameId,
                SourceServerName = server.Name,
                WorkshopAppId = arkAscendedOnly ? string.Empty : _workshop.GetWorkshopAppId(server),
                WorkshopMods = arkAscendedOnly
                    ? new List<WorkshopModPackageItem>()
                    : _workshop.GetMods(server)
                        .Where(mod => !string.IsNullOrWhiteSpace(mod.WorkshopId))
                        .Select(mod => new WorkshopModPackageItem
                        {
                            Name = mod.Name,
                            WorkshopId = mod.WorkshopId,
                            Enabled = mod.Enabled
                        })
                        .ToList()
            };

            // The existing file is removed first because CreateNew below throws if a file is
            // already present.
            if (File.Exists(packagePath))
                File.Delete(packagePath);

            using FileStream output = new FileStream(packagePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 80 * 1024, useAsync: true);
            using ZipArchive archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
            // Prefixes payload names with four digits, so index 7 gives "0007-" and two mods with
            // the same file name get distinct entries. It advances for every mod, including
            // metadata-only ones.
            int index = 0;

            // A null Mods list is treated as empty, which yields a manifest with no managed mods.
            foreach (ServerMod mod in server.Mods ?? new List<ServerMod>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var item = new ManagedModPackageItem
                {
                    Name = mod.Name,
                    SourceType = mod.SourceType,
                    SourceFileName = mod.SourceFileName,
                    Version = mod.Version,
                    Enabled = mod.Enabled,
                    RestartRequired = mod.RestartRequired,
                    InstallMode = mod.InstallMode,
                    CurseForgeModId = mod.CurseForgeModId,
                    CurseForgeFileId = mod.CurseForgeFileId,
                    NativeProjectId = mod.NativeProjectId,
                    SourceWebsiteUrl = mod.SourceWebsiteUrl
                };

                // A mod installed as a single file is packed as-is; a mod installed as a directory
                // is first zipped into tempRoot.
                string? packageSource = null;
                bool createdTemporarily = false;
                if (!string.IsNullOrWhiteSpace(mod.InstalledPath) && File.Exists(mod.InstalledPath))
                {
                    packageSource = mod.InstalledPath;
                }
                else if (!string.IsNullOrWhiteSpace(mod.InstalledPath) && Directory.Exists(mod.InstalledPath))
                {
                    string sourceName = SanitizeFileName(mod.Name);
                    // For example, index 3 and the name "My Mod" give tempRoot/0003-My Mod.zip.
                    packageSource = Path.Combine(tempRoot, $"{index:D4}-{sourceName}.zip");
                    // With includeBaseDirectory false, the folder's contents sit at the root of
                    // the zip rather than inside a top-level folder.
                    ZipFile.CreateFromDirectory(mod.InstalledPath, packageSource, CompressionLevel.Fastest, includeBaseDirectory: false);
                    createdTemporarily = true;
                }

                if (!string.IsNullOrWhiteSpace(packageSource) && File.Exists(packageSource))
                {
                    // A mod can be installed as a loose folder. Export it as a
                    // ZIP so the importer always has one file to re-install.
                    string exportSourceName = createdTemporarily
                        ? Path.GetFileNameWithoutExtension(SanitizeFileName(mod.Name)) + ".zip"
                        : Path.GetFileName(packageSource);
                    // A stored SourceFileName takes precedence over the derived name and is
                    // reduced to a bare file name. For example, "mods/cool.jar" becomes
                    // "cool.jar", and "readme" becomes "readme.zip" through the extension check
                    // below.
                    string safeSourceName = SanitizeFileName(string.IsNullOrWhiteSpace(mod.SourceFileName) ? exportSourceName : mod.SourceFileName);
                    if (string.IsNullOrWhiteSpace(Path.GetExtension(safeSourceName)))
                        safeSourceName += ".zip";

                    item.SourceFileName = safeSourceName;
                    // This path is recorded in the manifest and is the key ImportAsync uses to
                    // find the payload.
                    item.PayloadEntry = $"payload/{index:D4}-{safeSourceName}";
                    archive.CreateEntryFromFile(packageSource, item.PayloadEntry, CompressionLevel.Fastest);
                    log?.Invoke("Packed mod: " + mod.Name);

                    // Deleting each temporary zip right after packing keeps at most one of them on
                    // disk; the finally block removes any left behind.
                    if (createdTemporarily)
                        TryDeleteFile(packageSource);
                }
                else
                {
                    // The item is still added to the manifest without a PayloadEntry, and
                    // ImportAsync counts it as skipped.
                    log?.Invoke("Metadata only (installed files not found): " + mod.Name);
                }

                package.ManagedMods.Add(item);
                index++;
            }

            // Writing the manifest after the loop lets it carry the SourceFileName and
            // PayloadEntry values assigned while packing.
            ZipArchiveEntry manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
            using (Stream manifestStream = manifestEntry.Open())
            {
                await JsonSerializer.SerializeAsync(manifestStream, package, JsonOptions, cancellationToken);
            }

            log?.Invoke($"Exported {package.WorkshopMods.Count} Workshop mod(s) and {package.ManagedMods.Count} managed mod(s).");
        }
        catch
        {
            // The output stream and archive are declared inside the try block, so they are
            // disposed before this runs and the partial file can be deleted.
            TryDeleteFile(packagePath);
            throw;
        }
        finally
        {
            TryDeleteDirectory(tempRoot);
        }
    }

    /// <summary>
    /// The merged Workshop list is saved before any managed mod is processed, so it stays applied
    /// even if later items fail or the call is cancelled. Each managed-item failure is counted and
    /// reported in the result; only cancellation and an invalid manifest escape as exceptions.
    /// </summary>
    public async Task<ModListImportResult> ImportAsync(
        ServerInstance server,
        string packagePath,
        WorkshopModImportMode workshopMode,
        bool applyWorkshopAppId,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(server);

        // An invalid package throws here, before anything on the server has changed.
        ModListPackage package = await ReadManifestAsync(packagePath, cancellationToken);
        var result = new ModListImportResult();

        await ImportWorkshopModsAsync(server, package, workshopMode, applyWorkshopAppId, result, cancellationToken);

        string tempRoot = Path.Combine(Path.GetTempPath(), "ValnoVik", "mod-import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);

        try
        {
            using FileStream input = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 80 * 1024, useAsync: true);
            using ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: false);

            // Entries are keyed case-insensitively so that lookups by a manifest's PayloadEntry
            // ignore casing; if the archive repeats a name, the first entry wins.
            var entries = archive.Entries
                .GroupBy(entry => entry.FullName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            int itemIndex = 0;
            // itemIndex is incremented before use, so extracted files are numbered from 0001.
            foreach (ManagedModPackageItem item in package.ManagedMods)
            {
                cancellationToken.ThrowIfCancellationRequested();
                itemIndex++;
                string displayName = string.IsNullOrWhiteSpace(item.Name) ? item.SourceFileName : item.Name;
                // Items of this type are set up from a project ID instead of installed from files,
                // so they need no payload.
                if (item.SourceType == ModSourceType.ArkAscendedProjectId)
                {
                    // A non-empty NativeProjectId is preferred. Otherwise a positive
                    // CurseForgeModId is used as text, for example 12345 gives "12345". If neither
                    // is available, an empty string is passed on.
                    string projectId = string.IsNullOrWhiteSpace(item.NativeProjectId)
                        ? (item.CurseForgeModId > 0 ? item.CurseForgeModId.ToString() : string.Empty)
                        : item.NativeProjectId;
                    try
                    {
                        ServerMod configured = await _host.Mods.ConfigureArkAscendedProjectIdAsync(
                            server,
                            projectId,
                            cancellationToken,
                            displayName,
                            item.SourceWebsiteUrl);
                        result.ManagedInstalled++;
                        string message = $"Configured ASA native mod '{configured.Name}' ({configured.NativeProjectId}).";
                        result.Messages.Add(message);
                        log?.Invoke(message);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so it stops the whole import instead of being
                        // counted as one failed item.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        result.ManagedFailed++;
                        string message = "Failed to configure ASA mod '" + displayName + "': " + ex.Message;
                        result.Messages.Add(message);
                        log?.Invoke(message);
                    }

                    continue;
                }

                // An item with no payload, or whose payload is absent from the archive, counts as
                // skipped rather than failed.
                if (string.IsNullOrWhiteSpace(item.PayloadEntry) || !entries.TryGetValue(item.PayloadEntry, out ZipArchiveEntry? payloadEntry))
                {
                    result.ManagedSkipped++;
                    string message = "Skipped '" + displayName + "' because its files were not included in the package.";
                    result.Messages.Add(message);
                    log?.Invoke(message);
                    continue;
                }

                // An oversized or negative length counts as a failure, unlike the missing-payload
                // case above.
                if (payloadEntry.Length < 0 || payloadEntry.Length > MaximumPayloadBytes)
                {
                    result.ManagedFailed++;
                    string message = "Skipped '" + displayName + "' because its packaged files exceed the 8 GB safety limit.";
                    result.Messages.Add(message);
                    log?.Invoke(message);
                    continue;
                }

                // SanitizeFileName reduces the name to a single file-name segment, so the combined
                // path stays directly under tempRoot.
                string fileName = SanitizeFileName(string.IsNullOrWhiteSpace(item.SourceFileName) ? Path.GetFileName(item.PayloadEntry) : item.SourceFileName);
                // The numeric prefix keeps CreateNew from failing when two items share a file
                // name.
                string extractedPath = Path.Combine(tempRoot, $"{itemIndex:D4}-{fileName}");

                try
                {
                    using (Stream source = payloadEntry.Open())
                    using (FileStream destination = new FileStream(extractedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 80 * 1024, useAsync: true))
                    {
                        // The entry is copied to disk in full because InstallZipAsync takes a file
                        // path rather than a stream.
                        await source.CopyToAsync(destination, cancellationToken);
                        await destination.FlushAsync(cancellationToken);
                    }

                    ServerMod installed = await _host.Mods.InstallZipAsync(
                        server,
                        extractedPath,
                        item.SourceType,
                        cancellationToken,
                        displayName,
                        fileName,
                        item.Enabled,
                        item.Version,
                        item.CurseForgeModId,
                        item.CurseForgeFileId,
                        item.SourceWebsiteUrl);

                    result.ManagedInstalled++;
                    string message = "Installed '" + installed.Name + "'.";
                    result.Messages.Add(message);
                    log?.Invoke(message);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    result.ManagedFailed++;
                    string message = "Failed to install '" + displayName + "': " + ex.Message;
                    result.Messages.Add(message);
                    log?.Invoke(message);
                }
                finally
                {
                    // The extracted copy is removed after each item whether the install succeeded
                    // or not.
                    TryDeleteFile(extractedPath);
                }
            }
        }
        finally
        {
            TryDeleteDirectory(tempRoot);
        }

        return result;
    }

    /// <summary>
    /// In Replace mode the list starts empty, so the saved list holds only the package's IDs; in
    /// other modes the server's current list is updated in place by ID. Saving happens even when no
    /// item changed anything.
    /// </summary>
    private async Task ImportWorkshopModsAsync(
        ServerInstance server,
        ModListPackage package,
        WorkshopModImportMode mode,
        bool applyWorkshopAppId,
        ModListImportResult result,
        CancellationToken cancellationToken)
    {
        // ARK: Survival Ascended servers do not use Steam Workshop IDs.
        if (ModInstallService.IsArkAscendedServer(server))
            return;
        List<WorkshopModEntry> current = mode == WorkshopModImportMode.Replace
            ? new List<WorkshopModEntry>()
            : _workshop.GetMods(server);

        // The index uses trimmed IDs; when the current list repeats an ID, only the first
        // occurrence is updated.
        Dictionary<string, WorkshopModEntry> byId = current
            .Where(mod => !string.IsNullOrWhiteSpace(mod.WorkshopId))
            .GroupBy(mod => mod.WorkshopId.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        foreach (WorkshopModPackageItem packageItem in package.WorkshopMods)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string workshopId = (packageItem.WorkshopId ?? string.Empty).Trim();
            // IDs must parse as a long: "123456789" is accepted, while "abc" or "12.5" is skipped
            // without being counted.
            if (string.IsNullOrWhiteSpace(workshopId) || !long.TryParse(workshopId, out _))
                continue;

            if (byId.TryGetValue(workshopId, out WorkshopModEntry? existing))
            {
                // The package's name and enabled flag overwrite the existing entry, even when the
                // package name is empty.
                existing.Name = (packageItem.Name ?? string.Empty).Trim();
                existing.Enabled = packageItem.Enabled;
                result.WorkshopUpdated++;
            }
            else
            {
                var imported = new WorkshopModEntry
                {
                    Name = (packageItem.Name ?? string.Empty).Trim(),
                    WorkshopId = workshopId,
                    Enabled = packageItem.Enabled
                };
                current.Add(imported);
                // Registering the new entry means a repeated ID later in the package updates it
                // rather than adding it twice, and that repeat counts as updated.
                byId[workshopId] = imported;
                result.WorkshopImported++;
            }
        }

        // The app ID is written only when the caller asks for it and the package carries a
        // non-empty value.
        if (applyWorkshopAppId && !string.IsNullOrWhiteSpace(package.WorkshopAppId))
            server.Settings["Workshop.AppId"] = package.WorkshopAppId.Trim();

        await _workshop.SaveModsAsync(server, current);
    }

    /// <summary>
    /// Requires Format to match exactly, with ordinal and case-sensitive comparison, and accepts
    /// only Version 1 or 2. It replaces null lists with empty ones so callers can iterate them,
    /// then enforces the per-list count limit.
    /// </summary>
    private static void ValidatePackage(ModListPackage? package)
    {
        if (package is null)
            throw new InvalidOperationException("The selected mod list package is invalid.");
        if (!string.Equals(package.Format, "ValnoVik.ModList", StringComparison.Ordinal))
            throw new InvalidOperationException("The selected file is not an ValnoVik mod list package.");
        if (package.Version is < 1 or > 2)
            throw new InvalidOperationException($"Mod list package version {package.Version} is not supported.");

        package.WorkshopMods ??= new List<WorkshopModPackageItem>();
        package.ManagedMods ??= new List<ManagedModPackageItem>();

        if (package.WorkshopMods.Count > MaximumModCount || package.ManagedMods.Count > MaximumModCount)
            throw new InvalidOperationException("The mod list contains too many items.");
    }

    /// <summary>
    /// Compares full paths case-insensitively after trimming any trailing separator. Appending a
    /// separator before StartsWith keeps "C:\Server2" from matching "C:\Server". Any path error
    /// returns false, which lets the export proceed.
    /// </summary>
    private static bool IsPathInsideOrEqual(string parentPath, string childPath)
    {
        try
        {
            string parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parentPath));
            string child = Path.TrimEndingDirectorySeparator(Path.GetFullPath(childPath));
            if (string.Equals(parent, child, StringComparison.OrdinalIgnoreCase))
                return true;

            return child.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps only the last path segment, replaces characters invalid in file names with '_', then
    /// trims whitespace and trailing dots. Where '?' is invalid, "old mod?.zip. " becomes "old
    /// mod_.zip"; if nothing is left, it falls back to "mod.zip".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        string fileName = Path.GetFileName(value ?? string.Empty);
        HashSet<char> invalid = Path.GetInvalidFileNameChars().ToHashSet();
        string safe = new string(fileName.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        safe = safe.Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(safe) ? "mod.zip" : safe;
    }

    /// <summary>
    /// Best-effort deletion: errors are swallowed so that cleanup never replaces an exception in
    /// flight or a result being returned.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }

    /// <summary>
    /// Recursive best-effort removal of a temp folder; errors are swallowed for the same reason as
    /// in TryDeleteFile.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch { }
    }
}
