using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ValnoVik.Models;

namespace ValnoVik.Services.GameTools
{
    /// <summary>Source-engine deployment-tool support: GSLT login token, Steam WebAPI key,
    /// MetaMod:Source + SourceMod installation in the AlliedModders drop layout. Shared settings:
    /// SteamAccountToken (GSLT) and SteamWebApiKey (Web API key, needed to verify the GSLT and
    /// passed to Garry's Mod as -authkey for workshop collections).</summary>
    public static class SourceGameTools
    {
        public const string GsltKey = "SteamAccountToken";
        public const string WebApiKeyKey = "SteamWebApiKey";
        public const string WorkshopCollectionKey = "Source.WorkshopCollection";

        public static bool IsSourceGame(string? gameId) => gameId != null && GameDirs.ContainsKey(gameId);

        private static readonly Dictionary<string, string> GameDirs = new(StringComparer.OrdinalIgnoreCase)
        {
            ["counter-strike-2"] = "game\\csgo",
            ["counter-strike-global-offensive"] = "csgo",
            ["counter-strike-source"] = "cstrike",
            ["team-fortress-2"] = "tf",
            ["garrys-mod"] = "garrysmod",
            ["left-4-dead"] = "left4dead",
            ["left-4-dead-2"] = "left4dead2",
            ["day-of-defeat-source"] = "dod",
            ["half-life-2-deathmatch"] = "hl2mp",
            ["half-life-deathmatch-source"] = "hl1mp",
            ["insurgency"] = "insurgency",
            ["day-of-infamy"] = "doi",
            ["no-more-room-in-hell"] = "nmrih",
            ["zombie-panic-source"] = "zps",
            ["fistful-of-frags"] = "fof",
            ["black-mesa"] = "bms",
            ["brainbread-2"] = "brainbread2",
            ["codename-cure"] = "cure",
            ["double-action-boogaloo"] = "dab",
            ["empires"] = "empires",
            ["pirates-vikings-knights-2"] = "pvkii",
            ["source-sdk-2013-mp"] = "sourcetest",
            ["action-source"] = "ahl2",
            ["blade-symphony"] = "berimbau",
            ["dystopia"] = "dystopia",
            ["military-conflict-vietnam"] = "vietnam",
            ["iosoccer"] = "iosoccer",
            ["nuclear-dawn"] = "nucleardawn",
        };

        public static bool IsCs2(string gameId) => string.Equals(gameId, "counter-strike-2", StringComparison.OrdinalIgnoreCase);

        /// <summary>Games that get the `+host_workshop_collection` launch flag.</summary>
        public static bool SupportsWorkshopCollection(string? gameId)
            => gameId is "garrys-mod" or "counter-strike-2" or "counter-strike-global-offensive";

        public static string GameDir(ServerInstance server) => Path.Combine(server.InstallPath, GameDirs.TryGetValue(server.GameId ?? "", out var d) ? d : "");

        /// <summary>Adds +sv_setsteamaccount (GSLT) and collection/-authkey launch flags from the
        /// settings. Idempotence guard: a GSLT already present in the base command is
        /// left alone. Collection flags apply only to the supported games;
        /// GMod also gets the WebAPI key as -authkey to load the collection.</summary>
        public static string ApplyLaunch(string arguments, ServerInstance server)
        {
            if (!IsSourceGame(server.GameId)) return arguments;
            var sb = new StringBuilder(arguments);

            var gslt = GameToolSupport.Setting(server, GsltKey, "").Trim();
            if (Regex.IsMatch(gslt, @"^[A-Fa-f0-9]{32}$") && !arguments.Contains("sv_setsteamaccount", StringComparison.OrdinalIgnoreCase))
                sb.Append(" +sv_setsteamaccount ").Append(gslt);

            var collection = GameToolSupport.Setting(server, WorkshopCollectionKey, "").Trim();
            if (SupportsWorkshopCollection(server.GameId) && Regex.IsMatch(collection, @"^\d{6,12}$"))
            {
                sb.Append(" +host_workshop_collection ").Append(collection);
                var webKey = GameToolSupport.Setting(server, WebApiKeyKey, "").Trim();
                if (server.GameId == "garrys-mod" && Regex.IsMatch(webKey, @"^[A-Fa-f0-9]{32}$"))
                    sb.Append(" -authkey ").Append(webKey);
            }

            return sb.ToString();
        }

        public sealed record GsltStatus(bool Valid, string Detail);

