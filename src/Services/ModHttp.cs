using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValnoVik.Services;

/// <summary>
/// HTTP and JSON helpers shared by the mod clients: one API client, file hashes, and capped
/// downloads that hash while they stream.
/// </summary>
public static class ModHttp
{
    private const int MaxRedirects = 5;

    /// <summary>Short API calls; redirects are followed.</summary>
    public static HttpClient Api { get; } = SharedHttp.Create(true, TimeSpan.FromSeconds(30));

    /// <summary>Downloads follow redirects by hand, so each hop can be checked.</summary>
    private static readonly HttpClient Downloads = SharedHttp.Create(false, Timeout.InfiniteTimeSpan);

    /// <summary>Lower-case hex sha1 and sha512 of a file.</summary>
    public static (string Sha1, string Sha512) HashFile(string path)
    {
        using var sha1 = SHA1.Create();
        using var sha512 = SHA512.Create();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920);
        var buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            sha1.TransformBlock(buffer, 0, read, null, 0);
            sha512.TransformBlock(buffer, 0, read, null, 0);
        }
        sha1.TransformFinalBlock(buffer, 0, 0);
        sha512.TransformFinalBlock(buffer, 0, 0);
        return (Hex(sha1.Hash!), Hex(sha512.Hash!));
    }

    /// <summary>
    /// Downloads url to target (its folder is created), hashing as it goes. More than maxBytes
    /// fails the download. Redirects are followed over https only, and only to
    /// allowedRedirectHosts when that list is given. On any failure the partial file is deleted.
    /// </summary>
    public static async Task<(string Sha1, string Sha512, long Size)> DownloadAsync(
        string url, string target, long maxBytes, Action<string>? log, CancellationToken ct, string[]? allowedRedirectHosts = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        try
        {
            var uri = new Uri(url);
            for (var hop = 0; ; hop++)
            {
                using var response = await Downloads.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                if (status is >= 300 and < 400 && response.Headers.Location is not null)
                {
                    var next = response.Headers.Location.IsAbsoluteUri ? response.Headers.Location : new Uri(uri, response.Headers.Location);
                    if (hop >= MaxRedirects)
                        throw new HttpRequestException("Too many redirects while downloading " + url + ".");
                    if (next.Scheme != Uri.UriSchemeHttps)
                        throw new HttpRequestException("Refused a redirect to a non-https address: " + next + ".");
                    if (allowedRedirectHosts is not null && !allowedRedirectHosts.Contains(next.Host, StringComparer.OrdinalIgnoreCase))
                        throw new HttpRequestException("Refused a redirect to " + next.Host + ".");
                    uri = next;
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"Download failed: {status} {response.ReasonPhrase} ({uri.Host}).");
                if (response.Content.Headers.ContentLength is long declared && declared > maxBytes)
                    throw new HttpRequestException($"The file is larger than the {maxBytes / (1024 * 1024)} MB limit.");

                using var sha1 = SHA1.Create();
                using var sha512 = SHA512.Create();
                long total = 0;
                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        if (total > maxBytes)
                            throw new HttpRequestException($"The file is larger than the {maxBytes / (1024 * 1024)} MB limit.");
                        sha1.TransformBlock(buffer, 0, read, null, 0);
                        sha512.TransformBlock(buffer, 0, read, null, 0);
                        await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                    }
                }
                sha1.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                sha512.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                log?.Invoke($"  Downloaded {total / 1024} KB from {uri.Host}.");
                return (Hex(sha1.Hash!), Hex(sha512.Hash!), total);
            }
        }
        catch
        {
            try { if (File.Exists(target)) File.Delete(target); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>A string property, or "" when the element, the property or its value is missing.</summary>
    public static string Str(JsonElement element, string name)
        => TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>A number property (or a numeric string), or 0.</summary>
    public static long Long(JsonElement element, string name)
    {
        if (!TryGet(element, name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out number) ? number : 0;
    }

    /// <summary>The string items of an array property; other items are skipped.</summary>
    public static List<string> StrList(JsonElement element, string name)
        => TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString() ?? "").ToList()
            : [];

    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        value = default;
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value) && value.ValueKind != JsonValueKind.Null;
    }

    private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));
}
