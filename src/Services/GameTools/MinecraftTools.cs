using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ValnoVik.Models;

namespace ValnoVik.Services.GameTools;

/// <summary>Pure logic of the Minecraft server tools: RCON port configuration, cross-server list mirroring (whitelist / ops /
/// ban lists), the Chunky pre-generation commands, world-border maths, folder-based world sizes and add-on (mcpack) import —
/// none of it touching the UI, the network or the processes, so all of it is unit-testable.</summary>
public static class MinecraftTools
{
    /// <summary>The four JSON lists Java servers keep side by side.</summary>
    public static readonly string[] JavaListFiles = ["whitelist.json", "ops.json", "banned-players.json", "banned-ips.json"];

    /// <summary>Console commands that make a Java server re-read its list files after the mirror copy.</summary>
    public static readonly string[] ReloadCommands = ["whitelist reload"];

    /// <summary>
    /// Bedrock ids share the "minecraft-" prefix, so they are excluded explicitly.
    /// </summary>
    public static bool IsJava(string gameId) => gameId != null
                                                && gameId.StartsWith("minecraft-", StringComparison.OrdinalIgnoreCase)
                                                && !IsBedrock(gameId);
    public static bool IsBedrock(string gameId) => gameId != null
                                                   && gameId.StartsWith("minecraft-bedrock", StringComparison.OrdinalIgnoreCase);

    /// <summary>One mirror pass: overwrite every JSON list listed in <paramref name="files"/> on each target with the merged
    /// content of the source. <paramref name="mirrorSource"/> null merges all servers (union); pick one server for a mirror.</summary>
    public sealed record SyncResult(int ServersWritten, Dictionary<string, int> EntriesPerFile);

    public static SyncResult SyncJavaLists(IReadOnlyList<ServerInstance> servers, ServerInstance? mirrorSource,
                                           IEnumerable<string> files)
    {
        var counts = new Dictionary<string, int>();
        // Only Java servers whose folder exists are written. A chosen mirror source that is among
        // them is rewritten with its own content.
        var targets = servers.Where(s => IsJava(s.GameId) && Directory.Exists(s.InstallPath)).ToList();
        foreach (var file in files)
        {
            // The check runs per file inside the loop, so files listed before an unknown name have
            // already been written when this throws.
            if (!JavaListFiles.Contains(file)) throw new InvalidOperationException("Unknown list file " + file);
            var merged = mirrorSource is not null
                ? ReadListStrict(Path.Combine(mirrorSource.InstallPath, file))
                : MergeUnion(targets.Select(s => ReadListStrict(Path.Combine(s.InstallPath, file))));
            var json = merged.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            foreach (var target in targets)
            {
                var path = Path.Combine(target.InstallPath, file);
                // The backup is overwritten on every pass, so only the state just before the
                // latest sync is kept.
                if (File.Exists(path)) File.Copy(path, path + ".elsatia-bak", overwrite: true);
                File.WriteAllText(path, json);
            }
            // Counts the entries written, e.g. a union of 3 and 2 entries sharing one key gives 4.
            counts[file] = merged.Count;
        }
        return new SyncResult(targets.Count, counts);
    }

    /// <summary>Union of JSON lists (whitelist/ops/bans) keyed by identity (uuid / xuid / ip / name).</summary>
    public static JsonArray MergeUnion(IEnumerable<JsonArray> lists)
    {
        var seen = new HashSet<string>();
        var merged = new JsonArray();
        foreach (var list in lists)
            foreach (var entry in list)
            {
                var key = IdentityOf(entry);
                // Entries with no identity key are dropped, and the first list holding a key wins.
                // DeepClone is needed because a JsonNode can belong to only one parent array.
                if (key.Length != 0 && seen.Add(key)) merged.Add(entry?.DeepClone());
            }
        return merged;
    }

    /// <summary>
    /// Precedence is uuid, then xuid, then ip, then name, lower-cased, so "ABC" and "abc" are one
    /// key. An entry holding only a name never matches one keyed by uuid, even for the same player.
    /// </summary>
    private static string IdentityOf(JsonNode? entry) =>
        (entry?["uuid"]?.ToString() ?? entry?["xuid"]?.ToString() ?? entry?["ip"]?.ToString() ?? entry?["name"]?.ToString()
         ?? string.Empty).ToLowerInvariant();

