/*
 * Keeps a per-server record of managed mod, plugin and datapack files in a JSON state file, and
 * changes those files only while holding a per-server semaphore. Catalog results go into
 * PlanAsync, which follows required dependencies breadth-first and collects warnings and errors.
 * ExecutePlanAsync then downloads and hash-checks each file into a staging folder and passes the
 * resulting operations to ApplyOrQueueAsync. That method either snapshots and applies them at once
 * or, while the server is busy, appends them to a pending queue that ApplyPendingAsync drains
 * before the next start. RestoreBackupAsync replays the zip snapshots, and pack imports reuse the
 * same path rules, staging and snapshot steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Mod / plugin / datapack manager for Minecraft Java servers: Modrinth +
/// CurseForge (+ manual files/URLs), install plans with dependency resolution,
/// snapshots before every change, rollback, Modrinth packs (.mrpack) with
/// overrides, update all.
///
/// Layout under &lt;data&gt;/mod-manager/&lt;server-id&gt;/:
///   mods.json      managed entries + queued work + overrides
///   backups/       snapshots (&lt;yyyyMMdd-HHmmss-fff&gt;_&lt;reason&gt;.zip; folders.txt + files/&lt;folder&gt;/&lt;name&gt; + mods.json)
///   staging/       temp downloads until they are moved into place
///
/// Safety contract:
///   - Install/update/remove/toggle needs the server STOPPED; otherwise changes
///     QUEUE in mods.json and apply before the next start. Discard clears the queue.
///   - Every applied change is preceded by a snapshot of the managed folders.
///   - Downloads are capped (1 GiB) and sha1 (and sha512 when the provider
///     publishes it) verified before they replace anything.
///   - Only .jar / .zip / .disabled files are ever managed or removed.
/// </summary>
public sealed class ModManagerService
{
    /// <summary>
    /// Category string passed to _host.Events.Add for every event this service records. The one
    /// exception is the update summary in UpdateAllAsync, which is filed under "Update".
    /// </summary>
    public const string EventType = "Mod Manager";
    /// <summary>
    /// Per-file byte cap, equal to 1024 × 1024 × 1024 = 1,073,741,824 bytes. It is given to
    /// ModHttp.DownloadAsync and to ExtractCapped when snapshot entries are restored. The L suffix
    /// makes the product a long, so the multiplication cannot overflow int.
    /// </summary>
    private const long MaxDownloadBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// Snapshot retention count. After each snapshot, zip files are sorted newest-first by name and
    /// every file past the first 20 is deleted. Names begin with a fixed-width timestamp, so name
    /// order is also age order.
    /// </summary>
    private const int MaxBackups = 20;
    /// <summary>
    /// One shared budget for all override entries of a single pack import. Each extraction receives
    /// only what is left of it. Example: after 900 MiB of overrides, the next entry may inflate to
    /// at most 124 MiB.
    /// </summary>
    public const long MaxOverridesBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// Compared against Path.GetExtension, so "a.jar.disabled" matches through its final
    /// ".disabled". Only files with these extensions are reported as unmanaged, copied into
    /// snapshots, or deleted from a folder during a rollback.
    /// </summary>
    private static readonly string[] ManagedExtensions = [".jar", ".zip", ".disabled"];
    /// <summary>
    /// Static, so every service instance shares one gate per server id. Ids compare
    /// case-insensitively, which means "Alpha" and "alpha" share a single semaphore. Entries are
    /// never removed from this dictionary.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads. Indented output keeps
    /// mods.json and the copy inside each snapshot readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// These are the same lowercase loader strings that DetectPlatform, IsLoaderProvider and
    /// CompatibleLoaders switch on.
    /// </summary>
    public static readonly string[] KnownLoaders = ["fabric", "quilt", "forge", "neoforge", "paper", "spigot", "purpur", "velocity", "vanilla"];

    private readonly AppHost _host;
    private readonly string _root;

    public ModManagerService(AppHost host)
    {
        _host = host;
        // All per-server data lives under <data>/mod-manager/<server id>, as built by ServerDir
        // below.
        _root = Path.Combine(host.Paths.DataRoot, "mod-manager");
        Modrinth = new ModrinthClient();
        CurseForge = new CurseForgeModClient(host.Paths);
    }

    public ModrinthClient Modrinth { get; }
    public CurseForgeModClient CurseForge { get; }

    private string ServerDir(ServerInstance server) => Path.Combine(_root, server.Id);
    private string StatePath(ServerInstance server) => Path.Combine(ServerDir(server), "mods.json");
    private string StagingDir(ServerInstance server) => Path.Combine(ServerDir(server), "staging");
    public string BackupDir(ServerInstance server) => Path.Combine(ServerDir(server), "backups");

    /// <summary>
    /// GetOrAdd may run the factory more than once if two threads race, but only one semaphore is
    /// stored. Every caller then receives that same instance, so the lock stays one-at-a-time per
    /// server.
    /// </summary>
    private static SemaphoreSlim LockFor(ServerInstance server) => Locks.GetOrAdd(server.Id, _ => new SemaphoreSlim(1, 1));

    // ---------------------------------------------------------------- Load/Save

    public ManagedModsState Load(ServerInstance server)
    {
        // A missing file, a file that deserializes to null, or a read or parse failure all produce
        // an empty state. A failure also records a Warning event. A caller that later saves will
        // write that empty state over the unreadable file.
        var path = StatePath(server);
        if (File.Exists(path))
        {
            try
            {
                return JsonSerializer.Deserialize<ManagedModsState>(File.ReadAllText(path), JsonOptions) ?? new ManagedModsState();
            }
            catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
            {
                _host.Events.Add(server.Id, EventType, "mods.json could not be read: " + error.Message, "Warning");
            }
        }
        return new ManagedModsState();
    }

    /// <summary>
    /// Every caller in this class holds the server's gate before calling Save, so two writers never
    /// interleave. Save itself takes no lock.
    /// </summary>
    private void Save(ServerInstance server, ManagedModsState state)
    {
        var path = StatePath(server);
        // The server's folder may not exist yet when overrides or the first change are saved.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        // The JSON is written to a .tmp file first and then moved over mods.json. A reader sees
        // either the old or the new complete file, never a half-written one.
        File.WriteAllText(temp, JsonSerializer.Serialize(state, JsonOptions));
        File.Move(temp, path, overwrite: true);
    }

    public async Task SaveOverridesAsync(ServerInstance server, string loader, string gameVersion)
    {
        // The state is reloaded under the lock, so pending operations and entries written by
        // another call are kept when only the overrides change.
        var gate = LockFor(server);
        await gate.WaitAsync();
        try
        {
            var state = Load(server);
            // Null becomes empty, and an empty loader override means DetectPlatform falls back to
            // automatic detection. Lowercasing matches the lowercase loader names used in every
            // switch.
            state.LoaderOverride = (loader ?? "").Trim().ToLowerInvariant();
            // An empty value or "latest" counts as unpinned in IsPinnedVersion, so
            // DetectGameVersion moves on to its other sources.
            state.GameVersionOverride = (gameVersion ?? "").Trim();
            Save(server, state);
        }
        finally { gate.Release(); }
    }

    // ---------------------------------------------------------------- busy / paths

    public bool IsServerBusy(ServerInstance server)
        => _host.Processes.IsRunning(server.Id)
           || _host.Operations.IsBusy(server.Id)
           || server.Status is ServerStatus.Starting or ServerStatus.Running
              or ServerStatus.Stopping or ServerStatus.Updating;

    /// <summary>
    /// True when the string is not blank and is not the floating "latest" alias.
    /// </summary>
    internal static bool IsPinnedVersion(string v)
        => !string.IsNullOrWhiteSpace(v) && !v.Trim().Equals("latest", StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------- modpack path rules

    /// <summary>Top-level folders a modpack is allowed to place content into.</summary>
    private static readonly string[] ModpackFolders =
    [
        "mods", "plugins", "config", "defaultconfigs", "serverconfig", "kubejs", "datapacks", "resourcepacks",
        "scripts", "world", "global_packs", "openloader", "resources", "packmenu",
    ];

    /// <summary>Root-level files a modpack is allowed to place; anything else at the root is skipped.</summary>
    private static readonly string[] ModpackRootFileExtensions =
        [".properties", ".json", ".json5", ".toml", ".yml", ".yaml", ".cfg", ".conf", ".txt", ".png"];

    /// <summary>
    /// Extensions a modpack may never write (native code and scripts). Jars are
    /// constrained to mods/ and plugins/ separately.
    /// </summary>
    private static readonly string[] BlockedModpackExtensions =
    [
        ".exe", ".dll", ".bat", ".cmd", ".ps1", ".psm1", ".psd1", ".vbs", ".vbe", ".wsf", ".wsh",
        ".hta", ".scr", ".com", ".msi", ".msp", ".lnk", ".url", ".reg", ".cpl", ".sh", ".pif", ".jse",
        ".sys", ".drv",
    ];

    /// <summary>Files that control launching or admin access; a pack may not replace them.</summary>
    private static readonly string[] BlockedModpackFileNames =
        ["user_jvm_args.txt", "unix_args.txt", "win_args.txt", "jvm_args.txt", "eula.txt", "ops.json", "whitelist.json", "banned-players.json", "banned-ips.json"];

    /// <summary>
    /// Why a modpack-supplied relative path is rejected, or null when allowed
    /// (traversal, blocked executables, mods/plugins outside their folders,
    /// root-level non-data files).
    /// </summary>
    public static string? ModpackPathRejection(string relative)
    {
        // NormalizeRelative turns backslashes into slashes and trims outer slashes, so
        // "\mods\a.jar" becomes "mods/a.jar" before any rule is checked.
        var path = NormalizeRelative(relative ?? string.Empty);
        if (path.Length == 0) return "empty path";
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // RemoveEmptyEntries drops doubled slashes. Any segment that is "." or "..", or that
        // contains ':' (such as a drive prefix), rejects the whole path. Example:
        // "mods/../eula.txt" returns "path traversal".
        if (segments.Any(p => p == "." || p == ".." || p.Contains(':'))) return "path traversal";
        // After trimming, the path is non-empty and has no outer slash, so there is always at
        // least one segment.
        var name = segments[^1];
        var extension = Path.GetExtension(name);
        // Extension and file-name blocks are checked before any folder rule. That is why
        // "config/run.sh" is rejected even though config is an allowed folder.
        if (BlockedModpackExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            return "executable/script files (" + extension + ") are not allowed";
        if (BlockedModpackFileNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            return name + " controls server launch or admin access";
        // A single segment is a file at the server root, and only data-like extensions pass.
        // "server.properties" is allowed, while "server.jar" returns "root file type .jar is not
        // allowed".
        if (segments.Length == 1)
        {
            if (!ModpackRootFileExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                return "root file type " + extension + " is not allowed";
            return null;
        }
        // Only the first segment decides the folder, so deeper paths such as "config/sub/a.toml"
        // pass when "config" is listed.
        var folder = segments[0];
        if (!ModpackFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
            return "folder '" + folder + "' is not a known content folder";
        // Example: "config/lib.jar" is rejected. "mods/extra/lib.jar" passes, because only the
        // top-level folder is compared.
        if (extension.Equals(".jar", StringComparison.OrdinalIgnoreCase)
            && !folder.Equals("mods", StringComparison.OrdinalIgnoreCase)
            && !folder.Equals("plugins", StringComparison.OrdinalIgnoreCase))
            return ".jar files are only allowed in mods/ or plugins/";
        return null;
    }

    /// <summary>Hosts a modpack may name in its <c>downloads</c> lists (the redirects are allow-listed too).</summary>
    private static readonly string[] AllowedModpackHosts = ["cdn.modrinth.com", "github.com", "raw.githubusercontent.com", "gitlab.com"];

    /// <summary>Redirect hosts: GitHub release assets hop across *.githubusercontent.com.</summary>
    private static readonly string[] ModpackRedirectHosts =
        [.. AllowedModpackHosts, "objects.githubusercontent.com", "release-assets.githubusercontent.com", "githubusercontent.com"];

    /// <summary>Extract with a byte cap: a zip can declare a tiny size while inflating far more.</summary>
    private static long ExtractCapped(ZipArchiveEntry entry, string target, long maxBytes)
    {
        // Bytes are counted as they actually inflate rather than trusting the size the entry
        // declares. Output goes to a ".part" file first, so the real target is replaced only after
        // the whole entry has been read within the cap.
        var temp = target + ".part";
        long written = 0;
        try
        {
            using (var input = entry.Open())
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    written += read;
                    // With a cap of 0, any non-empty entry throws here. An empty entry still
                    // writes an empty file.
                    if (written > maxBytes) throw new InvalidOperationException(entry.FullName + " is larger than allowed.");
                    output.Write(buffer, 0, read);
                }
            }
            File.Move(temp, target, overwrite: true);
            return written;
        }
        catch
        {
            // On any failure, including the cap being exceeded, the partial file is deleted and
            // the exception is rethrown. The target is left exactly as it was.
            TryDelete(temp);
            throw;
        }
    }

    /// <summary>Detects the loader, game version and content folders of a server.</summary>
    public ModPlatformInfo DetectPlatform(ServerInstance server, ManagedModsState? state = null)
    {
        // The state is read only when the caller did not pass one. Callers that already hold a
        // state pass it to avoid a second disk read.
        state ??= Load(server);
        var profile = _host.Profiles.Get(server.GameId);
        var result = new ModPlatformInfo();

        var install = server.InstallPath ?? "";
        // Without a profile the server is treated as non-Java, and the loader and version steps
        // are skipped. With a profile, any one test is enough. Example: id "minecraft-1" passes
        // the third test, but "minecraft-bedrock" does not.
        var isJava = profile is not null && (GameInstallProvider.IsMinecraftJava(profile)
                     || IsLoaderProvider(profile.InstallProvider)
                     || (server.GameId.StartsWith("minecraft", StringComparison.OrdinalIgnoreCase) && !server.GameId.Contains("bedrock", StringComparison.OrdinalIgnoreCase)));
        result.IsMinecraftJava = isJava;

        if (isJava)
        {
            // Loader: explicit override > profile provider > files on disk > vanilla.
            if (state.LoaderOverride.Length > 0)
            {
                result.Loader = state.LoaderOverride;
                result.LoaderSource = "set in Mods window";
            }
            else
            {
                var fromProfile = (profile?.InstallProvider ?? "").Trim().ToLowerInvariant();
                // The file probe runs before the branch, but its result is used only when the
                // profile's install provider is not a loader name.
                var fromFiles = DetectLoaderFromFiles(install);
                if (IsLoaderProvider(fromProfile))
                {
                    // A profile provider such as "paper" wins over whatever files are on disk.
                    result.Loader = fromProfile;
                    result.LoaderSource = "game profile";
                }
                else if (fromFiles.Length > 0)
                {
                    result.Loader = fromFiles;
                    result.LoaderSource = "server files";
                }
                else
                {
                    result.Loader = "vanilla";
                    result.LoaderSource = "default";
                }
            }

            (result.GameVersion, result.VersionSource) = DetectGameVersion(server, profile, state);
        }

        // Default folders follow the loader. Mod loaders get "mods", plugin servers get "plugins",
        // and anything else gets no default.
        string modsDefault = result.Loader is "fabric" or "quilt" or "forge" or "neoforge" ? "mods" : "";
        string pluginsDefault = result.Loader is "paper" or "spigot" or "purpur" or "velocity" ? "plugins" : "";
        // The profile's folder comes first, then the loader default. For non-Java servers a third
        // choice is a literal folder taken from the profile's install rules. Example: fabric with
        // no profile folder gives "mods".
        result.ModsFolder = NormalizeRelative(FirstNonEmpty(profile?.ModsFolder, modsDefault, isJava ? "" : RuleFolder(profile)));
        result.PluginsFolder = NormalizeRelative(FirstNonEmpty(profile?.PluginsFolder, pluginsDefault));
        // For Java servers, a loader that cannot load mods clears the mods folder unless the
        // profile names one. Example: paper ends up with ModsFolder "" and PluginsFolder
        // "plugins", and vanilla ends up with both empty.
        if (isJava && result.Loader is not ("fabric" or "quilt" or "forge" or "neoforge") && (profile?.ModsFolder ?? "").Length == 0)
            result.ModsFolder = "";
        // Same rule for plugins: a mod loader such as forge gets no plugins folder unless the
        // profile sets one.
        if (isJava && result.Loader is not ("paper" or "spigot" or "purpur" or "velocity") && (profile?.PluginsFolder ?? "").Length == 0)
            result.PluginsFolder = "";
        if (isJava && result.Loader != "velocity")
        {
            // Datapacks live in a world's datapacks folder; velocity does NOT load
            // datapacks, so no folder is offered there.
            var world = server.Settings.TryGetValue("worldName", out var configured) && !string.IsNullOrWhiteSpace(configured) ? configured.Trim() : "world";
            result.DatapacksFolder = NormalizeRelative(world + "/datapacks");
        }
        return result;
    }

    /// <summary>
    /// "vanilla" is not in this list, so a vanilla profile provider falls through to file detection
    /// in DetectPlatform.
    /// </summary>
    private static bool IsLoaderProvider(string? provider) => (provider ?? "").Trim().ToLowerInvariant() is
        "fabric" or "purpur" or "spigot" or "quilt" or "forge" or "paper" or "neoforge" or "velocity";

    /// <summary>
    /// Returns the first non-blank value, trimmed, or "" when all are blank. Example: (null, "  ",
    /// "mods") gives "mods".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

    /// <summary>A literal folder stored in an existing {installPath}/... rule (variable paths resolve elsewhere).</summary>
    private static string RuleFolder(GameProfile? profile)
    {
        // Only the first rule that starts with {installPath} is used. Example:
        // "{installPath}/mods" gives "mods". "{installPath}/{x}" gives "", because a placeholder
        // remains.
        var target = profile?.ModInstallRules.FirstOrDefault(r => r.TargetPath.StartsWith("{installPath}", StringComparison.OrdinalIgnoreCase))?.TargetPath;
        if (string.IsNullOrWhiteSpace(target)) return "";
        var rest = target["{installPath}".Length..].TrimStart('\\', '/');
        return rest.Contains('{') ? "" : rest;
    }

    /// <summary>
    /// Does not collapse ".." segments. Escapes are caught later by ModpackPathRejection or
    /// ResolveInsideRoot.
    /// </summary>
    private static string NormalizeRelative(string relative) => relative.Replace('\\', '/').Trim('/');

    /// <summary>
    /// The loader a server directory was installed with, from files/folders the
    /// official installers leave behind (fabric-server-launch.jar, .fabric/,
    /// quilt-server-launch.jar, libraries/net/neoforged/..., paper.yml,
    /// purpur.yml, spigot.yml, velocity.toml). Empty when nothing recognizable.
    /// </summary>
    public static string DetectLoaderFromFiles(string install)
    {
        // Checks run in order and the first match wins. Quilt comes before fabric, neoforge before
        // forge, and velocity and purpur before paper, so a folder holding both purpur.yml and
        // paper.yml reports "purpur".
        if (string.IsNullOrWhiteSpace(install) || !Directory.Exists(install)) return "";
        bool Has(string rel) => File.Exists(Path.Combine(install, rel)) || Directory.Exists(Path.Combine(install, rel));
        if (Has("quilt-server-launch.jar") || Has(".quilt")) return "quilt";
        if (Has("fabric-server-launch.jar") || Has(".fabric") || Has("fabric-server-launcher.properties")) return "fabric";
        if (Has(Path.Combine("libraries", "net", "neoforged"))) return "neoforge";
        if (Has(Path.Combine("libraries", "net", "minecraftforge"))) return "forge";
        if (Has("velocity.toml")) return "velocity";
        if (Has("purpur.yml")) return "purpur";
        if (Has(Path.Combine("config", "paper-global.yml")) || Has("paper.yml")) return "paper";
        if (Has("spigot.yml") || Has("bukkit.yml")) return "spigot";
        // Last resort: the first top-level jar whose lowercase name starts with a known server
        // name decides. The result depends on enumeration order, and IO errors fall through to "".
        try
        {
            foreach (var jar in Directory.EnumerateFiles(install, "*.jar", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(jar).ToLowerInvariant();
                if (name.StartsWith("purpur")) return "purpur";
                if (name.StartsWith("paper")) return "paper";
                if (name.StartsWith("spigot")) return "spigot";
                if (name.StartsWith("velocity")) return "velocity";
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
        return "";
    }

    /// <summary>
    /// Pin-or-latest: the override, then the server settings, then what the
    /// installer actually resolved (installed metadata / version_history.json /
    /// .fabric folder), then the request, then the profile's known version.
    /// </summary>
    private static (string Version, string Source) DetectGameVersion(ServerInstance server, GameProfile? profile, ManagedModsState state)
    {
        // Each source must pass IsPinnedVersion, so a "latest" value in the override or in
        // settings falls through to the next source.
        if (IsPinnedVersion(state.GameVersionOverride)) return (state.GameVersionOverride.Trim(), "set in Mods window");
        if (server.Settings.TryGetValue("minecraftVersion", out var pinned) && IsPinnedVersion(pinned)) return (pinned.Trim(), "server settings");
        var install = server.InstallPath ?? "";
        try
        {
            // The installed metadata is used only when it is non-null and names a pinned version.
            var info = MinecraftJavaServerInstallService.TryReadInstalledMetadata(install);
            if (info is not null && IsPinnedVersion(info.VersionId)) return (info.VersionId, "installed metadata");
            var history = Path.Combine(install, "version_history.json");
            if (File.Exists(history))
            {
                // Expects text of the form "MC: <version>)". Example: "(MC: 1.20.4)" captures
                // "1.20.4".
                var match = Regex.Match(File.ReadAllText(history), @"MC:\s*([0-9][0-9.a-zA-Z\-]*)\)");
                if (match.Success) return (match.Groups[1].Value, "version_history.json");
            }
            var fabricDir = Path.Combine(install, ".fabric", "server");
            if (Directory.Exists(fabricDir))
            {
                // Uses the first "*-server.jar" in .fabric/server. Example: "1.20.1-server.jar"
                // gives "1.20.1". When no file exists, the empty name does not match and detection
                // continues.
                var name = Directory.EnumerateFiles(fabricDir, "*-server.jar").FirstOrDefault();
                var fabricJarMatch = Regex.Match(Path.GetFileName(name) ?? "", @"(\d+\.\d+(\.\d+)?)-server\.jar$");
                if (fabricJarMatch.Success) return (fabricJarMatch.Groups[1].Value, ".fabric folder");
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        // The requested version and the profile's version come only after everything read from the
        // installed files, since those reflect what was actually installed.
        if (server.Settings.TryGetValue("minecraftVersionRequested", out var requested) && IsPinnedVersion(requested)) return (requested.Trim(), "requested version");
        if (IsPinnedVersion(profile?.InstallSource?.MinecraftVersion)) return (profile.InstallSource.MinecraftVersion.Trim(), "game profile");
        // An empty version turns off every game-version check in GetWarnings and PlanAsync, and
        // dependency and update lookups receive an empty version.
        return ("", "unknown");
    }

    /// <summary>
    /// Loaders a catalog search may use for a content kind. Plugin servers also
    /// accept plugins of the servers they build on (paper/purpur load Bukkit
    /// plugins; velocity has its own).
    /// </summary>
    public static IReadOnlyList<string> CompatibleLoaders(ModPlatformInfo platform, ManagedModKind kind) => kind switch
    {
        ManagedModKind.Plugin => platform.Loader switch
        {
            "paper" => ["paper", "spigot", "bukkit"],
            "purpur" => ["purpur", "paper", "spigot", "bukkit"],
            "spigot" => ["spigot", "bukkit"],
            "velocity" => ["velocity"],
            _ => Array.Empty<string>(),
        },
        ManagedModKind.Datapack => ["datapack"],
        _ => platform.Loader switch
        {
            "fabric" => ["fabric"],
            "quilt" => ["quilt", "fabric"],
            "forge" => ["forge"],
            "neoforge" => ["neoforge"],
            _ => Array.Empty<string>(),
        },
    };

    /// <summary>
    /// Maps a content kind to the project type string passed to catalog calls. Every kind other
    /// than Plugin and Datapack, including Other, maps to "mod".
    /// </summary>
    public static string ProjectTypeFor(ManagedModKind kind) => kind switch
    {
        ManagedModKind.Plugin => "plugin",
        ManagedModKind.Datapack => "datapack",
        _ => "mod",
    };

    /// <summary>
    /// An empty result means the server has no folder for that kind. PlanAsync reports that as an
    /// error instead of planning the item.
    /// </summary>
    public static string FolderFor(ModPlatformInfo platform, ManagedModKind kind) => kind switch
    {
        ManagedModKind.Plugin => platform.PluginsFolder,
        ManagedModKind.Datapack => platform.DatapacksFolder,
        _ => platform.ModsFolder,
    };

    /// <summary>
    /// Throws InvalidOperationException when the server has no install path or the result would
    /// leave its folder.
    /// </summary>
    private string ResolveInside(ServerInstance server, string relativeFolder, string fileName = "")
        => ResolveInsideRoot(server.InstallPath, relativeFolder, fileName);

    /// <summary>
    /// Resolve a server-relative folder (and optional file name) to a full path,
    /// refusing to escape the server folder.
    /// </summary>
    public static string ResolveInsideRoot(string? installPath, string relativeFolder, string fileName = "")
    {
        if (string.IsNullOrWhiteSpace(installPath)) throw new InvalidOperationException("The server has no install folder.");
        relativeFolder ??= string.Empty;
        // The trailing separator stops a sibling folder from passing the prefix test. With root
        // "C:\srv\a\", the path "C:\srv\ab\x.jar" is rejected.
        var root = Path.GetFullPath(installPath).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        // GetFullPath collapses ".." before the check. Example: folder "../other" resolves outside
        // the root and throws.
        var target = Path.GetFullPath(Path.Combine(root, relativeFolder.Replace('/', Path.DirectorySeparatorChar), fileName));
        // The second test admits the root folder itself: an empty folder and file name resolve to
        // the root without its trailing separator. Comparison is case-insensitive.
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !string.Equals(target + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Path escapes the server folder: " + relativeFolder + "/" + fileName);
        return target;
    }

    public static string SafeFileName(string name)
    {
        // Keeps only the last path component. Every character the platform forbids in file names
        // becomes '_'. Example on Windows: "mods/x.jar" gives "x.jar".
        var clean = Path.GetFileName((name ?? "").Replace('/', '\\'));
        foreach (var c in Path.GetInvalidFileNameChars()) clean = clean.Replace(c, '_');
        // An empty name, ".", or ".." is refused, since none of them names a file inside a folder.
        if (clean.Length == 0 || clean == "." || clean == "..") throw new InvalidOperationException("Invalid file name.");
        return clean;
    }

    // ---------------------------------------------------------------- warnings

    public IReadOnlyList<string> GetWarnings(ServerInstance server, ManagedModsState state, ModPlatformInfo platform)
    {
        // Warnings are built in this order: duplicate projects, shared files, then checks on each
        // enabled entry. Distinct at the end removes identical messages, for example two entries
        // that need the same missing dependency.
        var warnings = new List<string>();
        // Only entries with a project id are grouped. Manual files with no id can never be
        // reported as duplicate projects.
        foreach (var dup in state.Mods.Where(m => m.ProjectId.Length > 0).GroupBy(m => m.ProjectId).Where(g => g.Count() > 1))
            warnings.Add("Duplicate project " + dup.First().Name + ": " + string.Join(", ", dup.Select(m => m.FileName)));
        // The key is the lowercased "folder/file", so "mods/A.jar" and "Mods/a.jar" count as the
        // same file.
        foreach (var same in state.Mods.GroupBy(m => (m.Folder + "/" + m.FileName).ToLowerInvariant()).Where(g => g.Count() > 1))
            warnings.Add("Two entries point at the same file: " + same.Key);

        // Entries are grouped by project id first, so two enabled entries of one project keep the
        // first one here and the duplicate warning above reports the rest.
        var enabled = state.Mods.Where(m => m.Enabled && m.ProjectId.Length > 0).GroupBy(m => m.ProjectId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Disabled entries are skipped entirely. Their conflicts, missing dependencies and missing
        // files produce no warnings.
        foreach (var entry in state.Mods.Where(m => m.Enabled))
        {
            foreach (var incompatible in entry.IncompatibleProjectIds)
                if (enabled.TryGetValue(incompatible, out var other))
                    warnings.Add(entry.Name + " is marked incompatible with " + other.Name + ".");
            // A dependency counts only when it is enabled. A disabled entry for the required
            // project still produces this warning.
            foreach (var required in entry.RequiredProjectIds)
                if (!enabled.ContainsKey(required))
                    warnings.Add(entry.Name + " needs a dependency that is not installed/enabled (project " + required + ").");
            // Both lists must be non-empty for a mismatch. An entry with no loader data, or a kind
            // the server cannot load, does not reach the first message.
            var loaders = CompatibleLoaders(platform, entry.Kind);
            if (platform.IsMinecraftJava && entry.Loaders.Count > 0 && loaders.Count > 0 && !entry.Loaders.Intersect(loaders, StringComparer.OrdinalIgnoreCase).Any())
                warnings.Add($"{entry.Name} is for {string.Join("/", entry.Loaders)}, but this server is {platform.Loader}.");
            else if (platform.IsMinecraftJava && entry.Kind != ManagedModKind.Datapack && loaders.Count == 0)
                warnings.Add($"{entry.Name}: this server ({platform.Loader}) does not load {entry.Kind.ToString().ToLowerInvariant()}s.");
            // Versions must match exactly, ignoring case. An entry listing only "1.20" is flagged
            // on a "1.20.1" server.
            if (platform.GameVersion.Length > 0 && entry.GameVersions.Count > 0 && !entry.GameVersions.Contains(platform.GameVersion, StringComparer.OrdinalIgnoreCase))
                warnings.Add($"{entry.Name} {entry.VersionNumber} does not list Minecraft {platform.GameVersion}.");
            try
            {
                // Either form of the file on disk, enabled or ".disabled", counts as present. A
                // path that escapes the server folder adds the exception message as its own
                // warning.
                var path = ResolveInside(server, entry.Folder, entry.FileName);
                if (!File.Exists(path) && !File.Exists(path + ".disabled"))
                    warnings.Add($"{entry.Name}: file is missing ({entry.Folder}/{entry.FileName}).");
            }
            catch (InvalidOperationException error) { warnings.Add(error.Message); }
        }
        return warnings.Distinct().ToList();
    }

    /// <summary>Files in the managed folders that the app does not track.</summary>
    public IReadOnlyList<(string Folder, string FileName, ManagedModKind Kind)> FindUnmanaged(ServerInstance server, ManagedModsState state, ModPlatformInfo platform)
    {
        // Keys use the base file name that entries store, without ".disabled", lowercased to match
        // the comparisons in GetWarnings.
        var tracked = new HashSet<string>(state.Mods.Select(m => (m.Folder + "/" + m.FileName).ToLowerInvariant()));
        var result = new List<(string Folder, string FileName, ManagedModKind Kind)>();
        foreach (var (folder, kind) in ManagedFolders(platform))
        {
            string full;
            // A folder that cannot be resolved, because there is no install path or it escapes the
            // root, is skipped instead of failing the scan.
            try { full = ResolveInside(server, folder, ""); }
            catch (InvalidOperationException) { continue; }
            if (!Directory.Exists(full)) continue;
            // Only top-level files are listed. Files in subfolders are never reported.
            foreach (var file in Directory.EnumerateFiles(full))
            {
                var name = Path.GetFileName(file);
                if (!ManagedExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase)) continue;
                // "x.jar.disabled" is looked up as "x.jar", so a tracked entry that is disabled is
                // not reported. The returned name keeps the suffix.
                var baseName = name.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) ? name[..^".disabled".Length] : name;
                if (tracked.Contains((folder + "/" + baseName).ToLowerInvariant())) continue;
                result.Add((folder, name, kind));
            }
        }
        return result;
    }

    private static IEnumerable<(string Folder, ManagedModKind Kind)> ManagedFolders(ModPlatformInfo platform)
    {
        // Folders come in the order mods, plugins, datapacks. On non-Java servers the mods
        // folder's files are classed as Other.
        if (platform.ModsFolder.Length > 0) yield return (platform.ModsFolder, platform.IsMinecraftJava ? ManagedModKind.Mod : ManagedModKind.Other);
        if (platform.PluginsFolder.Length > 0) yield return (platform.PluginsFolder, ManagedModKind.Plugin);
        if (platform.DatapacksFolder.Length > 0) yield return (platform.DatapacksFolder, ManagedModKind.Datapack);
    }

    public async Task<int> AdoptUnmanagedAsync(ServerInstance server, Action<string>? log, CancellationToken ct)
    {
        // Scanning, hashing and the catalog lookup all run without the lock. The state is then
        // reloaded under the lock, and only paths still untracked are added, so entries created
        // meanwhile are not duplicated.
        var state = Load(server);
        var platform = DetectPlatform(server, state);
        var unmanaged = FindUnmanaged(server, state, platform);
        if (unmanaged.Count == 0) return 0;
        var entries = new List<ManagedModEntry>();
        foreach (var item in unmanaged)
        {
            var path = ResolveInside(server, item.Folder, item.FileName);
            // Hashing runs on the thread pool. The token only prevents the work from starting, not
            // a hash already in progress.
            var (sha1, sha512) = await Task.Run(() => ModHttp.HashFile(path), ct);
            // The ".disabled" suffix is stripped from both Name and FileName, and it sets Enabled
            // to false. Example: "a.jar.disabled" gives FileName "a.jar", Name "a", Enabled false.
            entries.Add(new ManagedModEntry
            {
                Source = ManagedModSource.Manual,
                Kind = item.Kind,
                Name = Path.GetFileNameWithoutExtension(item.FileName.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)
                    ? item.FileName[..^".disabled".Length] : item.FileName),
                Folder = item.Folder,
                FileName = item.FileName.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) ? item.FileName[..^".disabled".Length] : item.FileName,
                Sha1 = sha1,
                Sha512 = sha512,
                Enabled = !item.FileName.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase),
            });
        }
        if (platform.IsMinecraftJava)
        {
            try
            {
                // Files are matched by sha1. A match turns the entry into a Modrinth entry
                // carrying project, version, loader and dependency data, which makes it eligible
                // for update checks. Non-Java servers skip the lookup.
                var known = await Modrinth.IdentifyAsync(entries.Select(e => e.Sha1).ToList(), ct);
                var titles = await Modrinth.GetProjectTitlesAsync(known.Values.Select(v => v.ProjectId), ct);
                foreach (var entry in entries)
                {
                    if (known.TryGetValue(entry.Sha1, out var version))
                    {
                        ApplyVersion(entry, version);
                        entry.Source = ManagedModSource.Modrinth;
                        if (titles.TryGetValue(version.ProjectId, out var title) && title.Length > 0) entry.Name = title;
                    }
                }
                log?.Invoke($"Identified {entries.Count(e => e.Source == ManagedModSource.Modrinth)} of {entries.Count} file(s) on Modrinth.");
            }
            catch (HttpRequestException error) { log?.Invoke("Modrinth lookup failed (files are tracked as manual): " + error.Message); }
        }
        var gate = LockFor(server);
        await gate.WaitAsync(ct);
        try
        {
            var current = Load(server);
            var tracked = new HashSet<string>(current.Mods.Select(m => (m.Folder + "/" + m.FileName).ToLowerInvariant()));
            var added = 0;
            // HashSet.Add returns false for a path already tracked, so the filter drops it and the
            // set also catches two new entries for the same path.
            foreach (var entry in entries.Where(e => tracked.Add((e.Folder + "/" + e.FileName).ToLowerInvariant())))
            {
                current.Mods.Add(entry);
                added++;
            }
            // The state is saved even when nothing was added, which also creates mods.json if it
            // did not exist.
            Save(server, current);
            _host.Events.Add(server.Id, EventType, $"Started tracking {added} existing mod file(s).");
            return added;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The lists are copied, so later edits to the entry leave the version object unchanged.
    /// Dependency ids are de-duplicated, and blank ids are dropped.
    /// </summary>
    private static void ApplyVersion(ManagedModEntry entry, ModVersionInfo v)
    {
        entry.ProjectId = v.ProjectId;
        entry.VersionId = v.VersionId;
        entry.VersionNumber = v.VersionNumber;
        entry.Loaders = v.Loaders.ToList();
        entry.GameVersions = v.GameVersions.ToList();
        entry.RequiredProjectIds = v.Dependencies.Where(d => d.Type == "required" && d.ProjectId.Length > 0).Select(d => d.ProjectId).Distinct().ToList();
        entry.IncompatibleProjectIds = v.Dependencies.Where(d => d.Type == "incompatible" && d.ProjectId.Length > 0).Select(d => d.ProjectId).Distinct().ToList();
    }

    // ---------------------------------------------------------------- plan

    /// <summary>
    /// Build an install plan: resolve required dependencies, check
    /// loader/version/duplicate/conflict/overwrite rules.
    /// Nothing is downloaded or modified here.
    /// </summary>
    public async Task<ModInstallPlan> PlanAsync(ServerInstance server, IReadOnlyList<ModPlanItem> roots, CancellationToken ct)
    {
        // Roots are processed first, then the dependencies they add to the queue, breadth-first.
        // Only `planned` is returned, as plan.Items, together with the collected warnings, errors
        // and skipped names.
        var state = Load(server);
        var platform = DetectPlatform(server, state);
        var plan = new ModInstallPlan();
        var queue = new Queue<ModPlanItem>(roots);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var planned = new List<ModPlanItem>();

        while (queue.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var item = queue.Dequeue();
            var v = item.Version;
            // Example key: "Modrinth:abc". The first item dequeued for a project wins, so a root
            // and a dependency naming the same project produce a single plan item.
            var key = v.Source + ":" + v.ProjectId;
            if (!seen.Add(key)) continue;
            var label = item.Title.Length > 0 ? item.Title : v.ProjectId;

            // Items without a downloadable file become errors and are left out of the plan. For
            // CurseForge the message points the user to adding the file manually.
            if (v.PrimaryFile is null || string.IsNullOrWhiteSpace(v.PrimaryFile.Url))
            {
                plan.Errors.Add(v.Source == ManagedModSource.CurseForge
                    ? label + ": the author does not allow third-party downloads. Download it from CurseForge and use Add from file."
                    : label + ": this version has no downloadable file.");
                continue;
            }
            // An item whose kind has no folder on this server is also an error. No dependencies
            // are followed for it.
            if (FolderFor(platform, item.Kind).Length == 0)
            {
                plan.Errors.Add($"{label}: this server ({platform.Describe()}) has no {item.Kind.ToString().ToLowerInvariant()} folder. Pick the loader in the Mods window or set ModsFolder/PluginsFolder in the game profile.");
                continue;
            }
            var compatibleLoaders = CompatibleLoaders(platform, item.Kind);
            // A loader or game-version mismatch only adds a warning. The item is still planned.
            if (v.Loaders.Count > 0 && compatibleLoaders.Count > 0
                && !v.Loaders.Intersect(compatibleLoaders, StringComparer.OrdinalIgnoreCase).Any())
                plan.Warnings.Add($"{label} {v.VersionNumber} is for {string.Join("/", v.Loaders)}; this server is {platform.Loader}.");
            if (platform.GameVersion.Length > 0 && v.GameVersions.Count > 0 && !v.GameVersions.Contains(platform.GameVersion, StringComparer.OrdinalIgnoreCase))
                plan.Warnings.Add($"{label} {v.VersionNumber} does not list Minecraft {platform.GameVersion} (supports {string.Join(", ", v.GameVersions.TakeLast(5))}).");

            // Already installed (same source:project)?
            var existing = state.Mods.Where(m => m.Source == v.Source && m.ProjectId == v.ProjectId).ToList();
            // A dependency that is already installed from this source is listed as skipped under
            // the existing entry's name. Its own dependencies are not followed.
            if (item.IsDependency && existing.Count > 0)
            {
                plan.Skipped.Add(existing[0].Name);
                continue;
            }
            // The re-install warning applies only to roots without an explicit replace list.
            // Update plans always carry one.
            if (!item.IsDependency && existing.Any(e => e.VersionId == v.VersionId) && item.ReplaceEntryIds.Count == 0)
                plan.Warnings.Add(label + " " + v.VersionNumber + " is already installed; it will be re-downloaded and replaced.");

            // Every existing entry of the project is replaced, in addition to any explicit ids.
            // Example: ReplaceEntryIds ["e1"] with existing e1 and e2 gives ["e1", "e2"].
            var replaces = item.ReplaceEntryIds.Union(existing.Select(e => e.Id)).Distinct().ToList();
            planned.Add(new ModPlanItem
            {
                Version = v,
                Kind = item.Kind,
                Title = label,
                IsDependency = item.IsDependency,
                ReplaceEntryIds = replaces,
                KeepDisabled = item.KeepDisabled,
            });

            // Conflicts are checked in both directions against enabled entries only. They produce
            // warnings, never errors.
            foreach (var incompatible in v.Dependencies.Where(d => d.Type == "incompatible" && d.ProjectId.Length > 0))
            {
                var other = state.Mods.FirstOrDefault(m => m.ProjectId == incompatible.ProjectId && m.Enabled);
                if (other is not null) plan.Warnings.Add(label + " is incompatible with installed " + other.Name + ".");
            }
            foreach (var existingMod in state.Mods.Where(m => m.Enabled && m.IncompatibleProjectIds.Contains(v.ProjectId)))
                plan.Warnings.Add($"Installed {existingMod.Name} is marked incompatible with {label}.");

            // A required dependency is skipped when any entry, from any source and enabled or not,
            // has that project id. Otherwise it is resolved and queued with the parent's content
            // kind.
            foreach (var dependency in v.Dependencies.Where(d => d.Type == "required"))
            {
                if (dependency.ProjectId.Length > 0 && state.Mods.Any(m => m.ProjectId == dependency.ProjectId)) continue;
                try
                {
                    var resolved = await ResolveDependencyAsync(v.Source, dependency, platform, item.Kind, ct);
                    if (resolved is null)
                    {
                        plan.Warnings.Add($"{label} requires project {dependency.ProjectId}, but no version for {platform.Describe()} was found. Install it manually.");
                        continue;
                    }
                    // The queued dependency has an empty Title, so its label falls back to the
                    // project id until the title lookup below.
                    queue.Enqueue(new ModPlanItem { Version = resolved, Kind = item.Kind, IsDependency = true });
                }
                catch (HttpRequestException error) { plan.Warnings.Add("Could not resolve a dependency of " + label + ": " + error.Message); }
            }
        }

        // Project names for items that have no title yet.
        try
        {
            // Modrinth titles are fetched in one batch; CurseForge needs one call per project. The
            // first HTTP failure ends all title lookups, and the remaining items keep their
            // project id as title.
            var unnamedModrinth = planned.Where(p => p.Version.Source == ManagedModSource.Modrinth && (p.Title.Length == 0 || p.Title == p.Version.ProjectId)).ToList();
            if (unnamedModrinth.Count > 0)
            {
                var titles = await Modrinth.GetProjectTitlesAsync(unnamedModrinth.Select(p => p.Version.ProjectId), ct);
                foreach (var p in unnamedModrinth)
                    if (titles.TryGetValue(p.Version.ProjectId, out var title) && title.Length > 0) p.Title = title;
            }
            foreach (var item in planned.Where(p => p.Version.Source == ManagedModSource.CurseForge && (p.Title.Length == 0 || p.Title == p.Version.ProjectId)))
            {
                var project = await CurseForge.GetProjectAsync(item.Version.ProjectId, ProjectTypeFor(item.Kind), ct);
                item.Title = project.Title;
            }
        }
        catch (HttpRequestException error) { QuietLog.Ignored(error); }

        // Untracked files that the install will overwrite.
        var unmanaged = FindUnmanaged(server, state, platform);
        foreach (var item in planned)
        {
            var file = item.Version.PrimaryFile!.FileName;
            if (unmanaged.Any(u => u.FileName.Equals(file, StringComparison.OrdinalIgnoreCase) || u.FileName.Equals(file + ".disabled", StringComparison.OrdinalIgnoreCase)))
                plan.Warnings.Add("An untracked file named " + file + " already exists; it will be overwritten (a backup is made first).");
        }
        // Items that only produced errors never reach Items, so ExecutePlanAsync sees only
        // installable work.
        plan.Items.AddRange(planned);
        return plan;
    }

    private async Task<ModVersionInfo?> ResolveDependencyAsync(ManagedModSource source, ModDependencyInfo dep, ModPlatformInfo platform, ManagedModKind kind, CancellationToken ct)
    {
        if (source == ManagedModSource.Modrinth)
        {
            // An exact version id from the dependency wins. Otherwise all of the project's
            // versions for the compatible loaders and game version are listed and PickBest chooses
            // one. An empty project id gives null.
            if (dep.VersionId.Length > 0) return await Modrinth.GetVersionAsync(dep.VersionId, ct);
            if (dep.ProjectId.Length == 0) return null;
            return PickBest(await Modrinth.GetVersionsAsync(dep.ProjectId, CompatibleLoaders(platform, kind), platform.GameVersion, ct));
        }
        // Any source other than Modrinth is resolved through CurseForge, using the raw loader name
        // instead of the compatible-loader list.
        return PickBest(await CurseForge.GetFilesAsync(dep.ProjectId, platform.Loader, platform.GameVersion, ct));
    }

    /// <summary>Prefer the newest release, then beta, then anything that has a download.</summary>
    public static ModVersionInfo? PickBest(IEnumerable<ModVersionInfo> versions)
    {
        // Versions without a file are dropped, and the rest are sorted newest first. Example: an
        // older release and a newer beta give the release. When only alphas exist, the newest
        // alpha is returned, and an empty list gives null.
        var ordered = versions.Where(v => v.PrimaryFile is not null).OrderByDescending(v => v.Published).ToList();
        return ordered.FirstOrDefault(v => v.VersionType == "release") ?? ordered.FirstOrDefault(v => v.VersionType == "beta") ?? ordered.FirstOrDefault();
    }

    // ---------------------------------------------------------------- execute

    /// <summary>
    /// Download + verify every file in the plan (server keeps running), then queue
    /// or apply.
    /// </summary>
    public async Task<ModChangeResult> ExecutePlanAsync(ServerInstance server, ModInstallPlan plan, Action<string>? log, CancellationToken ct)
    {
        // An empty plan returns without loading state or touching any file.
        if (plan.Items.Count == 0) return new ModChangeResult(false, 0, "Nothing to install.");
        // The platform is detected once, so every entry in this plan uses the same folders.
        var platform = DetectPlatform(server);
        var ops = new List<PendingModOperation>();
        var staged = new List<string>();
        try
        {
            foreach (var item in plan.Items)
            {
                var file = item.Version.PrimaryFile!;
                var fileName = SafeFileName(file.FileName);
                log?.Invoke($"Downloading {item.Title} {item.Version.VersionNumber} ({fileName})...");
                // Eight GUID characters plus the safe name, for example "<8 chars>_example.jar",
                // keep two downloads with the same file name apart in staging.
                var target = Path.Combine(StagingDir(server), Guid.NewGuid().ToString("N")[..8] + "_" + fileName);
                staged.Add(target);
                var (sha1, sha512, size) = await ModHttp.DownloadAsync(file.Url, target, MaxDownloadBytes, log, ct);
                // A hash mismatch throws here, and the catch below deletes everything staged so
                // far.
                VerifyHashes(item.Title, file, sha1, sha512);
                // The log names sha512 when the provider published it, otherwise sha1. Size is
                // shown in whole KB: 1536 bytes logs as 1 KB.
                log?.Invoke($"  Verified {(file.Sha512.Length > 0 ? "sha512" : "sha1")} ({size / 1024} KB).");
                // Enabled is true unless the plan asked to keep the file disabled. ApplyVersion
                // then fills in project, version, loader and dependency data.
                var entry = new ManagedModEntry
                {
                    Source = item.Version.Source,
                    Kind = item.Kind,
                    Name = item.Title,
                    Folder = FolderFor(platform, item.Kind),
                    FileName = fileName,
                    Sha1 = sha1,
                    Sha512 = sha512,
                    Enabled = !item.KeepDisabled,
                    IsDependency = item.IsDependency,
                    SourceUrl = file.Url,
                };
                ApplyVersion(entry, item.Version);
                ops.Add(new PendingModOperation
                {
                    Action = PendingModAction.Install,
                    ReplaceEntryIds = item.ReplaceEntryIds.ToList(),
                    StagedFile = target,
                    NewEntry = entry,
                    Description = (item.ReplaceEntryIds.Count > 0 ? "Update" : "Install") + " " + item.Title + " " + item.Version.VersionNumber,
                });
            }
        }
        catch
        {
            // Any failure, including a download error, a hash mismatch or cancellation, removes
            // every file staged for this plan, and nothing is queued or applied.
            foreach (var path in staged) TryDelete(path);
            throw;
        }
        // Files are staged while the server keeps running. Only moving them into place waits for a
        // stop, inside ApplyOrQueueAsync.
        return await ApplyOrQueueAsync(server, ops, "install", log, ct);
    }

    /// <summary>Check sha512 and/or sha1 of a finished download; mismatches reject the file.</summary>
    private static void VerifyHashes(string title, ModFileInfo expected, string sha1, string sha512)
    {
        // Each hash is checked only when the provider supplied it. When both are empty, the file
        // is accepted without comparison. Hex strings compare case-insensitively.
        if (expected.Sha512.Length > 0 && !expected.Sha512.Equals(sha512, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(title + ": sha512 mismatch - the download was rejected.");
        if (expected.Sha1.Length > 0 && !expected.Sha1.Equals(sha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(title + ": sha1 mismatch - the download was rejected.");
    }

    // ---------------------------------------------------------------- add by file / url

    public async Task<ModChangeResult> AddFromFileAsync(ServerInstance server, string sourcePath, ManagedModKind kind, string folder, Action<string>? log, CancellationToken ct)
    {
        // The name and destination are validated before anything is copied, so an escaping folder
        // throws before staging.
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("File not found.", sourcePath);
        var fileName = SafeFileName(Path.GetFileName(sourcePath));
        folder = NormalizeRelative(folder);
        ResolveInside(server, folder, fileName); // validates the destination
        var target = Path.Combine(StagingDir(server), Guid.NewGuid().ToString("N")[..8] + "_" + fileName);
        Directory.CreateDirectory(StagingDir(server));
        // The copy and hash run together on the thread pool, so the returned hashes belong to the
        // staged copy, not the source file.
        var (sha1, sha512) = await Task.Run(() => { File.Copy(sourcePath, target, overwrite: true); return ModHttp.HashFile(target); }, ct);
        return await StageManualAsync(server, target, fileName, kind, folder, ManagedModSource.Manual, "", sha1, sha512, log, ct);
    }

    public async Task<ModChangeResult> AddFromUrlAsync(ServerInstance server, string url, ManagedModKind kind, string folder, Action<string>? log, CancellationToken ct)
    {
        // Only absolute https URLs are accepted; http and relative input are refused.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("Enter a https:// URL that points directly at the file.");
        // The file name is the last path segment, unescaped, with the query ignored. Example:
        // ".../My%20Mod.jar?x=1" gives "My Mod.jar".
        var fileName = SafeFileName(Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath)));
        folder = NormalizeRelative(folder);
        ResolveInside(server, folder, fileName);
        var target = Path.Combine(StagingDir(server), Guid.NewGuid().ToString("N")[..8] + "_" + fileName);
        log?.Invoke("Downloading " + uri.Host + uri.AbsolutePath + "...");
        // A failure in the download or in StageManualAsync deletes the staged file before
        // rethrowing.
        try
        {
            var (sha1, sha512, _) = await ModHttp.DownloadAsync(uri.ToString(), target, MaxDownloadBytes, log, ct);
            log?.Invoke("  sha1 " + sha1);
            return await StageManualAsync(server, target, fileName, kind, folder, ManagedModSource.Url, uri.ToString(), sha1, sha512, log, ct);
        }
        catch { TryDelete(target); throw; }
    }

    /// <summary>
    /// Entries with the same folder and file name, ignoring case, are replaced. Manual and URL
    /// entries have no project id, so they take part in no dependency or update checks.
    /// </summary>
    private async Task<ModChangeResult> StageManualAsync(ServerInstance server, string staged, string fileName, ManagedModKind kind, string folder, ManagedModSource source, string url, string sha1, string sha512, Action<string>? log, CancellationToken ct)
    {
        // A same-named entry/file at the destination is replaced (and snapshotted).
        var replaces = Load(server).Mods.Where(m => m.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase) && m.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase)).Select(m => m.Id).ToList();
        var entry = new ManagedModEntry
        {
            Source = source,
            Kind = kind,
            Name = Path.GetFileNameWithoutExtension(fileName),
            Folder = folder,
            FileName = fileName,
            Sha1 = sha1,
            Sha512 = sha512,
            SourceUrl = url,
        };
        var op = new PendingModOperation
        {
            Action = PendingModAction.Install,
            ReplaceEntryIds = replaces,
            StagedFile = staged,
            NewEntry = entry,
            Description = "Add " + fileName + " to " + folder,
        };
        return await ApplyOrQueueAsync(server, [op], "add", log, ct);
    }

    // ---------------------------------------------------------------- toggle / remove

    public async Task<ModChangeResult> SetEnabledAsync(ServerInstance server, IEnumerable<string> entryIds, bool enabled, Action<string>? log, CancellationToken ct)
    {
        var state = Load(server);
        // Unknown ids and entries already in the requested state are dropped. A repeated id yields
        // a second operation, which ApplyOp finishes without moving anything because the file is
        // already in its target form.
        var ops = entryIds.Select(id => state.Mods.FirstOrDefault(m => m.Id == id)).Where(m => m is not null && m.Enabled != enabled)
            .Select(m => new PendingModOperation { Action = enabled ? PendingModAction.Enable : PendingModAction.Disable, EntryId = m!.Id, Description = (enabled ? "Enable" : "Disable") + " " + m.Name })
            .ToList();
        if (ops.Count == 0) return new ModChangeResult(false, 0, "Nothing to change.");
        return await ApplyOrQueueAsync(server, ops, enabled ? "enable" : "disable", log, ct);
    }

    public async Task<ModChangeResult> RemoveAsync(ServerInstance server, IEnumerable<string> entryIds, Action<string>? log, CancellationToken ct)
    {
        var state = Load(server);
        // Unknown ids are dropped. Entries are removed whatever their enabled state.
        var ops = entryIds.Select(id => state.Mods.FirstOrDefault(m => m.Id == id)).Where(m => m is not null)
            .Select(m => new PendingModOperation { Action = PendingModAction.Remove, EntryId = m!.Id, Description = "Remove " + m.Name })
            .ToList();
        if (ops.Count == 0) return new ModChangeResult(false, 0, "Nothing to remove.");
        return await ApplyOrQueueAsync(server, ops, "remove", log, ct);
    }

    public async Task DiscardPendingAsync(ServerInstance server)
    {
        var gate = LockFor(server);
        await gate.WaitAsync();
        try
        {
            var state = Load(server);
            // Only install operations carry a staged file. TryDelete ignores the blank path of
            // toggle and remove operations.
            foreach (var op in state.Pending) TryDelete(op.StagedFile);
            state.Pending.Clear();
            Save(server, state);
            _host.Events.Add(server.Id, EventType, "Queued mod changes were discarded.");
        }
        finally { gate.Release(); }
    }

    /// <summary>Apply now (server stopped) or queue for the next start.</summary>
    private async Task<ModChangeResult> ApplyOrQueueAsync(ServerInstance server, List<PendingModOperation> ops, string reason, Action<string>? log, CancellationToken ct)
    {
        var gate = LockFor(server);
        // Waiting for the gate respects the token. Once inside, the whole apply runs without
        // further cancellation checks.
        await gate.WaitAsync(ct);
        try
        {
            var state = Load(server);
            // While the server is busy, the operations and their staged files are kept as they
            // are, and the result reports Queued with zero applied.
            if (IsServerBusy(server))
            {
                state.Pending.AddRange(ops);
                Save(server, state);
                var summary = $"Server is running: {ops.Count} change(s) queued and will be applied before the next start.";
                log?.Invoke(summary);
                _host.Events.Add(server.Id, EventType, "Queued: " + string.Join("; ", ops.Select(o => o.Description)));
                return new ModChangeResult(true, 0, summary);
            }
            // The snapshot records the folders before any operation runs. If it throws, no file
            // has been changed yet.
            CreateBackupLocked(server, state, reason);
            // A failing operation is logged and skipped, and the remaining operations still run.
            var applied = ApplyOpsLocked(server, state, ops, log);
            Save(server, state);
            return new ModChangeResult(false, applied, $"{applied} change(s) applied.");
        }
        finally { gate.Release(); }
    }

    /// <summary>Apply queued work before a server starts. Snapshot first, drain queue, save.</summary>
    public async Task ApplyPendingAsync(ServerInstance server, CancellationToken ct)
    {
        // No state file means nothing was ever queued; do not create one.
        if (!File.Exists(StatePath(server))) return;
        var gate = LockFor(server);
        await gate.WaitAsync(ct);
        try
        {
            var state = Load(server);
            if (state.Pending.Count == 0) return;
            // The queue is copied and cleared before applying. An operation that fails now is
            // dropped, not re-queued.
            var ops = state.Pending.ToList();
            state.Pending.Clear();
            CreateBackupLocked(server, state, "queued");
            // No caller log exists here, so each result line goes to the event log instead.
            var applied = ApplyOpsLocked(server, state, ops, msg => _host.Events.Add(server.Id, EventType, msg));
            Save(server, state);
            _host.Events.Add(server.Id, EventType, $"Applied {applied} of {ops.Count} queued mod change(s) before start.");
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Only IO, access and InvalidOperation errors are caught per operation. Any other exception
    /// ends the loop and reaches the caller before it saves.
    /// </summary>
    private int ApplyOpsLocked(ServerInstance server, ManagedModsState state, List<PendingModOperation> ops, Action<string>? log)
    {
        var applied = 0;
        foreach (var op in ops)
        {
            try
            {
                ApplyOp(server, state, op);
                applied++;
                log?.Invoke("OK: " + op.Description);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                log?.Invoke("FAILED: " + op.Description + ": " + error.Message);
                _host.Events.Add(server.Id, EventType, op.Description + " failed: " + error.Message, "Warning");
                // A failed install loses its staged file, so retrying means downloading it again.
                TryDelete(op.StagedFile);
            }
        }
        // The summary lists the first ten descriptions of all operations, including failed ones.
        // Example: 13 operations give ten descriptions plus "(+3 more)".
        if (applied > 0)
            _host.Events.Add(server.Id, EventType, string.Join("; ", ops.Take(10).Select(o => o.Description)) + (ops.Count > 10 ? $" (+{ops.Count - 10} more)" : ""));
        return applied;
    }

    private void ApplyOp(ServerInstance server, ManagedModsState state, PendingModOperation op)
    {
        switch (op.Action)
        {
            // Files of the replaced entries are deleted first, then the new file is moved into
            // place.
            case PendingModAction.Install:
                var entry = op.NewEntry ?? throw new InvalidOperationException("Queued install has no entry.");
                if (!File.Exists(op.StagedFile)) throw new InvalidOperationException("The downloaded file is missing from staging; install it again.");
                foreach (var id in op.ReplaceEntryIds)
                {
                    var old = state.Mods.FirstOrDefault(m => m.Id == id);
                    if (old is null) continue;
                    // The new entry stays enabled only if every replaced entry was enabled.
                    // Updating a disabled mod therefore keeps it disabled.
                    entry.Enabled = entry.Enabled && old.Enabled;
                    DeleteEntryFiles(server, old);
                    state.Mods.Remove(old);
                }
                // The destination is resolved only now, so a state whose folder escapes the root
                // fails here, after the replaced files were removed.
                var target = ResolveInside(server, entry.Folder, entry.FileName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Both forms are cleared before the move, so only one of "x.jar" and
                // "x.jar.disabled" can exist afterwards.
                TryDelete(target);
                TryDelete(target + ".disabled");
                File.Move(op.StagedFile, entry.Enabled ? target : target + ".disabled", overwrite: true);
                // UpdatedUtc is set only when the install replaced something. A fresh install
                // stores null.
                entry.UpdatedUtc = op.ReplaceEntryIds.Count > 0 ? DateTimeOffset.UtcNow : null;
                // Any other entry pointing at the same folder and file, ignoring case, is dropped,
                // which keeps one entry per path.
                state.Mods.RemoveAll(m => m.Folder.Equals(entry.Folder, StringComparison.OrdinalIgnoreCase) && m.FileName.Equals(entry.FileName, StringComparison.OrdinalIgnoreCase));
                state.Mods.Add(entry);
                break;
            case PendingModAction.Remove:
                // Removing an entry that is already gone is a no-op, not a failure.
                var removal = state.Mods.FirstOrDefault(m => m.Id == op.EntryId);
                if (removal is null) break;
                // Both the enabled and the ".disabled" file are deleted.
                DeleteEntryFiles(server, removal);
                state.Mods.Remove(removal);
                break;
            case PendingModAction.Enable:
            case PendingModAction.Disable:
                // A toggle renames between "name" and "name.disabled". If the file is already in
                // the target form, only the flag changes.
                var toggle = state.Mods.FirstOrDefault(m => m.Id == op.EntryId);
                if (toggle is null) break;
                var enable = op.Action == PendingModAction.Enable;
                var current = ResolveInside(server, toggle.Folder, toggle.FileName);
                var from = enable ? current + ".disabled" : current;
                var to = enable ? current : current + ".disabled";
                if (File.Exists(from)) File.Move(from, to, overwrite: true);
                else if (!File.Exists(to)) throw new InvalidOperationException(toggle.FileName + " was not found.");
                toggle.Enabled = enable;
                break;
        }
    }

    private void DeleteEntryFiles(ServerInstance server, ManagedModEntry entry)
    {
        var path = ResolveInside(server, entry.Folder, entry.FileName);
        TryDelete(path);
        TryDelete(path + ".disabled");
    }

    private static void TryDelete(string path)
    {
        // A blank path is ignored, which lets callers pass the StagedFile of operations that have
        // none.
        if (string.IsNullOrWhiteSpace(path)) return;
        // A missing file is a no-op, and IO or access errors are swallowed. A file may therefore
        // remain on disk after this call.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    // ---------------------------------------------------------------- update all

    public async Task<IReadOnlyList<ModUpdateCandidate>> CheckUpdatesAsync(ServerInstance server, Action<string>? log, CancellationToken ct)
    {
        // Network errors are not caught here. They reach the caller of CheckUpdatesAsync and
        // UpdateAllAsync.
        var state = Load(server);
        var platform = DetectPlatform(server, state);
        var result = new List<ModUpdateCandidate>();

        // Modrinth: batch per content kind.
        foreach (var group in state.Mods.Where(m => m.Source == ManagedModSource.Modrinth && m.Sha1.Length > 0).GroupBy(m => m.Kind))
        {
            // Entries are hashed by sha1 and sent once per content kind. Any latest version with a
            // different version id and a file is offered, whether or not its number is higher.
            var updates = await Modrinth.GetUpdatesAsync(group.Select(m => m.Sha1).ToList(), CompatibleLoaders(platform, group.Key), platform.GameVersion, ct);
            foreach (var entry in group)
                if (updates.TryGetValue(entry.Sha1, out var latest) && latest.VersionId != entry.VersionId && latest.PrimaryFile is not null)
                    result.Add(new ModUpdateCandidate(entry, latest));
        }

        // CurseForge: one file listing per project.
        var curseForgeMods = state.Mods.Where(m => m.Source == ManagedModSource.CurseForge && m.ProjectId.Length > 0).ToList();
        if (curseForgeMods.Count > 0)
        {
            // Without an API key the CurseForge entries are skipped and logged instead of failing
            // the whole check.
            if (!CurseForge.IsConfigured)
            {
                log?.Invoke($"Skipped {curseForgeMods.Count} CurseForge mod(s): no CurseForge API key.");
            }
            else
            {
                foreach (var entry in curseForgeMods)
                {
                    var latest = PickBest(await CurseForge.GetFilesAsync(entry.ProjectId, platform.Loader, platform.GameVersion, ct));
                    // CurseForge ids are compared as numbers. Example: installed "1200" and latest
                    // "1350" give a candidate. A non-numeric id on either side means no candidate.
                    if (latest is not null && long.TryParse(latest.VersionId, out var latestId) && long.TryParse(entry.VersionId, out var installedId) && latestId > installedId)
                        result.Add(new ModUpdateCandidate(entry, latest));
                }
            }
        }

        // These sources have no catalog link, so their count is only reported.
        var untracked = state.Mods.Count(m => m.Source is ManagedModSource.Manual or ManagedModSource.Modpack or ManagedModSource.Url);
        if (untracked > 0) log?.Invoke($"{untracked} manual/URL file(s) are not checked for updates.");
        return result;
    }

    public async Task<ModInstallPlan> PlanUpdatesAsync(ServerInstance server, IReadOnlyList<ModUpdateCandidate> candidates, CancellationToken ct)
    {
        // Each candidate becomes a root that replaces its own entry and keeps it disabled when it
        // was disabled. Dependencies are resolved just as for a fresh install.
        return await PlanAsync(server, candidates.Select(c => new ModPlanItem
        {
            Version = c.Latest,
            Kind = c.Entry.Kind,
            Title = c.Entry.Name,
            IsDependency = false,
            ReplaceEntryIds = [c.Entry.Id],
            KeepDisabled = !c.Entry.Enabled,
        }).ToList(), ct);
    }

    /// <summary>Single "update all": check, plan, execute (queues when the server runs).</summary>
    public async Task<int> UpdateAllAsync(ServerInstance server, Action<string>? log, CancellationToken ct)
    {
        // Returns the number of planned items, both when they are applied and when they are
        // queued. Planning errors are only logged, and the remaining items still run.
        var candidates = await CheckUpdatesAsync(server, log, ct);
        if (candidates.Count == 0)
        {
            log?.Invoke("Mods: everything is up to date.");
            return 0;
        }
        var plan = await PlanUpdatesAsync(server, candidates, ct);
        foreach (var warning in plan.Warnings) log?.Invoke("Mods warning: " + warning);
        foreach (var error in plan.Errors) log?.Invoke("Mods error: " + error);
        var result = await ExecutePlanAsync(server, plan, log, ct);
        log?.Invoke("Mods: " + result.Message);
        _host.Events.Add(server.Id, "Update", $"Mod updates: {plan.Items.Count} file(s) {(result.Queued ? "queued for next start" : "applied")}.");
        return plan.Items.Count;
    }

    // ---------------------------------------------------------------- backups / restore

    private void CreateBackupLocked(ServerInstance server, ManagedModsState state, string reason)
    {
        // The reason is reduced to letters, digits and hyphens, so "before-rollback" is kept and
        // "a b!" becomes "ab". The local timestamp with milliseconds leads the name, so name order
        // is time order.
        var platform = DetectPlatform(server, state);
        var backups = BackupDir(server);
        Directory.CreateDirectory(backups);
        var safeReason = Regex.Replace(reason, "[^a-zA-Z0-9-]", "");
        var path = Path.Combine(backups, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}_{safeReason}.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // Folders come from the platform plus every entry's folder, de-duplicated ignoring
            // case, with empty names dropped. Entries pointing at a folder the platform no longer
            // offers are still snapshotted.
            var folders = ManagedFolders(platform).Select(f => f.Folder).Concat(state.Mods.Select(m => m.Folder)).Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Records every managed folder, even an empty one: a rollback clears
            // each listed folder, otherwise files the current install added
            // survive a restore to a point before they existed.
            using (var writer = new StreamWriter(zip.CreateEntry("folders.txt").Open()))
                writer.Write(string.Join('\n', folders));
            foreach (var folder in folders)
            {
                // A folder that escapes the root throws here, which aborts the snapshot and the
                // change it was protecting.
                var full = ResolveInside(server, folder, "");
                if (!Directory.Exists(full)) continue;
                foreach (var file in Directory.EnumerateFiles(full))
                {
                    // Only top-level files with managed extensions are copied. Configs and
                    // subfolders are not part of a snapshot.
                    if (!ManagedExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) continue;
                    // Entry names use forward slashes, "files/<folder>/<name>", so a restore can
                    // rebuild the folder from the name.
                    zip.CreateEntryFromFile(file, "files/" + folder + "/" + Path.GetFileName(file), System.IO.Compression.CompressionLevel.Fastest);
                }
            }
            // The snapshot's state leaves out the pending queue. Its staged files are not in the
            // zip.
            using (var writer = new StreamWriter(zip.CreateEntry("mods.json").Open()))
                writer.Write(JsonSerializer.Serialize(new ManagedModsState { Mods = state.Mods, LoaderOverride = state.LoaderOverride, GameVersionOverride = state.GameVersionOverride }, JsonOptions));
        }
        // Pruning runs after the new zip is written, so the newest 20, including this one, are
        // kept.
        foreach (var old in new DirectoryInfo(backups).GetFiles("*.zip").OrderByDescending(f => f.Name).Skip(MaxBackups))
            TryDelete(old.FullName);
    }

    public IReadOnlyList<ModBackupInfo> ListBackups(ServerInstance server)
    {
        var backups = BackupDir(server);
        if (!Directory.Exists(backups)) return [];
        return new DirectoryInfo(backups).GetFiles("*.zip").OrderByDescending(f => f.Name)
            .Select(f =>
            {
                // The reason is whatever follows the first underscore, since the timestamp has
                // none. Example: "<timestamp>_install" gives "install". A stem without an
                // underscore gives "".
                var stem = Path.GetFileNameWithoutExtension(f.Name);
                var underscoreIndex = stem.IndexOf('_');
                return new ModBackupInfo(f.FullName, f.LastWriteTime, f.Length, underscoreIndex > 0 ? stem[(underscoreIndex + 1)..] : "");
            }).ToList();
    }

    /// <summary>Roll every managed folder back to a snapshot (server must be stopped).</summary>
    public async Task RestoreBackupAsync(ServerInstance server, string backupPath, Action<string>? log, CancellationToken ct)
    {
        // The busy check happens before the lock is taken. A server that starts while the restore
        // waits for the gate is not checked again.
        if (IsServerBusy(server)) throw new InvalidOperationException("Stop the server before rolling back mods.");
        var full = Path.GetFullPath(backupPath);
        // Only zip files inside this server's backup folder can be restored. The prefix test
        // ignores case.
        if (!full.StartsWith(Path.GetFullPath(BackupDir(server)), StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            throw new InvalidOperationException("Backup not found.");
        var gate = LockFor(server);
        await gate.WaitAsync(ct);
        try
        {
            var state = Load(server);
            // Older snapshots other than the chosen one are pruned first, so the snapshot below
            // never pushes the chosen backup past the limit.
            foreach (var old in new DirectoryInfo(BackupDir(server)).GetFiles("*.zip").Where(f => !string.Equals(f.FullName, full, StringComparison.OrdinalIgnoreCase)).OrderByDescending(f => f.Name).Skip(MaxBackups - 2))
                TryDelete(old.FullName);
            // The current folders are snapshotted first, so the rollback itself can be undone from
            // the list.
            CreateBackupLocked(server, state, "before-rollback");
            using (var zip = ZipFile.OpenRead(full))
            {
                // Without folders.txt no folder is cleared, and files in the zip only overwrite
                // their namesakes.
                var foldersText = "";
                var foldersEntry = zip.GetEntry("folders.txt");
                if (foldersEntry is not null) { using var reader = new StreamReader(foldersEntry.Open()); foldersText = reader.ReadToEnd(); }
                // Extract to a staging tree first; only replace folders after all of them extracted.
                var extractRoot = Path.Combine(StagingDir(server), "restore_" + Guid.NewGuid().ToString("N")[..8]);
                var pending = new List<(string Source, string Target)>();
                var applied = 0;
                try
                {
                    // Entries with an empty Name are folder entries and are skipped. Each target
                    // goes through ResolveInside, so an entry whose path climbs out of the root
                    // throws before anything is moved.
                    foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("files/", StringComparison.Ordinal) && e.Name.Length > 0))
                    {
                        ct.ThrowIfCancellationRequested();
                        var folder = Path.GetDirectoryName(entry.FullName["files/".Length..].Replace('/', Path.DirectorySeparatorChar)) ?? "";
                        var target = ResolveInside(server, folder, SafeFileName(entry.Name));
                        // A five-digit counter keeps same-named files from different folders apart
                        // in staging. Example: "00000_a.jar" and "00001_a.jar".
                        var stagedFile = Path.Combine(extractRoot, pending.Count.ToString("D5") + "_" + SafeFileName(entry.Name));
                        Directory.CreateDirectory(extractRoot);
                        // Each restored file is capped separately at the download limit.
                        ExtractCapped(entry, stagedFile, MaxDownloadBytes);
                        pending.Add((stagedFile, target));
                    }
                    // Folders are cleared only after every entry has been extracted, so a failed
                    // or cancelled extraction leaves the live folders as they were.
                    foreach (var folder in foldersText.SplitTrimmed('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        var folderFullPath = ResolveInside(server, folder, "");
                        if (Directory.Exists(folderFullPath))
                            foreach (var file in Directory.EnumerateFiles(folderFullPath).Where(f => ManagedExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)))
                                File.Delete(file);
                    }
                    foreach (var (src, target) in pending)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        // A failure between clearing and moving leaves a folder partly restored.
                        // The before-rollback snapshot still holds its previous contents.
                        File.Move(src, target, overwrite: true);
                        applied++;
                    }
                }
                finally
                {
                    // The staging tree is removed on success and on failure alike. A cleanup error
                    // is only logged, so it never hides the original exception.
                    try { if (Directory.Exists(extractRoot)) Directory.Delete(extractRoot, recursive: true); }
                    catch (Exception error) { log?.Invoke("Could not clean the restore staging folder: " + error.Message); }
                }

                // The state comes from the snapshot's mods.json, or is empty if the zip has none.
                var restored = new ManagedModsState();
                var metaEntry = zip.GetEntry("mods.json");
                if (metaEntry is not null)
                {
                    using var reader = new StreamReader(metaEntry.Open());
                    restored = JsonSerializer.Deserialize<ManagedModsState>(reader.ReadToEnd(), JsonOptions) ?? new ManagedModsState();
                }
                // Queued operations from the current state are dropped and their staged files
                // deleted, because they were planned against files the rollback just replaced.
                foreach (var op in state.Pending) TryDelete(op.StagedFile);
                restored.Pending.Clear();
                Save(server, restored);
                log?.Invoke($"Restored {applied} file(s) from {Path.GetFileName(full)}.");
                _host.Events.Add(server.Id, EventType, $"Rolled back mods to {Path.GetFileName(full)} ({applied} files).");
            }
        }
        finally { gate.Release(); }
    }

    // ---------------------------------------------------------------- modpacks

    public static MrpackInfo ReadMrpack(string path)
    {
        // Only the index is read; no file is downloaded or extracted. A missing index, or a game
        // other than "minecraft", throws.
        using var zip = ZipFile.OpenRead(path);
        using var reader = new StreamReader((zip.GetEntry("modrinth.index.json") ?? throw new InvalidOperationException("Not a Modrinth modpack (modrinth.index.json missing).")).Open());
        using var doc = JsonDocument.Parse(reader.ReadToEnd());
        var root = doc.RootElement;
        if (ModHttp.Str(root, "game") != "minecraft") throw new InvalidOperationException("Only Minecraft modpacks are supported.");
        var mcVersion = "";
        var loader = "vanilla";
        if (root.TryGetProperty("dependencies", out var deps))
        {
            mcVersion = ModHttp.Str(deps, "minecraft");
            // Loader priority is fabric, quilt, neoforge, forge. An index naming none of them
            // reports "vanilla".
            if (ModHttp.Str(deps, "fabric-loader").Length > 0) loader = "fabric";
            else if (ModHttp.Str(deps, "quilt-loader").Length > 0) loader = "quilt";
            else if (ModHttp.Str(deps, "neoforge").Length > 0) loader = "neoforge";
            else if (ModHttp.Str(deps, "forge").Length > 0) loader = "forge";
        }
        var serverFiles = 0;
        var clientOnly = 0;
        // "files" must exist, otherwise GetProperty throws. Files are counted as server or
        // client-only by the same env rule as IsServerFile below.
        foreach (var f in root.GetProperty("files").EnumerateArray())
        {
            // Absent env means "needed"; only an explicit server:unsupported drops the file.
            if (!f.TryGetProperty("env", out var env) || ModHttp.Str(env, "server") != "unsupported") serverFiles++;
            else clientOnly++;
        }
        return new MrpackInfo(ModHttp.Str(root, "name"), ModHttp.Str(root, "versionId"), mcVersion, loader, serverFiles, clientOnly);
    }

    /// <summary>Absent env means "needed"; only an explicit server:unsupported drops the file.</summary>
    private static bool IsServerFile(JsonElement f)
        => !f.TryGetProperty("env", out var env) || ModHttp.Str(env, "server") != "unsupported";

    /// <summary>
    /// Imports a Modrinth modpack: downloads each server-capable file, verifies
    /// hashes, extracts overrides into safe folders, snapshots first. Paths that
    /// escape the server folder or hit blocked extensions are skipped.
    /// </summary>
    public async Task<int> ImportMrpackAsync(ServerInstance server, string path, Action<string>? log, CancellationToken ct)
    {
        // The busy check comes before the lock, and ReadMrpack validates the archive before any
        // snapshot is taken.
        if (IsServerBusy(server)) throw new InvalidOperationException("Stop the server before importing a modpack.");
        var info = ReadMrpack(path);
        var platform = DetectPlatform(server);
        var gate = LockFor(server);
        await gate.WaitAsync(ct);
        try
        {
            var state = Load(server);
            // The snapshot is taken before the first file is placed. Imported files go straight
            // into the live folders and are never queued.
            CreateBackupLocked(server, state, "modpack");
            using var zip = ZipFile.OpenRead(path);
            // ReadMrpack already showed that the index exists, which is what the "!" depends on.
            using var stream = zip.GetEntry("modrinth.index.json")!.Open();
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            var newEntries = new List<ManagedModEntry>();
            var count = 0;
            foreach (var f in doc.RootElement.GetProperty("files").EnumerateArray())
            {
                ct.ThrowIfCancellationRequested();
                if (!IsServerFile(f)) continue;
                var rel = NormalizeRelative(ModHttp.Str(f, "path"));
                // A rejected path is logged and skipped while the import goes on. The same check
                // covers overrides below.
                var rejection = ModpackPathRejection(rel);
                if (rejection is not null)
                {
                    log?.Invoke($"SKIPPED {rel}: {rejection}.");
                    continue;
                }
                // The folder is the path without its file name, with forward slashes. Example:
                // "mods/a.jar" gives folder "mods".
                var folder = Path.GetDirectoryName(rel.Replace('/', Path.DirectorySeparatorChar))?.Replace('\\', '/') ?? "";
                var fileName = SafeFileName(Path.GetFileName(rel));
                var target = ResolveInside(server, folder, fileName);
                var hashes = f.TryGetProperty("hashes", out var h) ? h : default;
                var expected = new ModFileInfo { FileName = fileName, Sha1 = ModHttp.Str(hashes, "sha1"), Sha512 = ModHttp.Str(hashes, "sha512") };
                // The first https download on an allowed host is used and any other URL is
                // ignored. A file with none is skipped.
                var url = ModHttp.StrList(f, "downloads").FirstOrDefault(u => Uri.TryCreate(u, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && AllowedModpackHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase)) ?? "";
                if (url.Length == 0) { log?.Invoke("SKIPPED " + rel + ": no download from an allowed host."); continue; }
                log?.Invoke("Downloading " + rel + "...");
                var staged = Path.Combine(StagingDir(server), Guid.NewGuid().ToString("N")[..8] + "_" + fileName);
                // The redirect allow-list is passed so a download may follow the listed
                // release-asset hosts. No progress log is given.
                var (sha1, sha512, _) = await ModHttp.DownloadAsync(url, staged, MaxDownloadBytes, null, ct, ModpackRedirectHosts);
                // A hash mismatch deletes the staged file and ends the import. Files already moved
                // stay in place, and the snapshot holds the previous state.
                try { VerifyHashes(rel, expected, sha1, sha512); } catch { TryDelete(staged); throw; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(staged, target, overwrite: true);
                count++;
                // The kind follows the folder. Example: "mods/a.jar" on fabric becomes a Mod. On
                // paper, ModsFolder is empty, so the file is placed but not tracked.
                var kind = folder.Equals(platform.ModsFolder, StringComparison.OrdinalIgnoreCase) && folder.Length > 0 ? ManagedModKind.Mod
                    : folder.Equals(platform.PluginsFolder, StringComparison.OrdinalIgnoreCase) && folder.Length > 0 ? ManagedModKind.Plugin
                    : folder.Equals(platform.DatapacksFolder, StringComparison.OrdinalIgnoreCase) && folder.Length > 0 ? ManagedModKind.Datapack
                    : (ManagedModKind?)null;
                if (kind is not null)
                {
                    newEntries.Add(new ManagedModEntry
                    {
                        Source = ManagedModSource.Modpack,
                        Kind = kind.Value,
                        Name = Path.GetFileNameWithoutExtension(fileName),
                        Folder = folder,
                        FileName = fileName,
                        Sha1 = sha1,
                        Sha512 = sha512,
                        SourceUrl = url,
                    });
                }
            }

            // Overrides: extraction is capped in total and runs through the same
            // path rules.
            var total = 0L;
            // Plain overrides are extracted before server overrides, so a server override at the
            // same path overwrites the first copy.
            foreach (var prefix in new[] { "overrides/", "server-overrides/" })
            {
                foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith(prefix, StringComparison.Ordinal) && e.Name.Length > 0))
                {
                    ct.ThrowIfCancellationRequested();
                    // The rest of the entry name after the prefix goes through the same rules as
                    // indexed files.
                    var rel = entry.FullName[prefix.Length..];
                    var rejection = ModpackPathRejection(rel);
                    if (rejection is not null) { log?.Invoke($"SKIPPED override {rel}: {rejection}."); continue; }
                    var destination = ResolveInside(server, Path.GetDirectoryName(rel.Replace('/', Path.DirectorySeparatorChar)) ?? "", SafeFileName(entry.Name));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // The remaining budget is passed each time. Example: after 1000 MiB of a 1024
                    // MiB budget, the next entry may write 24 MiB, and once nothing is left any
                    // non-empty entry throws and ends the import.
                    total += ExtractCapped(entry, destination, Math.Max(0L, MaxOverridesBytes - total));
                    count++;
                }
            }

            // Identify the pack's own mod files for later updates.
            try
            {
                // Only the pack's tracked files are looked up. Matches become Modrinth entries so
                // that CheckUpdatesAsync can find them later.
                var known = await Modrinth.IdentifyAsync(newEntries.Select(e => e.Sha1).ToList(), ct);
                var titles = await Modrinth.GetProjectTitlesAsync(known.Values.Select(v => v.ProjectId), ct);
                foreach (var entry in newEntries)
                {
                    if (known.TryGetValue(entry.Sha1, out var version))
                    {
                        ApplyVersion(entry, version);
                        entry.Source = ManagedModSource.Modrinth;
                        if (titles.TryGetValue(version.ProjectId, out var title) && title.Length > 0) entry.Name = title;
                    }
                }
            }
            catch (HttpRequestException error) { log?.Invoke("Modrinth lookup failed (modpack files are tracked without update checks): " + error.Message); }

            foreach (var entry in newEntries)
            {
                // An existing entry at the same path, ignoring case, is replaced, so each file
                // keeps one entry.
                state.Mods.RemoveAll(m => m.Folder.Equals(entry.Folder, StringComparison.OrdinalIgnoreCase) && m.FileName.Equals(entry.FileName, StringComparison.OrdinalIgnoreCase));
                state.Mods.Add(entry);
            }
            // The count covers both downloaded files and extracted overrides, including ones that
            // get no entry.
            Save(server, state);
            _host.Events.Add(server.Id, EventType, $"Imported modpack {info.Name} {info.VersionId}: {count} file(s).");
            return count;
        }
        finally { gate.Release(); }
    }
}
