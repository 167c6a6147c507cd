/*
 * Rust server helpers: settings keys for wipe scheduling and the mod framework, and time
 * calculations for the forced monthly wipe and the next scheduled wipe. They also select which
 * identity files a wipe deletes, check seed and size limits, and install and list Oxide or Carbon
 * plugins. Scheduling flows FirstThursday → ForcedWipeUtc → NextForcedWipeUtc → NextWipeUtc, and
 * the last caps any weekly or biweekly time at the next forced wipe. Framework detection, based on
 * which folders or files exist, decides the plugins folder and which installs are allowed.
 * Installs download through GameToolSupport and write into the server's install path.
 */
using System.Text.RegularExpressions;

namespace ValnoVik.Services.GameTools;

public static class RustTools
{
    /// <summary>
    /// Keys under which the wipe schedule, last wipe time and chosen framework are kept in
    /// `server.Settings`.
    /// </summary>
    public const string WipeCadenceKey = "Rust.WipeCadence";
    public const string WipeDayKey = "Rust.WipeDay";
    public const string WipeTimeKey = "Rust.WipeTime";
    public const string WipeBlueprintsKey = "Rust.WipeBlueprints";
    public const string WipeNewSeedKey = "Rust.WipeNewSeed";
    public const string LastWipeUtcKey = "Rust.LastWipeUtc";
    public const string FrameworkKey = "Rust.Framework";

    public const string OxideUrl = "https://github.com/OxideMod/Oxide.Rust/releases/latest/download/Oxide.Rust.zip";
    public const string CarbonUrl = "https://github.com/CarbonCommunity/Carbon/releases/download/production_build/Carbon.Windows.Release.zip";

    public static bool IsRust(string gameId) => string.Equals(gameId, "rust", StringComparison.OrdinalIgnoreCase);

    // ---- wipe cadence / scheduling (pure helpers) ----

    public static DateOnly FirstThursday(int year, int month)
    {
        // Steps forward at most six days; for example, if the 1st is a Saturday, it reaches the
        // 6th.
        var d = new DateOnly(year, month, 1);
        while (d.DayOfWeek != DayOfWeek.Thursday) d = d.AddDays(1);
        return d;
    }

    private static TimeZoneInfo Eastern()
    {
        // "Eastern Standard Time" is the Windows ID; fall back to IANA for portability, then UTC-5 fixed.
        foreach (var id in new[] { "Eastern Standard Time", "America/New_York" })
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch { }
        // UTC is the signal `ForcedWipeUtc` checks to apply its own fixed five-hour offset.
        return TimeZoneInfo.Utc;
    }

    public static DateTime ForcedWipeUtc(int year, int month)
    {
        var d = FirstThursday(year, month);
        // The forced wipe is 14:00 Eastern wall-clock time on the first Thursday.
        var local = new DateTime(d.Year, d.Month, d.Day, 14, 0, 0, DateTimeKind.Unspecified);
        var tz = Eastern();
        // A real Eastern zone follows daylight saving, giving 19:00 UTC in winter and 18:00 in
        // summer; the UTC fallback always gives 19:00.
        return tz != TimeZoneInfo.Utc ? TimeZoneInfo.ConvertTimeToUtc(local, tz) : local.AddHours(5);
    }

    /// <summary>The forced-wipe instant for the current month, or next month's if that one has already passed (UTC).</summary>
    public static DateTime NextForcedWipeUtc(DateTime nowUtc)
    {
        var thisMonth = ForcedWipeUtc(nowUtc.Year, nowUtc.Month);
        // Only a strictly later instant counts, so exactly at the wipe moment the next month's
        // wipe is returned; `AddMonths` is used only for its year and month.
        if (thisMonth > nowUtc) return thisMonth;
        var next = nowUtc.AddMonths(1);
        return ForcedWipeUtc(next.Year, next.Month);
    }

