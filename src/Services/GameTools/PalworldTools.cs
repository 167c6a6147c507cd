/*
 * Reads and writes a Palworld server's panel option overrides and merges them into its settings
 * INI. The overrides are stored as newline-separated `Key=Value` text in `server.Settings`.
 * `ReadOverrides` parses that text, and `SaveOverrides` writes it back without password keys.
 * `ApplyAll` adds REST API and password values on top before `PalworldOptionSettings.Apply` merges
 * everything into the INI document. `ReadCurrent` reports the live OptionSettings values,
 * `BackupSaveGames` zips the save folder, and `Presets` supplies fixed override bundles.
 */
namespace ValnoVik.Services.GameTools;

public static class PalworldTools
{
    /// <summary>
    /// Key in `server.Settings` whose value holds one `Key=Value` pair per line, in the form
    /// `ReadOverrides` parses and `SaveOverrides` writes.
    /// </summary>
    public const string OverridesKey = "Palworld.Overrides";

    /// <summary>
    /// The comparison ignores case, so "Palworld" also matches; `ApplyAll` does nothing unless this
    /// is true.
    /// </summary>
    public static bool IsPalworld(string gameId) => string.Equals(gameId, "palworld", StringComparison.OrdinalIgnoreCase);
    public static string SettingsPath(ValnoVik.Models.ServerInstance server) =>
        Path.Combine(server.InstallPath, "Pal", "Saved", "Config", "WindowsServer", "PalWorldSettings.ini");
    public static string DefaultsPath(ValnoVik.Models.ServerInstance server) => Path.Combine(server.InstallPath, "DefaultPalWorldSettings.ini");
    public static string SaveGamesPath(ValnoVik.Models.ServerInstance server) => Path.Combine(server.InstallPath, "Pal", "Saved", "SaveGames");

    public static Dictionary<string, string> ReadOverrides(ValnoVik.Models.ServerInstance server)
    {
        // Keys compare ignoring case, so lines for "ExpRate" and "exprate" collapse into one
        // entry, and the later line wins.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in GameToolSupport.Setting(server, OverridesKey, "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split is at the first '=' only, so "A=b=c" yields A → "b=c"; a line with no '=',
            // or one starting with '=', is skipped.
            var eq = line.IndexOf('=');
            // Trim also strips a trailing '\r', so text saved with CRLF line endings parses the
            // same way.
            if (eq > 0) dict[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        return dict;
    }

    /// <summary>Serializes overrides for the panel, skipping passwords.</summary>
    public static void SaveOverrides(ValnoVik.Models.ServerInstance server, IDictionary<string, string> overrides)
    {
        // Any key containing "Password", in any case, is dropped, so `ServerPassword` and
        // `AdminPassword` are never stored here. Newlines in values become spaces so each pair
        // stays on the single line that `ReadOverrides` splits on.
        server.Settings[OverridesKey] = string.Join("\n", overrides
            .Where(kv => !kv.Key.Contains("Password", StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Key + "=" + kv.Value.Replace("\n", " ")));
    }

    /// <summary>Current option values from the user's OptionSettings, falling back to the default template.</summary>
    public static Dictionary<string, string> ReadCurrent(ValnoVik.Models.ServerInstance server)
    {
        var doc = IniDocument.Load(SettingsPath(server));
        var line = doc.Get("/Script/Pal.PalGameWorldSettings", "OptionSettings");
        // The template is used only when the INI has no OptionSettings entry at all (null); a
        // present but empty entry is kept as is.
        if (line == null && File.Exists(DefaultsPath(server)))
            line = PalworldOptionSettings.ExtractTemplateOptions(File.ReadAllText(DefaultsPath(server)));
        return PalworldOptionSettings.Parse(line);
    }

    /// <summary>Merges the panel overrides (plus rcon/password integration) into PalWorldSettings.ini with a backup of the original.</summary>
    public static void ApplyAll(ValnoVik.Models.ServerInstance server, string adminPassword)
    {
        if (!IsPalworld(server.GameId)) return;
        var overrides = ReadOverrides(server);
        // When RCON is enabled, these writes replace any stored overrides with the same keys.
        if (server.Rcon?.Enabled == true)
        {
            overrides["RESTAPIEnabled"] = "True";
            // A port of 0 or less falls back to 8212; invariant culture keeps the number free of
            // locale formatting.
            overrides["RESTAPIPort"] = (server.Rcon.Port > 0 ? server.Rcon.Port : 8212).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(adminPassword)) overrides["AdminPassword"] = adminPassword;
        }
        var password = GameToolSupport.Setting(server, "password", "");
        // The panel's "password" setting is written last, so it replaces any stored
        // `ServerPassword` override.
        if (password.Length > 0) overrides["ServerPassword"] = password;
        // With nothing to merge, the INI is neither rewritten nor backed up.
        if (overrides.Count == 0) return;

        var path = SettingsPath(server);
        var doc = IniDocument.Load(path);
        var template = File.Exists(DefaultsPath(server)) ? File.ReadAllText(DefaultsPath(server)) : null;
        PalworldOptionSettings.Apply(doc, overrides, template);
        // The copy runs before `Save`, so it holds the file's previous content. Only a non-empty
        // existing file is copied, and each apply overwrites the last backup.
        if (File.Exists(path) && new FileInfo(path).Length > 0) File.Copy(path, path + ".obli-bak", overwrite: true);
        doc.Save(path);
    }

    public static string? BackupSaveGames(ValnoVik.Models.ServerInstance server, int keep = 10)
    {
        var src = SaveGamesPath(server);
        // Returns null when the save folder is missing or empty, so no empty archive is created;
        // `keep` is passed on to `ZipRotated`.
        if (!Directory.Exists(src) || !Directory.EnumerateFileSystemEntries(src).Any()) return null;
        return GameToolSupport.ZipRotated(src, Path.Combine(server.InstallPath, "obli-world-backups"), "palworld_savegames", keep);
    }

    /// <summary>Curated preset → overrides bundles.</summary>
    public static readonly Dictionary<string, Dictionary<string, string>> Presets = new(StringComparer.Ordinal)
    {
        ["Casual"] = new Dictionary<string, string>
        {
            ["Difficulty"] = "None", ["ExpRate"] = "2.000000", ["PalCaptureRate"] = "2.000000",
            ["DeathPenalty"] = "None", ["PalEggDefaultHatchingTime"] = "1.000000", ["CollectionDropRate"] = "2.000000",
        },
        ["Normal"] = new Dictionary<string, string>
        {
            ["Difficulty"] = "None", ["ExpRate"] = "1.000000", ["PalCaptureRate"] = "1.000000",
            ["DeathPenalty"] = "All", ["PalEggDefaultHatchingTime"] = "72.000000", ["CollectionDropRate"] = "1.000000",
        },
        ["Boosted"] = new Dictionary<string, string>
        {
            ["ExpRate"] = "3.000000", ["PalCaptureRate"] = "1.500000", ["DeathPenalty"] = "Item",
            ["PalEggDefaultHatchingTime"] = "2.000000", ["CollectionDropRate"] = "3.000000", ["WorkSpeedRate"] = "2.000000",
        },
        ["Hardcore"] = new Dictionary<string, string>
        {
            ["Difficulty"] = "None", ["ExpRate"] = "0.500000", ["PalCaptureRate"] = "0.800000",
            ["DeathPenalty"] = "All", ["bHardcore"] = "True", ["bPalLost"] = "True",
        },
    };
}
