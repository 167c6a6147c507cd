/*
 * Stores whether to map ports on start, and the last status with its time.
 */
using System;

namespace ValnoVik.Models;

public sealed class PortForwardingSettings
{
    public bool AutoMapOnStart { get; set; }

    public DateTimeOffset? LastStatusUtc { get; set; }

    public string LastStatus { get; set; } = "";
}
