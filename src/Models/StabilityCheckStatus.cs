/*
 * Stability check result levels; Healthy is zero, the default value.
 */
namespace ValnoVik.Models;

public enum StabilityCheckStatus
{
    Healthy,
    Info,
    Warning,
    Error
}
