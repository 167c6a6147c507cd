/*
 * Result of a game profile test, from NotRun through Skipped.
 */
namespace ValnoVik.Models;

public enum GameProfileTestStatus
{
    NotRun,
    Passed,
    Warning,
    Failed,
    Skipped
}
