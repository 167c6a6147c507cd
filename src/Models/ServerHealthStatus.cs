/*
 * Health levels for a server; Unknown is zero, the default value.
 */
namespace ValnoVik.Models;

public enum ServerHealthStatus
{
    Unknown,
    Healthy,
    Warning,
    Critical,
    Offline
}
