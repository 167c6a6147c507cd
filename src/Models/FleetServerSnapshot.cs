namespace ValnoVik.Models;

/// <summary>
/// One server of a fleet node, as the node's Local API lists it under /api/servers; every value
/// is display text.
/// </summary>
public sealed class FleetServerSnapshot
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string GameId { get; set; } = string.Empty;
    public string GameName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string PlayerCount { get; set; } = string.Empty;
    public string CpuUsage { get; set; } = string.Empty;
    public string RamUsage { get; set; } = string.Empty;
    public string NetworkUsage { get; set; } = string.Empty;
}
