/*
 * Entry kinds for a server status timeline, covering lifecycle, update, backup, preflight, command
 * and error events.
 */
namespace ValnoVik.Models;

public enum ServerStatusTimelineType
{
    Info,
    StatusChanged,
    Starting,
    Started,
    Stopping,
    Stopped,
    Restarting,
    Restarted,
    Updating,
    Updated,
    BackupStarted,
    BackupCreated,
    PreflightPassed,
    PreflightFailed,
    CommandSent,
    CrashDetected,
    Error
}