        /// <summary>Checks the GSLT via IGameServersService/QueryLoginToken, which needs a Web API key.</summary>
        public static async Task<GsltStatus> CheckGsltAsync(string webApiKey, string token, CancellationToken ct)
        {
            if (!Regex.IsMatch(token ?? "", @"^[A-Fa-f0-9]{32}$"))
                return new GsltStatus(false, "Token format is not a 32-character hex GSLT.");
            if (!Regex.IsMatch(webApiKey ?? "", @"^[A-Fa-f0-9]{32}$"))
                return new GsltStatus(false, "Set a Steam Web API key to verify the token online (format looks OK).");
            string url = "https://api.steampowered.com/IGameServersService/QueryLoginToken/v1/?key=" + Uri.EscapeDataString(webApiKey!) + "&login_token=" + Uri.EscapeDataString(token!);
            string body = await GameToolSupport.GetStringAsync(url, ct).ConfigureAwait(false);
            return ParseGsltResponse(body);
        }

        public static GsltStatus ParseGsltResponse(string json)
        {
            var response = JsonNode.Parse(json)?["response"];
            if (response == null || response["steamid"] == null)
                return new GsltStatus(false, "Steam did not recognise this token.");
            if (response["is_banned"]?.GetValue<bool>() ?? false)
                return new GsltStatus(false, "Token is BANNED.");
            long expires = long.TryParse(response["expires"]?.ToString(), out long e) ? e : 0L;
            if (expires > 0 && DateTimeOffset.FromUnixTimeSeconds(expires) < DateTimeOffset.UtcNow)
                return new GsltStatus(false, "Token has expired.");
            string until = expires <= 0 ? "" : $" until {DateTimeOffset.FromUnixTimeSeconds(expires).LocalDateTime:g}";
            return new GsltStatus(true, "Token is valid" + until + ".");
        }

        public static string ServerCfgPath(ServerInstance server) => Path.Combine(GameDir(server), "cfg", "server.cfg");

        public const string ManagedStart = "// >>> elsatia-managed (do not edit inside this block)";
        public const string ManagedEnd = "// <<< elsatia-managed";

