/*
 * Checks a candidate server's named ports and returns warnings and errors without changing
 * anything. ScanCandidate drops non-positive values and flags port numbers shared by several keys.
 * It then checks each remaining port's range, compares it with every other stored server's ports,
 * and probes this machine's live TCP/UDP tables. Each key's protocol comes from the game profile's
 * default ports and falls back to UDP.
 */
using System.Net.NetworkInformation;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class PortConflictScanResult
{
    public List<PortConflictIssue> Issues { get; set; } = new();
    /// <summary>
    /// Warnings alone also make this false, because any issue counts.
    /// </summary>
    public bool IsClean => Issues.Count == 0;
    public bool HasErrors => Issues.Any(issue => issue.Severity == PortConflictSeverity.Error);
    public bool HasWarnings => Issues.Any(issue => issue.Severity == PortConflictSeverity.Warning);
}

public sealed class PortConflictIssue
{
    public PortConflictSeverity Severity { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Protocol { get; set; } = "UDP";
    public int Port { get; set; }
    public int? SuggestedPort { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class PortConflictScannerService
{
    private readonly JsonRepository _repository;
    private readonly GameProfileService _profiles;

    public PortConflictScannerService(JsonRepository repository, GameProfileService profiles)
    {
        _repository = repository;
        _profiles = profiles;
    }

    public PortConflictScanResult ScanCandidate(string? serverId, string serverName, string gameId, IReadOnlyDictionary<string, int> ports)
    {
        var result = new PortConflictScanResult();

        // Keys are matched ignoring case. An unknown game id gives an empty map, so every port is
        // treated as UDP.
        var definitions = _profiles.Get(gameId)?.DefaultPorts.ToDictionary(port => port.Key, port => port, StringComparer.OrdinalIgnoreCase)
                          ?? new Dictionary<string, PortDefinition>(StringComparer.OrdinalIgnoreCase);

        // Zero and negative values are dropped here, so only values above 65535 can reach the
        // invalid-port error below.
        var normalizedPorts = ports
            .Where(pair => pair.Value > 0)
            .ToList();

        // Groups by number only, ignoring protocol. For example, game and query keys both set to
        // 27015 give one warning naming both keys.
        foreach (var duplicateGroup in normalizedPorts.GroupBy(pair => pair.Value))
        {
            if (duplicateGroup.Count() <= 1)
                continue;

            var labels = string.Join(", ", duplicateGroup.Select(pair => pair.Key));
            result.Issues.Add(new PortConflictIssue
            {
                Severity = PortConflictSeverity.Warning,
                Key = labels,
                Port = duplicateGroup.Key,
                Protocol = "Mixed",
                SuggestedPort = FindAvailablePort(duplicateGroup.Key + 1, "TCP"),
                Message = $"Multiple ports in this server use {duplicateGroup.Key}: {labels}. This can be valid for some games, but verify the profile."
            });
        }

        foreach (var (key, port) in normalizedPorts)
        {
            definitions.TryGetValue(key, out var definition);
            var protocol = string.IsNullOrWhiteSpace(definition?.Protocol) ? "UDP" : definition!.Protocol.Trim().ToUpperInvariant();

            if (port is < 1 or > 65535)
            {
                result.Issues.Add(new PortConflictIssue
                {
                    Severity = PortConflictSeverity.Error,
                    Key = key,
                    Protocol = protocol,
                    Port = port,
                    Message = $"{key} has invalid port {port}. Ports must be 1-65535."
                });
                continue;
            }

            foreach (var other in _repository.Servers)
            {
                // When serverId is given, that server's stored record is skipped so an existing
                // server doesn't clash with itself. A null or blank id is compared against every
                // server.
                if (!string.IsNullOrWhiteSpace(serverId) && string.Equals(other.Id, serverId, StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (var (otherKey, otherValue) in other.Ports)
                {
                    // Protocol is not compared, so a UDP port clashes with the same number used
                    // for TCP elsewhere.
                    if (otherValue != port)
                        continue;

                    // One error is added per matching entry, so a port used by two other servers
                    // gives two issues.
                    result.Issues.Add(new PortConflictIssue
                    {
                        Severity = PortConflictSeverity.Error,
                        Key = key,
                        Protocol = protocol,
                        Port = port,
                        SuggestedPort = FindAvailablePort(port + 1, protocol),
                        Message = $"{key} port {port} is already assigned to {other.Name} ({otherKey})."
                    });
                }
            }

            // This runs even after a stored conflict was found, so one key can get both an error
            // and a warning.
            if (IsPortInUse(port, protocol))
            {
                result.Issues.Add(new PortConflictIssue
                {
                    Severity = PortConflictSeverity.Warning,
                    Key = key,
                    Protocol = protocol,
                    Port = port,
                    SuggestedPort = FindAvailablePort(port + 1, protocol),
                    Message = $"{protocol} port {port} appears to already be in use on this machine."
                });
            }
        }

        return result;
    }

    /// <summary>
    /// "BOTH" checks both tables. Any protocol other than TCP, UDP or BOTH checks nothing and
    /// returns false.
    /// </summary>
    private static bool IsPortInUse(int port, string protocol)
    {
        try
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            if (protocol.Equals("TCP", StringComparison.OrdinalIgnoreCase) || protocol.Equals("BOTH", StringComparison.OrdinalIgnoreCase))
            {
                if (properties.GetActiveTcpListeners().Any(endpoint => endpoint.Port == port) ||
                    properties.GetActiveTcpConnections().Any(connection => connection.LocalEndPoint.Port == port))
                {
                    return true;
                }
            }

            if (protocol.Equals("UDP", StringComparison.OrdinalIgnoreCase) || protocol.Equals("BOTH", StringComparison.OrdinalIgnoreCase))
            {
                if (properties.GetActiveUdpListeners().Any(endpoint => endpoint.Port == port))
                    return true;
            }
        }
        catch
        {
            // Port scan warnings are advisory; an unreadable listener table counts as not in use.
        }

        return false;
    }

    private static int? FindAvailablePort(int startPort, string protocol)
    {
        // Start values below 1024 begin at 1024. A start of 65536 clamps to 65535, so only that
        // port is tried. Each candidate re-reads the OS tables.
        for (var candidate = Math.Clamp(startPort, 1024, 65535); candidate <= 65535; candidate++)
        {
            if (!IsPortInUse(candidate, protocol))
                return candidate;
        }

        // Reached only when every port from the start to 65535 appears in use.
        return null;
    }
}
