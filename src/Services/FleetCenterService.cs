/*
 * Keeps the list of remote fleet computers in a JSON file and reaches each one over its HTTP API
 * with a bearer token that is decrypted for every request. Node edits run a load, modify and save
 * cycle under one lock, and readers get clones, so the file is the only shared state. RefreshAsync
 * builds this computer's snapshot straight from the host while the remote polls run in parallel.
 * RunServerActionAsync hands one action either to the local operation runner or to the node as a
 * POST. Remote failures become snapshot status and error text, or a failed result, not exceptions,
 * unless the operation is cancelled.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// The other ValnoVik computers of the fleet (fleet-nodes.json), reached over their local APIs
/// with each node's own token: GET /api/ping, /api/monitoring and /api/servers for the overview,
/// POST /api/servers/{id}/{action} for start, stop, restart, update and backup. This computer is
/// listed first and served from its own host, without the API.
/// </summary>
public sealed class FleetCenterService : IDisposable
{
    /// <summary>
    /// Reserved id for this computer. RunServerActionAsync routes it to the local host before it
    /// looks at the saved nodes.
    /// </summary>
    public const string LocalNodeId = "local";
    /// <summary>
    /// The only actions accepted, in the lower-case form that RunServerActionAsync normalizes to.
    /// </summary>
    public static readonly string[] ServerActions = ["start", "stop", "restart", "update", "backup"];

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, both for the node file and
    /// for the /api/servers reply.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly AppHost _host;
    /// <summary>
    /// Serializes every read-modify-write of the node file. Network calls happen outside it.
    /// </summary>
    private readonly object _gate = new();
    private readonly HttpClient _http = SharedHttp.Create(false, TimeSpan.FromSeconds(15));
    private readonly SystemUsageMonitor _localUsage = new();
    /// <summary>
    /// Cancelled by Dispose. It is linked into every refresh and action so that their requests
    /// stop.
    /// </summary>
    private readonly CancellationTokenSource _disposing = new();
    private bool _disposed;

    public FleetCenterService(AppHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    public IReadOnlyList<FleetNodeDefinition> GetNodes()
    {
        // The file is read again on every call and clones are handed out, so nothing returned is
        // shared with a later save.
        lock (_gate) return LoadNoLock().Select(node => node.Clone()).ToList();
    }

    /// <summary>
    /// Adds the node or replaces the one with its Id. A blank token keeps the node's saved one; a
    /// new token is stored DPAPI-protected. Plain HTTP to another computer needs the node's
    /// AllowInsecureHttp, since the token would cross the network readable.
    /// </summary>
    public FleetNodeDefinition SaveNode(FleetNodeDefinition node, string? apiToken = null)
    {
        ArgumentNullException.ThrowIfNull(node);
        var candidate = node.Clone();
        candidate.Normalize();
        if (string.IsNullOrWhiteSpace(candidate.BaseUrl))
            throw new InvalidOperationException("Enter the fleet computer's Local API address, for example https://192.168.1.20:5179.");
        // Checked before the lock is taken. A bad URL, or plain HTTP to a remote address without
        // AllowInsecureHttp, throws here and nothing is saved.
        EnsureTransportAllowed(candidate);

        lock (_gate)
        {
            var nodes = LoadNoLock();
            var existing = nodes.FirstOrDefault(n => n.Id == candidate.Id);
            // Two entries may not point at the same address. The comparison ignores case and skips
            // the entry being replaced.
            if (nodes.Any(n => n.Id != candidate.Id && string.Equals(n.BaseUrl, candidate.BaseUrl, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"{candidate.BaseUrl} is already in the fleet.");

            // A blank token keeps the saved one. For a new node that leaves it empty, and every
            // request to that node then fails in SendAsync until a token is entered.
            candidate.ProtectedApiToken = string.IsNullOrWhiteSpace(apiToken)
                ? existing?.ProtectedApiToken ?? string.Empty
                : SecretProtectionService.ProtectForStorage(apiToken.Trim());
            candidate.CreatedUtc = existing?.CreatedUtc ?? DateTimeOffset.UtcNow;
            candidate.UpdatedUtc = DateTimeOffset.UtcNow;
            // Replacing in place keeps the node's position, which is also its order in refresh
            // results.
            if (existing is null) nodes.Add(candidate);
            else nodes[nodes.IndexOf(existing)] = candidate;
            SaveNoLock(nodes);
        }

        // Logged after the lock is released.
        _host.Events.Add("system", "Fleet Center", $"Fleet computer {candidate.Name} ({candidate.BaseUrl}) saved.");
        return candidate.Clone();
    }

    public bool RemoveNode(string nodeId)
    {
        FleetNodeDefinition? removed;
        lock (_gate)
        {
            var nodes = LoadNoLock();
            removed = nodes.FirstOrDefault(n => n.Id == nodeId);
            // An unknown id returns false without writing the file or logging.
            if (removed is null) return false;
            nodes.Remove(removed);
            SaveNoLock(nodes);
        }

        _host.Events.Add("system", "Fleet Center", $"Fleet computer {removed.Name} ({removed.BaseUrl}) removed.");
        return true;
    }

    /// <summary>
    /// This computer first, then every saved node, polled together. A node that cannot be reached
    /// or refuses its token comes back offline with the reason in LastError; this never throws
    /// for one node's failure.
    /// </summary>
    public async Task<IReadOnlyList<FleetNodeSnapshot>> RefreshAsync(CancellationToken cancellationToken = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposing.Token);
        var remote = GetNodes().Select(node => PollNodeAsync(node, linked.Token)).ToList();
        // Built synchronously while the remote polls are already running, and listed first.
        var snapshots = new List<FleetNodeSnapshot> { BuildLocalSnapshot() };
        // WhenAll keeps input order, so remote snapshots follow the saved node order.
        // PollNodeAsync catches each node's network and JSON failures, so only cancellation fails
        // the whole refresh.
        snapshots.AddRange(await Task.WhenAll(remote).ConfigureAwait(false));
        return snapshots;
    }

    public async Task<FleetOperationResult> RunServerActionAsync(
        string nodeId,
        string serverId,
        string action,
        CancellationToken cancellationToken = default)
    {
        // Input such as " Restart " becomes restart before the check. An unknown action fails with
        // no request and no event entry.
        action = (action ?? string.Empty).Trim().ToLowerInvariant();
        if (!ServerActions.Contains(action))
            return Fail($"Unknown server action '{action}'.");

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposing.Token);
        // Local actions skip the token and HTTP path and are not logged here.
        if (nodeId == LocalNodeId)
            return await RunLocalActionAsync(serverId, action, linked.Token).ConfigureAwait(false);

        var node = GetNodes().FirstOrDefault(n => n.Id == nodeId);
        if (node is null) return Fail("That fleet computer is no longer in the fleet.");

        FleetOperationResult result;
        try
        {
            // EscapeDataString also escapes '/', so a server id stays one path segment.
            using var response = await SendAsync(node, HttpMethod.Post, $"/api/servers/{Uri.EscapeDataString(serverId)}/{action}", linked.Token).ConfigureAwait(false);
            using var body = await ReadJsonAsync(response).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // The status is read ignoring case. When it is missing, the status sentence is
                // simply left out.
                string status = ReadString(body, "status");
                result = new FleetOperationResult
                {
                    Success = true,
                    Message = action == "backup"
                        ? $"Backup created on {node.Name}: {ReadString(body, "backupPath")}"
                        : $"{Capitalize(action)} sent to {node.Name}." + (status.Length > 0 ? $" Server status: {status}." : string.Empty)
                };
            }
            else
            {
                result = Fail(DescribeFailure(node, response.StatusCode, body));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException && !cancellationToken.IsCancellationRequested)
        {
            // Connection, timeout and missing-token failures become a failed result. If the
            // caller's own token was cancelled, the exception propagates instead and nothing is
            // logged.
            result = Fail(DescribeException(node, ex));
        }

        // Every attempt that reached the node is logged, as Warning when it failed.
        _host.Events.Add("system", "Fleet Center", $"{Capitalize(action)} of server {serverId} on {node.Name}: {result.Message}",
            result.Success ? "Info" : "Warning");
        return result;
    }

    private async Task<FleetNodeSnapshot> PollNodeAsync(FleetNodeDefinition node, CancellationToken cancellationToken)
    {
        var snapshot = new FleetNodeSnapshot
        {
            NodeId = node.Id,
            Name = node.Name,
            BaseUrl = node.BaseUrl,
            Enabled = node.Enabled,
            Status = node.Enabled ? "Offline" : "Disabled"
        };
        // A disabled node is reported as Disabled without sending any request.
        if (!node.Enabled) return snapshot;

        try
        {
            using (var ping = await SendAsync(node, HttpMethod.Get, "/api/ping", cancellationToken).ConfigureAwait(false))
            using (var pingBody = await ReadJsonAsync(ping).ConfigureAwait(false))
            {
                // Ping acts as the gate: a rejected token shows as Unauthorized and ends the poll
                // before the other two calls.
                if (!ping.IsSuccessStatusCode)
                {
                    snapshot.Status = ping.StatusCode == HttpStatusCode.Unauthorized ? "Unauthorized" : "Error";
                    snapshot.LastError = DescribeFailure(node, ping.StatusCode, pingBody);
                    return snapshot;
                }

                snapshot.MachineName = ReadString(pingBody, "machineName");
            }

            using (var monitoring = await SendAsync(node, HttpMethod.Get, "/api/monitoring", cancellationToken).ConfigureAwait(false))
            using (var monitoringBody = await ReadJsonAsync(monitoring).ConfigureAwait(false))
            {
                // A failed monitoring call is tolerated, and CPU, RAM and network keep their
                // default values.
                if (monitoring.IsSuccessStatusCode)
                {
                    snapshot.Cpu = ReadString(monitoringBody, "hostCpu", "--");
                    snapshot.Ram = ReadString(monitoringBody, "hostRam", "--");
                    snapshot.Network = ReadString(monitoringBody, "network", "--");
                }
            }

            using var servers = await SendAsync(node, HttpMethod.Get, "/api/servers", cancellationToken).ConfigureAwait(false);
            if (!servers.IsSuccessStatusCode)
            {
                using var serversBody = await ReadJsonAsync(servers).ConfigureAwait(false);
                snapshot.Status = "Error";
                snapshot.LastError = DescribeFailure(node, servers.StatusCode, serversBody);
                return snapshot;
            }

            string json = await servers.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A reply that is not a server list throws JsonException, which the catch below
            // reports as a non-API reply.
            snapshot.Servers = JsonSerializer.Deserialize<List<FleetServerSnapshot>>(json, JsonOptions) ?? [];
            snapshot.ServerCount = snapshot.Servers.Count;
            snapshot.RunningServerCount = snapshot.Servers.Count(s => s.Status.Equals("Running", StringComparison.OrdinalIgnoreCase));
            snapshot.Online = true;
            snapshot.Status = "Online";
            // Online and LastSeenUtc are set only after all three calls succeeded.
            snapshot.LastSeenUtc = DateTimeOffset.UtcNow;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException
                                   && !cancellationToken.IsCancellationRequested)
        {
            // Forced back to Offline even when ping had already succeeded.
            snapshot.Status = "Offline";
            snapshot.LastError = DescribeException(node, ex);
        }

        return snapshot;
    }

    private FleetNodeSnapshot BuildLocalSnapshot()
    {
        var usage = _localUsage.GetSnapshot();
        // Local servers come straight from the repository. Player and usage figures are not
        // collected for them and show "--".
        var servers = _host.Repository.Servers.Select(server => new FleetServerSnapshot
        {
            Id = server.Id,
            Name = server.Name,
            GameId = server.GameId,
            GameName = _host.Profiles.Get(server.GameId)?.DisplayName ?? server.GameId,
            Status = server.Status.ToString(),
            PlayerCount = "--",
            CpuUsage = "--",
            RamUsage = "--",
            NetworkUsage = "--"
        }).ToList();
        // BaseUrl is filled only when the local API is on. RunningServerCount compares against
        // nameof(ServerStatus.Running), which is the text Status holds from ToString.
        return new FleetNodeSnapshot
        {
            NodeId = LocalNodeId,
            Name = "This computer",
            BaseUrl = _host.Settings.ApiEnabled ? LocalApiSecurityService.BuildBaseUrl(_host.Settings) : string.Empty,
            MachineName = Environment.MachineName,
            IsLocal = true,
            Enabled = true,
            Online = true,
            Status = "Online",
            Cpu = usage.CpuText,
            Ram = usage.RamText,
            Network = usage.NetworkText,
            Servers = servers,
            ServerCount = servers.Count,
            RunningServerCount = servers.Count(s => s.Status == nameof(ServerStatus.Running)),
            LastSeenUtc = DateTimeOffset.UtcNow
        };
    }

    private async Task<FleetOperationResult> RunLocalActionAsync(string serverId, string action, CancellationToken cancellationToken)
    {
        var server = _host.Repository.GetServer(serverId);
        if (server is null) return Fail("Server not found on this computer.");
        try
        {
            string? backupPath = null;
            switch (action)
            {
                case "start":
                    await _host.Operations.RunAsync(server, "Start", token => _host.Processes.StartAsync(server, token), cancellationToken);
                    break;
                case "stop":
                    await _host.Operations.RunAsync(server, "Stop", token => _host.Processes.StopAsync(server, token), cancellationToken);
                    break;
                case "restart":
                    await _host.Operations.RunAsync(server, "Restart", token => _host.RestartUpdates.RestartAsync(server, token), cancellationToken);
                    break;
                case "update":
                    // A missing profile throws InvalidOperationException, which the catch below
                    // turns into a failed result.
                    var profile = _host.Profiles.Get(server.GameId) ?? throw new InvalidOperationException("Game profile not found.");
                    await _host.Operations.RunAsync(server, "Install / Update", token => _host.GameInstaller.InstallOrUpdateAsync(server, profile, true, token), cancellationToken);
                    break;
                case "backup":
                    // The lambda sets backupPath as a side effect so that the path can be reported
                    // after RunAsync returns.
                    await _host.Operations.RunAsync(server, "Backup", async token => backupPath = await _host.Backups.CreateBackupAsync(server, token), cancellationToken);
                    break;
            }

            // The status is read after the action has finished.
            return new FleetOperationResult
            {
                Success = true,
                Message = action == "backup"
                    ? $"Backup created: {backupPath}"
                    : $"{Capitalize(action)} done on this computer. Server status: {server.Status}."
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation becomes a failed result carrying the exception
            // message. Cancellation propagates to the caller.
            return Fail(ex.Message);
        }
    }

    private async Task<HttpResponseMessage> SendAsync(FleetNodeDefinition node, HttpMethod method, string path, CancellationToken cancellationToken)
    {
        // Checked on every request, so a node loaded from the file is held to the same rule as one
        // saved through SaveNode.
        EnsureTransportAllowed(node);
        // Thrown as InvalidOperationException so that the callers' catch filters turn it into a
        // readable failure.
        if (!SecretProtectionService.TryUnprotectFromStorage(node.ProtectedApiToken, out string token))
            throw new InvalidOperationException("No API token is saved for this fleet computer (or it cannot be decrypted for this user). Edit the node and enter its token.");

        using var request = new HttpRequestMessage(method, node.BaseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (method == HttpMethod.Post) request.Content = new StringContent(string.Empty);
        // The response is returned undisposed, and every caller wraps it in using.
        return await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private static void EnsureTransportAllowed(FleetNodeDefinition node)
    {
        if (!Uri.TryCreate(node.BaseUrl, UriKind.Absolute, out Uri? uri))
            throw new InvalidOperationException("The fleet computer's address is not a valid URL.");
        if (uri.Scheme == Uri.UriSchemeHttp && !node.AllowInsecureHttp && !uri.IsLoopback)
            throw new InvalidOperationException("Plain HTTP would send that computer's API token unencrypted. Use https:// or allow insecure HTTP for this node.");
    }

    private static async Task<JsonDocument?> ReadJsonAsync(HttpResponseMessage response)
    {
        try
        {
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Returns null for an empty body or one that is not JSON. The caller disposes a
            // non-null document.
            return string.IsNullOrWhiteSpace(text) ? null : JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string ReadString(JsonDocument? document, string name, string fallback = "")
    {
        if (document?.RootElement.ValueKind != JsonValueKind.Object) return fallback;
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // Only top-level properties are searched, ignoring case. A value that is not a string
            // comes back as its JSON text, so the number 3 becomes "3".
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() ?? fallback : property.Value.ToString();
        }

        return fallback;
    }

    private static string DescribeFailure(FleetNodeDefinition node, HttpStatusCode status, JsonDocument? body)
    {
        string error = ReadString(body, "error");
        // Example: 409 with operationName Backup gives "The server on X is busy with: Backup.";
        // 500 with error "disk full" gives "X answered HTTP 500: disk full."
        return status switch
        {
            HttpStatusCode.Unauthorized => $"{node.Name} refused the API token (401 Unauthorized). Check the token in that computer's Remote API settings.",
            HttpStatusCode.Conflict => $"The server on {node.Name} is busy" + (ReadString(body, "operationName") is { Length: > 0 } op ? $" with: {op}." : "."),
            HttpStatusCode.NotFound => $"{node.Name} answered 404: {(error.Length > 0 ? error : "not found")}.",
            _ => $"{node.Name} answered HTTP {(int)status}" + (error.Length > 0 ? $": {error}." : ".")
        };
    }

    /// <summary>
    /// GetBaseException gives the innermost cause, such as a socket error.
    /// InvalidOperationException keeps its own text, such as the missing-token or plain-HTTP
    /// message.
    /// </summary>
    private static string DescribeException(FleetNodeDefinition node, Exception ex) => ex switch
    {
        TaskCanceledException => $"{node.Name} ({node.BaseUrl}) did not answer in time.",
        HttpRequestException => $"Cannot reach {node.Name} ({node.BaseUrl}): {ex.GetBaseException().Message}",
        JsonException => $"{node.Name} sent an answer that is not a ValnoVik Local API reply.",
        _ => ex.Message
    };

    private static FleetOperationResult Fail(string message) => new() { Success = false, Message = message };

    /// <summary>
    /// Turns restart into Restart. An empty string is returned unchanged.
    /// </summary>
    private static string Capitalize(string value) => value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];

    /// <summary>
    /// Must be called with _gate held. A missing file means an empty fleet, and unreadable JSON is
    /// logged as a warning and also treated as empty.
    /// </summary>
    private List<FleetNodeDefinition> LoadNoLock()
    {
        string path = _host.Paths.FleetNodesFile;
        if (!File.Exists(path)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<FleetNodeDefinition>>(File.ReadAllText(path), JsonOptions) ?? [];
        }
        catch (JsonException ex)
        {
            _host.Events.Add("system", "Fleet Center", "fleet-nodes.json could not be read: " + ex.Message, "Warning");
            return [];
        }
    }

    private void SaveNoLock(List<FleetNodeDefinition> nodes)
    {
        string path = _host.Paths.FleetNodesFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".tmp";
        // Must be called with _gate held. The text is written to a .tmp file that is then moved
        // over the real file, so a failed write leaves the previous file intact.
        File.WriteAllText(temp, JsonSerializer.Serialize(nodes, JsonOptions));
        File.Move(temp, path, true);
    }

    public void Dispose()
    {
        // A second call returns at once.
        if (_disposed) return;
        _disposed = true;
        // Signals every linked token used by running refreshes and actions, then releases the
        // client and the token source.
        _disposing.Cancel();
        _http.Dispose();
        _disposing.Dispose();
    }
}