        /// <summary>Replaces the managed block in the text with the given lines; content outside
        /// the markers is preserved.</summary>
        public static string UpsertManagedBlock(string? text, IEnumerable<string> lines)
        {
            string body = text ?? string.Empty;
            int s = body.IndexOf(ManagedStart, StringComparison.Ordinal), e = body.IndexOf(ManagedEnd, StringComparison.Ordinal);
            if (s >= 0 && e > s) body = body[..s] + body[(e + ManagedEnd.Length)..].TrimStart('\r', '\n');
            body = body.TrimEnd();
            var sb = new StringBuilder();
            if (body.Length > 0) sb.Append(body).Append("\r\n\r\n");
            sb.Append(ManagedStart).Append("\r\n");
            foreach (string l in lines) sb.Append(l).Append("\r\n");
            sb.Append(ManagedEnd).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>Writes rcon_password into server.cfg when the manager's RCON
        /// is on — source games read rcon_password from cfg/server.cfg, not launch flags.</summary>
        public static void BeforeStart(ServerInstance server, string? rconPassword)
        {
            if (!IsSourceGame(server.GameId) || server.Rcon?.Enabled != true || string.IsNullOrEmpty(rconPassword))
                return;
            // Quotes/newlines would break out of the managed quoted line.
            string rcon = rconPassword.Replace("\"", "").Replace("\r", "").Replace("\n", "");
            string file = ServerCfgPath(server);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            string? original = File.Exists(file) ? File.ReadAllText(file) : null;
            if (original != null) File.Copy(file, file + ".elsatia-bak", true);
            File.WriteAllText(file, UpsertManagedBlock(original, [$"rcon_password \"{rcon}\""]));
        }

        /// <summary>MetaMod:Source from the AlliedModders drop (mmsdrop/1.12, or /2.0 for CS2).
        /// The mmsource-latest-windows pointer holds the current zip filename. On CS2 the
        /// gameinfo.gi patch follows.</summary>
        public static async Task<string> InstallMetaModAsync(ServerInstance server, CancellationToken ct)
        {
            string branch = IsCs2(server.GameId) ? "2.0" : "1.12";
            string result = await InstallAlliedModsAsync(server, $"https://mms.alliedmods.net/mmsdrop/{branch}/", "mmsource-latest-windows", ct).ConfigureAwait(false);
            if (IsCs2(server.GameId))
                result += PatchCs2GameInfo(server) ? " gameinfo.gi patched." : " gameinfo.gi already patched.";
            return result;
        }

        public static Task<string> InstallSourceModAsync(ServerInstance server, CancellationToken ct)
        {
            if (IsCs2(server.GameId)) throw new NotSupportedException("SourceMod does not support CS2; use CounterStrikeSharp.");
            return InstallAlliedModsAsync(server, "https://sm.alliedmods.net/smdrop/1.12/", "sourcemod-latest-windows", ct);
        }

        private static async Task<string> InstallAlliedModsAsync(ServerInstance server, string baseUrl, string pointer, CancellationToken ct)
        {
            string latest = (await GameToolSupport.GetStringAsync(baseUrl + pointer, ct).ConfigureAwait(false)).Trim();
            if (!Regex.IsMatch(latest, @"^[\w.\-]+\.zip$")) throw new InvalidOperationException($"Unexpected latest-file pointer: {latest}");
            var (tmp, sha) = await GameToolSupport.DownloadAsync(baseUrl + latest, ct).ConfigureAwait(false);
            try
            {
                int n = GameToolSupport.ExtractZipSafe(tmp, GameDir(server));
                return $"{latest} ({n} files, sha256 {sha[..12]}…)";
            }
            finally { try { File.Delete(tmp); } catch { } }
        }

        /// <summary>The CS2 step: gameinfo.gi gets the metamod line inserted right after the
        /// Game_LowViolence line; the original is kept as a backup.</summary>
        public const string Cs2MetamodLine = "\t\t\tGame\tcsgo/addons/metamod";

        public static string PatchGameInfoText(string text, out bool changed)
        {
            changed = false;
            if (text.Contains("csgo/addons/metamod", StringComparison.OrdinalIgnoreCase)) return text;
            var m = Regex.Match(text, @"^[ \t]*Game_LowViolence[^\r\n]*\r?\n", RegexOptions.Multiline);
            if (!m.Success) throw new InvalidOperationException("gameinfo.gi layout not recognised (no Game_LowViolence line).");
            changed = true;
            string nl = m.Value.EndsWith("\r\n") ? "\r\n" : "\n";
            return text.Insert(m.Index + m.Length, Cs2MetamodLine + nl);
        }

        public static bool PatchCs2GameInfo(ServerInstance server)
        {
            string path = Path.Combine(GameDir(server), "gameinfo.gi");
            string patched = PatchGameInfoText(File.ReadAllText(path), out bool changed);
            if (!changed) return false;
            File.Copy(path, path + ".elsatia-bak", true);
            File.WriteAllText(path, patched);
            return true;
        }

        /// <summary>CounterStrikeSharp from the latest GitHub release: first asset whose browser URL
        /// contains "with-runtime" and "windows" and ends in .zip, extracted into the game folder.</summary>
        public static async Task<string> InstallCounterStrikeSharpAsync(ServerInstance server, CancellationToken ct)
        {
            if (!IsCs2(server.GameId)) throw new NotSupportedException("CounterStrikeSharp is CS2-only.");
            string json = await GameToolSupport.GetStringAsync("https://api.github.com/repos/roflmuffin/CounterStrikeSharp/releases/latest", ct).ConfigureAwait(false);
            var rel = JsonNode.Parse(json);
            var assets = rel?["assets"] as JsonArray;
            string? url = assets?.Select(a => a?["browser_download_url"]?.ToString())
                .FirstOrDefault(u => u != null && u.Contains("with-runtime", StringComparison.OrdinalIgnoreCase)
                                     && u.Contains("windows", StringComparison.OrdinalIgnoreCase) && u.EndsWith(".zip"));
            if (url == null) throw new InvalidOperationException("No Windows with-runtime asset in the latest CounterStrikeSharp release.");
            var (tmp, _) = await GameToolSupport.DownloadAsync(url, ct).ConfigureAwait(false);
            try { return $"CounterStrikeSharp {rel?["tag_name"]}: {GameToolSupport.ExtractZipSafe(tmp, GameDir(server))} files."; }
            finally { try { File.Delete(tmp); } catch { } }
        }

        public static string DetectAddons(ServerInstance server)
        {
            string addons = Path.Combine(GameDir(server), "addons");
            var found = new List<string>();
            if (Directory.Exists(Path.Combine(addons, "metamod"))) found.Add("MetaMod");
            if (Directory.Exists(Path.Combine(addons, "sourcemod"))) found.Add("SourceMod");
            if (Directory.Exists(Path.Combine(addons, "counterstrikesharp"))) found.Add("CounterStrikeSharp");
            return found.Count == 0 ? "none" : string.Join(", ", found);
        }

        public static string MapcyclePath(ServerInstance server) => Path.Combine(GameDir(server), "cfg", "mapcycle.txt");

        /// <summary>Maps from cfg/mapcycle.txt (falls back to mapcycle_default.txt), skipping blank
        /// lines and comments.</summary>
        public static IReadOnlyList<string> ReadMapcycle(ServerInstance server)
        {
            string path = MapcyclePath(server);
            if (!File.Exists(path))
            {
                string alt = Path.Combine(GameDir(server), "cfg", "mapcycle_default.txt");
                if (File.Exists(alt)) path = alt;
            }
            if (!File.Exists(path)) return new List<string>();
            return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//")).ToList();
        }

        public static void WriteMapcycle(ServerInstance server, IEnumerable<string> maps)
        {
            var list = maps.Select(m => m.Trim()).Where(m => Regex.IsMatch(m, @"^[\w\-./]+$")).ToList();
            string path = MapcyclePath(server);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (File.Exists(path)) File.Copy(path, path + ".elsatia-bak", true);
            File.WriteAllLines(path, list);
        }
    }
}
