/*
 * Server tooling for one game id. It derives the config folder and ini and sandbox paths from the
 * install path and a launch argument, and rewrites ini keys after a backup copy. It also builds
 * the mod and workshop lists and tracks remote workshop update times. Seen times live in the
 * server's Settings as one string, written by WriteSeenTimes and read by ReadSeenTimes;
 * ChangedItems compares them with the map returned by GetWorkshopUpdateTimesAsync. BeforeStart
 * syncs RCON settings into the ini and leaves it alone when the file does not exist yet.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ValnoVik.Models;

namespace ValnoVik.Services.GameTools;
/// <summary>Fonctions outillage Project Zomboid: ini, mods/workshop et assistant crash.</summary>
public static class ZomboidTools
{
    // Clés de stockage dans Settings (documentées pour les autres briques).
    public const string RestartOnModUpdateKey = "PZ.RestartOnModUpdate";
    /// <summary>
    /// Stored as semicolon-joined id=timestamp pairs, for example
    /// 123456=1700000000;654321=1700000500.
    /// </summary>
    public const string WorkshopTimesKey = "PZ.WorkshopTimes"; // ids=ts;ids=ts
    public const string CountdownMinutesKey = "PZ.CountdownMinutes"; // minutes d'annonce avant redémarrage (0 = immédiat)
    public const int WorkshopAppId = 108600;

    public static bool IsZomboid(string gameId) => string.Equals(gameId, "project-zomboid", StringComparison.OrdinalIgnoreCase);

    /// <summary>Nom de servername tel que passé au lancement (défaut ElsatiaServer).</summary>
    public static string ServerName(ServerInstance server)
    {
        // Only the first "-servername" token after the extra arguments are joined with spaces
        // counts; with no match the name falls back to ElsatiaServer, which also picks the ini and
        // sandbox file names.
        var match = Regex.Match(server.ExtraLaunchArguments == null ? "" : string.Join(" ", server.ExtraLaunchArguments), @"-servername\s+(\S+)");
        return match.Success ? match.Groups[1].Value : "ElsatiaServer";
    }
    public static string ConfigFolder(ServerInstance server) => Path.Combine(server.InstallPath, "ZomboidData", "Server");
    public static string IniPath(ServerInstance server) => Path.Combine(ConfigFolder(server), ServerName(server) + ".ini");
    public static string SandboxPath(ServerInstance server) => Path.Combine(ConfigFolder(server), ServerName(server) + "_SandboxVars.lua");

    public static IReadOnlyList<string> SplitList(string? value) =>
        (value ?? string.Empty).SplitTrimmed(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    // ---------- ini ----------
    public static Dictionary<string, string> ReadIni(ServerInstance server) => PropertiesFile.Read(IniPath(server));

    /// <summary>Copie de sauvegarde .elsatia-bak du fichier existant, puis écriture des clés modifiées.</summary>
    public static void WriteIni(ServerInstance server, IDictionary<string, string> changes)
    {
        var path = IniPath(server);
        // The backup is overwritten on every write, so it holds only the state just before the
        // latest change.
        if (File.Exists(path)) File.Copy(path, path + ".elsatia-bak", overwrite: true);
        PropertiesFile.Write(path, changes);
    }

    /// <summary>Ids mod.info trouvés dans les mods installés localement pour ce workshop id.</summary>
    public static IReadOnlyList<string> LocalModIds(ServerInstance server, string workshopId)
    {
        var ids = new List<string>();
        foreach (var dir in new[] { Path.Combine(server.InstallPath, "steamapps", "workshop", "content", WorkshopAppId.ToString(), workshopId),
                                    Path.Combine(server.InstallPath, "ZomboidData", "steamapps", "workshop", "content", WorkshopAppId.ToString(), workshopId) })
        {
            if (!Directory.Exists(dir)) continue;
            // Searching all subfolders collects ids from every mod.info under the item folder, not
            // only the top one; each line starting with id= contributes the trimmed text after the
            // prefix.
            foreach (var file in Directory.GetFiles(dir, "mod.info", SearchOption.AllDirectories))
                foreach (var line in File.ReadAllLines(file))
                    if (line.StartsWith("id=", StringComparison.OrdinalIgnoreCase)) ids.Add(line[3..].Trim());
        }
        // Duplicates across both folders and files are dropped ignoring case, keeping the first
        // spelling met.
        return ids.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Calcul pur des lignes WorkshopItems/Mods. Doublons supprimés.</summary>
    public static (string WorkshopItems, string ModIds) BuildModLines(IEnumerable<string> workshopIds, IEnumerable<string> orderedModIds)
    {
        // Only ids of 6 to 12 digits survive, so " 2169435993 " is trimmed and kept while "abc" or
        // "12345" is dropped; exact duplicates are removed in first-seen order.
        var workshop = workshopIds.Select(w => w.Trim()).Where(w => Regex.IsMatch(w, @"^\d{6,12}$")).Distinct().ToList();
        // Leading backslashes are stripped, and entries containing a semicolon are dropped because
        // semicolon separates the joined line; case-insensitive duplicates are removed, keeping
        // first-appearance order.
        var mods = orderedModIds.Select(m => m.Trim().TrimStart('\\')).Where(m => m.Length > 0 && !m.Contains(';')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return (string.Join(";", workshop), string.Join(";", mods));
    }
    public static void ApplyModLines(ServerInstance server, IEnumerable<string> workshopIds, IEnumerable<string> orderedModIds)
    {
        var (workshop, modIds) = BuildModLines(workshopIds, orderedModIds);
        WriteIni(server, new Dictionary<string, string> { ["WorkshopItems"] = workshop, ["Mods"] = modIds });
    }

    // ---------- workshop update time ----------
    /// <summary>GetPublishedFileDetails: publishedfileid → time_updated.</summary>
    public static async Task<Dictionary<string, long>> GetWorkshopUpdateTimesAsync(IReadOnlyList<string> ids, CancellationToken ct)
    {
        var result = new Dictionary<string, long>();
        if (ids.Count == 0) return result;
        // The form sends itemcount plus indexed fields publishedfileids[0], publishedfileids[1]
        // and so on, one per id.
        var form = new List<KeyValuePair<string, string>> { new("itemcount", ids.Count.ToString()) };
        for (var i = 0; i < ids.Count; i++) form.Add(new($"publishedfileids[{i}]", ids[i]));
        using var content = new FormUrlEncodedContent(form);
        using var response = await SharedHttp.Api.PostAsync("https://api.steampowered.com/ISteamRemoteStorage/GetPublishedFileDetails/v1/", content, ct).ConfigureAwait(false);
        // A non-success status throws HttpRequestException instead of returning an empty map.
        response.EnsureSuccessStatusCode();
        var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        if (json?["response"]?["publishedfiledetails"] is JsonArray details)
            foreach (var item in details)
            {
                var id = item?["publishedfileid"]?.ToString() ?? "";
                // Entries without a parseable time_updated are skipped, so such ids simply do not
                // appear in the result.
                if (long.TryParse(item?["time_updated"]?.ToString(), out var ts)) result[id] = ts;
            }
        return result;
    }

    public static Dictionary<string, long> ReadSeenTimes(ServerInstance server) =>
        GameToolSupport.Setting(server, ZomboidTools.WorkshopTimesKey, "")
        .Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('='))
        .Where(p => p.Length == 2 && long.TryParse(p[1], out _)).ToDictionary(p => p[0], p => long.Parse(p[1]));

    public static void WriteSeenTimes(ServerInstance server, IDictionary<string, long> times) =>
        server.Settings[ZomboidTools.WorkshopTimesKey] = string.Join(";", times.Select(kv => $"{kv.Key}={kv.Value}"));

    /// <summary>Ids dont time_updated est plus récent que la valeur suivie.</summary>
    public static IReadOnlyList<string> ChangedItems(IDictionary<string, long> seen, IDictionary<string, long> current) =>
        current.Where(kv => seen.TryGetValue(kv.Key, out var old) && kv.Value > old).Select(kv => kv.Key).ToList();

    // ---------- pré-start ----------
    /// <summary>Synchronise le port/mot de passe RCON dans l'ini du serveur au démarrage.</summary>
    public static void BeforeStart(ServerInstance server, string? rconPassword)
    {
        // Nothing is written when Rcon is null or disabled, or when no password is supplied,
        // leaving any existing ini values untouched.
        if (!IsZomboid(server.GameId) || server.Rcon?.Enabled != true || string.IsNullOrEmpty(rconPassword)) return;
        if (!File.Exists(IniPath(server))) return;
        // A port of zero or below falls back to 27015; going through WriteIni also refreshes the
        // backup copy before the write.
        WriteIni(server, new Dictionary<string, string> { ["RCONPort"] = (server.Rcon.Port > 0 ? server.Rcon.Port : 27015).ToString(), ["RCONPassword"] = rconPassword });
    }
}
