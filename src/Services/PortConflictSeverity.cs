/*
 * Severity of a detected port conflict: info, warning or error.
 */
using System.Net.NetworkInformation;
using ValnoVik.Models;

namespace ValnoVik.Services;

public enum PortConflictSeverity
{
    Info,
    Warning,
    Error
}
