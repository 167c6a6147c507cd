/*
 * Severity of a game profile validation finding: info, warning or error.
 */
using ValnoVik.Models;

namespace ValnoVik.Services;

public enum GameProfileValidationSeverity
{
    Info,
    Warning,
    Error
}
