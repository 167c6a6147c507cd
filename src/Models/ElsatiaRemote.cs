/*
 * Carries data exchanged with a remote-access component. A command describes a target and how to
 * connect to it. Its response returns an embedded status snapshot. A separate direct-connect
 * response holds a connection ticket and its expiry. The command and both responses each carry a
 * ConnectionRequestId string.
 */
using System;

namespace ValnoVik.Models;

public sealed class ElsatiaRemoteCommand
{
    /// <summary>
    /// A new command defaults to the "activate" type, with AutoConnect on and
    /// AutoApproveValidatedViewer off.
    /// </summary>
    public string Type { get; set; } = "activate";

    public string Source { get; set; } = "ValnoVik";

    public string AccessCode { get; set; } = string.Empty;

    public string TargetName { get; set; } = string.Empty;

    public string TargetDeviceId { get; set; } = string.Empty;

    public string FleetNodeId { get; set; } = string.Empty;

    public string ServerId { get; set; } = string.Empty;

    public string ServerName { get; set; } = string.Empty;

    public string BaseUrl { get; set; } = string.Empty;

    public bool AutoConnect { get; set; } = true;

    public bool AutoApproveValidatedViewer { get; set; }

    public DateTimeOffset? RequestedUtc { get; set; }

    public string ConnectionRequestId { get; set; } = string.Empty;
}

public sealed class ElsatiaRemoteCommandResponse
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    public string ConnectionTicket { get; set; } = string.Empty;

    public DateTimeOffset? ConnectionTicketExpiresUtc { get; set; }

    public string ConnectionRequestId { get; set; } = string.Empty;

    /// <summary>
    /// Initialized to an empty status object, so reading Status on a new response yields an object
    /// unless null is later assigned.
    /// </summary>
    public ElsatiaRemoteIntegrationStatus Status { get; set; } = new ElsatiaRemoteIntegrationStatus();
}

public sealed class ElsatiaRemoteIntegrationStatus
{
    public string Product { get; set; } = "Elsatia Remote";

    public string Version { get; set; } = string.Empty;

    public int ProcessId { get; set; }

    /// <summary>
    /// A new status reports "Not running", with a zero process id and every flag false until filled
    /// in.
    /// </summary>
    public string State { get; set; } = "Not running";

    public bool WindowVisible { get; set; }

    public bool Sharing { get; set; }

    public bool ViewerConnected { get; set; }

    public string TargetName { get; set; } = string.Empty;

    public string TargetDeviceId { get; set; } = string.Empty;

    public string FleetNodeId { get; set; } = string.Empty;

    public string ServerId { get; set; } = string.Empty;

    public string ServerName { get; set; } = string.Empty;

    public bool OneClickApprovalPending { get; set; }

    public DateTimeOffset? OneClickApprovalExpiresUtc { get; set; }

    /// <summary>
    /// Stamped with the current UTC time when the object is constructed, not when other fields
    /// change.
    /// </summary>
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class ElsatiaRemoteDirectConnectResponse
{
    public bool Ok { get; set; }

    public string Message { get; set; } = string.Empty;

    public string ConnectionTicket { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the ticket expiry on ElsatiaRemoteCommandResponse, this expiry is non-nullable and
    /// holds DateTimeOffset's default minimum value when unset.
    /// </summary>
    public DateTimeOffset ExpiresUtc { get; set; }

    public string HostName { get; set; } = string.Empty;

    public string ConnectionRequestId { get; set; } = string.Empty;
}
