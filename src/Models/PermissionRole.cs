/*
 * User roles and individual app permissions. Members number from zero in declaration order, so
 * only appending new members keeps existing numeric values stable.
 */
namespace ValnoVik.Models;

public enum PermissionRole
{
    Owner,
    Admin,
    Moderator,
    Viewer
}

public enum AppPermission
{
    ViewDashboard,
    ViewServers,
    ViewLogs,
    ViewMetrics,
    StartServer,
    StopServer,
    RestartServer,
    SendConsoleCommand,
    EditServer,
    DeleteServer,
    InstallOrUpdateServer,
    ManageBackups,
    ManageConfigSnapshots,
    ManageWorkshopMods,
    ManageScheduledTasks,
    ManageAlerts,
    ManageResourceAlerts,
    ManageTemplates,
    ManageSettings,
    ManageUsers,
    AccessWebDashboard
}