    public static JsonArray ReadList(string path)
    {
        // A missing file, malformed JSON or a non-array root all read as an empty list. Mirroring
        // reads its lists with ReadListStrict instead.
        try { return ReadListStrict(path); }
        catch { return []; }
    }

    /// <summary>Like ReadList, but an unreadable file or a non-array root throws instead of reading as empty.</summary>
    private static JsonArray ReadListStrict(string path)
    {
        if (!File.Exists(path)) return [];
        JsonNode? node;
        try { node = JsonNode.Parse(File.ReadAllText(path)); }
        catch (Exception ex) { throw new InvalidOperationException("Cannot read list file " + path, ex); }
        return node as JsonArray ?? throw new InvalidOperationException("List file is not a JSON array: " + path);
    }

    /// <summary>Enables the vanilla RCON interface on a Java server.</summary>
    public static void EnableJavaRcon(ServerInstance server, int port, string password)
    {
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
            throw new InvalidOperationException("Use an RCON password of at least 8 characters.");
        // server.properties is line based, so a line break would end the value and start a new
        // property line.
        if (password.Contains('\n') || password.Contains('\r'))
            throw new InvalidOperationException("Password cannot contain line breaks.");
        PropertiesFile.Write(Path.Combine(server.InstallPath, "server.properties"), new Dictionary<string, string>
        {
            ["enable-rcon"] = "true",
            ["rcon.port"] = port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["rcon.password"] = password,
            ["broadcast-rcon-to-ops"] = "false"
        });
    }

    /// <summary>The console commands for a Chunky pre-generation run (the plugin itself ships inside the plugin pack).
    /// World-border commands are prepended when the border should follow the same area.</summary>
    public static IReadOnlyList<string> BuildChunkyCommands(string world, int centerX, int centerZ, int radius, string shape,
                                                            bool setBorder)
    {
        if (radius is < 16 or > 1_000_000) throw new ArgumentOutOfRangeException(nameof(radius), "Radius must be between 16 and 1,000,000 blocks.");
        // The colon allows namespaced dimension ids as well as plain folder names.
        if (!Regex.IsMatch(world, "^[A-Za-z0-9_:\\-]+$")) throw new ArgumentException("Invalid world name.");
        // Any shape other than square or circle, in any case, silently becomes square.
        var shapeName = shape.ToLowerInvariant() is "square" or "circle" ? shape.ToLowerInvariant() : "square";
        var commands = new List<string>
        {
            "chunky world " + world,
            $"chunky center {centerX} {centerZ}",
            $"chunky radius {radius}",
            "chunky shape " + shapeName,
            "chunky start"
        };
        // The border commands go first, ahead of the Chunky setup and start.
        if (setBorder)
        {
            commands.Insert(0, $"worldborder center {centerX} {centerZ}");
            // worldborder set takes the full width, so the radius is doubled: a radius of 500
            // gives a 1000-block border.
            commands.Insert(1, $"worldborder set {radius * 2}");
        }
        return commands;
    }

    /// <summary>Rough chunk count for the UI estimate (squares on a chunk grid; circles approximately pi/4 of that).</summary>
    public static long EstimateChunks(int radius, string shape)
    {
        // Example: radius 1000 gives 2000 blocks, 125 chunks per side and 15625 chunks, while a
        // circle gives ceil(15625 * pi / 4) = 12272.
        double side = radius * 2 / 16.0;
        double square = side * side;
        return (long)Math.Ceiling(shape.Equals("circle", StringComparison.OrdinalIgnoreCase) ? square * Math.PI / 4 : square);
    }

    /// <summary>World folder sizes: every folder holding a level.dat (Java) or under worlds/ (Bedrock).</summary>
    public static IReadOnlyList<(string Name, long Bytes)> WorldSizes(ServerInstance server)
    {
        var result = new List<(string Name, long Bytes)>();
        if (!Directory.Exists(server.InstallPath)) return result;
        if (IsBedrock(server.GameId))
        {
            var worlds = Path.Combine(server.InstallPath, "worlds");
            if (Directory.Exists(worlds))
                foreach (var dir in Directory.GetDirectories(worlds))
                    result.Add((Path.GetFileName(dir), GameToolSupport.DirectorySize(dir)));
            return result;
        }
        // Only direct subfolders holding level.dat count, so nested dimension folders are sized as
        // part of their world.
        foreach (var dir in Directory.GetDirectories(server.InstallPath))
            if (File.Exists(Path.Combine(dir, "level.dat")))
                result.Add((Path.GetFileName(dir), GameToolSupport.DirectorySize(dir)));
        return result;
    }

