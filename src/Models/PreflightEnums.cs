/*
 * Preflight check outcome and the severity attached to an issue.
 */
namespace ValnoVik.Models;

public enum PreflightCheckStatus
{
    Pass,
    Warning,
    Fail
}

public enum PreflightSeverity
{
    Info,
    Warning,
    Error
}
