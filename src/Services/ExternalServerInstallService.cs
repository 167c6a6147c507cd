/*
 * Installs or updates a server from a downloaded file. The install source is resolved to a URL, a
 * file name and a published hash, either through the GitHub release API or from a direct https
 * address. The file is downloaded to a temporary path, checked, and laid out in a new staging
 * folder. Only then is the optional pre-update backup taken and the staged files copied over the
 * install folder, skipping preserved paths that already exist. Progress goes to OutputReceived and
 * results go to the event log, and the temporary file and staging folder are deleted on every
 * exit.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValnoVik.Models;
using ValnoVik.Services.GameTools;

namespace ValnoVik.Services;

/// <summary>
/// Installs server files from the profile's InstallSource: a direct https download or a GitHub
/// release asset. The file is checked against its SHA-256 and unpacked into a staging folder
/// before anything in the install folder changes, so a failed install leaves no partial files.
/// </summary>
public sealed class ExternalServerInstallService
{
    private readonly JsonRepository _repository;
    private readonly EventLogService _events;
    private readonly BackupService _backups;

    public event EventHandler<string>? OutputReceived;

    public ExternalServerInstallService(JsonRepository repository, EventLogService events, BackupService backups)
    {
        _repository = repository;
        _events = events;
        _backups = backups;
    }

    public async Task InstallOrUpdateAsync(ServerInstance server, GameProfile profile, bool validate, bool createPreUpdateBackup, CancellationToken cancellationToken = default)
    {
        var source = profile.InstallSource
                     ?? throw new InvalidOperationException($"{profile.DisplayName} has no install source.");
        if (string.IsNullOrWhiteSpace(server.InstallPath))
            throw new InvalidOperationException($"{server.Name} has no install folder.");

        // Any provider that does not normalize to GitHubRelease is treated as a direct download,
        // whose published hash is empty.
        var (url, fileName, publishedSha256) = GameInstallProvider.Normalize(profile.InstallProvider) == GameInstallProvider.GitHubRelease
            ? await ResolveGitHubAssetAsync(source, cancellationToken).ConfigureAwait(false)
            : ResolveDirectDownload(source);

        Emit($"Downloading {fileName} from {url}...");
        var (tempPath, sha256) = await GameToolSupport.DownloadAsync(url, cancellationToken).ConfigureAwait(false);
        // A new GUID on each call keeps concurrent installs from sharing one staging folder.
        var staging = Path.Combine(Path.GetTempPath(), "elsatia-install-" + Guid.NewGuid().ToString("N"));
        try
        {
            // A hash set in the profile wins over GitHub's digest. With neither, the install goes
            // on and only logs the computed hash.
            var expected = !string.IsNullOrWhiteSpace(source.Sha256) ? source.Sha256.Trim() : publishedSha256;
            if (string.IsNullOrWhiteSpace(expected))
            {
                Emit($"No SHA-256 is given for {fileName}; downloaded file SHA-256: {sha256}");
            }
            else if (!expected.Equals(sha256, StringComparison.OrdinalIgnoreCase))
            {
                var message = $"{fileName} failed its SHA-256 check (expected {expected.ToLowerInvariant()}, got {sha256}). Nothing was installed.";
                _events.Add(server.Id, "Update", message, "Error");
                // Thrown before the staging folder is created, so the install folder is untouched,
                // and the finally block still deletes the download.
                throw new InvalidDataException(message);
            }
            else
            {
                Emit($"SHA-256 verified: {sha256}");
            }

            // The whole download is laid out in the staging folder first; a bad archive fails here.
            Directory.CreateDirectory(staging);
            if (source.Extract)
            {
                using (var archive = ZipFile.OpenRead(tempPath))
                {
                    // CommonTopFolder yields "server/" when every entry sits under that one
                    // folder, and null otherwise. The value is handed to ExtractZipSafe together
                    // with the staging target.
                    var prefix = source.StripTopLevelFolder ? CommonTopFolder(archive) : null;
                    GameToolSupport.ExtractZipSafe(tempPath, staging, prefix);
                }
            }
            else
            {
                var target = string.IsNullOrWhiteSpace(source.TargetFileName) ? fileName : source.TargetFileName.Trim();
                var targetPath = Path.GetFullPath(Path.Combine(staging, target));
                // A target such as ../server.exe resolves outside the staging folder and is
                // refused.
                if (!GameToolSupport.IsUnder(targetPath, staging))
                    throw new InvalidOperationException($"Target file name '{target}' leaves the install folder.");
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                File.Copy(tempPath, targetPath);
            }

            // This is checked before any copy, so an install folder that already has files counts
            // as an update and gets the Updating status and the optional backup.
            var isUpdate = SteamCmdService.HasFiles(server.InstallPath);
            if (isUpdate && createPreUpdateBackup)
                await SteamCmdService.CreatePreUpdateBackupAsync(_backups, _events, server, cancellationToken).ConfigureAwait(false);

            await SteamCmdService.RunWithStatusAsync(_repository, server, isUpdate ? ServerStatus.Updating : ServerStatus.Installing, () =>
            {
                // This is the only step that writes to the install folder, and it runs only after
                // the hash check and the full unpack have succeeded.
                var copied = CopyIntoInstall(staging, server.InstallPath, source.PreservePaths);
                Emit($"{copied} file(s) installed into {server.InstallPath}.");
                _events.Add(server.Id, "Update", $"{profile.DisplayName} installed from {fileName} ({copied} file(s)).");
                return Task.CompletedTask;
            }).ConfigureAwait(false);
        }
        finally
        {
            // Only IOException is ignored here, so a locked temporary file cannot replace the
            // exception that ended the install.
            try { File.Delete(tempPath); } catch (IOException) { }
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch (IOException) { }
        }
    }

    private static (string Url, string FileName, string Sha256) ResolveDirectDownload(ExternalInstallSource source)
    {
        if (!Uri.TryCreate(source.Url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("The install source URL must be an https address.");
        // A path of /files/My%20Server.zip gives "My Server.zip". A path of / gives an empty name,
        // so "download" is used.
        var name = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
        return (uri.AbsoluteUri, string.IsNullOrWhiteSpace(name) ? "download" : name, string.Empty);
    }

    /// <summary>
    /// The release is the one named by Tag, or the latest; the asset is the first whose name
    /// matches AssetPattern ('*' and '?' wildcards), or the first asset when no pattern is set.
    /// GitHub's own sha256 digest is used when the profile gives none.
    /// </summary>
    private async Task<(string Url, string FileName, string Sha256)> ResolveGitHubAssetAsync(ExternalInstallSource source, CancellationToken cancellationToken)
    {
        // Whitespace and slashes at either end are dropped, so " /owner/repo/ " becomes
        // owner/repo. The check then demands exactly one slash.
        var repo = source.GitHubRepo?.Trim().Trim('/') ?? string.Empty;
        if (!Regex.IsMatch(repo, @"^[A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+$"))
            throw new InvalidOperationException($"'{source.GitHubRepo}' is not a GitHub owner/repository name.");
        // A blank tag or "latest" picks releases/latest. Any other tag is escaped into
        // releases/tags/{tag}, so v1.2 asks for releases/tags/v1.2.
        var release = string.IsNullOrWhiteSpace(source.Tag) || source.Tag.Trim().Equals("latest", StringComparison.OrdinalIgnoreCase)
            ? "latest"
            : "tags/" + Uri.EscapeDataString(source.Tag.Trim());
        Emit($"Looking up the {release} release of {repo} on GitHub...");
        var json = await GameToolSupport.GetStringAsync($"https://api.github.com/repos/{repo}/releases/{release}", cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(json ?? "{}");
        // Regex.Escape turns * and ? into \* and \?, which are replaced by .* and a single dot. So
        // server-*.zip becomes ^server-.*\.zip$, matched ignoring case.
        var pattern = string.IsNullOrWhiteSpace(source.AssetPattern)
            ? null
            : new Regex("^" + Regex.Escape(source.AssetPattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);

        if (document.RootElement.TryGetProperty("assets", out var assets))
        {
            // Assets are tried in the order the API lists them, and the first match wins even when
            // several match.
            foreach (var asset in assets.EnumerateArray())
            {
                var name = asset.GetProperty("name").GetString() ?? string.Empty;
                if (pattern is not null && !pattern.IsMatch(name)) continue;
                var digest = asset.TryGetProperty("digest", out var d) ? d.GetString() ?? string.Empty : string.Empty;
                // A digest of sha256:ab12 becomes ab12. Any other prefix, or no digest at all,
                // leaves the hash empty, and the download then goes unchecked unless the profile
                // sets Sha256.
                var sha256 = digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? digest.Substring(7) : string.Empty;
                return (asset.GetProperty("browser_download_url").GetString() ?? string.Empty, name, sha256);
            }
        }

        // Also reached when the reply has no assets array, including an empty reply, which is
        // parsed as {}.
        throw new InvalidOperationException($"No asset of the {release} release of {repo} matches '{source.AssetPattern}'.");
    }

    /// <summary>The single folder every entry sits in ("name/"), or null when there is none.</summary>
    private static string? CommonTopFolder(ZipArchive archive)
    {
        string? top = null;
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            var slash = name.IndexOf('/');
            // An entry at the archive root (no slash) or one starting with a slash means there is
            // no common folder.
            if (slash <= 0) return null;
            var first = name.Substring(0, slash + 1);
            // Folder names are compared ignoring case. An archive with no entries leaves top null.
            if (top is null) top = first;
            else if (!top.Equals(first, StringComparison.OrdinalIgnoreCase)) return null;
        }
        return top;
    }

    /// <summary>
    /// Copies the staged files over the install folder. A preserved path (file or folder,
    /// relative to the install folder) that already exists is left as it is.
    /// </summary>
    private static int CopyIntoInstall(string staging, string installPath, IEnumerable<string> preservePaths)
    {
        Directory.CreateDirectory(installPath);
        // Only preserved paths that already exist in the install folder are kept, so a first
        // install still receives, say, a default config that later updates leave alone.
        var preserved = preservePaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim().Replace('\\', '/').Trim('/'))
            .Where(p => File.Exists(Path.Combine(installPath, p)) || Directory.Exists(Path.Combine(installPath, p)))
            .ToList();

        var count = 0;
        foreach (var file in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(staging, file).Replace('\\', '/');
            // Matches the path itself or anything under it as a folder: config preserves
            // config/a.ini but not configs/b.ini.
            if (preserved.Any(p => relative.Equals(p, StringComparison.OrdinalIgnoreCase) || relative.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase)))
                continue;
            var target = Path.Combine(installPath, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
            // Skipped files are not counted.
            count++;
        }
        return count;
    }

    private void Emit(string line) => OutputReceived?.Invoke(this, line);
}
