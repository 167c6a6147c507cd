using System;

namespace ValnoVik.Models;

/// <summary>
/// What an Elsatia Remote command is about: the other computer, and optionally a fleet node and
/// server. ConnectionRequestId and RequestedUtc are only needed for one-click connection tickets.
/// </summary>
public sealed class ElsatiaRemoteTargetContext
{
    public string TargetName { get; set; } = string.Empty;

    public string TargetDeviceId { get; set; } = string.Empty;

    public string FleetNodeId { get; set; } = string.Empty;

    public string ServerId { get; set; } = string.Empty;

    public string ServerName { get; set; } = string.Empty;

    public string BaseUrl { get; set; } = string.Empty;

    public string ConnectionRequestId { get; set; } = string.Empty;

    public DateTimeOffset? RequestedUtc { get; set; }
}
