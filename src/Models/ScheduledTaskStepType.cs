/*
 * Kinds of step a scheduled task can run, numbered from zero in declaration order, so
 * CreateConfigSnapshot is the default value.
 */
namespace ValnoVik.Models;

public enum ScheduledTaskStepType
{
    CreateConfigSnapshot,
    SendConsoleCommand,
    BroadcastRestartWarnings,
    WaitSeconds,
    StopServer,
    StartServer,
    RestartServer,
    UpdateServer,
    UpdateWorkshopMods,
    ApplyWorkshopInstallRules,
    RunPreflight,
    BroadcastMessage,
    SaveWorld,
    CreateBackup,
    CustomCommand,
    UpdateMods
}
