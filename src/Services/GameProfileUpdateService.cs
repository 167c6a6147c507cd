/*
 * Compares the profile pack described by a remote JSON manifest with the version recorded in the
 * data folder, and downloads the pack on request. CheckForUpdateAsync and DownloadPackageAsync
 * each read the manifest again, so a download is refused when the published version has changed
 * since the check. The installed version is a one-line text file. InitializeInstalledVersion
 * raises it to the shipped pack's version, and MarkInstalled writes the version it is given.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Checks the game profile pack feed against the pack version installed in the data folder, and
/// downloads a published pack with its SHA-256 checked.
/// </summary>
public sealed class GameProfileUpdateService
{
    /// <summary>
    /// Reported as the installed version when the version file is missing or blank.
    /// </summary>
    private const string NoVersion = "none";

    private readonly AppPaths _paths;
    private readonly string _manifestUrl;

    public GameProfileUpdateService(AppPaths paths, string manifestUrl)
    {
        _paths = paths;
        _manifestUrl = manifestUrl;
    }

    /// <summary>
    /// The pack that ships with the program counts as installed when the data folder records an
    /// older pack or none.
    /// </summary>
    public static void InitializeInstalledVersion(AppPaths paths)
    {
        try
        {
            // Nothing is written when the shipped version file is missing or unparsable. An
            // installed version equal to or newer than the shipped one is kept, so a later
            // download is never rolled back by it.
            if (!File.Exists(paths.BuiltInGameProfilePackVersionFile)) return;
            var builtIn = File.ReadAllText(paths.BuiltInGameProfilePackVersionFile).Trim();
            if (!UpdateService.TryParseVersion(builtIn, out var builtInVersion)) return;
            var installed = ReadInstalledVersion(paths);
            if (UpdateService.TryParseVersion(installed, out var installedVersion) && installedVersion >= builtInVersion) return;
            Directory.CreateDirectory(paths.DataRoot);
            File.WriteAllText(paths.GameProfilePackVersionFile, builtIn);
        }
        catch (IOException ex)
        {
            QuietLog.Ignored(ex);
        }
    }

    public async Task<GameProfileUpdateCheckResult> CheckForUpdateAsync()
    {
        var pack = await ReadPackAsync().ConfigureAwait(false);
        var installed = ReadInstalledVersion(_paths);
        // A manifest without a parsable minimum counts as compatible. Otherwise the running
        // assembly's version must reach that minimum, and an assembly with no version counts as
        // 0.0.
        var compatible = !UpdateService.TryParseVersion(pack.MinimumAppVersion, out var minimum)
                         || (typeof(GameProfileUpdateService).Assembly.GetName().Version ?? new Version(0, 0)) >= minimum;
        // An installed version that does not parse makes any parsable published version newer. For
        // example, installed 1.2 against latest 1.3 is newer, but 1.3 against 1.3 is not.
        var newer = UpdateService.TryParseVersion(pack.Version, out var latest)
                    && (!UpdateService.TryParseVersion(installed, out var current) || latest > current);
        return new GameProfileUpdateCheckResult
        {
            InstalledVersion = installed,
            LatestVersion = pack.Version,
            IsCompatible = compatible,
            IsUpdateAvailable = pack.Available && compatible && newer,
            Manifest = new GameProfileUpdateManifest { Available = pack.Available, ReleaseNotes = pack.ReleaseNotes }
        };
    }

    /// <summary>Downloads the published pack to a temporary file; the caller deletes it.</summary>
    public async Task<string> DownloadPackageAsync(GameProfileUpdateCheckResult update)
    {
        var pack = await ReadPackAsync().ConfigureAwait(false);
        // The manifest is read again here, so a pack withdrawn or replaced after the check is
        // refused.
        if (!pack.Available || !pack.Version.Equals(update.LatestVersion, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The published profile pack changed since the check; check again.");
        // Only an absolute https URL is accepted.
        if (!Uri.TryCreate(pack.DownloadUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("The profile pack has no https download.");

        // A new GUID in the name keeps concurrent downloads from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), "game-profiles-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            // ResponseHeadersRead streams the body into the file instead of buffering all of it in
            // memory first.
            using (var response = await SharedHttp.Downloads.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using var file = File.Create(path);
                await response.Content.CopyToAsync(file).ConfigureAwait(false);
            }

            // The hash is taken from the file as written, after the download stream has been
            // closed.
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                // ToHexString gives upper case. Lower-casing here plus the case-insensitive
                // compare accepts either case in the manifest.
                var actual = Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
                if (!actual.Equals(pack.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"The profile pack failed its SHA-256 check (expected {pack.Sha256}, got {actual}).");
            }
            return path;
        }
        catch
        {
            // Any failure, including a failed hash check, deletes the partial or rejected file
            // before rethrowing, so the caller only receives a file that passed the check.
            TryDeletePackage(path);
            throw;
        }
    }

    public void MarkInstalled(string version)
    {
        Directory.CreateDirectory(_paths.DataRoot);
        File.WriteAllText(_paths.GameProfilePackVersionFile, version.Trim());
    }

    /// <summary>
    /// Only IO and access errors are swallowed; a missing file is not an error.
    /// </summary>
    public static void TryDeletePackage(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            QuietLog.Ignored(ex);
        }
    }

    private static string ReadInstalledVersion(AppPaths paths)
    {
        var text = File.Exists(paths.GameProfilePackVersionFile) ? File.ReadAllText(paths.GameProfilePackVersionFile).Trim() : string.Empty;
        return text.Length == 0 ? NoVersion : text;
    }

    /// <summary>A 404 means no pack is published.</summary>
    private async Task<PackInfo> ReadPackAsync()
    {
        using var response = await SharedHttp.Api.GetAsync(_manifestUrl).ConfigureAwait(false);
        // A 404 returns an empty PackInfo whose Available is false, so the check reports no update
        // and the download refuses.
        if (response.StatusCode == HttpStatusCode.NotFound) return new PackInfo();
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        var root = document.RootElement;
        // Missing or non-string properties read as empty strings; strings are trimmed.
        string Text(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : string.Empty;
        var pack = new PackInfo
        {
            Available = root.TryGetProperty("available", out var available) && available.ValueKind == JsonValueKind.True,
            Version = Text("version"),
            MinimumAppVersion = Text("minimumAppVersion"),
            DownloadUrl = Text("downloadUrl"),
            Sha256 = Text("sha256")
        };
        // Release notes are read only from an array, and null elements become empty strings.
        if (root.TryGetProperty("releaseNotes", out var notes) && notes.ValueKind == JsonValueKind.Array)
            pack.ReleaseNotes = notes.EnumerateArray().Select(n => n.GetString() ?? string.Empty).ToList();
        return pack;
    }

    private sealed class PackInfo
    {
        public bool Available { get; set; }
        public string Version { get; set; } = string.Empty;
        public string MinimumAppVersion { get; set; } = string.Empty;
        public List<string> ReleaseNotes { get; set; } = [];
        public string DownloadUrl { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
    }
}
