/*
 * Alert severity levels, numbered zero to three from Info to Critical.
 */
namespace ValnoVik.Models;

public enum AlertSeverity
{
    Info,
    Success,
    Warning,
    Critical
}
