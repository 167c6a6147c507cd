/*
 * Checks a set of game profiles and returns one result per profile listing Error, Warning and Info
 * issues. ValidateAll first scans the whole set for game IDs and display names that repeat
 * ignoring case. It then sorts the profiles by display name and runs each through a fixed chain of
 * validators that all append to one shared result object through Add. Add drops an issue already
 * present with the same severity and a case-insensitively equal message. The checks cover required
 * fields, install provider and download source, SteamCMD commands, process mode, ports and
 * launch-template tokens, config paths, maps, mod sources and rules, backups and test settings.
 */
using System.Collections.Generic;
using System.Linq;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class GameProfileValidationService
{
    /// <summary>
    /// Materializes the input once so both duplicate scans and the per-profile pass see the same
    /// items. Results come back ordered by DisplayName with the default string comparer, not in
    /// input order.
    /// </summary>
    public IReadOnlyList<GameProfileValidationResult> ValidateAll(IEnumerable<GameProfile> profiles)
    {
        var all = profiles.ToList();
        // The duplicate sets must exist before any profile is validated, because
        // ValidateDuplicates only looks names up in them and cannot see the other profiles.
        var duplicateGameIds = FindDuplicates(all, profile => profile.GameId);
        var duplicateDisplayNames = FindDuplicates(all, profile => profile.DisplayName);

        return all
            .OrderBy(profile => profile.DisplayName)
            .Select(profile => ValidateProfile(profile, duplicateGameIds, duplicateDisplayNames))
            .ToList();
    }

    /// <summary>
    /// Returns the selected values that occur more than once ignoring case, and skips null or blank
    /// values. For "ark", "ARK" and "rust" the result is {"ark"}, using the first-seen spelling as
    /// the group key. Because the set also uses OrdinalIgnoreCase, a later lookup of "ARK" still
    /// hits.
    /// </summary>
    private static HashSet<string> FindDuplicates(IEnumerable<GameProfile> profiles, Func<GameProfile, string> selector)
    {
        return profiles
            .Select(selector)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Issues appear in the result in the order these validators run, since each one appends
    /// through Add. Validators keep running after an Error, so one profile can collect many issues.
    /// </summary>
    private static GameProfileValidationResult ValidateProfile(
        GameProfile profile,
        HashSet<string> duplicateGameIds,
        HashSet<string> duplicateDisplayNames)
    {
        var result = new GameProfileValidationResult
        {
            GameId = profile.GameId,
            DisplayName = profile.DisplayName
        };

        ValidateRequiredFields(profile, result);
        ValidateDuplicates(profile, result, duplicateGameIds, duplicateDisplayNames);
        ValidateInstallProvider(profile, result);
        ValidateSteamCmd(profile, result);
        ValidateProcessMode(profile, result);
        ValidatePorts(profile, result);
        ValidateConfigurationPaths(profile, result);
        ValidateMaps(profile, result);
        ValidateCurseForge(profile, result);
        ValidateWorkshop(profile, result);
        ValidateModInstallRules(profile, result);
        ValidateBackupPaths(profile, result);
        ValidateTestCapabilities(profile, result);

        return result;
    }

    private static void ValidateRequiredFields(GameProfile profile, GameProfileValidationResult result)
    {
        if (string.IsNullOrWhiteSpace(profile.GameId))
        {
            Add(result, GameProfileValidationSeverity.Error, "Missing game ID");
        }
        else
        {
            // A space also fails the character check below, so a game ID such as "my game" gets
            // both warnings. char.IsLetterOrDigit accepts non-ASCII letters, so accented IDs pass
            // without a warning.
            if (profile.GameId.Any(char.IsWhiteSpace))
            {
                Add(result, GameProfileValidationSeverity.Warning, "Game ID should not contain spaces");
            }

            if (profile.GameId.Any(character => !char.IsLetterOrDigit(character) && character != '-' && character != '.' && character != '_'))
            {
                Add(result, GameProfileValidationSeverity.Warning, "Game ID contains unusual characters");
            }
        }

        if (string.IsNullOrWhiteSpace(profile.DisplayName))
        {
            Add(result, GameProfileValidationSeverity.Error, "Missing display name");
        }

        // The Steam App ID is required only when GameInstallProvider.IsSteamCmd says so, and zero
        // or a negative value counts as missing.
        if (GameInstallProvider.IsSteamCmd(profile) && profile.SteamAppId <= 0)
        {
            Add(result, GameProfileValidationSeverity.Error, "Missing Steam App ID");
        }

        if (string.IsNullOrWhiteSpace(profile.ServerExecutable))
        {
            Add(result, GameProfileValidationSeverity.Error, "Missing server executable");
        }

        if (string.IsNullOrWhiteSpace(profile.WorkingDirectory))
        {
            Add(result, GameProfileValidationSeverity.Warning, "Missing working directory");
        }
    }

    private static void ValidateDuplicates(
        GameProfile profile,
        GameProfileValidationResult result,
        HashSet<string> duplicateGameIds,
        HashSet<string> duplicateDisplayNames)
    {
        // Blank values were left out of the duplicate sets and already produced a "Missing" error,
        // so they are skipped here. A repeated game ID is an Error, while a repeated display name
        // is only a Warning.
        if (!string.IsNullOrWhiteSpace(profile.GameId) && duplicateGameIds.Contains(profile.GameId))
        {
            Add(result, GameProfileValidationSeverity.Error, "Duplicate game ID");
        }

        if (!string.IsNullOrWhiteSpace(profile.DisplayName) && duplicateDisplayNames.Contains(profile.DisplayName))
        {
            Add(result, GameProfileValidationSeverity.Warning, "Duplicate display name");
        }
    }

    private static void ValidateInstallProvider(GameProfile profile, GameProfileValidationResult result)
    {
        // An unrecognized provider returns early, so the source, Steam App ID and Minecraft checks
        // never run against it. The message shows the raw value the profile holds, not the
        // normalized one.
        var provider = GameInstallProvider.Normalize(profile.InstallProvider);
        if (!GameInstallProvider.AllProviders.Contains(provider, StringComparer.OrdinalIgnoreCase))
        {
            Add(result, GameProfileValidationSeverity.Error, "Unknown install provider: " + profile.InstallProvider);
            return;
        }

        // A Steam App ID on a non-SteamCmd provider is only reported as Info, because it has no
        // effect there.
        if (!provider.Equals("SteamCmd", StringComparison.OrdinalIgnoreCase) && profile.SteamAppId > 0)
        {
            Add(result, GameProfileValidationSeverity.Info,
                $"Steam App ID {profile.SteamAppId} is ignored by install provider {provider}");
        }

        ValidateExternalSource(profile, provider, result);

        if (provider.Equals("MinecraftJava", StringComparison.OrdinalIgnoreCase) &&
            !profile.ExecutableFromPath)
        {
            Add(result, GameProfileValidationSeverity.Warning,
                "Minecraft Java profiles normally resolve java.exe from JAVA_HOME or PATH");
        }
    }

    private static void ValidateExternalSource(GameProfile profile, string provider, GameProfileValidationResult result)
    {
        var source = profile.InstallSource;
        if (provider.Equals("DirectDownload", StringComparison.OrdinalIgnoreCase))
        {
            if (source is null || string.IsNullOrWhiteSpace(source.Url))
            {
                Add(result, GameProfileValidationSeverity.Error,
                    "DirectDownload profiles require installSource.url");
            }
            else if (!source.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Add(result, GameProfileValidationSeverity.Error,
                    "installSource.url must use https://");
            }
        }

        if (provider.Equals("GitHubRelease", StringComparison.OrdinalIgnoreCase))
        {
            // A null GitHubRepo becomes an empty string, so the regex runs on a non-null input and
            // fails. The pattern needs exactly one slash between two non-empty runs of letters,
            // digits, '_', '.' or '-': "owner/repo" passes, while "owner" and "owner/repo/extra"
            // fail.
            if (source is null || !System.Text.RegularExpressions.Regex.IsMatch(
                    source.GitHubRepo ?? string.Empty, @"^[A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+$"))
            {
                Add(result, GameProfileValidationSeverity.Error,
                    "GitHubRelease profiles require installSource.gitHubRepo as owner/repo");
            }
            // This warning is raised only when a source exists. A null source has already produced
            // the Error above.
            if (source is not null && string.IsNullOrWhiteSpace(source.AssetPattern))
            {
                Add(result, GameProfileValidationSeverity.Warning,
                    "GitHubRelease without installSource.assetPattern uses the first release asset");
            }
        }

        // A hash is checked for any provider whenever one is set. It is trimmed first, so
        // surrounding whitespace is tolerated, and it must be exactly 64 hex digits, which is a
        // SHA-256 digest in hex.
        if (source is not null && !string.IsNullOrWhiteSpace(source.Sha256) &&
            !System.Text.RegularExpressions.Regex.IsMatch(source.Sha256.Trim(), @"^[0-9A-Fa-f]{64}$"))
        {
            Add(result, GameProfileValidationSeverity.Error,
                "installSource.sha256 must be 64 hex characters");
        }

        // These provider names are compared with == and exact case, unlike the ignore-case checks
        // above.
        if ((provider == "DirectDownload" || provider == "GitHubRelease") &&
            (source is null || string.IsNullOrWhiteSpace(source.Sha256)))
        {
            Add(result, GameProfileValidationSeverity.Info,
                "No installSource.sha256 set; downloads are verified by HTTPS only");
        }
    }

    private static void ValidateSteamCmd(GameProfile profile, GameProfileValidationResult result)
    {
        // For other providers, pre-update commands only earn a warning and the pass count is not
        // checked at all.
        if (!GameInstallProvider.IsSteamCmd(profile))
        {
            if (profile.SteamCmdPreUpdateCommands.Count > 0)
            {
                Add(result, GameProfileValidationSeverity.Warning,
                    "SteamCMD pre-update commands are ignored by this install provider");
            }
            return;
        }

        // The pass count is accepted from 1 to 5 inclusive.
        if (profile.SteamCmdUpdatePasses is < 1 or > 5)
        {
            Add(result, GameProfileValidationSeverity.Error,
                "SteamCMD update passes must be between 1 and 5");
        }

        foreach (var command in profile.SteamCmdPreUpdateCommands)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                Add(result, GameProfileValidationSeverity.Warning, "Empty SteamCMD pre-update command");
                continue;
            }
            var trimmed = command.Trim();
            // A command without a leading '+' gets this warning and also fails the next check. For
            // example, "app_set_config 90 mod x" yields both a warning and an Error.
            if (!trimmed.StartsWith('+'))
            {
                Add(result, GameProfileValidationSeverity.Warning,
                    "SteamCMD command should begin with '+': " + trimmed);
            }
            // Only commands that start with "+app_set_config " (including the trailing space) and
            // contain no newline, carriage return or double quote are accepted. Any other command
            // is an Error.
            if (!trimmed.StartsWith("+app_set_config ", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Contains('\n') || trimmed.Contains('\r') || trimmed.Contains('"'))
            {
                Add(result, GameProfileValidationSeverity.Error,
                    "Unsupported SteamCMD pre-update command: " + trimmed);
            }
        }
    }

    private static void ValidateProcessMode(GameProfile profile, GameProfileValidationResult result)
    {
        // Only "Captured" and "ConsoleWindow" are accepted, ignoring case. The startup wait check
        // below runs whatever the mode is.
        if (!profile.ProcessMode.Equals("Captured", StringComparison.OrdinalIgnoreCase) &&
            !profile.ProcessMode.Equals("ConsoleWindow", StringComparison.OrdinalIgnoreCase))
        {
            Add(result, GameProfileValidationSeverity.Error, "Unknown process mode: " + profile.ProcessMode);
        }

        if (profile.TestStartupWaitSeconds is < 0 or > 300)
        {
            Add(result, GameProfileValidationSeverity.Error, "Test startup wait must be between 0 and 300 seconds");
        }
    }

    private static void ValidatePorts(GameProfile profile, GameProfileValidationResult result)
    {
        // Duplicate port keys are collected before the loop, so every entry that shares a key can
        // be flagged. Add then collapses the repeated message, so each duplicate key is reported
        // once.
        var duplicateKeys = profile.DefaultPorts
            .Where(port => !string.IsNullOrWhiteSpace(port.Key))
            .GroupBy(port => port.Key, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var port in profile.DefaultPorts)
        {
            if (string.IsNullOrWhiteSpace(port.Key))
            {
                Add(result, GameProfileValidationSeverity.Error, "Port definition missing key");
            }
            else if (duplicateKeys.Contains(port.Key))
            {
                Add(result, GameProfileValidationSeverity.Error, "Duplicate port key: " + port.Key);
            }

            // The range is 1 to 65535 inclusive, so a port of 0 is an Error.
            if (port.Port is < 1 or > 65535)
            {
                Add(result, GameProfileValidationSeverity.Error, "Port is outside 1-65535: " + port.Key);
            }

            if (!port.Protocol.Equals("TCP", StringComparison.OrdinalIgnoreCase) &&
                !port.Protocol.Equals("UDP", StringComparison.OrdinalIgnoreCase))
            {
                Add(result, GameProfileValidationSeverity.Error, "Unsupported protocol for " + port.Key + ": " + port.Protocol);
            }
        }

        // Only tokens ending in "Port" are checked, so a placeholder such as {installPath} is
        // ignored. For "-port {gamePort} -q {queryPort}" with only gamePort defined, {queryPort}
        // gets the warning.
        foreach (var token in ExtractTokens(profile.LaunchTemplate))
        {
            if (token.EndsWith("Port", StringComparison.OrdinalIgnoreCase) &&
                !profile.DefaultPorts.Any(port => port.Key.Equals(token, StringComparison.OrdinalIgnoreCase)))
            {
                Add(result, GameProfileValidationSeverity.Warning, "Launch template uses undefined port token: {" + token + "}");
            }
        }
    }

    private static void ValidateConfigurationPaths(GameProfile profile, GameProfileValidationResult result)
    {
        foreach (var configFile in profile.ConfigFiles)
        {
            ValidateManagedPath(configFile.Path, "Config file '" + configFile.Name + "'", result);
        }

        foreach (var template in profile.ConfigTemplates)
        {
            ValidateManagedPath(template.FilePath, "Config template '" + template.DisplayName + "'", result);

            // Fields are grouped by section and key joined with "\0", so ("a","bc") and ("ab","c")
            // do not collide. The same key may appear in different sections. Distinct reports a
            // key once even when it repeats in several sections.
            var duplicateKeys = template.Fields
                .Where(field => !string.IsNullOrWhiteSpace(field.Key))
                .GroupBy(field => field.Section + "\0" + field.Key, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() > 1)
                .Select(group => group.First().Key)
                .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var key in duplicateKeys)
            {
                Add(result, GameProfileValidationSeverity.Warning, "Duplicate config field key: " + key);
            }
        }
    }

    /// <summary>
    /// A blank path gets a warning and stops the check. Otherwise {installPath} becomes a plain
    /// segment and the path is split on both slash kinds. "{installPath}/../x.ini" becomes
    /// "install", "..", "x.ini" and is an Error, while a segment such as "..x" passes.
    /// </summary>
    private static void ValidateManagedPath(string path, string label, GameProfileValidationResult result)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            Add(result, GameProfileValidationSeverity.Warning, label + " has no path");
            return;
        }

        var normalized = path.Replace("{installPath}", "install", StringComparison.OrdinalIgnoreCase);
        if (normalized.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).Any(part => part == ".."))
        {
            Add(result, GameProfileValidationSeverity.Error, label + " contains a parent-directory traversal");
        }
    }

    private static void ValidateMaps(GameProfile profile, GameProfileValidationResult result)
    {
        // A profile with no maps only gets an Info and skips all per-map checks.
        if (profile.Maps.Count == 0)
        {
            Add(result, GameProfileValidationSeverity.Info, "No map presets");
            return;
        }

        var duplicateIds = profile.Maps
            .Where(map => !string.IsNullOrWhiteSpace(map.Id))
            .GroupBy(map => map.Id, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var map in profile.Maps)
        {
            if (string.IsNullOrWhiteSpace(map.Id))
            {
                Add(result, GameProfileValidationSeverity.Warning, "Map preset missing ID");
            }
            else if (duplicateIds.Contains(map.Id))
            {
                Add(result, GameProfileValidationSeverity.Warning, "Duplicate map ID: " + map.Id);
            }

            if (string.IsNullOrWhiteSpace(map.DisplayName))
            {
                Add(result, GameProfileValidationSeverity.Warning, "Map preset missing display name");
            }

            // A Workshop item ID, when set, must parse as a long. Every map problem is only a
            // Warning.
            if (!string.IsNullOrWhiteSpace(map.WorkshopItemId) && !long.TryParse(map.WorkshopItemId, out _))
            {
                Add(result, GameProfileValidationSeverity.Warning, "Map Workshop ID should be numeric: " + map.DisplayName);
            }
        }
    }

    private static void ValidateCurseForge(GameProfile profile, GameProfileValidationResult result)
    {
        // An enabled CurseForge flag without an ID is a Warning. An ID with the flag off is only
        // Info.
        if (profile.SupportsCurseForgeMods && profile.CurseForgeGameId <= 0)
        {
            Add(result, GameProfileValidationSeverity.Warning,
                "CurseForge support is enabled but no CurseForge game ID is configured");
        }

        if (!profile.SupportsCurseForgeMods && profile.CurseForgeGameId > 0)
        {
            Add(result, GameProfileValidationSeverity.Info,
                "CurseForge game ID is present but CurseForge support is disabled");
        }
    }

    private static void ValidateWorkshop(GameProfile profile, GameProfileValidationResult result)
    {
        // The Workshop flag and App ID are checked the same way as CurseForge: enabled without an
        // ID is a Warning, and an ID with support off is Info.
        if (profile.SupportsWorkshopMods && profile.WorkshopAppId <= 0)
        {
            Add(result, GameProfileValidationSeverity.Warning,
                "Steam Workshop support is enabled but no Workshop App ID is configured");
        }

        if (!profile.SupportsWorkshopMods && profile.WorkshopAppId > 0)
        {
            Add(result, GameProfileValidationSeverity.Info,
                "Workshop App ID is present but Workshop support is disabled");
        }
    }

    private static void ValidateModInstallRules(GameProfile profile, GameProfileValidationResult result)
    {
        // Every mod-rule problem is a Warning, so it never raises the result to Error level.
        foreach (var rule in profile.ModInstallRules)
        {
            if (string.IsNullOrWhiteSpace(rule.SourceType))
            {
                Add(result, GameProfileValidationSeverity.Warning, "Mod rule missing source type");
            }

            if (string.IsNullOrWhiteSpace(rule.InstallMode))
            {
                Add(result, GameProfileValidationSeverity.Warning, "Mod rule missing install mode");
            }
            else if (!rule.InstallMode.Equals("ExtractZip", StringComparison.OrdinalIgnoreCase) &&
                     !rule.InstallMode.Equals("CopyFile", StringComparison.OrdinalIgnoreCase))
            {
                Add(result, GameProfileValidationSeverity.Warning, "Unknown mod install mode: " + rule.InstallMode);
            }

            if (string.IsNullOrWhiteSpace(rule.TargetPath))
            {
                Add(result, GameProfileValidationSeverity.Warning, "Mod rule missing target path");
            }
            else if (!rule.TargetPath.Contains("{installPath}", StringComparison.OrdinalIgnoreCase)
                     && !Path.IsPathRooted(rule.TargetPath))
            {
                Add(result, GameProfileValidationSeverity.Warning,
                    "Mod target path should use {installPath} or be absolute");
            }
        }
    }

    private static void ValidateBackupPaths(GameProfile profile, GameProfileValidationResult result)
    {
        if (profile.BackupPaths.Count == 0)
        {
            Add(result, GameProfileValidationSeverity.Info, "No backup paths configured");
            return;
        }

        // Only blank entries are flagged. The backup paths are not checked for parent-directory
        // traversal the way ValidateManagedPath checks config paths.
        foreach (var path in profile.BackupPaths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                Add(result, GameProfileValidationSeverity.Warning, "Empty backup path");
            }
        }
    }

    private static void ValidateTestCapabilities(GameProfile profile, GameProfileValidationResult result)
    {
        // RCON testing expects a port entry whose key is "rconPort", ignoring case.
        if (profile.SupportsRconTest && !profile.DefaultPorts.Any(port => port.Key.Equals("rconPort", StringComparison.OrdinalIgnoreCase)))
        {
            Add(result, GameProfileValidationSeverity.Info, "RCON test is enabled but no rconPort is defined");
        }

        if (profile.ProcessMode.Equals("ConsoleWindow", StringComparison.OrdinalIgnoreCase) &&
            profile.TestSuccessLogMarkers.Count > 0)
        {
            Add(result, GameProfileValidationSeverity.Info, "Console-window mode cannot capture test success markers");
        }
    }

    /// <summary>
    /// This is a lazy iterator that scans left to right for '{' followed by the next '}', trims the
    /// inner text and skips empty tokens. An unclosed '{' ends the scan. "{ gamePort }x{}" yields
    /// only "gamePort", and "{a{b}" yields "a{b".
    /// </summary>
    private static IEnumerable<string> ExtractTokens(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        var currentIndex = 0;
        while (currentIndex < text.Length)
        {
            var start = text.IndexOf('{', currentIndex);
            if (start < 0)
            {
                yield break;
            }

            var end = text.IndexOf('}', start + 1);
            if (end < 0)
            {
                yield break;
            }

            var token = text[(start + 1)..end].Trim();
            if (token.Length > 0)
            {
                yield return token;
            }

            currentIndex = end + 1;
        }
    }

    private static void Add(GameProfileValidationResult result, GameProfileValidationSeverity severity, string message)
    {
        // An issue with the same severity and a case-insensitively equal message is dropped. This
        // keeps per-item checks, such as duplicate keys reported once per entry, from listing the
        // same finding twice.
        if (result.Issues.Any(issue => issue.Severity == severity &&
                                       issue.Message.Equals(message, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        result.Issues.Add(new GameProfileValidationIssue
        {
            Severity = severity,
            Message = message
        });
    }
}
