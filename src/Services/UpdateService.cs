/*
 * Finds the release published for the selected update channel, tells whether it is newer than the
 * running assembly, and installs or rolls back by verifying a package and starting the updater
 * inside it. CheckForUpdateAsync and DownloadAndLaunchUpdaterAsync both go through
 * ReadReleaseAsync and ParseAsync. The download step reads the feed again and accepts an earlier
 * check only if its version still matches. A downloaded package must pass size, SHA-256 and
 * publisher-signature checks before it is handed to the rollback store, and the updater is then
 * launched on the store's path for it. RestorePreviousVersion repeats the hash and signature
 * checks on a kept entry before making the same launch.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Ixtalio.Security;
using ValnoVik.Models;
using ValnoVik.Services.Addons;

namespace ValnoVik.Services;

/// <summary>
/// Checks the program's update feed on the chosen channel, downloads a release package, checks
/// its size, SHA-256 and publisher signature, keeps a copy for rollback and starts the updater
/// it carries.
/// </summary>
public sealed class UpdateService
{
    private const string SignatureDomain = "elsatia-update-package-v1";
    private const string UpdaterFileName = "ValnoVik.Updater.exe";

    /// <summary>
    /// The publisher's package-signing keys (SPKI, base64). This build pins none, so no package
    /// passes the signature check and nothing is installed or restored.
    /// </summary>
    private static readonly IReadOnlyList<string> PublisherKeys = Array.Empty<string>();

    private readonly string _manifestUrl;
    /// <summary>
    /// Called on every feed read. If the channel changes between the check and the download, the
    /// second read goes to the new channel, and a different version there is refused.
    /// </summary>
    private readonly Func<string> _channel;

    /// <summary>
    /// Always reads the stable channel.
    /// </summary>
    public UpdateService(string manifestUrl)
        : this(manifestUrl, () => UpdateChannelPolicy.Stable)
    {
    }

    public UpdateService(string manifestUrl, Func<string> channel)
    {
        _manifestUrl = manifestUrl;
        _channel = channel;
    }

    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        // Channel is Stable rather than the chosen one when ReadReleaseAsync fell back.
        var (channel, release) = await ReadReleaseAsync(cancellationToken).ConfigureAwait(false);
        var current = CurrentVersion;
        return new UpdateCheckResult
        {
            CurrentVersion = Format(current),
            LatestVersion = release.Version,
            Channel = channel,
            IsUpdateAvailable = release.Available && TryParseVersion(release.Version, out var latest) && latest > current,
            Manifest = new UpdateManifest { Available = release.Available, ReleaseNotes = release.ReleaseNotes }
        };
    }

    /// <summary>
    /// Reads the feed again so the package details are the published ones, and refuses a package
    /// whose version, size, hash or signature does not match.
    /// </summary>
    public async Task DownloadAndLaunchUpdaterAsync(UpdateCheckResult update)
    {
        // Only IsUpdateAvailable and LatestVersion of the caller's result are used. URL, size,
        // hash and signature always come from the fresh read below.
        if (!update.IsUpdateAvailable)
            throw new InvalidOperationException("No newer version is published.");
        // CancellationToken.None means the caller can cancel neither this read nor the download.
        var (_, release) = await ReadReleaseAsync(CancellationToken.None).ConfigureAwait(false);
        // Version strings are compared as text, ignoring case, so "1.5.0" and "1.5" count as
        // different even though they parse to the same version.
        if (!release.Available || !release.Version.Equals(update.LatestVersion, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The published release changed since the check; check for updates again.");
        // Only an absolute URL with the https scheme is accepted; a missing or relative
        // downloadUrl fails here.
        if (!Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("The release has no https download.");

        // A new GUID in "N" form (32 hex digits) gives each attempt its own temp file.
        var packagePath = Path.Combine(Path.GetTempPath(), "ValnoVik-update-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
            // first.
            using (var response = await SharedHttp.Downloads.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // The using scope ends with this block, so the file is closed before it is
                // measured, hashed and handed on.
                using var file = File.Create(packagePath);
                await response.Content.CopyToAsync(file).ConfigureAwait(false);
            }

            var size = new FileInfo(packagePath).Length;
            // A size of 0 (missing, or not a JSON number in the feed) skips only this check; the
            // hash and signature checks still run.
            if (release.Size > 0 && size != release.Size)
                throw new InvalidDataException($"The update package has {size} bytes; the release says {release.Size}.");
            var sha256 = HashFile(packagePath);
            // An empty sha256 in the feed never equals the 64-digit hex hash, so a release without
            // one is always refused.
            if (!sha256.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The update package failed its SHA-256 check (expected {release.Sha256}, got {sha256}).");
            // The signed message binds version, hash and size together, so a valid signature for
            // one release does not pass for another version or length.
            RequirePublisherSignature(release.Version, sha256, size, release.Signature);

            // The launch uses the store's path for the entry, not packagePath, because the finally
            // block deletes the temp file once the updater has been started.
            var entry = UpdateRollbackStore.CreateDefault().Keep(packagePath, release.Version, sha256, size, release.Signature);
            LaunchUpdater(UpdateRollbackStore.CreateDefault().GetPackagePath(entry), entry.Version);
        }
        finally
        {
            // Runs on success and on failure. File.Delete does not throw for a missing file, and
            // an IOException, such as a file still in use, is ignored.
            try { File.Delete(packagePath); } catch (IOException) { }
        }
    }

    /// <summary>The newest kept package older than the running version.</summary>
    public static UpdateRollbackStore.Entry? FindRollbackCandidate() =>
        UpdateRollbackStore.CreateDefault().FindPrevious(CurrentVersion);

    /// <summary>Re-checks the kept package (size, SHA-256, signature) and starts its updater.</summary>
    public static void RestorePreviousVersion(UpdateRollbackStore.Entry entry)
    {
        var store = UpdateRollbackStore.CreateDefault();
        if (!store.VerifyHash(entry))
            throw new InvalidDataException($"The kept package of version {entry.Version} is missing or changed (size or SHA-256 mismatch).");
        // The check uses the entry's own version, hash and size, so an edited record fails here
        // even when the file matches it.
        RequirePublisherSignature(entry.Version, entry.Sha256, entry.SizeBytes, entry.Signature);
        LaunchUpdater(store.GetPackagePath(entry), entry.Version);
    }

    /// <summary>
    /// Falls back to 0.0.0 when the assembly carries no version.
    /// </summary>
    private static Version CurrentVersion => typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);

    private async Task<(string Channel, ReleaseInfo Release)> ReadReleaseAsync(CancellationToken cancellationToken)
    {
        var channel = UpdateChannelPolicy.Normalize(_channel());
        var baseUri = new Uri(_manifestUrl);
        using var response = await SharedHttp.Api.GetAsync(UpdateChannelPolicy.BuildManifestUri(baseUri, channel), cancellationToken).ConfigureAwait(false);
        // The policy decides from the channel and the status code alone. On fallback, the base
        // manifest URL is read, the result is labelled Stable, and the channel response is
        // disposed unread.
        if (UpdateChannelPolicy.ShouldFallbackToStable(channel, response.StatusCode))
        {
            using var stable = await SharedHttp.Api.GetAsync(baseUri, cancellationToken).ConfigureAwait(false);
            return (UpdateChannelPolicy.Stable, await ParseAsync(stable).ConfigureAwait(false));
        }
        return (channel, await ParseAsync(response).ConfigureAwait(false));
    }

    /// <summary>A 404 means nothing is published; any other failure is an error.</summary>
    private static async Task<ReleaseInfo> ParseAsync(HttpResponseMessage response)
    {
        // A 404 yields a default ReleaseInfo that is not available and has an empty version, so a
        // check reports no update and an empty LatestVersion.
        if (response.StatusCode == HttpStatusCode.NotFound) return new ReleaseInfo();
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        var root = document.RootElement;
        // Only a JSON true makes a release available; "true" as a string, or 1, leaves it false.
        // Missing or non-string text fields become empty strings. A size that is not a JSON number
        // becomes 0, while a number with a fraction makes GetInt64 throw FormatException.
        var release = new ReleaseInfo
        {
            Available = root.TryGetProperty("available", out var available) && available.ValueKind == JsonValueKind.True,
            Version = Text(root, "version"),
            DownloadUrl = Text(root, "downloadUrl"),
            Sha256 = Text(root, "sha256"),
            Signature = Text(root, "signature"),
            Size = root.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number ? size.GetInt64() : 0
        };
        // Null entries become empty strings; an entry that is neither a string nor null makes
        // GetString throw InvalidOperationException.
        if (root.TryGetProperty("releaseNotes", out var notes) && notes.ValueKind == JsonValueKind.Array)
            release.ReleaseNotes = notes.EnumerateArray().Select(n => n.GetString() ?? string.Empty).ToList();
        // A release whose version cannot be compared counts as not published.
        if (!TryParseVersion(release.Version, out _)) release.Available = false;
        return release;
    }

    private static void RequirePublisherSignature(string version, string sha256, long size, string signature)
    {
        // The fields go in the order version, hash, size. The hash is trimmed and lowercased, so a
        // hash written in uppercase in the feed gives the same message as HashFile's lowercase
        // output.
        var message = ElsatiaSignatureVerifier.BuildMessage(SignatureDomain, [version.Trim(), sha256.Trim().ToLowerInvariant(), size.ToString()]);
        if (!ElsatiaSignatureVerifier.Verify(message, signature, PublisherKeys))
        {
            // The empty-key case gets its own message so the failure is not read as a bad
            // signature.
            throw new InvalidDataException(PublisherKeys.Count == 0
                ? $"The publisher signature of version {version} cannot be verified: this build pins no update signing key, so the package is not installed."
                : $"The publisher signature of version {version} is not valid; the package is not installed.");
        }
    }

    /// <summary>Unpacks the package beside it and starts its updater, which waits for this process to exit.</summary>
    private static void LaunchUpdater(string packagePath, string version)
    {
        // Uses one folder per version. An earlier extraction is deleted first, since
        // ExtractToDirectory throws when a file it would write already exists.
        var folder = Path.Combine(Path.GetTempPath(), "ValnoVik-update-" + version);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        ZipFile.ExtractToDirectory(packagePath, folder);
        // The updater may sit in any subfolder; if several match, whichever the enumeration yields
        // first is run.
        var updater = Directory.EnumerateFiles(folder, UpdaterFileName, SearchOption.AllDirectories).FirstOrDefault()
                      ?? throw new InvalidDataException($"The update package has no {UpdaterFileName}.");
        // The updater gets the kept package, the application folder and this process's id. The
        // trailing separator is trimmed because a backslash right before the closing quote would
        // escape it on the Windows command line.
        Process.Start(new ProcessStartInfo(updater)
        {
            Arguments = $"--package \"{packagePath}\" --target \"{AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)}\" --wait-pid {Process.GetCurrentProcess().Id}",
            WorkingDirectory = Path.GetDirectoryName(updater)!,
            UseShellExecute = false
        });
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        // Gives lowercase hex of 64 characters, the form both the feed comparison and the
        // signature message use.
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Missing or non-string properties give an empty string; strings are trimmed.
    /// </summary>
    private static string Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : string.Empty;

    /// <summary>
    /// Prints three parts, with undefined ones shown as 0: Version(2, 1) gives "2.1.0". The
    /// revision is left out.
    /// </summary>
    private static string Format(Version version) =>
        $"{version.Major}.{Math.Max(0, version.Minor)}.{Math.Max(0, version.Build)}";

    /// <summary>Text after '-' or '+' is dropped; missing parts count as zero.</summary>
    internal static bool TryParseVersion(string? text, out Version version)
    {
        // "1.5.0-beta+7" keeps "1.5.0"; null or blank text gives an empty core that fails to
        // parse.
        var core = (text ?? string.Empty).Split('-', '+')[0].Trim();
        if (Version.TryParse(core, out var parsed))
        {
            version = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
            return true;
        }
        version = new Version(0, 0, 0, 0);
        return false;
    }

    /// <summary>
    /// Its defaults describe a release with nothing published: unavailable, empty strings and size
    /// 0.
    /// </summary>
    private sealed class ReleaseInfo
    {
        public bool Available { get; set; }
        public string Version { get; set; } = string.Empty;
        public List<string> ReleaseNotes { get; set; } = [];
        public string DownloadUrl { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        public long Size { get; set; }
        public string Signature { get; set; } = string.Empty;
    }
}
