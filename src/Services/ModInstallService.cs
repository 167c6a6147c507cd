/*
 * Keeps a server's mod list and the files or launch arguments behind it. ARK: Survival Ascended
 * servers get CurseForge project IDs, merged into one "-mods=" launch argument. Other games get a
 * mod ZIP copied or extracted into a folder taken from the game profile's install rule. Each
 * public change edits the ServerInstance in place, then upserts it into the repository, awaits
 * SaveAsync and adds an event log entry, in that order. The path helpers resolve full paths and
 * throw before any copy, extraction entry or deletion that would land outside the allowed folder.
 */
using System.IO.Compression;
using System.Net.WebSockets;
using System.Xml.Linq;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class ModInstallService
{
    private readonly AppPaths _paths;
    private readonly JsonRepository _repository;
    private readonly GameProfileService _profiles;
    private readonly EventLogService _events;

    public ModInstallService(AppPaths paths, JsonRepository repository, GameProfileService profiles, EventLogService events)
    {
        _paths = paths;
        _repository = repository;
        _profiles = profiles;
        _events = events;
    }

    /// <summary>
    /// A null Mods list is first replaced with an empty one on the server itself. The result is a
    /// new list sorted newest install first, so later edits to server.Mods don't change it.
    /// </summary>
    public IReadOnlyList<ServerMod> ListMods(ServerInstance server)
    {
        server.Mods ??= [];
        return server.Mods.OrderByDescending(mod => mod.InstalledAtUtc).ToList();
    }

    /// <summary>
    /// The game ID is trimmed and compared ignoring case, so " ARK-Survival-Ascended " matches; a
    /// null GameId gives false instead of throwing.
    /// </summary>
    public static bool IsArkAscendedServer(ServerInstance server)
    {
        ArgumentNullException.ThrowIfNull(server);
        return string.Equals(server.GameId?.Trim(), "ark-survival-ascended", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every "-mods=" argument is read in order and duplicates across arguments are dropped, so
    /// ["-mods=1,2", "-log", "-mods=2,3"] yields "1", "2", "3". Other arguments are skipped.
    /// </summary>
    public IReadOnlyList<string> GetArkAscendedProjectIds(ServerInstance server)
    {
        ArgumentNullException.ThrowIfNull(server);
        server.ExtraLaunchArguments ??= [];

        var ids = new List<string>();
        foreach (var argument in server.ExtraLaunchArguments)
        {
            if (!TryGetArkModsArgumentValue(argument, out var value))
            {
                continue;
            }

            foreach (var id in ParseArkAscendedProjectIds(value))
            {
                if (!ids.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    ids.Add(id);
                }
            }
        }

        return ids;
    }

    /// <summary>
    /// Accepts either a bare ID list or a whole command line. Blank input gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> ParseArkAscendedProjectIds(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return [];
        }

        var value = input.Trim();
        // If a "-mods=" token is found, only its value up to the next whitespace is scanned, so
        // IDs elsewhere in a command line are ignored; with no such token the whole input is
        // scanned. Only the first "-mods" token is used.
        var argumentMatch = System.Text.RegularExpressions.Regex.Match(value, "(?i)(?:^|\\s)-mods\\s*=\\s*([^\\s]+)");
        if (argumentMatch.Success)
        {
            value = argumentMatch.Groups[1].Value;
        }

        var ids = new List<string>();
        // An ID is 1 to 12 digits with no leading zero, plus an optional "-dev", and may not touch
        // a letter or digit on either side. "927090, 12345-dev" gives both IDs, while "abc123",
        // "0123" and a 13-digit run give nothing.
        var matches = System.Text.RegularExpressions.Regex.Matches(value, "(?i)(?<![A-Za-z0-9])([1-9][0-9]{0,11}(?:-dev)?)(?![A-Za-z0-9])");
        foreach (System.Text.RegularExpressions.Match match in matches)
        {
            // Lowercasing makes "5-DEV" and "5-dev" the same ID, matching what
            // NormalizeArkProjectId stores.
            var id = match.Groups[1].Value.ToLowerInvariant();
            if (!ids.Contains(id, StringComparer.OrdinalIgnoreCase))
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    public async Task<ServerMod> ConfigureArkAscendedProjectIdAsync(
        ServerInstance server,
        string projectId,
        CancellationToken cancellationToken = default,
        string? displayName = null,
        string? sourceWebsiteUrl = null)
    {
        ArgumentNullException.ThrowIfNull(server);
        EnsureArkAscended(server);
        // An invalid ID throws here, before the server has been changed.
        var normalizedId = NormalizeArkProjectId(projectId);
        // This is the only cancellation check; once it passes, the record, launch argument, save
        // and log entry all happen.
        cancellationToken.ThrowIfCancellationRequested();
        server.Mods ??= [];

        // A non-blank displayName or sourceWebsiteUrl replaces the stored value; blank ones keep
        // what the existing record has.
        var configured = UpsertArkAscendedProjectRecord(server, normalizedId, displayName, sourceWebsiteUrl);
        AddProjectIdToArkLaunchArguments(server, normalizedId);

        server.UpdatedAtUtc = DateTime.UtcNow;
        _repository.UpsertServer(server);
        await _repository.SaveAsync();

        _events.Add(server.Id, "Mods", $"Configured ASA native mod project {normalizedId}: {configured.Name}. ARK will download/update it on the next server start.");
        return configured;
    }

    public async Task<IReadOnlyList<ServerMod>> ConfigureArkAscendedProjectIdsAsync(
        ServerInstance server,
        IEnumerable<string> projectIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(projectIds);
        EnsureArkAscended(server);

        // ToList forces every ID through NormalizeArkProjectId first, so one bad entry throws
        // before any record or argument changes. Duplicates such as "5-DEV" and "5-dev" collapse
        // to one.
        var normalizedIds = projectIds
            .Select(NormalizeArkProjectId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Invalid entries have already thrown, so this is reached only when the input sequence is
        // empty.
        if (normalizedIds.Count == 0)
        {
            throw new InvalidOperationException("Enter at least one valid ARK: Survival Ascended CurseForge project ID.");
        }

        server.Mods ??= [];
        var configured = new List<ServerMod>();
        foreach (var normalizedId in normalizedIds)
        {
            // A cancellation here leaves the IDs handled so far applied to the in-memory server,
            // but nothing is saved or logged.
            cancellationToken.ThrowIfCancellationRequested();
            // No name or URL is passed, so existing records keep theirs and new ones are named
            // "ASA Mod {id}".
            configured.Add(UpsertArkAscendedProjectRecord(server, normalizedId, null, null));
            AddProjectIdToArkLaunchArguments(server, normalizedId);
        }

        server.UpdatedAtUtc = DateTime.UtcNow;
        _repository.UpsertServer(server);
        await _repository.SaveAsync();

        _events.Add(server.Id, "Mods", $"Configured {configured.Count} ASA native mod project ID(s). ARK will download/update them on the next server start.");
        return configured;
    }

    private ServerMod UpsertArkAscendedProjectRecord(ServerInstance server, string normalizedId, string? displayName, string? sourceWebsiteUrl)
    {
        server.Mods ??= [];
        // Only project-ID records are matched. GetNativeProjectId lets an older record that has
        // just a CurseForge mod ID still match its numeric ID.
        var existing = server.Mods.FirstOrDefault(mod =>
            mod.SourceType == ModSourceType.ArkAscendedProjectId &&
            string.Equals(GetNativeProjectId(mod), normalizedId, StringComparison.OrdinalIgnoreCase));

        // Name priority: the given display name, then the existing name, then a default such as
        // "ASA Mod 927090".
        var name = !string.IsNullOrWhiteSpace(displayName)
            ? displayName.Trim()
            : !string.IsNullOrWhiteSpace(existing?.Name)
                ? existing.Name
                : $"ASA Mod {normalizedId}";

        // "-dev" IDs pass null, which never parses, so CurseForgeModId is 0. "927090" gives
        // 927090. A valid ID above 2147483647 also fails to parse and gives 0, while
        // NativeProjectId still holds the full text.
        int.TryParse(normalizedId.EndsWith("-dev", StringComparison.OrdinalIgnoreCase) ? null : normalizedId, out var numericModId);

        // The record keeps the existing Id, Version and website URL but is otherwise rebuilt.
        // InstalledPath stays empty because nothing is written to disk. The fresh InstalledAtUtc
        // puts it first in ListMods.
        var installed = new ServerMod
        {
            Id = existing?.Id ?? Guid.NewGuid().ToString("N"),
            Name = name,
            SourceType = ModSourceType.ArkAscendedProjectId,
            SourceFileName = string.Empty,
            Version = existing?.Version ?? string.Empty,
            CurseForgeModId = numericModId,
            CurseForgeFileId = 0,
            NativeProjectId = normalizedId,
            SourceWebsiteUrl = string.IsNullOrWhiteSpace(sourceWebsiteUrl) ? existing?.SourceWebsiteUrl ?? string.Empty : sourceWebsiteUrl.Trim(),
            InstalledPath = string.Empty,
            Enabled = true,
            RestartRequired = true,
            InstallMode = "ArkAscendedNativeProjectId",
            InstalledAtUtc = DateTime.UtcNow
        };

        if (existing is not null)
        {
            // The record is removed and re-added rather than edited, which moves it to the end of
            // server.Mods.
            server.Mods.Remove(existing);
        }

        server.Mods.Add(installed);
        return installed;
    }

    public async Task<ServerMod> InstallZipAsync(ServerInstance server, string zipPath, ModSourceType sourceType, CancellationToken cancellationToken = default, string? displayName = null, string? sourceFileName = null, bool enabled = true, string? version = null, int curseForgeModId = 0, int curseForgeFileId = 0, string? sourceWebsiteUrl = null)
    {
        // ASA servers are rejected before any file work; their mods go through the project-ID
        // methods.
        if (IsArkAscendedServer(server))
        {
            throw new InvalidOperationException(
                "ARK: Survival Ascended standard mods are configured by CurseForge Project ID, not by extracting mod ZIP files into the dedicated server. " +
                "Use the CurseForge browser's Add to ASA Server button or Add ASA Mod IDs. ARK will download/update the mod at server startup.");
        }

        if (string.IsNullOrWhiteSpace(server.InstallPath))
        {
            throw new InvalidOperationException("Server install path is not configured.");
        }

        if (!File.Exists(zipPath))
        {
            throw new FileNotFoundException("Mod ZIP was not found.", zipPath);
        }

        // Every check before this point and this profile lookup throw before the disk is touched.
        var profile = _profiles.Get(server.GameId) ?? throw new InvalidOperationException("Game profile not found.");
        var rule = GetInstallRule(profile, sourceType);
        // The rule's target path may hold placeholders. They are expanded, then the path is made
        // absolute, and a blank or malformed result throws.
        var targetPath = GetSafeFullPath(ExpandPath(rule.TargetPath, server), "mod target path");

        Directory.CreateDirectory(targetPath);

        // Path.GetFileName drops any folders, so a given name like "..\\x.zip" becomes "x.zip". A
        // blank sourceFileName falls back to the ZIP's own name.
        var resolvedSourceFileName = Path.GetFileName(string.IsNullOrWhiteSpace(sourceFileName) ? zipPath : sourceFileName);
        if (string.IsNullOrWhiteSpace(resolvedSourceFileName))
        {
            resolvedSourceFileName = "mod.zip";
        }

        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(resolvedSourceFileName);
        var modName = string.IsNullOrWhiteSpace(displayName) ? fileNameWithoutExtension : displayName.Trim();
        // The folder comes from the file name without its extension, with invalid characters
        // changed. ".zip" gives an empty name, so the folder becomes "Mod".
        var safeModFolder = SanitizeFolderName(fileNameWithoutExtension);
        // CopyFile places the archive itself in the target folder. Every other mode targets a
        // subfolder; modes other than ExtractZip throw only inside the task below, after the
        // target folder already exists.
        var finalInstallPath = rule.InstallMode.Equals("CopyFile", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(targetPath, resolvedSourceFileName)
            : Path.Combine(targetPath, safeModFolder);

        finalInstallPath = GetSafeFullPath(finalInstallPath, "mod install path");
        // This check blocks a final path that resolves outside the target folder.
        EnsurePathIsInside(targetPath, finalInstallPath, "Mod install path must remain inside the configured target folder.");

        await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (rule.InstallMode.Equals("CopyFile", StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(targetPath);
                File.Copy(zipPath, finalInstallPath, overwrite: true);
                return;
            }

            if (!rule.InstallMode.Equals("ExtractZip", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Unsupported mod install mode: " + rule.InstallMode);
            }

            // The old install folder is deleted first so files from an earlier version don't
            // remain next to the new ones. If extraction then throws, the folder is left partly
            // filled and no record is saved.
            SafeDeleteInstallPath(finalInstallPath, targetPath);
            Directory.CreateDirectory(finalInstallPath);
            ExtractZipSafely(zipPath, finalInstallPath, cancellationToken);
        }, cancellationToken);

        server.Mods ??= [];
        // A record is replaced when both CurseForge IDs are positive and match, or when it points
        // at the same install path. So reinstalling the same file, or reusing the same folder,
        // keeps the old record's Id.
        var existing = server.Mods.FirstOrDefault(mod =>
            (curseForgeModId > 0 && curseForgeFileId > 0 && mod.CurseForgeModId == curseForgeModId && mod.CurseForgeFileId == curseForgeFileId) ||
            PathsEqualSafe(mod.InstalledPath, finalInstallPath));

        // Unlike the ASA path, Version and website URL are not carried over from the replaced
        // record; null arguments become empty strings.
        var installed = new ServerMod
        {
            Id = existing?.Id ?? Guid.NewGuid().ToString("N"),
            Name = modName,
            SourceType = sourceType,
            SourceFileName = resolvedSourceFileName,
            Version = version?.Trim() ?? string.Empty,
            CurseForgeModId = curseForgeModId,
            CurseForgeFileId = curseForgeFileId,
            SourceWebsiteUrl = sourceWebsiteUrl?.Trim() ?? string.Empty,
            InstalledPath = finalInstallPath,
            Enabled = enabled,
            RestartRequired = rule.RestartRequired,
            InstallMode = rule.InstallMode,
            InstalledAtUtc = DateTime.UtcNow
        };

        if (existing is not null)
        {
            server.Mods.Remove(existing);
        }

        server.Mods.Add(installed);

        server.UpdatedAtUtc = DateTime.UtcNow;
        _repository.UpsertServer(server);
        await _repository.SaveAsync();

        var restartText = installed.RestartRequired ? " Restart required." : string.Empty;
        _events.Add(server.Id, "Mods", $"Installed mod: {installed.Name} to {installed.InstalledPath}.{restartText}");
        return installed;
    }

    /// <summary>
    /// The mod is found by Id, ignoring case, and a missing Id throws before anything changes.
    /// </summary>
    public async Task RemoveModRecordAsync(ServerInstance server, string modId, bool deleteFiles, CancellationToken cancellationToken = default)
    {
        server.Mods ??= [];
        var mod = server.Mods.FirstOrDefault(item => string.Equals(item.Id, modId, StringComparison.OrdinalIgnoreCase));
        if (mod is null)
        {
            throw new InvalidOperationException("Mod not found.");
        }

        // ASA project records have an empty InstalledPath, so they skip file deletion.
        if (deleteFiles && !string.IsNullOrWhiteSpace(mod.InstalledPath))
        {
            // A blank server InstallPath throws here, so deleteFiles fails before any file or
            // record is removed.
            var serverRoot = GetSafeFullPath(server.InstallPath, "server install path");
            var fullModPath = GetSafeFullPath(mod.InstalledPath, "mod install path");
            // Deletion is limited to the whole server install folder, which is wider than the
            // install rule's target folder.
            EnsurePathIsInside(serverRoot, fullModPath, "Refusing to delete mod files outside the server install folder.");

            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (Directory.Exists(fullModPath))
                {
                    Directory.Delete(fullModPath, recursive: true);
                }
                else if (File.Exists(fullModPath))
                {
                    File.Delete(fullModPath);
                }
            }, cancellationToken);
        }

        // Project-ID records also lose their ID from the "-mods=" argument; if it was the last
        // one, the argument is removed.
        if (mod.SourceType == ModSourceType.ArkAscendedProjectId)
        {
            var nativeId = GetNativeProjectId(mod);
            if (!string.IsNullOrWhiteSpace(nativeId))
            {
                RemoveProjectIdFromArkLaunchArguments(server, nativeId);
            }
        }

        // The record is removed only after file deletion succeeds. If deletion throws, the record
        // and launch arguments stay as they were.
        server.Mods.Remove(mod);
        server.UpdatedAtUtc = DateTime.UtcNow;
        _repository.UpsertServer(server);
        await _repository.SaveAsync();
        _events.Add(server.Id, "Mods", "Removed mod: " + mod.Name);
    }


    private static void EnsureArkAscended(ServerInstance server)
    {
        if (!IsArkAscendedServer(server))
        {
            throw new InvalidOperationException("Native CurseForge project-ID installation is only supported for ARK: Survival Ascended.");
        }
    }

    private static string NormalizeArkProjectId(string? projectId)
    {
        // Whitespace and then surrounding quotes are trimmed, so " '927090-DEV' " becomes
        // "927090-dev". A null ID is treated as empty and throws.
        var trimmed = (projectId ?? string.Empty).Trim().Trim('"', '\'');
        // Unlike ParseArkAscendedProjectIds, the whole string must be a single ID; "0", "" and
        // "1,2" all throw.
        var match = System.Text.RegularExpressions.Regex.Match(trimmed, "(?i)^([1-9][0-9]{0,11}(?:-dev)?)$");
        if (!match.Success)
        {
            throw new InvalidOperationException(
                $"'{projectId}' is not a valid ARK: Survival Ascended CurseForge project ID. " +
                "Use the numeric Project ID shown on the mod page, for example 927090.");
        }

        return match.Groups[1].Value.ToLowerInvariant();
    }

    /// <summary>
    /// The stored text is preferred. Otherwise a positive CurseForge mod ID is used as text, and
    /// otherwise an empty string, which RemoveModRecordAsync skips.
    /// </summary>
    private static string GetNativeProjectId(ServerMod mod)
    {
        if (!string.IsNullOrWhiteSpace(mod.NativeProjectId))
        {
            return mod.NativeProjectId.Trim();
        }

        return mod.CurseForgeModId > 0 ? mod.CurseForgeModId.ToString() : string.Empty;
    }

    /// <summary>
    /// All existing "-mods" arguments are merged, the new ID is added if absent, and one argument
    /// is written back. ["-log", "-mods=1", "-mods=2"] plus "3" becomes ["-log", "-mods=1,2,3"].
    /// </summary>
    private static void AddProjectIdToArkLaunchArguments(ServerInstance server, string projectId)
    {
        server.ExtraLaunchArguments ??= [];
        var ids = new List<string>();

        foreach (var argument in server.ExtraLaunchArguments)
        {
            if (!TryGetArkModsArgumentValue(argument, out var value))
            {
                continue;
            }

            foreach (var existingId in ParseArkAscendedProjectIds(value))
            {
                if (!ids.Contains(existingId, StringComparer.OrdinalIgnoreCase))
                {
                    ids.Add(existingId);
                }
            }
        }

        if (!ids.Contains(projectId, StringComparer.OrdinalIgnoreCase))
        {
            ids.Add(projectId);
        }

        SetArkModsArgument(server, ids);
    }

    /// <summary>
    /// The same merge as the add method, but the given ID is left out, ignoring case.
    /// </summary>
    private static void RemoveProjectIdFromArkLaunchArguments(ServerInstance server, string projectId)
    {
        server.ExtraLaunchArguments ??= [];
        var ids = new List<string>();

        foreach (var argument in server.ExtraLaunchArguments)
        {
            if (!TryGetArkModsArgumentValue(argument, out var value))
            {
                continue;
            }

            foreach (var existingId in ParseArkAscendedProjectIds(value))
            {
                if (!string.Equals(existingId, projectId, StringComparison.OrdinalIgnoreCase) &&
                    !ids.Contains(existingId, StringComparer.OrdinalIgnoreCase))
                {
                    ids.Add(existingId);
                }
            }
        }

        SetArkModsArgument(server, ids);
    }

    private static void SetArkModsArgument(ServerInstance server, IReadOnlyList<string> ids)
    {
        server.ExtraLaunchArguments ??= [];
        // The first "-mods" position is recorded before removal so the combined argument goes back
        // into the same slot.
        var firstModsArgumentIndex = server.ExtraLaunchArguments.FindIndex(argument => TryGetArkModsArgumentValue(argument, out _));
        server.ExtraLaunchArguments.RemoveAll(argument => TryGetArkModsArgumentValue(argument, out _));

        if (ids.Count == 0)
        {
            // With no IDs left, every "-mods" argument has been removed and none is written.
            return;
        }

        var modsArgument = "-mods=" + string.Join(",", ids);
        // Removal only takes items at or after the first "-mods" index, so when that index is 0 or
        // more it is still at most the new count.
        if (firstModsArgumentIndex >= 0 && firstModsArgumentIndex <= server.ExtraLaunchArguments.Count)
        {
            server.ExtraLaunchArguments.Insert(firstModsArgumentIndex, modsArgument);
        }
        else
        {
            server.ExtraLaunchArguments.Add(modsArgument);
        }
    }

    private static bool TryGetArkModsArgumentValue(string? argument, out string value)
    {
        value = string.Empty;
        if (string.IsNullOrWhiteSpace(argument))
        {
            return false;
        }

        var trimmed = argument.Trim();
        // Only the first '=' splits name from value. No '=', or '=' at position 0, means the
        // argument is not "-mods".
        var separatorIndex = trimmed.IndexOf('=');
        if (separatorIndex <= 0)
        {
            return false;
        }

        if (!trimmed[..separatorIndex].Trim().Equals("-mods", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The value is trimmed of whitespace and then quotes: "-MODS = \"1,2\"" gives "1,2", and
        // "-mods=" matches with an empty value.
        value = trimmed[(separatorIndex + 1)..].Trim().Trim('"', '\'');
        return true;
    }

    /// <summary>
    /// Used to match stored records. Blank or malformed stored paths compare as unequal instead of
    /// throwing. Case and a trailing separator are ignored.
    /// </summary>
    private static bool PathsEqualSafe(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        try
        {
            return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static GameModInstallRule GetInstallRule(GameProfile profile, ModSourceType sourceType)
    {
        var sourceName = sourceType.ToString();
        // Rules are looked up by the enum's name, ignoring case. With no matching rule, the
        // default extracts into "{installPath}\\Mods" and requires a restart.
        return profile.ModInstallRules.FirstOrDefault(rule => rule.SourceType.Equals(sourceName, StringComparison.OrdinalIgnoreCase))
            ?? new GameModInstallRule { SourceType = sourceName, InstallMode = "ExtractZip", TargetPath = "{installPath}\\Mods", RestartRequired = true };
    }

    /// <summary>
    /// Placeholders are replaced in this order: {installPath}, {serverName}, then each server
    /// setting as "{key}", all ignoring case, then %VAR% environment variables. So "%VAR%" text
    /// brought in by an earlier replacement also expands. Example: "{installPath}\\Mods" with
    /// InstallPath "D:\\Srv" becomes "D:\\Srv\\Mods".
    /// </summary>
    private static string ExpandPath(string path, ServerInstance server)
    {
        var expanded = path
            .Replace("{installPath}", server.InstallPath, StringComparison.OrdinalIgnoreCase)
            .Replace("{serverName}", server.Name, StringComparison.OrdinalIgnoreCase);

        foreach (var item in server.Settings)
        {
            expanded = expanded.Replace("{" + item.Key + "}", item.Value, StringComparison.OrdinalIgnoreCase);
        }

        return Environment.ExpandEnvironmentVariables(expanded);
    }

    private static void ExtractZipSafely(string zipPath, string destinationRoot, CancellationToken cancellationToken)
    {
        var fullDestination = AddTrailingSeparator(GetSafeFullPath(destinationRoot, "destination path"));
        using var archive = ZipFile.OpenRead(zipPath);

        // Each entry is checked before it is written. An entry like "../x.dll" throws partway
        // through, and entries already extracted stay on disk.
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrWhiteSpace(entry.FullName))
            {
                continue;
            }

            var destinationPath = GetSafeFullPath(Path.Combine(destinationRoot, entry.FullName), "archive entry path");
            EnsurePathIsInside(fullDestination, destinationPath, "The mod archive contains a file path that escapes the target folder.");

            // Entries whose names end in a slash or backslash are folders; they are created and
            // nothing is written to them.
            var isDirectory = entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal);
            if (isDirectory)
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            // Parent folders are created because an archive may list a file without listing its
            // folders.
            var parent = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // Overwriting means that when an archive repeats a name, the last entry wins.
            entry.ExtractToFile(destinationPath, overwrite: true);
        }
    }

    private static void SafeDeleteInstallPath(string installPath, string allowedParent)
    {
        var fullInstallPath = GetSafeFullPath(installPath, "mod install path");
        var fullParent = GetSafeFullPath(allowedParent, "mod target path");
        EnsurePathIsInside(fullParent, fullInstallPath, "Refusing to delete a mod folder outside the configured target folder.");
        // Containment alone allows the target folder itself, so this refuses to delete the whole
        // target folder or a drive root. If nothing exists at the path, nothing is deleted.
        if (PathsEqual(fullInstallPath, fullParent) || IsDriveRoot(fullInstallPath))
        {
            throw new InvalidOperationException("Refusing to delete an unsafe mod install path.");
        }

        if (Directory.Exists(fullInstallPath))
        {
            Directory.Delete(fullInstallPath, recursive: true);
        }
        else if (File.Exists(fullInstallPath))
        {
            File.Delete(fullInstallPath);
        }
    }

    /// <summary>
    /// Blank input throws with displayName in the message. Relative paths resolve against the
    /// process's current directory. Any error from Path.GetFullPath is wrapped in an exception that
    /// names the path.
    /// </summary>
    private static string GetSafeFullPath(string path, string displayName)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("The " + displayName + " is empty.");
        }

        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("The " + displayName + " is invalid: " + path, exception);
        }
    }

    /// <summary>
    /// The check compares normalized text, so ".." segments are already resolved but links are not
    /// followed. Equal paths count as inside.
    /// </summary>
    private static void EnsurePathIsInside(string parentPath, string childPath, string message)
    {
        var parent = GetSafeFullPath(parentPath, "parent path");
        var child = GetSafeFullPath(childPath, "child path");
        if (PathsEqual(parent, child))
        {
            return;
        }

        // The trailing separator stops "C:\\Mods2" from counting as inside "C:\\Mods".
        var parentWithSlash = AddTrailingSeparator(parent);
        if (!child.StartsWith(parentWithSlash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(message);
        }
    }

    private static string AddTrailingSeparator(string path)
    {
        return Path.EndsInDirectorySeparator(path)
            ? path
            : path + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Trailing separators and case are ignored, so "C:\\A\\" equals "c:\\a". Unlike
    /// PathsEqualSafe, blank or malformed input throws.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        return string.Equals(
            Path.TrimEndingDirectorySeparator(GetSafeFullPath(left, "path")),
            Path.TrimEndingDirectorySeparator(GetSafeFullPath(right, "path")),
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDriveRoot(string path)
    {
        var full = GetSafeFullPath(path, "path");
        var root = Path.GetPathRoot(full);
        // A path is a drive root when it equals its own root, such as "C:\\".
        return !string.IsNullOrWhiteSpace(root) && PathsEqual(full, root);
    }

    private static string SanitizeFolderName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        // Each character that is invalid in a file name on this platform becomes '_', so on
        // Windows "Cool:Mod" becomes "Cool_Mod".
        var safe = new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        safe = safe.Trim();
        // An empty or all-whitespace result falls back to "Mod".
        return string.IsNullOrWhiteSpace(safe) ? "Mod" : safe;
    }
}
