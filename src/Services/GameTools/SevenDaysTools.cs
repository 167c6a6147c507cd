/*
 * Helpers for a 7 Days to Die server: paths under the install folder, parsing the gettime reply,
 * blood-moon timing maths, a pre-start edit of serverconfig.xml and mod management. Mods live in
 * either Mods or Mods_disabled; ListMods reads both, and SetModEnabled moves the folder path that
 * a listing returned, so that listing must be current. InstallModZip extracts to a unique temp
 * folder, copies the shallowest folder holding ModInfo.xml into Mods, then removes the temp
 * folder.
 */
using System.Xml.Linq;
using ValnoVik.Models;

namespace ValnoVik.Services.GameTools
{
    /// <summary>Mod manager for 7DtD: Mods folder plus an enabled/disabled split, so a mod can be
    /// turned off without touching the files inside it.</summary>
    public static class SevenDaysTools
    {
        public static bool Is7Dtd(string gameId) => string.Equals(gameId, "seven-days-to-die", StringComparison.OrdinalIgnoreCase);

        public static string ConfigPath(ServerInstance server) => Path.Combine(server.InstallPath, "serverconfig.xml");

        public static string ModsPath(ServerInstance server) => Path.Combine(server.InstallPath, "Mods");

        public static string DisabledModsPath(ServerInstance server) => Path.Combine(server.InstallPath, "Mods_disabled");

        /// <summary>Current in-game day/hour/minute from the <c>gettime</c> response, which is
        /// "Day 12, 14:33 ...".</summary>
        public static (int Day, int Hour, int Minute)? ParseGameTime(string response)
        {
            // Hour may be one or two digits but minutes must be two, and trailing text is ignored,
            // so "Day 12, 14:33 ..." gives (12, 14, 33); a reply that does not match gives null.
            var m = System.Text.RegularExpressions.Regex.Match(response, @"Day\s+(?<d>\d+),\s*(?<h>\d{1,2}):(?<m>\d{2})");
            if (!m.Success) return null;
            return (int.Parse(m.Groups["d"].Value), int.Parse(m.Groups["h"].Value), int.Parse(m.Groups["m"].Value));
        }

        /// <summary>Blood moon is day % BloodMoonFrequency == 0, lasting from 22:00 into the early
        /// hours of the next morning — day N's moon carries through the night into day N+1.</summary>
        public static bool IsBloodMoonActive(int day, int hour, int frequency)
        {
            if (frequency <= 0) return false;
            // With frequency 7, day 7 at 23:00 is active through start, and day 8 at 02:00 through
            // carry; day 8 at 05:00 is not.
            bool start = day % frequency == 0;
            // The (day - 1) > 0 test keeps day 1's early hours from counting as the tail of a
            // day-0 moon.
            bool carry = (day - 1) > 0 && (day - 1) % frequency == 0;
            return (start && hour >= 22) || (carry && hour < 4);
        }

        /// <summary>Days until the next blood moon night; 0 on a blood moon day, -1 when disabled.</summary>
        public static int DaysUntilBloodMoon(int day, int frequency)
        {
            if (frequency <= 0) return -1;
            // With frequency 7, day 10 gives m = 3 and returns 4, pointing at day 14; day 14
            // itself returns 0.
            int m = day % frequency;
            return m == 0 ? 0 : frequency - m;
        }

        public static int BloodMoonFrequency(ServerInstance server)
        {
            var cfg = SevenDaysServerConfig.Read(ConfigPath(server));
            var v = cfg.FirstOrDefault(p => p.Key.Equals("BloodMoonFrequency", StringComparison.OrdinalIgnoreCase)).Value;
            // A value that does not parse as an integer falls back to 7.
            return int.TryParse(v, out int f) ? f : 7;
        }

        public const string AvoidBloodMoonRestartKey = "7DTD.AvoidBloodMoonRestart";

        /// <summary>Turns telnet on in serverconfig.xml (after a backup) when RCON is enabled; the
        /// given password is written when one is set.</summary>
        public static void BeforeStart(ServerInstance server, string? telnetPassword)
        {
            // A null Rcon counts as disabled, and a missing config file is never created here.
            if (!Is7Dtd(server.GameId) || server.Rcon?.Enabled != true || !File.Exists(ConfigPath(server))) return;
            var updates = new Dictionary<string, string>
            {
                ["TelnetEnabled"] = "true",
                ["TelnetPort"] = (server.Rcon.Port <= 0 ? 8081 : server.Rcon.Port).ToString(),
            };
            if (!string.IsNullOrEmpty(telnetPassword)) updates["TelnetPassword"] = telnetPassword;
            // The backup is overwritten on every start, so it holds the config as it was just
            // before the latest start.
            File.Copy(ConfigPath(server), ConfigPath(server) + ".elsatia-bak", overwrite: true);
            SevenDaysServerConfig.Write(ConfigPath(server), updates);
        }