    /// <returns>The next moment (UTC) a scheduled wipe should fire, or null when cadence is Never. The result is
    /// always ≤ the forced monthly wipe, so an NP reset can happen *before* the forced one but never after it.</returns>
    public static DateTime? NextWipeUtc(RustWipeCadence cadence, DateTime nowUtc, DayOfWeek day, TimeOnly localTime, TimeZoneInfo local)
    {
        if (cadence == RustWipeCadence.Off) return null;
        var forced = NextForcedWipeUtc(nowUtc);
        if (cadence == RustWipeCadence.ForcedMonthly) return forced;

        // The candidate starts at today's chosen local time and advances one day at a time until
        // it falls on the chosen weekday and is strictly after now. For example, with Thursday
        // 18:00 and now Thursday 19:00 local, it moves to next Thursday.
        var localNow = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, local);
        var cand = localNow.Date.Add(localTime.ToTimeSpan());
        while (cand.DayOfWeek != day || TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(cand, DateTimeKind.Unspecified), local) <= nowUtc)
            cand = cand.AddDays(1);
        var cadenceUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(cand, DateTimeKind.Unspecified), local);

        if (cadence == RustWipeCadence.Biweekly)
        {
            // Strict biweekly: step in 2-week strides from the *last* forced wipe, always landing on the chosen weekday.
            var last = ForcedWipeUtc(forced.AddMonths(-1).Year, forced.AddMonths(-1).Month);
            while ((cadenceUtc.Date - last.Date).Days / 7 % 2 != 0) cadenceUtc = cadenceUtc.AddDays(7);
        }

        // Whichever comes first wins, so a cadence time after the forced wipe is replaced by the
        // forced wipe.
        return forced < cadenceUtc ? forced : cadenceUtc;
    }

    /// <summary>Map + player data a wipe resets. Player blueprints are only included when requested.</summary>
    public static IReadOnlyList<string> WipeTargets(string identityFolder, bool blueprints)
    {
        // A missing identity folder means there is nothing to wipe and returns an empty list.
        if (!Directory.Exists(identityFolder)) return Array.Empty<string>();
        var files = new List<string>();
        foreach (var f in Directory.GetFiles(identityFolder))
        {
            // Names are lower-cased first, so every pattern below matches regardless of case.
            var n = Path.GetFileName(f).ToLowerInvariant();
            // Matches map files and save files such as "x.sav" or "x.sav.3", plus the player data
            // prefixes; blueprint files are added only when `blueprints` is true.
            bool resetSet = n.EndsWith(".map") || Regex.IsMatch(n, @"\.sav(\.\d+)?$") ||
                            n.StartsWith("player.deaths.") || n.StartsWith("player.identities.") || n.StartsWith("player.states.") ||
                            n.StartsWith("player.tokens.") || n.StartsWith("sv.files.");
            bool blueprintSet = n.StartsWith("player.blueprints.");
            if (resetSet || (blueprints && blueprintSet)) files.Add(f);
        }
        return files;
    }

    public static string IdentityFolder(ValnoVik.Models.ServerInstance server) =>
        GameToolSupport.InInstall(server, "server", GameToolSupport.Setting(server, "serverIdentity", "obli"));

    // ---- seed / map ----

    public static int RandomSeed() => Random.Shared.Next(1, int.MaxValue);

    public static void ValidateSeedSize(int seed, int size)
    {
        // Seed 0 is allowed; size bounds are inclusive, so 1000 and 6000 pass while 999 and 6001
        // throw.
        if (seed < 0) throw new ArgumentOutOfRangeException(nameof(seed), "Seed must be 0 or greater.");
        if (size is < 1000 or > 6000) throw new ArgumentOutOfRangeException(nameof(size), "World size must be between 1000 and 6000.");
    }

    public static string MapPreviewUrl(int seed, int size) => $"https://rustmaps.com/map/{size}_{seed}";

    // ---- mod frameworks (Oxide / Carbon): fetched from provider assets; the download's SHA-256 is reported ----

    public static string DetectFramework(ValnoVik.Models.ServerInstance server)
    {
        // Carbon is checked first, so an install that has both reports Carbon.
        if (Directory.Exists(Path.Combine(server.InstallPath, "carbon"))) return "Carbon";
        if (File.Exists(Path.Combine(server.InstallPath, "RustDedicated_Data", "Managed", "Oxide.Rust.dll"))) return "Oxide";
        return "Vanilla";
    }

    /// <summary>
    /// Both Vanilla and Oxide resolve to the oxide plugins folder.
    /// </summary>
    public static string PluginsFolder(ValnoVik.Models.ServerInstance server) => DetectFramework(server) == "Carbon"
        ? Path.Combine(server.InstallPath, "carbon", "plugins")
        : Path.Combine(server.InstallPath, "oxide", "plugins");

    /// <returns>Human-readable install summary (framework + file counts).</returns>
    public static async Task<string> InstallFrameworkAsync(ValnoVik.Models.ServerInstance server, string framework, CancellationToken ct)
    {
        // Any framework name other than "Carbon", in any case, downloads the Oxide package.
        var url = framework.Equals("Carbon", StringComparison.OrdinalIgnoreCase) ? CarbonUrl : OxideUrl;
        var existing = DetectFramework(server);
        // Reinstalling the same framework is allowed, but switching to a different one is refused
        // until the server files are reset.
        if (existing != "Vanilla" && !existing.Equals(framework, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{existing} is already installed. Verify/reinstall the server files before switching to {framework}.");
        var (tmp, sha) = await GameToolSupport.DownloadAsync(url, ct).ConfigureAwait(false);
        try
        {
            // The framework setting is recorded only after extraction returns, so a failed
            // extraction leaves it unchanged.
            var extracted = GameToolSupport.ExtractZipSafe(tmp, server.InstallPath);
            server.Settings[FrameworkKey] = framework;
            return $"{framework}: extracted {extracted} files (sha256 {sha[..12]}…).";
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>Installs a uMod-hosted plugin (<paramref name="name"/> without the .cs extension) from https://umod.org/plugins/&lt;name&gt;.cs — uMod's canonical raw link.</summary>
    public static async Task<string> InstallUmodPluginAsync(ValnoVik.Models.ServerInstance server, string name, CancellationToken ct)
    {
        // The name goes into both the download path and the file name, so it is validated before
        // any network or disk access.
        if (!IsValidPluginName(name)) throw new ArgumentException("Plugin names are letters, digits and underscores (e.g. Kits).");
        if (DetectFramework(server) == "Vanilla") throw new InvalidOperationException("Install Oxide or Carbon first.");
        var (tmp, _) = await GameToolSupport.DownloadAsync($"https://umod.org/plugins/{name}.cs", ct).ConfigureAwait(false);
        try
        {
            var text = await File.ReadAllTextAsync(tmp, ct).ConfigureAwait(false);
            // A download without the Oxide plugin namespace, such as an error page, is rejected
            // before anything is copied.
            if (!text.Contains("namespace Oxide.Plugins", StringComparison.Ordinal)) throw new InvalidOperationException("Downloaded file is not a uMod plugin.");
            var dest = PluginsFolder(server);
            Directory.CreateDirectory(dest);
            // An existing plugin with the same name is replaced.
            File.Copy(tmp, Path.Combine(dest, name + ".cs"), overwrite: true);
            return dest;
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>
    /// Requires 2 to 64 ASCII letters, digits or underscores: "Kits" passes, while "a" and
    /// "my-plugin" fail.
    /// </summary>
    public static bool IsValidPluginName(string name) => Regex.IsMatch(name, @"^[A-Za-z0-9_]{2,64}$");

    public static IReadOnlyList<string> ListPlugins(ValnoVik.Models.ServerInstance server)
    {
        var folder = PluginsFolder(server);
        // Returns plugin names without the ".cs" extension, sorted by the default string comparer;
        // a missing folder gives an empty list.
        return !Directory.Exists(folder) ? new List<string>() : Directory.GetFiles(folder, "*.cs").Select(Path.GetFileNameWithoutExtension).Cast<string>().OrderBy(n => n).ToList();
    }

    /// <summary>Lead times (minutes) for wipe announcements.</summary>
    public static readonly int[] AnnounceMinutes = { 60, 30, 10, 5, 1 };
}
