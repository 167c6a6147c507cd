/*
 * Runs one admin command against a game server and returns the response text and elapsed time as
 * an RconCommandResult, with one static client per transport. The telnet client logs in over a raw
 * TCP socket, sends the command and reads until the server goes quiet. The REST client maps
 * command verbs to HTTP calls with Basic auth and rewrites the players JSON as CSV. The
 * JSON-envelope client posts every call to one endpoint and logs in for a bearer token before each
 * command except "health". Each call builds and disposes its own socket or HttpClient, and
 * timeouts come from settings.TimeoutSeconds clamped to at least 2 seconds.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Net;
using ValnoVik.Models;

namespace ValnoVik.Services.GameTools;

/// <summary>
/// 7 Days to Die telnet console client.
/// Telnet replies with a password prompt ("Please enter password:"),
/// then a "Logon successful." banner and a console prompt.
/// We read until prompts settle, send the command, then read the response.
/// </summary>
public static class SevenDaysTelnetClient
{
    public static async Task<RconCommandResult> ExecuteAsync(RconSettings settings, string password, string command, CancellationToken ct)
    {
        // An empty or whitespace command is rejected before any connection is opened.
        if (string.IsNullOrWhiteSpace(command))
            throw new InvalidOperationException("Command is required.");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The linked source lets either caller cancellation or the overall deadline stop every
        // read; TimeoutSeconds 0 becomes 2 s and 300 becomes 60 s.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(settings.TimeoutSeconds, 2, 60)));

        using var client = new System.Net.Sockets.TcpClient();
        await client.ConnectAsync(settings.Host, settings.Port, timeout.Token).ConfigureAwait(false);
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.UTF8);
        // The writer has no BOM, so the password line starts with no byte-order mark; CRLF endings
        // and AutoFlush send each line to the server at once.
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };

        // 1) wait for password prompt, then send password
        var first = await ReadUntilAsync(reader, s => s.Contains("password", StringComparison.OrdinalIgnoreCase) || s.Contains("Press 'help'", StringComparison.OrdinalIgnoreCase), timeout.Token).ConfigureAwait(false);
        // If the banner appears with no password prompt, the login step is skipped; if the read
        // ended at EOF or the size cap, the command is still sent.
        if (first.Contains("password", StringComparison.OrdinalIgnoreCase))
        {
            await writer.WriteLineAsync(password).ConfigureAwait(false);
            var second = await ReadUntilAsync(reader, s => s.Contains("Logon successful", StringComparison.OrdinalIgnoreCase) || s.Contains("incorrect", StringComparison.OrdinalIgnoreCase) || s.Contains("Press 'help'", StringComparison.OrdinalIgnoreCase), timeout.Token).ConfigureAwait(false);
            // Only an explicit "incorrect" reply fails the login; any other outcome continues to
            // the command.
            if (second.Contains("incorrect", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("7 Days to Die telnet password was rejected.");
        }

        await writer.WriteLineAsync(command.Trim()).ConfigureAwait(false);
        // The response is whatever arrives before 900 ms pass with no new data, the overall
        // deadline, EOF or the size cap.
        var response = await ReadQuietAsync(stream, reader, TimeSpan.FromMilliseconds(900), timeout.Token).ConfigureAwait(false);

        try
        {
            // Sending exit is best effort, so a closed channel here does not discard the response.
            await writer.WriteLineAsync("exit").ConfigureAwait(false);
        }
        catch
        {
            // Some servers drop the channel immediately after command execution.
        }

        // Success is set to true whenever this point is reached, because the response text is not
        // checked for error messages.
        return new RconCommandResult { Success = true, Response = FilterResponse(response), Duration = sw.Elapsed };
    }

    /// <summary>7 Days mixes shell output with engine log lines. Drops timestamped
    /// INF/WRN/ERR log lines (except "Executing command" ones) and blank lines.</summary>
    public static string FilterResponse(string raw)
    {
        // Removing CR first lets CRLF output split cleanly. The pattern matches a date-time stamp,
        // a number and an INF, WRN or ERR level, and the lookahead keeps lines like "... INF
        // Executing command 'lp'".
        var lines = raw.Replace("\r", string.Empty).Split('\n')
            .Where(l => !Regex.IsMatch(l, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}\s+\d+(\.\d+)?\s+(INF|WRN|ERR)\s+(?!Executing command)"))
            .Where(l => !string.IsNullOrWhiteSpace(l));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The predicate is tested against all text read so far, starting with the empty buffer, so a
    /// prompt split across two reads still matches. It returns early at EOF or past 1,000,000
    /// chars, and cancellation throws.
    /// </summary>
    private static async Task<string> ReadUntilAsync(StreamReader reader, Func<string, bool> done, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var buf = new char[4096];
        while (!done(sb.ToString()))
        {
            var n = await reader.ReadAsync(buf.AsMemory(), ct).ConfigureAwait(false);
            if (n <= 0) break;
            sb.Append(buf, 0, n);
            if (sb.Length > 1_000_000) break;
        }
        return sb.ToString();
    }

    private static async Task<string> ReadQuietAsync(System.Net.Sockets.NetworkStream stream, StreamReader reader, TimeSpan quiet, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var buf = new char[4096];
        while (!ct.IsCancellationRequested)
        {
            // A fresh linked source for each read restarts the quiet window after every chunk of
            // data that arrives.
            using var q = CancellationTokenSource.CreateLinkedTokenSource(ct);
            q.CancelAfter(quiet);
            try
            {
                var n = await reader.ReadAsync(buf.AsMemory(), q.Token).ConfigureAwait(false);
                if (n <= 0) break;
                sb.Append(buf, 0, n);
                if (sb.Length > 2_000_000) break;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                break; // quiet period elapsed
            }
        }
        return sb.ToString();
    }
}

/// <summary>
/// Palworld REST API.
/// Auth: basic auth, user "admin", AdminPassword.
/// </summary>
public static class PalworldRestClient
{
    /// <summary>
    /// Path is relative to the server root, and a null JsonBody means the request is sent with no
    /// content.
    /// </summary>
    public sealed record RestCall(HttpMethod Method, string Path, string? JsonBody);

    /// <summary>
    /// The first word selects the endpoint without regard to case, and the rest supplies arguments.
    /// "KickPlayer 123 being rude" posts {"userid":"123","message":"being rude"}. An empty or
    /// unknown verb throws.
    /// </summary>
    public static RestCall Translate(string command)
    {
        static string Body(object o) => JsonSerializer.Serialize(o);
        var cmd = command.Trim();
        var verb = cmd.Split(' ', 2)[0];
        // The remainder is taken by length from the trimmed command, so "Broadcast  hi" gives rest
        // "hi".
        var rest = cmd.Length > verb.Length ? cmd[verb.Length..].Trim() : string.Empty;

        return verb.ToLowerInvariant() switch
        {
            "info" => new(HttpMethod.Get, "/v1/api/info", null),
            "showplayers" or "players" => new(HttpMethod.Get, "/v1/api/players", null),
            "settings" => new(HttpMethod.Get, "/v1/api/settings", null),
            "metrics" => new(HttpMethod.Get, "/v1/api/metrics", null),
            "announce" or "broadcast" => new(HttpMethod.Post, "/v1/api/announce", Body(new { message = rest })),
            "kickplayer" => new(HttpMethod.Post, "/v1/api/kick", Body(new { userid = FirstToken(rest), message = Rest(rest) })),
            "banplayer" => new(HttpMethod.Post, "/v1/api/ban", Body(new { userid = FirstToken(rest), message = Rest(rest) })),
            "unbanplayer" => new(HttpMethod.Post, "/v1/api/unban", Body(new { userid = FirstToken(rest) })),
            "save" => new(HttpMethod.Post, "/v1/api/save", null),
            "shutdown" => new(HttpMethod.Post, "/v1/api/shutdown", Body(new { waittime = int.TryParse(FirstToken(rest), out var w) ? w : 30, message = Rest(rest) })),
            "stop" or "doexit" => new(HttpMethod.Post, "/v1/api/stop", null),
            _ => throw new InvalidOperationException($"Palworld REST does not support '{verb}'. Use Info, ShowPlayers, Broadcast, KickPlayer, BanPlayer, UnBanPlayer, Save, Shutdown, DoExit.")
        };
    }

    /// <summary>Palworld /players returns JSON; the app's other games return CSV. Normalize to
    /// name,playeruid,steamid so the Players panel can parse it identically.</summary>
    public static string PlayersJsonToCsv(string json)
    {
        var sb = new StringBuilder("name,playeruid,steamid");
        var root = JsonNode.Parse(json);
        // A root without a "players" array yields only the header line.
        if (root?["players"] is JsonArray players)
        {
            foreach (var p in players)
            {
                // Commas in names become spaces so a name cannot add CSV columns.
                var name = (p?["name"]?.ToString() ?? string.Empty).Replace(",", " ");
                // The uid prefers userId and falls back to playerId; the steamid column falls back
                // to that uid when accountName is absent.
                var uid = p?["userId"]?.ToString() ?? p?["playerId"]?.ToString() ?? string.Empty;
                var steam = p?["accountName"]?.ToString() ?? uid;
                sb.Append('\n').Append(name).Append(',').Append(uid).Append(',').Append(steam);
            }
        }
        return sb.ToString();
    }

    public static async Task<RconCommandResult> ExecuteAsync(RconSettings settings, string password, string command, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var call = Translate(command);
        // Both the clamped client timeout and the caller's token can end the request.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Clamp(settings.TimeoutSeconds, 2, 60)) };
        using var request = new HttpRequestMessage(call.Method, $"http://{settings.Host}:{settings.Port}{call.Path}");
        // The user name is always "admin" and the password is the caller-supplied one,
        // Base64-encoded as Basic credentials.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"admin:{password}")));
        if (call.JsonBody != null)
            request.Content = new StringContent(call.JsonBody, Encoding.UTF8, "application/json");

        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check so error messages can quote it.
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new InvalidOperationException("Palworld REST API rejected the AdminPassword.");
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Palworld REST API returned {(int)response.StatusCode}: {Truncate(body)}");

        // Only the players endpoint is converted; other bodies pass through unchanged.
        if (call.Path.EndsWith("/players", StringComparison.Ordinal))
            body = PlayersJsonToCsv(body);

        // An empty success body is reported as "OK".
        return new RconCommandResult { Success = true, Response = string.IsNullOrWhiteSpace(body) ? "OK" : body, Duration = sw.Elapsed };
    }

    private static string FirstToken(string s) => s.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
    /// <summary>
    /// This returns everything after the first word, with surrounding double quotes trimmed, so `7
    /// "Back soon"` gives `Back soon`.
    /// </summary>
    private static string Rest(string s) { var p = s.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries); return p.Length > 1 ? p[1].Trim('"') : string.Empty; }
    private static string Truncate(string? s) => s is null ? string.Empty : (s.Length <= 300 ? s : s[..300]);
}

/// <summary>
/// Satisfactory Dedicated Server HTTPS API.
/// Every call is POST with {"function":"...","data":{...}}.
/// Unclaimed servers: PasswordlessLogin InitialAdmin -> ClaimServer (sets the
/// Administrator password). Authenticated: Bearer token.
/// Certificate trust is scoped to the server's pinned SHA-256 fingerprint.
/// </summary>
public static class SatisfactoryApiClient
{
    /// <summary>
    /// Null data becomes an empty object, so BuildEnvelope("HealthCheck") yields
    /// {"function":"HealthCheck","data":{}}.
    /// </summary>
    public static string BuildEnvelope(string function, object? data = null) =>
        System.Text.Json.JsonSerializer.Serialize(new { function, data = data ?? new { } });

    internal static HttpClientHandler CreateHandler(RconSettings settings)
    {
        // Binding validation runs before the handler exists, so settings it rejects throw before
        // any connection is made.
        SatisfactoryTlsPolicy.ValidateBinding(settings);
        var pin = SatisfactoryTlsPolicy.NormalizePin(settings.SatisfactoryCertificateSha256);
        return new HttpClientHandler
        {
            // Never forward login bodies or bearer tokens to a caller-controlled redirect.
            AllowAutoRedirect = false,
            UseCookies = false,
            ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                SatisfactoryTlsPolicy.Accept(certificate, errors, pin, DateTimeOffset.UtcNow)
        };
    }

    /// <summary>
    /// Each client is built on a new handler with its own pin callback; the Satisfactory timeout
    /// clamps to 2–120 s.
    /// </summary>
    internal static HttpClient CreateClient(RconSettings settings) =>
        new(CreateHandler(settings)) { Timeout = TimeSpan.FromSeconds(Math.Clamp(settings.TimeoutSeconds, 2, 120)) };

    /// <summary>Returns the function's data node, or null when the response is 204 or has an empty body.</summary>
    public static async Task<JsonNode?> CallAsync(RconSettings settings, string? token, string function, object? data, CancellationToken ct)
    {
        using var http = CreateClient(settings);
        using var req = new HttpRequestMessage(HttpMethod.Post, SatisfactoryTlsPolicy.Endpoint(settings.Host, settings.Port));
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(BuildEnvelope(function, data), Encoding.UTF8, "application/json");
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        var status = (int)resp.StatusCode;
        // Redirects are not followed, so a 3xx status arrives here and gets its own message before
        // the general status check.
        if (status >= 300 && status <= 399)
            throw new InvalidOperationException("Satisfactory API redirects are blocked; credentials were not forwarded.");
        // Any other non-2xx status throws HttpRequestException.
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.NoContent || string.IsNullOrWhiteSpace(body)) return null;
        var doc = JsonNode.Parse(body);
        // An errorCode in the body throws even when the HTTP status was a success.
        if (doc?["errorCode"] is not null)
            throw new InvalidOperationException($"Satisfactory API {function}: {doc["errorCode"]} {doc["errorMessage"]}");
        // The "data" member is returned when present; otherwise the whole parsed document is
        // returned.
        return doc?["data"] ?? doc;
    }

    public static async Task<string> LoginAsync(RconSettings settings, string adminPassword, CancellationToken ct)
    {
        var data = await CallAsync(settings, null, "PasswordLogin", new { MinimumPrivilegeLevel = "Administrator", Password = adminPassword }, ct).ConfigureAwait(false);
        // A response without authenticationToken becomes an exception instead of a null token.
        return data?["authenticationToken"]?.ToString() ?? throw new InvalidOperationException("Satisfactory login did not return a token.");
    }

    public static async Task<string> ClaimAsync(RconSettings settings, string serverName, string adminPassword, CancellationToken ct)
    {
        var init = await CallAsync(settings, null, "PasswordlessLogin", new { MinimumPrivilegeLevel = "InitialAdmin" }, ct).ConfigureAwait(false);
        // A response that lacks a token is reported as an already claimed server; refusals that
        // arrive as HTTP errors or errorCode throw earlier inside CallAsync.
        var token = init?["authenticationToken"]?.ToString()
            ?? throw new InvalidOperationException("Server is already claimed (passwordless InitialAdmin login refused).");
        var claim = await CallAsync(settings, token, "ClaimServer", new { ServerName = serverName, AdminPassword = adminPassword }, ct).ConfigureAwait(false);
        // A missing token after a claim yields an empty string, not an exception.
        return claim?["authenticationToken"]?.ToString() ?? string.Empty;
    }

    /// <summary>Maps short verbs to API functions; anything else is sent as a console command.</summary>
    public static async Task<RconCommandResult> ExecuteAsync(RconSettings settings, string adminPassword, string command, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var c = command.Trim();
        // The verb is lowercased once, so the switch below matches without regard to case.
        var verb = c.Split(' ', 2)[0].ToLowerInvariant();
        var arg = c.Length > verb.Length ? c[verb.Length..].Trim() : string.Empty;

        // The health check runs without logging in, so it works without a valid admin password.
        if (verb == "health")
        {
            var h = await CallAsync(settings, null, "HealthCheck", new { ClientCustomData = "" }, ct).ConfigureAwait(false);
            return new RconCommandResult { Success = true, Response = h?.ToJsonString() ?? "OK", Duration = sw.Elapsed };
        }

        // Every other verb logs in again on each call, which costs two requests per command.
        var token = await LoginAsync(settings, adminPassword, ct).ConfigureAwait(false);
        var (fn, payload) = verb switch
        {
            "state" or "status" or "players" => ("QueryServerState", (object?)null),
            "options" => ("GetServerOptions", null),
            "advanced" => ("GetAdvancedGameSettings", null),
            "saves" or "sessions" => ("EnumerateSessions", null),
            "save" => ("SaveGame", (object?)new { SessionName = string.IsNullOrWhiteSpace(arg) ? $"elsatia_{DateTime.Now:yyyyMMdd_HHmmss}" : arg }),
            "load" => ("LoadGame", (object?)new { SaveName = arg, EnableAdvancedGameSettings = false }),
            "shutdown" => ("Shutdown", (object?)null),
            "command" or "console" => ("RunCommand", (object?)new { Command = arg }),
            "rename" => ("RenameServer", (object?)new { ServerName = arg }),
            _ => ("RunCommand", (object?)new { Command = c })
        };
        var data = await CallAsync(settings, token, fn, payload, ct).ConfigureAwait(false);
        // The data node is returned as indented JSON, or "OK" when the call returned no data.
        return new RconCommandResult { Success = true, Response = data?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? "OK", Duration = sw.Elapsed };
    }
}
