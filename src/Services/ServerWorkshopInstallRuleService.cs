/*
 * Installs a server's downloaded Workshop items into the game's folders according to a list of
 * rules. GetRules reads the server's saved rule file, or else derives one copy or link rule from
 * its game profile. ApplyEnabledModsAsync splits the server's mods into enabled and disabled id
 * lists and passes each rule to Apply. Apply copies or links item folders, copies item contents,
 * writes an id file or rewrites one launch argument. Expand builds target paths from placeholders
 * and the server's settings. Only launch-argument changes alter the server record, and only then
 * is it saved.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Places a server's downloaded Workshop items where the game reads them, by the server's install
/// rules (&lt;data&gt;/workshop-mods/&lt;server-id&gt;/install-rules.json), or, when it has none, by its
/// profile's WorkshopModPath and WorkshopModInstallMode. Copies and links of disabled items are
/// removed; id files and launch arguments list the enabled items only.
/// </summary>
public sealed class ServerWorkshopInstallRuleService
{
    /// <summary>
    /// Web naming defaults, with enums read and written by name.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly AppHost _host;
    private readonly ServerWorkshopModService _workshop;

    public ServerWorkshopInstallRuleService(AppHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // A separate mod service over the same host supplies the app id, the mod list and the item
        // folders.
        _workshop = new ServerWorkshopModService(host);
    }

    /// <summary>
    /// Lives in the server's own Workshop directory given by ServerDir.
    /// </summary>
    private string RulesPath(ServerInstance server) => Path.Combine(ServerWorkshopModService.ServerDir(_host, server), "install-rules.json");

    /// <summary>The server's saved rules, else the one its profile implies (none when the profile names no Workshop mod path).</summary>
    public List<WorkshopModInstallRule> GetRules(ServerInstance server)
    {
        var path = RulesPath(server);
        // A saved file always wins, even when it holds an empty list, which then means no rules
        // apply.
        if (File.Exists(path))
            return JsonSerializer.Deserialize<List<WorkshopModInstallRule>>(File.ReadAllText(path), JsonOptions) ?? new List<WorkshopModInstallRule>();

        var profile = _host.Profiles.Get(server.GameId);
        if (profile is null || string.IsNullOrWhiteSpace(profile.WorkshopModPath))
            return new List<WorkshopModInstallRule>();
        // The mode is trimmed and lowercased first. "link" gives a link rule, and "copycontents"
        // or "contents" copies contents. Anything else, including null or empty, copies item
        // folders.
        var type = profile.WorkshopModInstallMode?.Trim().ToLowerInvariant() switch
        {
            "link" => WorkshopModInstallRuleType.LinkWorkshopItemFolder,
            "copycontents" or "contents" => WorkshopModInstallRuleType.CopyWorkshopItemContents,
            _ => WorkshopModInstallRuleType.CopyWorkshopItemFolder
        };
        // The profile path is made relative to the install path through the placeholder; Expand
        // later turns the backslash into the platform separator.
        return new List<WorkshopModInstallRule> { new() { Type = type, TargetPath = "{installPath}\\" + profile.WorkshopModPath.Trim() } };
    }

    public Task SaveRulesAsync(ServerInstance server, List<WorkshopModInstallRule> rules)
    {
        var path = RulesPath(server);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(rules, JsonOptions));
        return Task.CompletedTask;
    }

    /// <summary>Applies every rule; a rule that fails is counted and the others still run.</summary>
    public async Task<WorkshopModInstallResult> ApplyEnabledModsAsync(ServerInstance server, Action<string>? log, CancellationToken cancellationToken)
    {
        var rules = GetRules(server);
        var appId = _workshop.GetWorkshopAppId(server);
        // Mods whose trimmed id is not a whole number are ignored by every rule; a null id fails
        // the parse.
        var mods = _workshop.GetMods(server).Where(mod => ulong.TryParse(mod.WorkshopId?.Trim(), out _)).ToList();
        var enabled = mods.Where(mod => mod.Enabled).Select(mod => mod.WorkshopId.Trim()).Distinct().ToList();
        // An id that is enabled on one entry and disabled on another counts as enabled, so its
        // install is kept. For example, enabled [A] with disabled entries A and B gives disabled
        // [B].
        var disabled = mods.Where(mod => !mod.Enabled).Select(mod => mod.WorkshopId.Trim()).Except(enabled).Distinct().ToList();
        // No rules counts as success, with nothing touched.
        if (rules.Count == 0)
        {
            log?.Invoke("No Workshop install rules apply to this server.");
            return new WorkshopModInstallResult { Success = true };
        }

        var failed = 0;
        var serverChanged = false;
        foreach (var rule in rules)
        {
            // Cancellation is checked between rules, and the catch filter lets it propagate
            // instead of counting a failure.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The |= means one launch-argument change marks the server for saving, even if
                // later rules fail.
                serverChanged |= Apply(server, rule, appId, enabled, disabled, cancellationToken);
                log?.Invoke($"{rule.Type}: applied to {enabled.Count} enabled item(s).");
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                failed++;
                log?.Invoke($"{rule.Type} failed: {error.Message}");
                _host.Events.Add(server.Id, ServerWorkshopModService.EventType, $"Install rule {rule.Type} failed: {error.Message}", "Warning");
            }
        }

        // Saves only while the server still exists in the repository, so a removed server is not
        // re-added.
        if (serverChanged && _host.Repository.GetServer(server.Id) is not null)
        {
            _host.Repository.UpsertServer(server);
            await _host.Repository.SaveAsync().ConfigureAwait(false);
        }
        return new WorkshopModInstallResult { Success = failed == 0, FailedRuleCount = failed };
    }

    /// <summary>Returns true when the server record itself changed (its launch arguments).</summary>
    private static bool Apply(ServerInstance server, WorkshopModInstallRule rule, string appId, List<string> enabled, List<string> disabled, CancellationToken cancellationToken)
    {
        // The separator defaults to a comma, and ids keep their enabled order; for example, 111
        // and 222 give "111,222".
        var ids = string.Join(rule.Separator ?? ",", enabled);
        switch (rule.Type)
        {
            case WorkshopModInstallRuleType.CopyWorkshopItemFolder:
            case WorkshopModInstallRuleType.LinkWorkshopItemFolder:
                // Installs of disabled items are removed first. Only the folder rules do this;
                // contents copies are never removed.
                foreach (var id in disabled)
                    RemoveFolderOrLink(ItemTarget(server, rule, appId, id));
                foreach (var id in enabled)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var source = DownloadedItem(server, appId, id);
                    var target = ItemTarget(server, rule, appId, id);
                    // Clearing the target first makes each copy fresh rather than merged, and lets
                    // a link replace a folder or a folder replace a link.
                    RemoveFolderOrLink(target);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // DownloadedItem throws for an item that was not downloaded. That fails the
                    // whole rule, and the items after it are not installed.
                    if (rule.Type == WorkshopModInstallRuleType.LinkWorkshopItemFolder) CreateLink(target, source);
                    else CopyDirectory(source, target, cancellationToken);
                }
                return false;

            // Contents are merged into the target, overwriting files with the same name. The path
            // is expanded per id, so {workshopId} can separate the items.
            case WorkshopModInstallRuleType.CopyWorkshopItemContents:
                foreach (var id in enabled)
                    CopyDirectory(DownloadedItem(server, appId, id), Expand(rule.TargetPath, server, appId, id), cancellationToken);
                return false;

            case WorkshopModInstallRuleType.WriteEnabledModIdsFile:
            {
                // No single item applies here, so {workshopId} expands to nothing.
                var path = Expand(rule.TargetPath, server, appId, string.Empty);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Without a Value, the file is rewritten to hold only the enabled ids, one per
                // line.
                if (string.IsNullOrWhiteSpace(rule.Value))
                {
                    File.WriteAllLines(path, enabled);
                    return false;
                }
                // The file's line that starts like Value is replaced; without one, the line is added.
                var line = rule.Value.Replace("{modIds}", ids);
                // For example, Value "mods={modIds}" with enabled 111 and 222 gives the line
                // "mods=111,222" and the prefix "mods=".
                var prefix = Prefix(rule.Value);
                var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                // Matching ignores leading whitespace and case, and only the first matching line
                // is replaced.
                var index = lines.FindIndex(existing => existing.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                if (index >= 0) lines[index] = line;
                else lines.Add(line);
                File.WriteAllLines(path, lines);
                return false;
            }

            case WorkshopModInstallRuleType.EnsureLaunchArgument:
            {
                if (string.IsNullOrWhiteSpace(rule.Value)) throw new InvalidOperationException("The launch-argument rule has no argument.");
                var prefix = Prefix(rule.Value);
                var before = string.Join("\n", server.ExtraLaunchArguments);
                // Every argument that starts with the prefix is removed, so repeated runs leave at
                // most one.
                server.ExtraLaunchArguments.RemoveAll(argument => argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                // With nothing enabled the argument is left out rather than passed empty.
                if (enabled.Count > 0 || !rule.Value.Contains("{modIds}"))
                    server.ExtraLaunchArguments.Add(rule.Value.Replace("{modIds}", ids));
                // Compares content and order; re-adding an argument reports no change only if it
                // was already last.
                return before != string.Join("\n", server.ExtraLaunchArguments);
            }

            default:
                throw new InvalidOperationException("Unknown install rule type " + rule.Type + ".");
        }
    }

    /// <summary>The text before {modIds}, or up to and with the first '=' when there is no placeholder.</summary>
    private static string Prefix(string value)
    {
        // For example, "+mods {modIds}" gives "+mods ", "-port=7777" gives "-port=", and
        // "-nosteam" is returned whole.
        var index = value.IndexOf("{modIds}", StringComparison.Ordinal);
        if (index >= 0) return value.Substring(0, index);
        var equals = value.IndexOf('=');
        return equals >= 0 ? value.Substring(0, equals + 1) : value;
    }

    private static string DownloadedItem(ServerInstance server, string appId, string id)
    {
        // The folder path comes from the mod service; only its existence is checked here.
        var folder = ServerWorkshopModService.ItemFolder(server, appId, id);
        if (!Directory.Exists(folder))
            throw new InvalidOperationException($"Workshop item {id} has not been downloaded yet.");
        return folder;
    }

    /// <summary>TargetPath names the item's own folder when it holds {workshopId}; otherwise the item goes in a folder of its id under it.</summary>
    private static string ItemTarget(ServerInstance server, WorkshopModInstallRule rule, string appId, string id)
    {
        var target = Expand(rule.TargetPath, server, appId, id);
        // For example, TargetPath "{installPath}\mods" with id 123 gives <install>/mods/123, while
        // "{installPath}\mods\@{workshopId}" gives <install>/mods/@123.
        return rule.TargetPath.IndexOf("{workshopId}", StringComparison.OrdinalIgnoreCase) >= 0 ? target : Path.Combine(target, id);
    }

    private static string Expand(string template, ServerInstance server, string appId, string workshopId)
    {
        // An empty target path throws, which fails the rule.
        if (string.IsNullOrWhiteSpace(template)) throw new InvalidOperationException("The install rule has no target path.");
        var expanded = template
            .Replace("{installPath}", server.InstallPath, StringComparison.OrdinalIgnoreCase)
            .Replace("{serverName}", server.Name, StringComparison.OrdinalIgnoreCase)
            .Replace("{appId}", appId, StringComparison.OrdinalIgnoreCase)
            .Replace("{workshopId}", workshopId, StringComparison.OrdinalIgnoreCase);
        // Built-in placeholders are replaced first, so a setting with the key serverName cannot
        // override {serverName}. Any other setting key works as a placeholder.
        foreach (var item in server.Settings)
            expanded = expanded.Replace("{" + item.Key + "}", item.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        // Both slash kinds become the platform separator, so rules written with backslashes also
        // work off Windows.
        expanded = expanded.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        // A relative result is placed under the install path, and GetFullPath resolves any ".."
        // segments.
        return Path.GetFullPath(Path.IsPathRooted(expanded) ? expanded : Path.Combine(server.InstallPath, expanded));
    }

    private static void CopyDirectory(string source, string target, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(target);
        // Directories are created first so empty folders are copied too; each relative path comes
        // from cutting off the source prefix.
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(target, directory.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Existing files are overwritten, and cancellation is checked before each file.
            File.Copy(file, Path.Combine(target, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar)), overwrite: true);
        }
    }

    /// <summary>A link is removed without touching what it points at; a copied folder is deleted.</summary>
    private static void RemoveFolderOrLink(string path)
    {
        // Nothing exists at the path, so there is nothing to remove.
        if (!Directory.Exists(path) && !File.Exists(path)) return;
        // A reparse point marks a junction or link. A non-recursive directory delete on Windows,
        // or a file delete elsewhere, removes only the link entry.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) Directory.Delete(path);
            else File.Delete(path);
            return;
        }
        // A real folder is deleted with all of its contents.
        Directory.Delete(path, recursive: true);
    }

    /// <summary>A directory junction on Windows (no admin right needed), a symbolic link elsewhere.</summary>
    private static void CreateLink(string link, string target)
    {
        var windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        // The argument order differs: mklink takes the link and then the target, while ln -s takes
        // the target and then the link.
        var start = windows
            ? new ProcessStartInfo("cmd.exe", $"/c mklink /J \"{link}\" \"{target}\"")
            : new ProcessStartInfo("ln", $"-s \"{target}\" \"{link}\"");
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        using var process = Process.Start(start)!;
        // Standard error is read to the end before waiting, so a full pipe cannot stall the child
        // process.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Success needs exit code 0 and the link to resolve to an existing directory; a dangling
        // link also fails here.
        if (process.ExitCode != 0 || !Directory.Exists(link))
            throw new InvalidOperationException("Could not link " + link + ": " + error.Trim());
    }
}
