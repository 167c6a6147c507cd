/*
 * Works with a Satisfactory dedicated server's HTTPS API and decides which TLS certificates to
 * accept. `SatisfactoryTlsPolicy` builds the /api/v1 endpoint from a bare host and port and
 * normalizes a SHA-256 certificate pin. It also checks that a pin is still bound to the host and
 * port it was trusted for, and accepts a certificate either through normal validation (no pin) or
 * by exact pin match. `SatisfactoryTools` logs in through `SatisfactoryApiClient` on every
 * operation, then lists sessions, streams a save download to disk, or triggers a save.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using ValnoVik.Models;

namespace ValnoVik.Services.GameTools;

/// <summary>
/// Satisfactory's server protocols are TLS-only. Obli can bind the SHA-256 public certificate fingerprint after the user
/// verifies it out of band; deliberately there is no "accept any certificate" mode.
/// </summary>
public static class SatisfactoryTlsPolicy
{
    public static Uri Endpoint(string host, int port)
    {
        // Surrounding whitespace and the characters '/', '\\', '@', '?' and '#' are rejected, so
        // the input can only be a host and cannot add a path, user info, query or fragment.
        if (string.IsNullOrWhiteSpace(host) || host != host.Trim() || host.IndexOfAny(new[] { '/', '\\', '@', '?', '#' }) >= 0 || port is < 1 or > 65535)
            throw new InvalidOperationException("Enter only the server DNS name/IP and a valid port.");
        var endpoint = new UriBuilder(Uri.UriSchemeHttps, host, port, "/api/v1").Uri;
        // Brackets are stripped so an IPv6 host such as "[::1]" is checked as an address.
        if (!string.IsNullOrEmpty(endpoint.UserInfo) || Uri.CheckHostName(endpoint.Host.Trim('[', ']')) == UriHostNameType.Unknown)
            throw new InvalidOperationException("Invalid Satisfactory server host.");
        return endpoint;
    }

    public static string NormalizePin(string? pin)
    {
        // Colons and spaces are removed and letters upper-cased, so "ab:cd:…" becomes "ABCD…"; an
        // empty result means no pin is set.
        var value = (pin ?? "").Replace(":", "").Replace(" ", "").ToUpperInvariant();
        if (value.Length == 0) return value;
        // 64 hex digits is the 32-byte SHA-256 size.
        if (value.Length != 64 || !value.All(Uri.IsHexDigit))
            throw new InvalidOperationException("The trusted certificate SHA-256 fingerprint must contain exactly 64 hexadecimal digits.");
        return value;
    }

    public static void ValidateBinding(RconSettings settings)
    {
        var endpoint = Endpoint(settings.Host, settings.Port);
        // Applies only when a pin exists; the endpoint's IDN host and its port must equal the host
        // and port recorded when the pin was trusted.
        if (NormalizePin(settings.SatisfactoryCertificateSha256).Length != 0 &&
            (!endpoint.IdnHost.Equals(settings.SatisfactoryCertificateHost, StringComparison.OrdinalIgnoreCase) || endpoint.Port != settings.SatisfactoryCertificatePort))
            throw new InvalidOperationException("This certificate was trusted for a different host/port. Verify the current server certificate out of band and explicitly trust it again.");
    }

    public static bool Accept(X509Certificate2? certificate, SslPolicyErrors errors, string? pin, DateTimeOffset now)
    {
        string normalized;
        // A malformed pin rejects the connection instead of throwing from inside the TLS callback.
        try { normalized = NormalizePin(pin); }
        catch { return false; }
        // A missing certificate, or one outside its validity window, is rejected even when it
        // matches the pin.
        if (certificate == null || now.UtcDateTime < certificate.NotBefore.ToUniversalTime() || now.UtcDateTime > certificate.NotAfter.ToUniversalTime()) return false;
        // A hostname mismatch is fatal even with a pin, while chain errors alone do not block a
        // pinned certificate.
        if ((errors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0) return false;
        // Without a pin, any policy error, including an untrusted chain, rejects the certificate.
        if (normalized.Length == 0) return errors == SslPolicyErrors.None;
        // Hashes the certificate's full raw encoding and compares it in constant time with the
        // decoded pin.
        return CryptographicOperations.FixedTimeEquals(SHA256.HashData(certificate.RawData), Convert.FromHexString(normalized));
    }
}

/// <summary>
/// Satisfactory dedicated servers expose an HTTPS /api/v1 endpoint. Save operations authenticate with the server
/// admin password.
/// </summary>
public static class SatisfactoryTools
{
    public static bool IsSatisfactory(string gameId) => string.Equals(gameId, "satisfactory", StringComparison.OrdinalIgnoreCase);

    public sealed record SaveEntry(string Session, string SaveName, string SaveDateTime, string PlayDurationSeconds);

    public static IReadOnlyList<SaveEntry> ParseSessions(JsonNode? data)
    {
        var saves = new List<SaveEntry>();
        // A missing or non-array "sessions" value yields an empty list, and a session without a
        // "saveHeaders" array is skipped.
        if (data?["sessions"] is not JsonArray sessions) return saves;
        foreach (var s in sessions)
        {
            var session = s?["sessionName"]?.ToString() ?? "";
            if (s?["saveHeaders"] is not JsonArray headers) continue;
            foreach (var h in headers)
                saves.Add(new SaveEntry(session, h?["saveName"]?.ToString() ?? "", h?["saveDateTime"]?.ToString() ?? "", h?["playDurationSeconds"]?.ToString() ?? ""));
        }
        // The ordinal comparison orders by the date text itself rather than a parsed date.
        return saves.OrderByDescending(e => e.SaveDateTime, StringComparer.Ordinal).ToList();
    }

    public static async Task<IReadOnlyList<SaveEntry>> ListSavesAsync(RconSettings settings, string adminPassword, CancellationToken ct)
    {
        // Each call logs in again instead of reusing a token.
        var token = await SatisfactoryApiClient.LoginAsync(settings, adminPassword, ct).ConfigureAwait(false);
        var data = await SatisfactoryApiClient.CallAsync(settings, token, "EnumerateSessions", null, ct).ConfigureAwait(false);
        return ParseSessions(data);
    }

    /// <summary>Requests the server build a .sav file and downloads it to <paramref name="targetFolder"/>.</summary>
    public static async Task<string> DownloadSaveAsync(RconSettings settings, string adminPassword, string saveName, string targetFolder, CancellationToken ct)
    {
        var token = await SatisfactoryApiClient.LoginAsync(settings, adminPassword, ct).ConfigureAwait(false);
        using var http = SatisfactoryApiClient.CreateClient(settings);
        // The timeout is five minutes, since the whole save file is transferred within this
        // request.
        http.Timeout = TimeSpan.FromMinutes(5);
        var endpoint = SatisfactoryTlsPolicy.Endpoint(settings.Host, settings.Port);
        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(SatisfactoryApiClient.BuildEnvelope("DownloadSaveGame", new { SaveName = saveName }), Encoding.UTF8, "application/json");
        // Reading only the headers first lets the body stream straight to disk instead of being
        // buffered in memory.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // A JSON content type is treated as an error body even on a success status code, so no
        // file is written.
        if (resp.Content.Headers.ContentType?.MediaType?.Contains("json") == true)
            throw new InvalidOperationException("Server returned an error: " + await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));

        Directory.CreateDirectory(targetFolder);
        // Characters not allowed in file names become '_', so "a/b" is saved as "a_b.sav".
        var fileName = new string(saveName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        var path = Path.Combine(targetFolder, fileName + ".sav");
        // An existing file with the same name is overwritten.
        using var fs = File.Create(path);
        await resp.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
        return path;
    }

    /// <summary>Saves the current session under a timestamped name ("Save Before Restart").</summary>
    public static async Task<string> SaveNowAsync(RconSettings settings, string adminPassword, CancellationToken ct)
    {
        // Uses local time to the second, so two saves within the same second get the same name.
        var name = $"obli_restart_{DateTime.Now:yyyyMMdd_HHmmss}";
        var token = await SatisfactoryApiClient.LoginAsync(settings, adminPassword, ct).ConfigureAwait(false);
        await SatisfactoryApiClient.CallAsync(settings, token, "SaveGame", new { SaveName = name }, ct).ConfigureAwait(false);
        return name;
    }
}
