/*
 * Lets this desktop app browse and download CurseForge mods only through a cloud relay: every
 * request goes to one fixed HTTPS host with the escaped device id in the path, a bearer device
 * token and extra device headers. Each public method first checks that the relay pairing, token
 * and machine identity are in place, builds a relay URI, sends through a shared static HttpClient
 * and turns any non-success status into an InvalidOperationException with a readable message.
 * Listing calls deserialize a data envelope, then filter and sort locally. Downloads stream into a
 * uniquely named partial file under a per-mod, per-file cache folder, enforce a local size cap and
 * check length and a SHA-1 or MD5 hash when available before moving the file into place; a cached
 * copy that still matches is returned without a network request.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class CurseForgeService
{
    /// <summary>
    /// Expected host of the relay base address; BuildRelayUri refuses to build any request URI if
    /// the base address does not match it.
    /// </summary>
    private const string ProductionCloudHost = "api.relay.example";
    /// <summary>
    /// Page size sent with every search and file listing; only that first page is requested, so
    /// results beyond it are never fetched.
    /// </summary>
    private const int DefaultPageSize = 50;
    /// <summary>
    /// Local download cap: 8 × 1024³ = 8,589,934,592 bytes, which FormatBytes prints as 8.0 GB. It
    /// is checked against metadata, the response header and the running byte count.
    /// </summary>
    private const long LocalMaximumDownloadBytes = 8L * 1024 * 1024 * 1024;

    /// <summary>
    /// Two static clients shared by all instances: API calls time out after 45 seconds, while
    /// downloads get 30 minutes for large files. Both come from CreateHttpClient, so neither
    /// follows redirects.
    /// </summary>
    private static readonly HttpClient ApiHttpClient = CreateHttpClient(TimeSpan.FromSeconds(45));
    private static readonly HttpClient DownloadHttpClient = CreateHttpClient(TimeSpan.FromMinutes(30));

    private readonly AppSettings _settings;

    public CurseForgeService(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// True only when the relay settings are paired, a device token is stored and the stored
    /// identity matches this machine; EnsureConfigured turns false into an exception before any
    /// request is built.
    /// </summary>
    public bool IsConfigured
    {
        get
        {
            var relay = _settings.CloudRelay;
            return relay.IsPaired &&
                   CloudRelayCredentialService.HasDeviceToken(relay) &&
                   DeviceIdentityService.MatchesCurrentMachine(relay);
        }
    }

    public async Task<CurseForgeProxyStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        var uri = BuildRelayUri($"api/curseforge/{EscapeDeviceId()}/status");
        var status = await SendDeviceApiRequestAsync<CurseForgeProxyStatus>(HttpMethod.Get, uri, cancellationToken).ConfigureAwait(false);
        // A JSON null body becomes an exception here, so callers never receive a null status.
        return status ?? throw new InvalidOperationException("Elsatia Cloud Relay returned an empty CurseForge status response.");
    }

    public async Task<IReadOnlyList<CurseForgeGame>> GetAccessibleGamesAsync(CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        var uri = BuildRelayUri($"api/curseforge/{EscapeDeviceId()}/games");
        var response = await SendDeviceApiRequestAsync<CurseForgeApiResponse<List<CurseForgeGame>>>(HttpMethod.Get, uri, cancellationToken).ConfigureAwait(false);
        // A missing data payload yields an empty list; games are sorted by name ignoring case.
        return (response?.Data ?? new List<CurseForgeGame>())
            .OrderBy(game => game.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<IReadOnlyList<CurseForgeMod>> SearchModsAsync(
        int gameId,
        string? searchText,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        if (gameId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(gameId), "A valid CurseForge game ID is required.");
        }

        // pageSize is always sent; the search term is trimmed and URL-escaped, and an empty or
        // whitespace-only term is left out entirely. Example: "  iron chests " becomes
        // searchFilter=iron%20chests.
        var query = new List<string> { $"pageSize={DefaultPageSize}" };
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            query.Add("searchFilter=" + Uri.EscapeDataString(searchText.Trim()));
        }

        var relativePath = $"api/curseforge/{EscapeDeviceId()}/games/{gameId}/mods?{string.Join("&", query)}";
        var uri = BuildRelayUri(relativePath);
        var response = await SendDeviceApiRequestAsync<CurseForgeApiResponse<List<CurseForgeMod>>>(HttpMethod.Get, uri, cancellationToken).ConfigureAwait(false);
        // Unavailable mods are dropped, the most-downloaded come first, and ties are ordered by
        // name ignoring case.
        return (response?.Data ?? new List<CurseForgeMod>())
            .Where(mod => mod.IsAvailable)
            .OrderByDescending(mod => mod.DownloadCount)
            .ThenBy(mod => mod.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<IReadOnlyList<CurseForgeFile>> GetFilesAsync(int modId, CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        if (modId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(modId), "A valid CurseForge mod ID is required.");
        }

        var uri = BuildRelayUri($"api/curseforge/{EscapeDeviceId()}/mods/{modId}/files?pageSize={DefaultPageSize}");
        var response = await SendDeviceApiRequestAsync<CurseForgeApiResponse<List<CurseForgeFile>>>(HttpMethod.Get, uri, cancellationToken).ConfigureAwait(false);
        // Unavailable files are dropped and the newest FileDate comes first.
        return (response?.Data ?? new List<CurseForgeFile>())
            .Where(file => file.IsAvailable)
            .OrderByDescending(file => file.FileDate)
            .ToList();
    }

    public async Task<string> DownloadFileAsync(
        CurseForgeFile file,
        IProgress<CurseForgeDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        EnsureConfigured();

        // Both IDs go into the cache path and the relay download path, so zero or negative values
        // are rejected before any disk or network work.
        if (file.ModId <= 0 || file.Id <= 0)
        {
            throw new InvalidOperationException("The selected CurseForge file is missing a valid mod or file ID.");
        }

        if (!file.IsAvailable)
        {
            throw new InvalidOperationException("The selected CurseForge file is not available for download.");
        }

        return await DownloadFileCoreAsync(file, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared JSON request path: the response is read once headers arrive, a failure status becomes
    /// an exception in EnsureRelaySuccessAsync, and the body is deserialized as T. A JSON null body
    /// gives null, which each caller handles.
    /// </summary>
    private async Task<T?> SendDeviceApiRequestAsync<T>(
        HttpMethod method,
        Uri uri,
        CancellationToken cancellationToken)
    {
        using var request = CreateDeviceRequest(method, uri, acceptJson: true);
        using var response = await ApiHttpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        await EnsureRelaySuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the metadata size first, reuses a matching cached copy if present, and otherwise
    /// streams the relay download into a partial file while counting and hashing, so the
    /// destination path is only written after every check passes.
    /// </summary>
    private async Task<string> DownloadFileCoreAsync(
        CurseForgeFile file,
        IProgress<CurseForgeDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var expectedLength = file.FileLength;
        // A FileLength of zero or less is treated as unknown here and in the later length checks;
        // only a positive value is enforced.
        if (expectedLength > LocalMaximumDownloadBytes)
        {
            throw new InvalidOperationException(
                $"The selected mod is too large to download safely ({FormatBytes(expectedLength)}). " +
                $"The desktop safety limit is {FormatBytes(LocalMaximumDownloadBytes)}.");
        }

        // Cache layout is root/modId/fileId/name, so different files of the same mod never share a
        // folder.
        var cacheDirectory = Path.Combine(GetCacheRoot(), file.ModId.ToString(), file.Id.ToString());
        Directory.CreateDirectory(cacheDirectory);
        // SafeFileName keeps only the last path segment, so the name cannot place the file outside
        // this folder.
        var destinationPath = Path.Combine(cacheDirectory, SafeFileName(file.FileName));

        if (File.Exists(destinationPath) &&
            await CachedFileMatchesAsync(destinationPath, expectedLength, file.Hashes, cancellationToken).ConfigureAwait(false))
        {
            // A single report with the file's size and FromCache set lets the caller show
            // completion with no network request.
            progress?.Report(new CurseForgeDownloadProgress(
                new FileInfo(destinationPath).Length,
                expectedLength <= 0 ? null : expectedLength,
                FromCache: true));
            return destinationPath;
        }

        // A random suffix gives each attempt its own partial file, so concurrent or interrupted
        // downloads never write into each other or into the destination.
        var temporaryPath = destinationPath + ".partial-" + Guid.NewGuid().ToString("N");
        try
        {
            var uri = BuildRelayUri($"api/curseforge/{EscapeDeviceId()}/mods/{file.ModId}/files/{file.Id}/download");
            using var request = CreateDeviceRequest(HttpMethod.Get, uri, acceptJson: false);
            using var response = await DownloadHttpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);

            await EnsureRelaySuccessAsync(response, cancellationToken).ConfigureAwait(false);

            var contentLength = response.Content.Headers.ContentLength;
            // When metadata gives no size, Content-Length becomes the declared total for the cap
            // check and progress; with neither, declaredLength is 0 and progress has no total.
            // Example: metadata 0 with a 10 GiB header is rejected here before any body is read.
            var declaredLength = expectedLength > 0 ? expectedLength : contentLength.GetValueOrDefault();
            if ((contentLength.HasValue && contentLength.Value > LocalMaximumDownloadBytes) ||
                declaredLength > LocalMaximumDownloadBytes)
            {
                throw new InvalidOperationException(
                    "The CurseForge download is larger than the allowed " +
                    FormatBytes(LocalMaximumDownloadBytes) + " desktop limit.");
            }

            // SHA-1 is preferred over MD5; with no usable hash the verifier is null and only
            // lengths are checked.
            var preferredHash = SelectPreferredHash(file.Hashes);
            using var verifier = CreateHashVerifier(preferredHash);
            using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var buffer = new byte[131072];
            long totalRead = 0;
            // CreateNew fails if the partial name already exists, and FileShare.None keeps other
            // handles out while it is written.
            using (var target = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                131072,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                int read;
                while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
                {
                    totalRead += read;
                    // Counted per chunk, so a stream that sends more than declared, or declares
                    // nothing, is stopped once the running total passes the cap.
                    if (totalRead > LocalMaximumDownloadBytes)
                    {
                        throw new InvalidOperationException(
                            "The CurseForge download exceeded the " +
                            FormatBytes(LocalMaximumDownloadBytes) + " desktop safety limit.");
                    }

                    // The hash sees exactly the bytes written, in order, so the file need not be
                    // read again after downloading.
                    verifier?.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    // One report per chunk of up to 131,072 bytes; the record's Percent is derived
                    // from these values.
                    progress?.Report(new CurseForgeDownloadProgress(
                        totalRead,
                        declaredLength <= 0 ? null : declaredLength,
                        FromCache: false));
                }

                // Flushed inside the using block so every byte is written before the stream closes
                // and the file is moved.
                await target.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // Catches truncated or oversized streams against metadata first, then against the
            // header, so a short download reports the metadata size when both exist.
            if (expectedLength > 0 && totalRead != expectedLength)
            {
                throw new InvalidDataException(
                    $"The downloaded file size did not match CurseForge metadata. " +
                    $"Expected {FormatBytes(expectedLength)}, received {FormatBytes(totalRead)}.");
            }

            if (contentLength.HasValue && contentLength.Value > 0 && totalRead != contentLength.Value)
            {
                throw new InvalidDataException(
                    $"The relay download was incomplete. " +
                    $"Expected {FormatBytes(contentLength.Value)}, received {FormatBytes(totalRead)}.");
            }

            // ToHexString yields upper-case hex, so the comparison ignores case to accept
            // lower-case metadata values.
            if (preferredHash is not null && verifier is not null)
            {
                var calculated = Convert.ToHexString(verifier.GetHashAndReset());
                if (!calculated.Equals(preferredHash.Value, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "The downloaded file failed " + preferredHash.AlgorithmName + " verification.");
                }
            }

            // Reached only after all checks pass; overwrite replaces an older cached copy that
            // failed CachedFileMatchesAsync.
            File.Move(temporaryPath, destinationPath, overwrite: true);
            progress?.Report(new CurseForgeDownloadProgress(
                totalRead,
                declaredLength <= 0 ? null : declaredLength,
                FromCache: false));
            return destinationPath;
        }
        finally
        {
            // After a successful move the partial file no longer exists and this does nothing; on
            // any exception or cancellation it removes the partial file.
            TryDeleteFile(temporaryPath);
        }
    }

    /// <summary>
    /// Every relay call is authorised here: bearer device token, trimmed device id header and a
    /// version-tagged User-Agent, after which DeviceProofService adds its own headers from the
    /// relay settings. Throws if the token read here is blank even though IsConfigured passed.
    /// </summary>
    private HttpRequestMessage CreateDeviceRequest(HttpMethod method, Uri uri, bool acceptJson)
    {
        EnsureConfigured();
        var deviceToken = CloudRelayCredentialService.GetDeviceToken(_settings.CloudRelay);
        if (string.IsNullOrWhiteSpace(deviceToken))
        {
            throw new InvalidOperationException(
                "The Server Manager device credential is missing. Sign in and register this computer again.");
        }

        var request = new HttpRequestMessage(method, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        request.Headers.TryAddWithoutValidation("X-Elsatia-Device-Id", _settings.CloudRelay.DeviceId.Trim());
        request.Headers.TryAddWithoutValidation(
            "User-Agent",
            "Elsatia-ServerManager/" + Application.ProductVersion);
        DeviceProofService.ApplyProofHeaders(request, _settings.CloudRelay);
        if (acceptJson)
        {
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        return request;
    }

    private Uri BuildRelayUri(string relativePath)
    {
        var baseUri = new Uri("https://api.relay.example/");
        if (!baseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !baseUri.Host.Equals(ProductionCloudHost, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The production Elsatia Cloud Relay address is invalid.");
        }

        // The leading slash is trimmed because a relative path starting with '/' would resolve
        // from the host root instead of under the base address's path.
        return new Uri(baseUri, relativePath.TrimStart('/'));
    }

    private string EscapeDeviceId()
    {
        // Escaped so the id stays one path segment even if it contains characters such as '/' or
        // '?'.
        var deviceId = _settings.CloudRelay.DeviceId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            throw new InvalidOperationException("This Server Manager installation is not registered with Elsatia Cloud Relay.");
        }

        return Uri.EscapeDataString(deviceId);
    }

    private void EnsureConfigured()
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException(
                "CurseForge uses the API key configured on your RedServer computer. This Server Manager PC must first be signed in and registered with Elsatia Cloud Relay.");
        }
    }

    /// <summary>
    /// Maps common relay status codes to readable messages; any other code, including a 3xx
    /// redirect the clients do not follow, gets the generic message with the numeric code. The
    /// cleaned error body, if any, is appended after a blank line.
    /// </summary>
    private static async Task EnsureRelaySuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await ReadErrorBodyAsync(response, cancellationToken).ConfigureAwait(false);
        var friendly = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "This Server Manager computer is no longer authorized with Elsatia Cloud Relay. Sign in and register this PC again.",
            HttpStatusCode.Forbidden => "Elsatia Cloud Relay blocked this CurseForge request. The mod may prohibit third-party distribution, or this game may not be enabled on the RedServer.",
            HttpStatusCode.NotFound => "The requested CurseForge mod or file was not found.",
            HttpStatusCode.Gone => "The selected CurseForge mod or file is no longer available.",
            HttpStatusCode.RequestEntityTooLarge => "The selected CurseForge file exceeds the RedServer download safety limit.",
            (HttpStatusCode)429 => "The CurseForge service is busy or rate-limited. Wait a moment and try again.",
            HttpStatusCode.BadGateway => "The RedServer could not reach the CurseForge download service.",
            HttpStatusCode.GatewayTimeout => "The CurseForge download timed out through the RedServer.",
            HttpStatusCode.ServiceUnavailable => "CurseForge is not currently enabled or configured on the RedServer computer.",
            _ => $"Elsatia Cloud Relay CurseForge request failed: {(int)response.StatusCode} {response.ReasonPhrase}."
        };

        if (!string.IsNullOrWhiteSpace(body))
        {
            friendly += "\n\nServer details: " + body;
        }

        throw new InvalidOperationException(friendly);
    }

    /// <summary>
    /// Line breaks become spaces so the body reads as one line, and anything over 800 characters is
    /// cut and marked with '...'; a 1,000-character body becomes 803 characters.
    /// </summary>
    private static async Task<string> ReadErrorBodyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        body = body.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return body.Length <= 800 ? body : body[..800] + "...";
    }

    /// <summary>
    /// A blank setting falls back to a folder under the default data root; GetFullPath makes a
    /// relative setting absolute against the current directory.
    /// </summary>
    private string GetCacheRoot()
    {
        var root = _settings.CurseForgeDownloadCachePath;
        if (string.IsNullOrWhiteSpace(root))
        {
            root = Path.Combine(AppPaths.DefaultDataRoot, "CurseForgeCache");
        }

        return Path.GetFullPath(root);
    }

    /// <summary>
    /// A size mismatch rejects the cached file without hashing. Without a usable hash, a file that
    /// passed the size check, or any file when the size is unknown, counts as a match; otherwise
    /// the whole file is re-hashed and compared ignoring case.
    /// </summary>
    private static async Task<bool> CachedFileMatchesAsync(
        string path,
        long expectedLength,
        IReadOnlyList<CurseForgeFileHash> hashes,
        CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        if (expectedLength > 0 && info.Length != expectedLength)
        {
            return false;
        }

        var preferred = SelectPreferredHash(hashes);
        if (preferred is null)
        {
            return expectedLength <= 0 || info.Length == expectedLength;
        }

        var actual = await ComputeFileHashAsync(path, preferred.Algorithm, cancellationToken).ConfigureAwait(false);
        return actual.Equals(preferred.Value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts a hash only when its value has the right hex length for its algorithm: 40 digits for
    /// algorithm 1 and 32 for algorithm 2, the digest lengths of SHA-1 and MD5. A null list gives
    /// null.
    /// </summary>
    private static CurseForgeFileHash? SelectPreferredHash(IReadOnlyList<CurseForgeFileHash>? hashes)
    {
        if (hashes is null)
        {
            return null;
        }

        return hashes.FirstOrDefault(hash => hash.Algorithm == 1 && IsHex(hash.Value, 40)) ??
               hashes.FirstOrDefault(hash => hash.Algorithm == 2 && IsHex(hash.Value, 32));
    }

    /// <summary>
    /// Maps the same algorithm numbers to an incremental hash fed while streaming; any other value
    /// or a null hash gives null.
    /// </summary>
    private static IncrementalHash? CreateHashVerifier(CurseForgeFileHash? hash) => hash?.Algorithm switch
    {
        1 => IncrementalHash.CreateHash(HashAlgorithmName.SHA1),
        2 => IncrementalHash.CreateHash(HashAlgorithmName.MD5),
        _ => null
    };

    /// <summary>
    /// Hashes a finished file on disk for the cache check; SelectPreferredHash only passes
    /// algorithms 1 or 2, so its results never reach the throwing branch.
    /// </summary>
    private static async Task<string> ComputeFileHashAsync(
        string path,
        int algorithm,
        CancellationToken cancellationToken)
    {
        using HashAlgorithm hasher = algorithm switch
        {
            1 => SHA1.Create(),
            2 => MD5.Create(),
            _ => throw new InvalidOperationException("Unsupported CurseForge hash algorithm.")
        };

        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            131072,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var bytes = await hasher.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(bytes);
    }

    private static bool IsHex(string? value, int expectedLength)
    {
        // Trims before checking, so surrounding whitespace does not disqualify a value; null
        // counts as empty and fails.
        var trimmed = value?.Trim() ?? string.Empty;
        return trimmed.Length == expectedLength && trimmed.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Characters invalid in file names become underscores. Example: a name of ".." stays ".."
    /// after GetFileName, becomes empty once trailing dots are trimmed, and falls back to the
    /// default name.
    /// </summary>
    private static string SafeFileName(string fileName)
    {
        var safeName = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "curseforge-mod.zip";
        }

        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        safeName = new string(safeName.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        safeName = safeName.Trim().TrimEnd('.');

        return string.IsNullOrWhiteSpace(safeName) ? "curseforge-mod.zip" : safeName;
    }

    private static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        // Redirects are not followed, so a 3xx from the relay reaches EnsureRelaySuccessAsync as a
        // failure status.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip |
                                     DecompressionMethods.Deflate
        };

        return new HttpClient(handler)
        {
            Timeout = timeout
        };
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort cleanup only.
        }
    }

    /// <summary>
    /// Divides by 1024 until below 1024 or at TB and prints one decimal in the current culture:
    /// 1,536 becomes 1.5 KB, and negative input prints as 0.0 B.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        var value = (double)Math.Max(0, bytes);
        var unitIndex = 0;

        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return $"{value:N1} {units[unitIndex]}";
    }
}

/// <summary>
/// Status as reported by the relay; GetStatusAsync only passes it through, and downloads use the
/// local cap rather than MaximumDownloadBytes.
/// </summary>
public sealed class CurseForgeProxyStatus
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("configured")]
    public bool Configured { get; set; }

    [JsonPropertyName("allowedGameIds")]
    public List<int> AllowedGameIds { get; set; } = new();

    [JsonPropertyName("maximumPageSize")]
    public int MaximumPageSize { get; set; }

    [JsonPropertyName("maximumDownloadBytes")]
    public long MaximumDownloadBytes { get; set; }
}

/// <summary>
/// Progress for one download; TotalBytes is null when no size is known, and FromCache marks the
/// single report for a reused cached file.
/// </summary>
public sealed record CurseForgeDownloadProgress(long BytesReceived, long? TotalBytes, bool FromCache)
{
    public int? Percent
    {
        get
        {
            // Null when there is no positive total. Example: 50 of 200 bytes gives 25; more bytes
            // than the total is clamped to 100.
            if (TotalBytes is not > 0)
            {
                return null;
            }

            return (int)Math.Clamp((BytesReceived * 100L) / TotalBytes.Value, 0, 100);
        }
    }
}
