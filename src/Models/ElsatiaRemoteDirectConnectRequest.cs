using System;

namespace ValnoVik.Models;

/// <summary>
/// Body of a one-click connect-ticket request from a Fleet client. A default RequestedUtc is
/// refused.
/// </summary>
public sealed class ElsatiaRemoteDirectConnectRequest
{
    public string ConnectionRequestId { get; set; } = string.Empty;

    public string RequesterDeviceId { get; set; } = string.Empty;

    public string RequesterName { get; set; } = string.Empty;

    public string FleetNodeId { get; set; } = string.Empty;

    public string ServerId { get; set; } = string.Empty;

    public string ServerName { get; set; } = string.Empty;

    public DateTimeOffset RequestedUtc { get; set; }
}
