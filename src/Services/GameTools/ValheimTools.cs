/*
 * Turns a server's stored Valheim settings into extra launch arguments and handles the world data
 * and mods behind them. SaveDir and ApplyLaunch both read the SaveDirInInstall flag, so the folder
 * the tools read and write matches the -savedir passed to the server. When that flag is off, that
 * folder is the LocalLow one. Worlds can be copied from LocalLow into the install, zipped into
 * rotated backups, and the admin, ban and permit list files read and rewritten. Mods come from the
 * Thunderstore package API: the BepInEx pack is installed first, then requested packages and their
 * dependencies are walked breadth-first, each extracted into its own plugins folder. ExportModpack
 * zips a mod list plus the .cfg files.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using ValnoVik.Models;

namespace ValnoVik.Services.GameTools;

/// <summary>
/// Valheim: Thunderstore-mods/BepInEx-client, server settings (preset and
/// modifiers via launch parameters, saves in the install folder, worlds and
/// list files, world backup, mod-list export).
/// </summary>
public static class ValheimTools
{
    /// <summary>
    /// Keys under which per-server settings are stored and read back through
    /// GameToolSupport.Setting and GameToolSupport.Flag.
    /// </summary>
    public const string ModsKey = "Valheim.ThunderstoreMods";
    public const string PresetKey = "Valheim.Preset";
    public const string ModifiersKey = "Valheim.Modifiers";
    public const string CrossplayKey = "Valheim.Crossplay";
    public const string SaveDirInInstallKey = "Valheim.SaveDirInInstall";
    public const string BackupsKey = "Valheim.Backups";
    /// <summary>
    /// Backup intervals in seconds. ApplyLaunch only passes them when Backups is above zero and the
    /// value itself is at least 60.
    /// </summary>
    public const string BackupShortKey = "Valheim.BackupShortSeconds";
    public const string BackupLongKey = "Valheim.BackupLongSeconds";

    /// <summary>
    /// Ordinal ignore-case comparison, so "Valheim" matches and a null id gives false.
    /// </summary>
    public static bool IsValheim(string gameId) =>
        string.Equals(gameId, "valheim", StringComparison.OrdinalIgnoreCase);

    /// <summary>Valheim's base world/save folder: normally the LocalLow folder, optionally in the install folder.</summary>
    public static string SaveDir(ServerInstance server)
    {
        // The flag defaults to false, so without a setting the LocalLow folder is used.
        if (!GameToolSupport.Flag(server, SaveDirInInstallKey, false))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "AppData", "LocalLow", "IronGate", "Valheim");
        }

        // This must stay the same path that ApplyLaunch passes with -savedir and that
        // MigrateWorldsIntoInstall copies into.
        return Path.Combine(server.InstallPath, "saves");
    }

    /// <summary>Preset, modifiers and crossplay appended to the launch parameters.</summary>
    public static string ApplyLaunch(string arguments, ServerInstance server)
    {
        // Other games get their arguments back unchanged, so callers can pass any server.
        if (!IsValheim(server.GameId))
        {
            return arguments;
        }

        var sb = new StringBuilder(arguments);
        if (GameToolSupport.Flag(server, SaveDirInInstallKey, false))
        {
            // The path is escaped and wrapped in quotes so an install path with spaces stays a
            // single argument.
            sb.Append($" -savedir \"{GameProfileService.EscapeTokenValue(Path.Combine(server.InstallPath, "saves"))}\"");
        }

        // Lowercased so a stored "Hard" still matches the lowercase entries in Presets.
        var preset = GameToolSupport.Setting(server, PresetKey, "").ToLowerInvariant();
        // Presets contains an empty entry, but the length check keeps it from producing a bare
        // -preset. An unknown name is dropped without error.
        if (preset.Length > 0 && Array.Exists(Presets, x => x == preset))
        {
            sb.Append(" -preset ").Append(preset);
        }
        // Pairs keep the order of the setting text, e.g. "combat:hard;raids:none" appends "
        // -modifier combat hard -modifier raids none"; invalid pairs were already removed by
        // ParseModifiers.
        foreach (var (key, value) in ParseModifiers(GameToolSupport.Setting(server, ModifiersKey, "")))
        {
            sb.Append(" -modifier ").Append(key).Append(' ').Append(value);
        }
        if (GameToolSupport.Flag(server, CrossplayKey, false))
        {
            sb.Append(" -crossplay");
        }
        // A missing, non-numeric or non-positive count suppresses all three backup arguments. A
        // count of 250 is clamped to 100.
        if (int.TryParse(GameToolSupport.Setting(server, BackupsKey, ""), out var backups) && backups > 0)
        {
            sb.Append(" -backups ").Append(Math.Clamp(backups, 1, 100));
            // Intervals under 60 are left out, e.g. a stored 30 adds nothing.
            if (int.TryParse(GameToolSupport.Setting(server, BackupShortKey, ""), out var shortSec) && shortSec >= 60)
            {
                sb.Append(" -backupshort ").Append(shortSec);
            }
            if (int.TryParse(GameToolSupport.Setting(server, BackupLongKey, ""), out var longSec) && longSec >= 60)
            {
                sb.Append(" -backuplong ").Append(longSec);
            }
        }
        return sb.ToString();
    }

    /// <summary>"key:value;key:value" to the valid pairs.</summary>
    public static IReadOnlyList<(string Key, string Value)> ParseModifiers(string text) =>
        text.SplitTrimmed([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Split(':', 2))
            .Where(p => p.Length == 2 && Modifiers.TryGetValue(p[0].ToLowerInvariant(), out var values)
                        && Array.Exists(values, v => v == p[1].ToLowerInvariant()))
            .Select(p => (p[0].ToLowerInvariant(), p[1].ToLowerInvariant()))
            .ToList();

    /// <summary>
    /// The worlds from the profile home (LocalLow) to the install folder: the
    /// list files as well. Returns the number of copied world files; existing
    /// list files are not overwritten.
    /// </summary>
    public static int MigrateWorldsIntoInstall(ServerInstance server)
    {
        // Always the LocalLow folder, whatever the SaveDirInInstall flag says, since this is the
        // source of the move.
        var source = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "AppData", "LocalLow", "IronGate", "Valheim");
        var target = Path.Combine(server.InstallPath, "saves");
        var count = 0;

        // Both world folder names are copied when present. A missing one is skipped.
        foreach (var sub in new[] { "worlds_local", "worlds" })
        {
            var src = Path.Combine(source, sub);
            if (!Directory.Exists(src))
            {
                continue;
            }
            GameToolSupport.CopyDirectory(src, Path.Combine(target, sub));
            // The count is the top-level files of each source folder, e.g. 4 in worlds_local plus
            // 2 in worlds returns 6. Files in subfolders are not counted.
            count += Directory.GetFiles(src).Length;
        }
        foreach (var file in new[] { "adminlist.txt", "bannedlist.txt", "permittedlist.txt" })
        {
            var src = Path.Combine(source, file);
            // A list file already in the install is kept, so edits made there survive a repeat
            // migration.
            if (File.Exists(src) && !File.Exists(Path.Combine(target, file)))
            {
                // Needed because no worlds folder may have been copied to create the target.
                Directory.CreateDirectory(target);
                File.Copy(src, Path.Combine(target, file));
            }
        }
        return count;
    }

    /// <summary>The worlds folder packed into a zip rotated back to <paramref name="keep"/>.</summary>
    public static string BackupWorlds(ServerInstance server, int keep)
    {
        var save = SaveDir(server);
        // worlds_local is preferred, and worlds is only used when worlds_local does not exist.
        var source = Directory.Exists(Path.Combine(save, "worlds_local"))
            ? Path.Combine(save, "worlds_local")
            : Path.Combine(save, "worlds");
        if (!Directory.Exists(source))
        {
            throw new DirectoryNotFoundException($"No Valheim worlds folder found at {source}");
        }

        // The zip goes under the install folder with the "valheim_worlds" prefix, and ZipRotated
        // is given keep to limit how many are retained.
        return GameToolSupport.ZipRotated(source, Path.Combine(server.InstallPath, "elsatia-world-backups"), "valheim_worlds", keep);
    }

    // ----- list files -----

    /// <summary>The list file path: adminlist/bannedlist/permittedlist.txt under the save folder.</summary>
    public static string ListPath(ServerInstance server, string list) =>
        Path.Combine(SaveDir(server), $"{list}.txt");

    /// <summary>The ids from a list file (empty and '//' lines are skipped).</summary>
    public static IReadOnlyList<string> ReadList(ServerInstance server, string list)
    {
        // A missing list file gives an empty list rather than an error.
        var path = ListPath(server, list);
        if (!File.Exists(path))
        {
            return [];
        }
        // Lines are trimmed before the "//" test, so indented comment lines are skipped too.
        return File.ReadAllLines(path)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("//"))
            .ToList();
    }

    /// <summary>
    /// Writes the list file: the valid ids, one per line, with the header
    /// comment.
    /// </summary>
    public static void WriteList(ServerInstance server, string list, IEnumerable<string> ids)
    {
        // Accepts a bare 5–20 digit id, the same with a "Steam_" prefix, or letters, underscore,
        // digits such as "Name_123". Other entries are dropped, and duplicates are removed
        // case-sensitively after trimming.
        var valid = ids.Select(i => i.Trim())
            .Where(i => Regex.IsMatch(i, @"^(Steam_)?\d{5,20}$|^[A-Za-z]+_\d+$"))
            .Distinct()
            .ToList();
        var path = ListPath(server, list);
        // Creates the save folder if needed, since the list may be written before any world
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The whole file is replaced. The header starts with "//", so ReadList skips it when
        // reading the file back.
        File.WriteAllLines(path, new[] { $"// List {list} (managed by ValnoVik)" }.Concat(valid));
    }

    // ----- Thunderstore mods -----

    /// <summary>An installable Thunderstore package with its main version and dependencies.</summary>
    public sealed record ThunderstorePackage(string FullName, string Version, string DownloadUrl,
        IReadOnlyList<string> Dependencies);

    /// <summary>
    /// A Thunderstore package id ("Author-Name") split; throws for a bad
    /// format.
    /// </summary>
    public static (string Namespace, string Name) SplitPackage(string id)
    {
        // An optional "-x.y.z" suffix is accepted and discarded, e.g. "Author-Mod-1.2.3" gives
        // ("Author", "Mod"). A name containing a further hyphen fails the match.
        var m = Regex.Match(id.Trim(), @"^(?<ns>[A-Za-z0-9_]+)-(?<name>[A-Za-z0-9_]+)(?:-\d+\.\d+\.\d+)?$");
        if (!m.Success)
        {
            throw new ArgumentException($"'{id}' is not a Thunderstore id (Namespace-Name).");
        }
        return (m.Groups["ns"].Value, m.Groups["name"].Value);
    }

    /// <summary>Package details via the Thunderstore API (experimental package endpoint).</summary>
    public static async Task<ThunderstorePackage> GetPackageAsync(string id, CancellationToken ct)
    {
        // A bad id throws here, before any request is made.
        var (ns, name) = SplitPackage(id);
        var body = await GameToolSupport.GetStringAsync(
            $"https://thunderstore.io/api/experimental/package/{ns}/{name}/", ct).ConfigureAwait(false);
        // Invalid JSON makes Parse throw, and a response without "latest" raises
        // InvalidOperationException naming the id.
        var latest = System.Text.Json.Nodes.JsonNode.Parse(body)?["latest"]
            ?? throw new InvalidOperationException($"Package not found: {id}");
        // A missing version becomes an empty string and a missing dependency array an empty list,
        // but a missing download url throws.
        return new ThunderstorePackage(
            $"{ns}-{name}",
            latest["version_number"]?.ToString() ?? "",
            latest["download_url"]?.ToString() ?? throw new InvalidOperationException("No download url"),
            (latest["dependencies"] as System.Text.Json.Nodes.JsonArray)?
                .Select(d => d?.ToString() ?? "")
                .Where(d => d.Length > 0)
                .ToList() ?? []);
    }

    /// <summary>True when the id is the recognized BepInExPack_Valheim pack.</summary>
    public static bool IsBepInExPack(string id) =>
        id.StartsWith("denikson-BepInExPack_Valheim", StringComparison.OrdinalIgnoreCase);

    /// <summary>Installs the BepInEx pack from Thunderstore into the install folder.</summary>
    public static async Task<string> InstallBepInExAsync(ServerInstance server, CancellationToken ct)
    {
        // Always the latest version reported by the API.
        var pkg = await GetPackageAsync("denikson-BepInExPack_Valheim", ct).ConfigureAwait(false);
        var (zip, _) = await GameToolSupport.DownloadAsync(pkg.DownloadUrl, ct).ConfigureAwait(false);
        try
        {
            // "BepInExPack_Valheim/" is passed as the prefix argument, and the returned count is
            // reported in the message.
            var files = GameToolSupport.ExtractZipSafe(zip, server.InstallPath, "BepInExPack_Valheim/", null);
            return $"BepInExPack_Valheim {pkg.Version}: {files} files.";
        }
        finally
        {
            // The downloaded zip is removed even when extraction throws, and a failed delete is
            // ignored so it cannot replace the result or the original exception.
            try { File.Delete(zip); } catch { }
        }
    }

    /// <summary>A BepInEx client is in the install folder.</summary>
    public static bool IsBepInExInstalled(ServerInstance server) =>
        File.Exists(Path.Combine(server.InstallPath, "BepInEx", "core", "BepInEx.dll"))
        || File.Exists(Path.Combine(server.InstallPath, "BepInEx", "core", "BepInEx.Preloader.dll"));

    /// <summary>
    /// Installs the listed mods (ids: Author-Name) with their dependencies
    /// into BepInEx\plugins. The BepInEx pack is installed first.
    /// </summary>
    public static async Task<IReadOnlyList<string>> SyncModsAsync(ServerInstance server, IEnumerable<string> ids,
        IProgress<string>? progress, CancellationToken ct)
    {
        // The pack is only installed when neither core DLL is present.
        if (!IsBepInExInstalled(server))
        {
            var message = await InstallBepInExAsync(server, ct).ConfigureAwait(false);
            progress?.Report(message);
        }

        // Case-insensitive, so "author-mod" and "Author-Mod" install once. It also stops
        // dependency cycles from looping.
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>(ids.Select(i => i.Trim()).Where(i => i.Length > 0));
        var installed = new List<string>();
        while (queue.Count > 0)
        {
            // Dependency strings carry versions, which SplitPackage strips, so the key is
            // version-free and the latest release is installed. A malformed id throws and ends the
            // sync, leaving earlier packages in place.
            var (ns, name) = SplitPackage(queue.Dequeue());
            var key = $"{ns}-{name}";
            // The BepInEx pack is skipped because it was handled before the loop.
            if (IsBepInExPack(key) || !done.Add(key))
            {
                continue;
            }

            var pkg = await GetPackageAsync(key, ct).ConfigureAwait(false);
            // Dependencies are queued before this package is extracted, giving breadth-first
            // order.
            foreach (var dep in pkg.Dependencies)
            {
                queue.Enqueue(dep);
            }

            var (zip, _) = await GameToolSupport.DownloadAsync(pkg.DownloadUrl, ct).ConfigureAwait(false);
            try
            {
                // Each package gets its own folder named after its key, which InstalledMods later
                // lists.
                var pluginDir = GameToolSupport.InInstall(server, ["BepInEx", "plugins", key]);
                // The old folder is removed so files dropped from a newer release do not linger.
                if (Directory.Exists(pluginDir))
                {
                    Directory.Delete(pluginDir, true);
                }
                // The callback matches icon.png and entries under config/, and those config/
                // entries are what the next extraction places in the BepInEx config folder.
                GameToolSupport.ExtractZipSafe(zip, pluginDir, null, n =>
                    n.Equals("icon.png", StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith("config/", StringComparison.OrdinalIgnoreCase));
                // the config files from the pack go to the BepInEx config folder
                GameToolSupport.ExtractZipSafe(zip, GameToolSupport.InInstall(server, ["BepInEx", "config"]),
                    "config/", null);
                // Packages are recorded in installation order with the version that was installed.
                installed.Add($"{key} {pkg.Version}");
                progress?.Report($"Installed {key} {pkg.Version}");
            }
            finally
            {
                try { File.Delete(zip); } catch { }
            }
        }
        return installed;
    }

    /// <summary>The plugins folder's directory names.</summary>
    public static IReadOnlyList<string> InstalledMods(ServerInstance server)
    {
        // Returns an empty list when the plugins folder is absent, otherwise folder names sorted
        // with the default string comparer.
        var plugins = Path.Combine(server.InstallPath, "BepInEx", "plugins");
        return Directory.Exists(plugins)
            ? Directory.GetDirectories(plugins).Select(Path.GetFileName).Cast<string>().OrderBy(n => n).ToList()
            : [];
    }

    /// <summary>
    /// Exports the modpack into <paramref name="outputPath"/>: the export.r2x
    /// mod list and the BepInEx/config folder (.cfg files).
    /// </summary>
    public static string ExportModpack(ServerInstance server, string profileName, IEnumerable<string> ids, string outputPath)
    {
        var sb = new StringBuilder();
        // Characters other than word characters, hyphens and spaces become "_", e.g. "My Pack!"
        // becomes "My Pack_".
        sb.Append("profileName: ").AppendLine(Regex.Replace(profileName, @"[^\w\- ]", "_"));
        sb.AppendLine("mods:");
        // The BepInEx pack is prepended and duplicates removed case-insensitively, so it appears
        // once and first.
        foreach (var id in ids.Prepend("denikson-BepInExPack_Valheim").Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A versioned id is written without its version, and a bad id throws before the output
            // file is touched.
            var (ns, name) = SplitPackage(id);
            sb.Append("  - name: ").Append(ns).Append('-').AppendLine(name);
            // Every entry gets version 0.0.0, since no version is known here.
            sb.AppendLine("    version:");
            sb.AppendLine("      major: 0");
            sb.AppendLine("      minor: 0");
            sb.AppendLine("      patch: 0");
            sb.AppendLine("    enabled: true");
        }

        // ZipArchiveMode.Create on ZipFile.Open does not overwrite an existing file, so the old
        // export is deleted first.
        if (File.Exists(outputPath))
        {
            File.Delete(outputPath);
        }
        using (var zip = ZipFile.Open(outputPath, ZipArchiveMode.Create))
        {
            // UTF-8 without a byte order mark.
            using (var w = new StreamWriter(zip.CreateEntry("export.r2x").Open(), new UTF8Encoding(false)))
            {
                w.Write(sb.ToString());
            }
            var cfg = Path.Combine(server.InstallPath, "BepInEx", "config");
            if (Directory.Exists(cfg))
            {
                // Subfolders are kept, and backslashes become '/' so the entry names use zip path
                // separators.
                foreach (var file in Directory.GetFiles(cfg, "*.cfg", SearchOption.AllDirectories))
                {
                    zip.CreateEntryFromFile(file, "BepInEx/config/"
                        + Path.GetRelativePath(cfg, file).Replace('\\', '/'));
                }
            }
        }
        // The mod-list text is also returned, e.g. for display.
        return sb.ToString();
    }

    /// <summary>The world presets accepted by the server.</summary>
    public static readonly string[] Presets = ["", "normal", "casual", "easy", "hard", "hardcore", "immersive", "hammer"];

    /// <summary>The world modifiers with their accepted values.</summary>
    public static readonly Dictionary<string, string[]> Modifiers = new()
    {
        ["combat"] = ["veryeasy", "easy", "hard", "veryhard"],
        ["deathpenalty"] = ["casual", "veryeasy", "easy", "hard", "hardcore"],
        ["resources"] = ["muchless", "less", "more", "muchmore", "most"],
        ["raids"] = ["none", "muchless", "less", "more", "muchmore"],
        ["portals"] = ["casual", "hard", "veryhard"],
    };
}
