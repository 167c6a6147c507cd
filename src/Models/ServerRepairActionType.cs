/*
 * Repair actions for a server; Unknown, value zero, is the default.
 */
namespace ValnoVik.Models;

public enum ServerRepairActionType
{
    Unknown,
    ValidateServerFiles,
    RepairSteamCmd,
    CreateInstallFolder,
    ClearBusyState,
    RefreshStatus,
    CheckPorts,
    CreateBackupFolder
}
