/*
 * Lists the kinds of alert events, covering server lifecycle, preflight, backup, recovery,
 * snapshot, workshop, scheduled-task, maintenance, resource and update outcomes. Members take
 * integer values from zero in declaration order, so inserting one mid-list shifts every later
 * value.
 */
namespace ValnoVik.Models;

public enum AlertEventType
{
    ServerStarted,
    ServerStopped,
    ServerRestarted,
    ServerStartFailed,
    ServerStopFailed,
    PreflightPassed,
    PreflightFailed,
    BackupCreated,
    BackupFailed,
    BackupValidated,
    RecoveryCompleted,
    RecoveryFailed,
    ConfigSnapshotCreated,
    ConfigSnapshotRestoreFailed,
    WorkshopUpdateStarted,
    WorkshopUpdateCompleted,
    WorkshopUpdateFailed,
    ScheduledTaskStarted,
    ScheduledTaskCompleted,
    ScheduledTaskFailed,
    MaintenanceScheduled,
    MaintenanceStarted,
    MaintenanceCompleted,
    MaintenanceFailed,
    MaintenanceCancelled,
    MaintenancePostponed,
    ResourceWarning,
    ResourceCritical,
    Generic,
    CommandFailed,
    ServerCrashed,
    UpdateSucceeded,
    UpdateFailed,
    ResourceThresholdExceeded,
    ResourceThresholdNormal
}
