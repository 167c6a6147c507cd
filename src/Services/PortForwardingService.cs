/*
 * Opens, renews and removes router port forwards for game servers, and checks whether those ports
 * can be reached from outside. For each server, GetRequests turns its configured ports into one
 * request per protocol and port. MapAsync tries UPnP through the Windows COM NAT component first
 * and falls back to NAT-PMP on the gateway, keeping only the successful mappings in a per-server
 * table. That table is shared with UnmapAsync, the 30-minute NAT-PMP renewal timer and Dispose,
 * which clears each server's mappings in turn. Each outcome is written to the server's
 * PortForwarding status, raises StatusChanged and is logged to the host's event list.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class PortForwardingService : IDisposable
{
    public event EventHandler<string>? StatusChanged;
    private const string Description = "ValnoVik";
    private const int NatPmpPort = 5351;
    /// <summary>
    /// Lease asked of the router, two hours. The timer renews every 30 minutes, so a lease is
    /// refreshed well before it runs out.
    /// </summary>
    private const uint NatPmpLifetimeSeconds = 7200;

    private readonly AppHost _host;
    /// <summary>
    /// Keyed by server id, ignoring case, and holding only mappings that succeeded. It is replaced
    /// whole by MapAsync, removed by UnmapAsync and only read by the renewal timer.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<PortMappingResult>> _active = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Threading.Timer _renewTimer;
    /// <summary>
    /// Used as a 0/1 flag through Interlocked and Volatile, so Dispose runs once and a late timer
    /// tick can see that the service is gone.
    /// </summary>
    private int _disposed;

    public bool UnmapOnDispose { get; set; } = true;

    public PortForwardingService(AppHost host)
    {
        _host = host;
        // The first tick comes 30 minutes after construction, not at once. The returned task is
        // discarded, so renewal runs fire-and-forget on a pool thread.
        _renewTimer = new System.Threading.Timer(_ => _ = RenewNatPmpAsync(), null,
            TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(30));
    }

    public IReadOnlyList<PortMappingResult> GetActiveMappings(string serverId)
    {
        // Returns a copy, so callers cannot change the stored list; an unknown id gives an empty
        // list.
        return _active.TryGetValue(serverId, out var mappings)
            ? mappings.ToList()
            : new List<PortMappingResult>();
    }

    /// <summary>
    /// Builds one request per distinct protocol:port pair. Example: gamePort 27015 with profile
    /// protocol "Both" and queryPort 27015 with "UDP" gives UDP 27015 and TCP 27015, then the query
    /// port's UDP:27015 is already in seen and is skipped, so two requests remain.
    /// </summary>
    public List<PortMappingRequest> GetRequests(ServerInstance server)
    {
        var profile = _host.Profiles.Get(server.GameId);
        var requests = new List<PortMappingRequest>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, port) in server.Ports)
        {
            // Zero, negative and out-of-range ports are dropped silently rather than sent to the
            // router.
            if (port is <= 0 or > 65535)
            {
                continue;
            }
            // The RCON port is forwarded only when the server setting PortForward.Rcon is "true",
            // ignoring case. A missing setting means it is not forwarded.
            if (key.Equals("rconPort", StringComparison.OrdinalIgnoreCase) &&
                (!server.Settings.TryGetValue("PortForward.Rcon", out var flag) ||
                 !flag.Equals("true", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            var definition = profile?.DefaultPorts.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            // Ports with no profile definition, or a definition without a protocol, default to UDP
            // and take the port key as their display name.
            var protocolText = definition?.Protocol ?? "UDP";
            var name = string.IsNullOrWhiteSpace(definition?.Name) ? key : definition.Name;
            foreach (var protocol in ExpandProtocols(protocolText))
            {
                if (seen.Add($"{protocol}:{port}"))
                {
                    requests.Add(new PortMappingRequest(name, port, protocol));
                }
            }
        }
        return requests;
    }

    /// <summary>
    /// Reads a free-form protocol text. "TCP" gives only TCP; "UDP/TCP" or "Both" gives UDP then
    /// TCP; empty, null or unrecognised text gives UDP, because tcp is false and the !tcp branch
    /// fires.
    /// </summary>
    private static IEnumerable<string> ExpandProtocols(string text)
    {
        var normalized = (text ?? "").ToUpperInvariant();
        var tcp = normalized.Contains("TCP") || normalized.Contains("BOTH");
        if (normalized.Contains("UDP") || normalized.Contains("BOTH") || !tcp)
        {
            yield return "UDP";
        }
        if (tcp)
        {
            yield return "TCP";
        }
    }

    public async Task<IReadOnlyList<PortMappingResult>> MapAsync(
        ServerInstance server,
        CancellationToken cancellationToken = default)
    {
        // With no usable ports, or no IPv4 interface that has a gateway, the status is set and an
        // empty list is returned. The active table is left untouched in both cases.
        var requests = GetRequests(server);
        if (requests.Count == 0)
        {
            SetStatus(server, "No ports configured for this server.");
            return Array.Empty<PortMappingResult>();
        }
        var (localIp, gateway) = GetLocalAndGateway();
        if (localIp == null)
        {
            SetStatus(server, "Port forwarding failed: no active IPv4 network interface with a gateway.");
            return Array.Empty<PortMappingResult>();
        }
        var results = new List<PortMappingResult>();
        foreach (var request in requests)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The UPnP COM calls are blocking, so they run on the thread pool. Cancellation is
            // checked only between requests, not inside a COM call.
            var result = await Task.Run(() => TryUpnpAdd(request, localIp), cancellationToken);
            // NAT-PMP is tried only after UPnP fails and a gateway is known. When both fail, the
            // two error messages are joined so the status shows why each method failed.
            if (!result.Success && gateway != null)
            {
                var pmp = await TryNatPmpAsync(gateway, request, NatPmpLifetimeSeconds, cancellationToken);
                if (!pmp.Success)
                {
                    result = result with { Message = $"{result.Message}; {pmp.Message}" };
                }
                else
                {
                    result = pmp;
                }
            }
            results.Add(result);
        }
        var active = results.Where(r => r.Success).ToList();
        // Overwrites any earlier list for this server with only the successes. Mappings from an
        // earlier call that are missing from this list are no longer tracked for renewal or
        // removal.
        _active[server.Id] = active;
        var okCount = results.Count(r => r.Success);
        // All successes give, for example, "Mapped 2 port(s) via UPnP: UDP 27015, TCP 27015".
        // Otherwise the line names only the failures, each as protocol, port and message.
        var statusLine = okCount == results.Count
            ? $"Mapped {okCount} port(s) via {string.Join("/", results.Select(r => r.Method).Distinct())}: {Describe(results)}"
            : $"Mapped {okCount} of {results.Count} port(s). {string.Join(" | ", results.Where(r => !r.Success).Select(r => $"{r.Request.Protocol} {r.Request.Port}: {r.Message}"))}";
        SetStatus(server, statusLine);
        _host.Events.Add(server.Id, "Port Forwarding", statusLine, okCount == results.Count ? "Info" : "Warning");
        return results;
    }

    public async Task UnmapAsync(string serverId, CancellationToken cancellationToken = default)
    {
        // Taking the entry out first means a second concurrent call finds nothing and returns. The
        // entry is gone even when removal on the router later fails.
        if (!_active.TryRemove(serverId, out var mappings) || mappings.Count == 0)
        {
            return;
        }
        var gateway = GetLocalAndGateway().Gateway;
        var removed = 0;
        foreach (var mapping in mappings)
        {
            try
            {
                // Each mapping is removed with the method that created it. A NAT-PMP delete is the
                // same request with lifetime 0, and it counts as failed when no gateway is found
                // now.
                var ok = mapping.Method == "NAT-PMP"
                    ? gateway != null && (await TryNatPmpAsync(gateway, mapping.Request, 0, cancellationToken)).Success
                    : await Task.Run(() => TryUpnpRemove(mapping.Request), cancellationToken);
                if (ok)
                {
                    removed++;
                }
            }
            catch
            {
            }
        }
        // The server may no longer exist in the repository. Then only the event is logged, since
        // there is no instance to hold a status.
        var server = _host.Repository.GetServer(serverId);
        var statusLine = $"Removed {removed} of {mappings.Count} router port mapping(s).";
        if (server != null)
        {
            SetStatus(server, statusLine);
        }
        _host.Events.Add(serverId, "Port Forwarding", statusLine, removed == mappings.Count ? "Info" : "Warning");
    }

    private static string Describe(IEnumerable<PortMappingResult> results)
    {
        return string.Join(", ", results.Select(r => $"{r.Request.Protocol} {r.Request.Port}"));
    }

    private void SetStatus(ServerInstance server, string status)
    {
        // Creates the settings object on first use, so callers need not set it up beforehand.
        server.PortForwarding ??= new PortForwardingSettings();
        server.PortForwarding.LastStatus = status;
        server.PortForwarding.LastStatusUtc = DateTimeOffset.UtcNow;
        StatusChanged?.Invoke(this, server.Id);
    }

    private static PortMappingResult TryUpnpAdd(PortMappingRequest request, IPAddress localIp)
    {
        try
        {
            var collection = GetUpnpCollection(out var error);
            if (collection == null)
            {
                return new PortMappingResult(request, false, "UPnP", error);
            }
            // The COM collection is late-bound, so members are resolved at run time and any COM
            // error surfaces as an exception caught below.
            dynamic c = collection;
            try
            {
                // Clears any entry that already exists for this external port and protocol before
                // adding. A failure here, such as no entry being present, is ignored.
                c.Remove(request.Port, request.Protocol);
            }
            catch
            {
            }
            // Arguments are external port, protocol, internal port, internal client address,
            // enabled and description. The same port number is used on both sides.
            var created = c.Add(request.Port, request.Protocol, request.Port, localIp.ToString(), true, Description + " - " + request.Name);
            return created == null
                ? new PortMappingResult(request, false, "UPnP", "Router rejected the mapping.")
                : new PortMappingResult(request, true, "UPnP", "OK");
        }
        catch (Exception ex)
        {
            return new PortMappingResult(request, false, "UPnP", "UPnP error: " + ex.Message);
        }
    }

    private static bool TryUpnpRemove(PortMappingRequest request)
    {
        try
        {
            var collection = GetUpnpCollection(out _);
            if (collection == null)
            {
                return false;
            }
            dynamic c = collection;
            c.Remove(request.Port, request.Protocol);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null with a reason in error when the Windows component is missing or no UPnP device
    /// was found. When a collection is returned, error stays empty.
    /// </summary>
    private static object? GetUpnpCollection(out string error)
    {
        error = "";
        var type = Type.GetTypeFromProgID("HNetCfg.NATUPnP");
        if (type == null)
        {
            error = "Windows UPnP NAT component is not available.";
            return null;
        }
        var nat = Activator.CreateInstance(type);
        var collection = nat == null ? null : ((dynamic)nat).StaticPortMappingCollection;
        if (collection == null)
        {
            error = "No UPnP router found (UPnP disabled on the router, or Network Discovery is off).";
        }
        return collection;
    }

    private static async Task<PortMappingResult> TryNatPmpAsync(
        IPAddress gateway,
        PortMappingRequest request,
        uint lifetime,
        CancellationToken cancellationToken)
    {
        // NAT-PMP opcode 1 maps UDP and 2 maps TCP. A reply carries the request opcode plus 128.
        var opcode = request.Protocol == "TCP"
            ? (byte)2
            : (byte)1;
        // Request layout: version 0, opcode, two reserved zero bytes, internal port, suggested
        // external port, then lifetime in seconds. All fields are big-endian.
        var packet = new byte[12];
        packet[0] = 0;
        packet[1] = opcode;
        WriteUInt16(packet, 4, (ushort)request.Port);
        // On delete (lifetime 0) the suggested external port is also 0. On add it asks for the
        // same port number.
        WriteUInt16(packet, 6, lifetime == 0 ? (ushort)0 : (ushort)request.Port);
        WriteUInt32(packet, 8, lifetime);
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            var endpoint = new IPEndPoint(gateway, NatPmpPort);
            var timeoutMs = 250;
            // Up to four sends with waits of 250, 500, 1000 and 2000 ms, about 3.75 s in all.
            // Short or mismatched replies move on to the next send without waiting longer.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                await udp.SendAsync(packet, packet.Length, endpoint);
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(timeoutMs);
                try
                {
                    var response = await udp.ReceiveAsync(cts.Token);
                    var data = response.Buffer;
                    // Replies under 16 bytes, or for another opcode, are ignored. In a valid
                    // reply, bytes 2-3 hold the result code and bytes 10-11 the external port
                    // granted.
                    if (data.Length < 16 || data[1] != opcode + 128)
                    {
                        continue;
                    }
                    var resultCode = (ushort)((data[2] << 8) | data[3]);
                    var mappedPort = (data[10] << 8) | data[11];
                    if (resultCode != 0)
                    {
                        return new PortMappingResult(request, false, "NAT-PMP", $"NAT-PMP result code {resultCode}.");
                    }
                    // The router may grant a different external port than asked. That counts as
                    // failure, because players would connect to the configured port.
                    if (lifetime != 0 && mappedPort != request.Port)
                    {
                        return new PortMappingResult(request, false, "NAT-PMP", $"Router assigned external port {mappedPort} instead of {request.Port}.");
                    }
                    return new PortMappingResult(request, true, "NAT-PMP", "OK");
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    timeoutMs *= 2;
                }
            }
            return new PortMappingResult(request, false, "NAT-PMP", "No NAT-PMP response from the router.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new PortMappingResult(request, false, "NAT-PMP", "NAT-PMP error: " + ex.Message);
        }
    }

    /// <summary>
    /// Re-sends each tracked NAT-PMP mapping with the full lifetime, working from a snapshot of the
    /// table. Results are ignored, so a failed renewal leaves the entry tracked and it is tried
    /// again on the next tick.
    /// </summary>
    private async Task RenewNatPmpAsync()
    {
        if (Volatile.Read(ref _disposed) == 1)
        {
            return;
        }
        var gateway = GetLocalAndGateway().Gateway;
        if (gateway == null)
        {
            return;
        }
        foreach (var (_, mappings) in _active.ToArray())
        {
            foreach (var mapping in mappings.Where(m => m.Method == "NAT-PMP"))
            {
                try
                {
                    await TryNatPmpAsync(gateway, mapping.Request, NatPmpLifetimeSeconds, CancellationToken.None);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Big-endian write. Example: 27015 is 0x6987, which gives bytes 0x69, 0x87.
    /// </summary>
    private static void WriteUInt16(byte[] buffer, int offset, ushort value)
    {
        buffer[offset] = (byte)(value >> 8);
        buffer[offset + 1] = (byte)value;
    }

    private static void WriteUInt32(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    public static (IPAddress? LocalIp, IPAddress? Gateway) GetLocalAndGateway()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                     n.OperationalStatus == OperationalStatus.Up &&
                     n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                     n.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
        {
            var properties = nic.GetIPProperties();
            var gateway = properties.GatewayAddresses.Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            if (gateway == null)
            {
                continue;
            }
            var local = properties.UnicastAddresses.Select(u => u.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (local != null)
            {
                return (local, gateway);
            }
        }
        return (null, null);
    }

    public async Task<ReachabilityResult> CheckReachabilityAsync(
        ServerInstance server,
        CancellationToken cancellationToken = default)
    {
        var lines = new List<string>();
        string publicIp;
        try
        {
            // The public IP comes from an external lookup. A reply that is not an IP address is
            // turned into an exception so it ends up in the same failure result.
            publicIp = (await SharedHttp.Api.GetStringAsync("https://api.ipify.org", cancellationToken)).Trim();
            if (!IPAddress.TryParse(publicIp, out _))
            {
                throw new InvalidOperationException("Unexpected response.");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ReachabilityResult("", new[] { "Could not determine the public IP address (api.ipify.org): " + ex.Message });
        }
        lines.Add("Public IP: " + publicIp);
        // A public IP in a private or CGNAT range means another NAT sits between the router and
        // the internet.
        if (GetLocalAndGateway().LocalIp != null && IsCarrierGradeOrPrivate(publicIp))
        {
            lines.Add("Warning: the public IP is in a private/CGNAT range. Port forwarding cannot work behind carrier-grade NAT.");
        }
        var requests = GetRequests(server);
        // Split by protocol with duplicates removed, because one port can appear once per
        // protocol.
        var tcpPorts = requests.Where(r => r.Protocol == "TCP").Select(r => r.Port).Distinct().ToList();
        var udpPorts = requests.Where(r => r.Protocol == "UDP").Select(r => r.Port).Distinct().ToList();
        if (tcpPorts.Count > 0)
        {
            try
            {
                var payload = JsonSerializer.Serialize(new { ip = publicIp, ports = tcpPorts });
                using var content = new System.Net.Http.StringContent(payload, System.Text.Encoding.UTF8, "application/json");
                using var response = await SharedHttp.Api.PostAsync("https://portchecker.io/api/v1/query", content, cancellationToken);
                // The body is read before the status check. A non-success status still throws and
                // is reported as a failed TCP check.
                var text = await response.Content.ReadAsStringAsync(cancellationToken);
                response.EnsureSuccessStatusCode();
                using var doc = JsonDocument.Parse(text);
                // Expects a "check" array of port/status objects. A different shape throws and is
                // reported the same way as a network error.
                foreach (var item in doc.RootElement.GetProperty("check").EnumerateArray())
                {
                    var port = item.GetProperty("port").GetInt32();
                    var open = item.GetProperty("status").GetBoolean();
                    lines.Add($"TCP {port}: {(open ? "OPEN - reachable from the internet" : "CLOSED - not reachable (server not listening, firewall, or no forward)")}");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lines.Add("TCP check failed (portchecker.io): " + ex.Message);
            }
        }
        if (udpPorts.Count > 0)
        {
            var profile = _host.Profiles.Get(server.GameId);
            var listedOnSteam = false;
            // The server-list lookup is done only for profiles with a Steam or Workshop app id;
            // the other profiles skip straight to the generic UDP note.
            if (profile is { SteamAppId: > 0 } or { WorkshopAppId: > 0 })
            {
                try
                {
                    var url = "https://api.steampowered.com/ISteamApps/GetServersAtAddress/v1/?addr=" + Uri.EscapeDataString(publicIp);
                    using var doc = JsonDocument.Parse(
                        await SharedHttp.Api.GetStringAsync(url, cancellationToken));
                    if (doc.RootElement.GetProperty("response").TryGetProperty("servers", out var items))
                    {
                        foreach (var item in items.EnumerateArray())
                        {
                            var gamePort = item.TryGetProperty("gameport", out var p) ? p.GetInt32() : 0;
                            var addr = item.TryGetProperty("addr", out var a) ? a.GetString() ?? "" : "";
                            // A listing matches when its gameport is one of the UDP ports, or when
                            // its addr ends in ":port". Example: addr "x:27015" matches a
                            // configured UDP port of 27015.
                            if (udpPorts.Contains(gamePort) ||
                                udpPorts.Any(p => addr.EndsWith(":" + p, StringComparison.Ordinal)))
                            {
                                listedOnSteam = true;
                                lines.Add($"UDP {gamePort}: listed on the Steam master server at {addr} (players can find it).");
                            }
                        }
                    }
                    if (!listedOnSteam)
                    {
                        lines.Add("Steam master server: no server from this IP on the configured ports is listed yet (it can take a few minutes after start, and only works while the server is running).");
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    lines.Add("Steam master check failed: " + ex.Message);
                }
            }
            // When no listing was found, including when the lookup failed or was skipped, the UDP
            // ports are marked as not checkable from outside.
            if (!listedOnSteam)
            {
                lines.Add("UDP " + string.Join(", ", udpPorts) + ": cannot be verified from outside without a relay (UDP has no handshake). Ask a friend to connect, or check the router's UPnP table.");
            }
        }
        return new ReachabilityResult(publicIp, lines);
    }

    private static bool IsCarrierGradeOrPrivate(string ip)
    {
        if (!IPAddress.TryParse(ip, out var address) || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }
        var b = address.GetAddressBytes();
        if (b[0] == 10) return true;
        if (b[0] == 172 && b[1] is >= 16 and <= 31) return true;
        if (b[0] == 192 && b[1] == 168) return true;
        if (b[0] == 100 && b[1] is >= 64 and <= 127) return true; // CGNAT 100.64.0.0/10
        return false;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }
        // The timer is stopped before unmapping, so a renewal tick cannot re-send NAT-PMP leases
        // for mappings being removed.
        _renewTimer.Dispose();
        if (UnmapOnDispose)
        {
            foreach (var serverId in _active.Keys.ToList())
            {
                try
                {
                    // Blocks for up to 5 seconds per server. A slower removal keeps running in the
                    // background, and its errors are swallowed.
                    UnmapAsync(serverId).Wait(TimeSpan.FromSeconds(5));
                }
                catch
                {
                }
            }
        }
    }
}
