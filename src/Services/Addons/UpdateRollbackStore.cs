/*
 * Keeps copies of verified update packages so that an earlier version can be reinstalled. Keep
 * copies a package under a sanitised name and writes a JSON sidecar beside it, then prunes the
 * store down to the newest MaxKeptPackages entries by keep time. List reads the sidecars,
 * FindPrevious picks the highest version below the current one, and VerifyHash rechecks size and
 * SHA-256 before the package is used.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ValnoVik.Services.Addons;

public sealed class UpdateRollbackStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public const int MaxKeptPackages = 2;

    public UpdateRollbackStore(string directory) => Directory = directory;

    public string Directory { get; }

    public static UpdateRollbackStore CreateDefault() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixtalio", "ValnoVik", "Updates", "Rollback"));

    public Entry Keep(string verifiedPackagePath, string version, string sha256, long sizeBytes, string signature)
    {
        System.IO.Directory.CreateDirectory(Directory);
        // Any character that is not a letter, digit, '-' or '.' becomes '_', so "1.2.3+rc/1" is
        // stored as "ValnoVik-1.2.3_rc_1.zip" and cannot leave the folder.
        var safeVersion = new string(version.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' ? ch : '_').ToArray());
        var packageName = "ValnoVik-" + safeVersion + ".zip";
        var destination = Path.Combine(Directory, packageName);
        // Keeping the same sanitised version again overwrites both the package and its sidecar
        // instead of adding a second entry.
        File.Copy(verifiedPackagePath, destination, overwrite: true);
        var entry = new Entry
        {
            Version = version.Trim(),
            Sha256 = sha256.Trim().ToLowerInvariant(),
            SizeBytes = sizeBytes,
            Signature = signature ?? string.Empty,
            KeptUtc = DateTimeOffset.UtcNow,
            PackageFile = packageName
        };
        File.WriteAllText(destination + ".json", JsonSerializer.Serialize(entry, JsonOptions));
        // Runs after the sidecar is written, so the new entry is counted, and its fresh KeptUtc
        // sorts it first.
        Prune();
        return entry;
    }

    public IReadOnlyList<Entry> List()
    {
        if (!System.IO.Directory.Exists(Directory)) return [];
        var entries = new List<Entry>();
        foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "*.zip.json"))
        {
            try
            {
                var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(file));
                // Sidecars with no package name are skipped, and unreadable ones are logged and
                // ignored, so one bad file does not hide the others.
                if (entry != null && !string.IsNullOrWhiteSpace(entry.PackageFile)) entries.Add(entry);
            }
            catch (Exception ex)
            {
                QuietLog.Ignored(ex, "List");
            }
        }
        return entries.OrderByDescending(e => e.KeptUtc).ToList();
    }

    /// <summary>
    /// Example: with kept versions 1.4.0 and 1.2.0 and a current version of 1.5.0, both qualify and
    /// 1.4.0 is returned. With a current version of 1.3.0, only 1.2.0 qualifies. Versions that do
    /// not parse are excluded.
    /// </summary>
    public Entry? FindPrevious(Version currentVersion) =>
        List()
            .Where(e => TryParse(e.Version, out var v) && v < currentVersion)
            .OrderByDescending(e => TryParse(e.Version, out var v) ? v : new Version(0, 0))
            .FirstOrDefault();

    /// <summary>
    /// Path.GetFileName strips any folder part from the stored name, so the path always stays
    /// inside Directory.
    /// </summary>
    public string GetPackagePath(Entry entry) => Path.Combine(Directory, Path.GetFileName(entry.PackageFile));

    public bool VerifyHash(Entry entry)
    {
        var path = GetPackagePath(entry);
        if (!File.Exists(path) || string.IsNullOrWhiteSpace(entry.Sha256)) return false;
        // A stored size of zero or less skips this check; otherwise a size mismatch fails before
        // any hashing.
        if (entry.SizeBytes > 0 && new FileInfo(path).Length != entry.SizeBytes) return false;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(entry.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private void Prune()
    {
        // Skips the newest two entries by KeptUtc and deletes the rest, and a failed delete is
        // logged before the loop moves on.
        foreach (var old in List().Skip(MaxKeptPackages))
        {
            var path = GetPackagePath(old);
            try
            {
                File.Delete(path);
                File.Delete(path + ".json");
            }
            catch (Exception ex)
            {
                QuietLog.Ignored(ex, "Prune");
            }
        }
    }

    private static bool TryParse(string value, out Version version)
    {
        // Text after the first '-' or '+' is dropped, so "1.2.3-beta" parses as 1.2.3. Input that
        // does not parse reports false and 0.0.
        var core = (value ?? string.Empty).Split('-', '+')[0].Trim();
        if (Version.TryParse(core, out var v))
        {
            version = v;
            return true;
        }
        version = new Version(0, 0);
        return false;
    }

    public sealed class Entry
    {
        public string Version { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
        public string Signature { get; set; } = string.Empty;
        public DateTimeOffset KeptUtc { get; set; }
        public string PackageFile { get; set; } = string.Empty;
    }
}