        public sealed record ModEntry(string Folder, string Name, string Version, bool Enabled);

        public static IReadOnlyList<ModEntry> ListMods(ServerInstance server)
        {
            var list = new List<ModEntry>();
            // Enabled mods are listed before disabled ones; a folder name present in both
            // locations appears twice.
            foreach (var (dir, enabled) in new[] { (ModsPath(server), true), (DisabledModsPath(server), false) })
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var folder in Directory.GetDirectories(dir))
                {
                    string name = Path.GetFileName(folder), version = "";
                    string info = Path.Combine(folder, "ModInfo.xml");
                    if (File.Exists(info))
                    {
                        // Unreadable or malformed ModInfo.xml is swallowed, leaving the folder
                        // name and an empty version.
                        try
                        {
                            var doc = XDocument.Load(info);
                            // Name is taken from the Name element's value attribute, then
                            // DisplayName, then the folder name.
                            name = doc.Descendants("Name").FirstOrDefault()?.Attribute("value")?.Value
                                   ?? doc.Descendants("DisplayName").FirstOrDefault()?.Attribute("value")?.Value ?? name;
                            version = doc.Descendants("Version").FirstOrDefault()?.Attribute("value")?.Value ?? "";
                        }
                        catch
                        {
                        }
                    }

                    list.Add(new ModEntry(folder, name, version, enabled));
                }
            }

            return list;
        }

        public static void SetModEnabled(ServerInstance server, ModEntry mod, bool enabled)
        {
            string targetDir = enabled ? ModsPath(server) : DisabledModsPath(server);
            // The target folder is created before the checks, so it can exist even when the move
            // is refused.
            Directory.CreateDirectory(targetDir);
            string target = Path.Combine(targetDir, Path.GetFileName(mod.Folder));
            // An existing folder of the same name at the target is never overwritten; the call
            // throws instead.
            if (!GameToolSupport.IsUnder(mod.Folder, server.InstallPath) || Directory.Exists(target))
                throw new InvalidOperationException("Cannot move mod folder.");
            Directory.Move(mod.Folder, target);
        }

        public static string InstallModZip(ServerInstance server, string zip)
        {
            string tmp = Path.Combine(Path.GetTempPath(), "elsatia-7dtd-" + Guid.NewGuid().ToString("N"));
            try
            {
                GameToolSupport.ExtractZipSafe(zip, tmp);
                // The shortest path picks the shallowest ModInfo.xml, so tmp\A\ModInfo.xml wins
                // over tmp\A\B\ModInfo.xml.
                string mod = Path.GetDirectoryName(Directory.GetFiles(tmp, "ModInfo.xml", SearchOption.AllDirectories)
                    .OrderBy(p => p.Length).FirstOrDefault() ?? throw new InvalidOperationException("The archive has no ModInfo.xml."))!;
                // When ModInfo.xml sits at the archive root, "Cool Mod.zip" gives the name "Cool
                // Mod".
                string name = mod == tmp ? Path.GetFileNameWithoutExtension(zip) : Path.GetFileName(mod);
                // Any character other than a word character, hyphen, dot or space becomes an
                // underscore, so "Mod:v2" becomes "Mod_v2".
                string dest = GameToolSupport.InInstall(server, "Mods", System.Text.RegularExpressions.Regex.Replace(name, @"[^\w\-. ]", "_"));
                GameToolSupport.CopyDirectory(mod, dest);
                return dest;
            }
            finally
            {
                // Cleanup failures are ignored so they neither replace the returned path nor hide
                // an earlier exception.
                try { Directory.Delete(tmp, true); } catch { }
            }
        }

        public static readonly string[] CommonKeys =
        [
            "ServerName", "ServerMaxPlayerCount", "GameWorld", "WorldGenSeed", "WorldGenSize", "GameName",
            "GameDifficulty", "DayNightLength", "DayLightLength", "BloodMoonFrequency", "BloodMoonRange",
            "BloodMoonEnemyCount", "LootAbundance", "LootRespawnDays", "AirDropFrequency", "PlayerKillingMode",
            "LandClaimSize", "MaxSpawnedZombies", "EACEnabled", "TelnetEnabled", "TelnetPort", "ControlPanelEnabled"
        ];
    }
}
