/*
 * Holds the shared helpers the per-game engines call. They read a server's settings and ports with
 * fallbacks, and build paths that are forced to stay inside a root folder. They fetch HTTPS-only
 * downloads into temp files with a SHA-256, extract zips without letting entries escape the
 * target, and copy and measure directories. They also make rotated zip backups and format byte
 * counts. IsUnder is the containment check that both InInstall and ExtractZipSafe rely on.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using ValnoVik.Models;

namespace ValnoVik.Services.GameTools;

/// <summary>Shared helpers for the per-game engines: setting access, hardened downloads, zip extraction.</summary>
public static class GameToolSupport
{
    /// <summary>
    /// A key that is missing, empty or whitespace-only all yield the fallback, so callers never see
    /// a blank setting.
    /// </summary>
    public static string Setting(ServerInstance server, string key, string fallback = "")
        => server.Settings.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;

    /// <summary>
    /// Any value that bool.TryParse rejects, such as "yes" or "1", falls back rather than failing.
    /// </summary>
    public static bool Flag(ServerInstance server, string key, bool fallback = false)
        => server.Settings.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : fallback;

    /// <summary>
    /// Zero and negative ports count as unset and return the fallback.
    /// </summary>
    public static int Port(ServerInstance server, string key, int fallback)
        => server.Ports.TryGetValue(key, out var p) && p > 0 ? p : fallback;

    /// <summary>A path under the install folder, refusing anything that escapes it.</summary>
    public static string InInstall(ServerInstance server, params string[] parts)
    {
        var root = Path.GetFullPath(server.InstallPath);
        // Path.Combine restarts at any rooted part, so an absolute part or ".." segments can land
        // outside root; GetFullPath resolves them before the check below.
        var full = Path.GetFullPath(Path.Combine(new[] { root }.Concat(parts).ToArray()));
        if (!IsUnder(full, root)) throw new InvalidOperationException("Path escapes the server folder.");
        return full;
    }

    public static bool IsUnder(string path, string root)
    {
        // A trailing separator is forced onto root so that "C:\srv\a" does not count as containing
        // "C:\srv\ab".
        var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var p = Path.GetFullPath(path);
        // The second test accepts the root itself, whose full path lacks the trailing separator.
        // Comparison ignores case.
        return p.StartsWith(r, StringComparison.OrdinalIgnoreCase) || (p + Path.DirectorySeparatorChar).Equals(r, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>HTTPS-only download with SHA256 (returned for audit/logging).</summary>
    public static async Task<(string TempPath, string Sha256)> DownloadAsync(string url, CancellationToken ct)
    {
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Only HTTPS downloads are allowed.");
        // On success the temp file is left in place for the caller, who owns deleting it.
        var temp = Path.Combine(Path.GetTempPath(), "elsatia-gametools-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Downloads client: the caller's token governs cancellation.
            using var resp = await SharedHttp.Downloads.GetAsync(url, HttpCompletionOption.ResponseHeadersRead,
                ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            // The final request URI is checked after redirects have been followed, so an HTTPS
            // link that redirects to HTTP is rejected.
            if (resp.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("Download was redirected off HTTPS.");
            using (var fs = File.Create(temp))
                await resp.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
            using var read = File.OpenRead(temp);
            // The hash is computed from the file as written to disk, not from the stream, as
            // lowercase hex.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(read, ct).ConfigureAwait(false)).ToLowerInvariant();
            return (temp, hash);
        }
        catch
        {
            // Any failure, including cancellation, deletes the partial file and then rethrows the
            // original exception.
            try { File.Delete(temp); } catch { }
            throw;
        }
    }

    public static async Task<string?> GetStringAsync(string url, CancellationToken ct)
    {
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Only HTTPS is allowed.");
        return await SharedHttp.Api.GetStringAsync(url, ct).ConfigureAwait(false);
    }

    /// <summary>Zip Slip-safe extraction. <paramref name="stripPrefix"/> removes a top-level folder.</summary>
    public static int ExtractZipSafe(string zipPath, string destination, string? stripPrefix = null, Func<string, bool>? skip = null)
    {
        Directory.CreateDirectory(destination);
        var root = Path.GetFullPath(destination);
        var count = 0;
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            // Entry names are normalized to forward slashes so that stripPrefix and the
            // directory-entry test below work for archives built with backslashes.
            var name = entry.FullName.Replace('\\', '/');
            if (stripPrefix is not null)
            {
                if (!name.StartsWith(stripPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                // With stripPrefix "pkg/", the entry "pkg/bin/a.dll" becomes "bin/a.dll", and
                // "pkg/" itself becomes empty and is skipped below.
                name = name[stripPrefix.Length..];
            }
            if (name.Length == 0) continue;
            if (skip is not null && skip(name)) continue;
            // The skip callback sees the stripped name. The containment check runs only for
            // entries that were not skipped, and it throws, which aborts the whole extraction.
            var target = Path.GetFullPath(Path.Combine(root, name));
            if (!IsUnder(target, root))
                throw new InvalidOperationException($"Archive entry '{entry.FullName}' escapes the target folder.");
            if (name.EndsWith('/')) Directory.CreateDirectory(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
                count++;
            }
        }
        // Only files are counted; directory entries are created but not included in the count.
        return count;
    }

    public static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        // Directories are created first, so the file copies below find their parent folders
        // present, and empty folders are kept too.
        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, dir)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)), overwrite: true);
    }

    /// <summary>
    /// Files that cannot be read count as 0 bytes, and a missing path yields 0 instead of throwing.
    /// </summary>
    public static long DirectorySize(string path)
        => Directory.Exists(path) ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(f => { try { return new FileInfo(f).Length; } catch { return 0L; } }) : 0;

    /// <summary>Creates a zip backup and rotates to the newest <paramref name="keep"/>.</summary>
    public static string ZipRotated(string sourceFolder, string backupFolder, string prefix, int keep)
    {
        Directory.CreateDirectory(backupFolder);
        // The yyyyMMdd_HHmmss stamp sorts the same way as a name and as a time, which the rotation
        // below relies on.
        var zip = Path.Combine(backupFolder, $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
        ZipFile.CreateFromDirectory(sourceFolder, zip, CompressionLevel.Optimal, includeBaseDirectory: false);
        // Names are sorted newest first and everything after the first keep is deleted. Math.Max
        // keeps at least one, so keep 0 still leaves the zip just made. Files that fail to delete
        // are left in place.
        foreach (var old in new DirectoryInfo(backupFolder).GetFiles(prefix + "_*.zip").OrderByDescending(f => f.Name).Skip(Math.Max(1, keep)))
        {
            try { old.Delete(); } catch { }
        }
        return zip;
    }

    public static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        var i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        // 1536 bytes becomes 1.5 and prints as "1.5 KB". Values stop at TB however large they are.
        return $"{v:0.##} {units[i]}";
    }
}