    /// <summary>One pack entry found under a Bedrock install's behavior_packs / resource_packs folder.</summary>
    public sealed record BedrockPack(string Folder, string Name, string Uuid, int[] Version, string Type, bool Enabled);

    /// <summary>The packs in a Bedrock install together with whether the given world activates them.</summary>
    public static IReadOnlyList<BedrockPack> ListBedrockPacks(ServerInstance server, string world)
    {
        var result = new List<BedrockPack>();
        foreach (var (folder, type, jsonName) in new[] { ("behavior_packs", "data", "world_behavior_packs.json"),
                                                          ("resource_packs", "resources", "world_resource_packs.json") })
        {
            var root = Path.Combine(server.InstallPath, folder);
            if (!Directory.Exists(root)) continue;
            // A world that does not exist yet reads as an empty list, so every pack reports as
            // disabled.
            var active = ReadList(Path.Combine(server.InstallPath, "worlds", world, jsonName));
            foreach (var sub in Directory.GetDirectories(root))
            {
                var manifest = Path.Combine(sub, "manifest.json");
                if (!File.Exists(manifest)) continue;
                try
                {
                    var manifestJson = JsonNode.Parse(File.ReadAllText(manifest),
                        documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                    var uuid = manifestJson?["header"]?["uuid"]?.ToString() ?? string.Empty;
                    // A missing version array defaults to 1.0.0. A non-integer element throws and
                    // is caught below, which skips the whole pack.
                    var version = (manifestJson?["header"]?["version"] as JsonArray)?.Select(v => v?.GetValue<int>() ?? 0).ToArray()
                                  ?? [1, 0, 0];
                    // Activation is matched on the header uuid alone, case-insensitively,
                    // regardless of version.
                    var isActive = active.Any(e => string.Equals(e?["pack_id"]?.ToString(), uuid, StringComparison.OrdinalIgnoreCase));
                    result.Add(new BedrockPack(sub, manifestJson?["header"]?["name"]?.ToString() ?? Path.GetFileName(sub),
                                               uuid, version, type, isActive));
                }
                catch { /* unreadable manifest */ }
            }
        }
        return result;
    }

    /// <summary>Installs one add-on archive (.zip bundling .mcpack/.mcaddon, or a .mcpack) into the Bedrock server folders.</summary>
    public static IReadOnlyList<string> InstallBedrockPack(ServerInstance server, string archive)
    {
        // A fresh folder per call keeps concurrent imports apart. The finally block removes it
        // even when extraction or copying fails.
        var work = Path.Combine(Path.GetTempPath(), "elsatia-mcpack-" + Guid.NewGuid().ToString("N"));
        var installed = new List<string>();
        try
        {
            GameToolSupport.ExtractZipSafe(archive, work);
            // An .mcaddon bundles .mcpack entries (themselves zips) — unpack those too.
            foreach (var nested in Directory.GetFiles(work, "*.mcpack", SearchOption.AllDirectories))
                GameToolSupport.ExtractZipSafe(nested, Path.Combine(work, Path.GetFileNameWithoutExtension(nested) + "_x"));
            foreach (var manifest in Directory.GetFiles(work, "manifest.json", SearchOption.AllDirectories))
            {
                var json = JsonNode.Parse(File.ReadAllText(manifest),
                    documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                // Only the first module decides the folder. Anything but "resources", including no
                // modules, goes to behavior_packs.
                var type = (json?["modules"] as JsonArray)?.FirstOrDefault()?["type"]?.ToString() ?? "data";
                var folder = type.Equals("resources", StringComparison.OrdinalIgnoreCase) ? "resource_packs" : "behavior_packs";
                var name = json?["header"]?["name"]?.ToString() ?? Path.GetFileName(Path.GetDirectoryName(manifest)!);
                // Characters outside word characters, hyphens and spaces become underscores. Two
                // packs with the same cleaned name map to the same destination folder.
                var safe = Regex.Replace(name, @"[^\w\- ]", "_").Trim();
                var dest = GameToolSupport.InInstall(server, folder, string.IsNullOrWhiteSpace(safe)
                    ? Guid.NewGuid().ToString("N") : safe);
                GameToolSupport.CopyDirectory(Path.GetDirectoryName(manifest)!, dest);
                installed.Add(folder + "/" + Path.GetFileName(dest));
            }
        }
        finally { try { Directory.Delete(work, true); } catch { /* best effort */ } }
        return installed;
    }

    /// <summary>Activates or deactivates a pack for a world by editing world_behavior_packs.json / world_resource_packs.json.</summary>
    public static void SetBedrockPackEnabled(ServerInstance server, string world, BedrockPack pack, bool enabled)
    {
        var fileName = pack.Type == "resources" ? "world_resource_packs.json" : "world_behavior_packs.json";
        var path = GameToolSupport.InInstall(server, "worlds", world, fileName);
        var list = ReadList(path);
        // The loop walks backwards so that RemoveAt does not shift entries still to be checked.
        // Removing every match before re-adding leaves at most one entry per uuid, carrying the
        // current version.
        for (var i = list.Count - 1; i >= 0; i--)
            if (string.Equals(list[i]?["pack_id"]?.ToString(), pack.Uuid, StringComparison.OrdinalIgnoreCase)) list.RemoveAt(i);
        if (enabled)
            list.Add(new JsonObject
            {
                ["pack_id"] = pack.Uuid,
                ["version"] = new JsonArray(pack.Version.Select(v => (JsonNode)v).ToArray())
            });
        // The world folder may not exist yet when a pack is enabled ahead of the first start.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, list.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public const string BedrockBanListKey = "Bedrock.BanList";

    /// <summary>The Bedrock ban list — kept aside of allowlist.json (which works as a whitelist there).</summary>
    public static IReadOnlyList<string> GetBedrockBans(ServerInstance server) =>
        GameToolSupport.Setting(server, BedrockBanListKey, "")
            .SplitTrimmed('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static void SetBedrockBans(ServerInstance server, IEnumerable<string> names)
    {
        // '|' is the separator in the stored setting, so it is stripped from names. Blanks and
        // case-insensitive duplicates are dropped, and the first spelling is kept.
        server.Settings[BedrockBanListKey] = string.Join("|", names.Select(n => n.Replace("|", string.Empty).Trim())
            .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Removes a Bedrock gamertag or xuid from allowlist.json.</summary>
    public static bool RemoveFromBedrockAllowlist(ServerInstance server, string nameOrXuid)
    {
        var path = Path.Combine(server.InstallPath, "allowlist.json");
        var list = ReadList(path);
        var before = list.Count;
        for (var i = list.Count - 1; i >= 0; i--)
            if (string.Equals(list[i]?["name"]?.ToString(), nameOrXuid, StringComparison.OrdinalIgnoreCase)
                || string.Equals(list[i]?["xuid"]?.ToString(), nameOrXuid, StringComparison.OrdinalIgnoreCase))
                list.RemoveAt(i);
        // The file is left untouched when nothing matched, so a missing allowlist.json is not
        // created.
        if (list.Count == before) return false;
        File.WriteAllText(path, list.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return true;
    }

    /// <summary>
    /// The xuid group may match zero digits, so a line without a number still yields a name.
    /// </summary>
    private static readonly Regex BedrockJoin = new("Player connected: (?<name>[^,]+), xuid: (?<id>\\d*)", RegexOptions.Compiled);

    /// <summary>Returns the banned name a Bedrock log line refers to, or null.</summary>
    public static string? MatchBannedJoin(string line, IReadOnlyList<string> bans)
    {
        var m = BedrockJoin.Match(line);
        if (!m.Success) return null;
        var name = m.Groups["name"].Value.Trim();
        var xuid = m.Groups["id"].Value;
        // Names compare case-insensitively and xuids compare exactly. An empty xuid never matches,
        // so a blank ban entry cannot catch such joins.
        return bans.Any(b => b.Equals(name, StringComparison.OrdinalIgnoreCase) || (xuid.Length > 0 && b == xuid)) ? name : null;
    }
}
