/*
 * Holds the saved progress of a first-run setup wizard: done or skipped flags, the current step,
 * flags for each configured area, and the default paths and behaviour switches chosen during
 * setup. Its only logic formats the completion time for display.
 */
namespace ValnoVik.Models;

public sealed class FirstRunSetupState
{
    public bool Completed { get; set; }
    public bool Skipped { get; set; }
    public int CurrentStep { get; set; }

    public DateTimeOffset? LastSavedUtc { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }

    public bool EnableDiscordAlerts { get; set; }
    public bool EnableLocalApi { get; set; }
    public bool ConnectCloudRelay { get; set; }
    public bool ControlCenterConfigured { get; set; }
    public bool OwnerUserCreated { get; set; }
    public bool AlertsConfigured { get; set; }
    public bool CloudConfigured { get; set; }
    public bool FirstServerAdded { get; set; }
    public bool ReadinessPassed { get; set; }

    /// <summary>
    /// Shows the completion time in the local time zone, or "-" when no completion time is
    /// recorded.
    /// </summary>
    public string DisplayCompleted => CompletedUtc.HasValue
        ? CompletedUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
        : "-";

    public string CompletedAppVersion { get; set; } = string.Empty;

    public string SteamCmdPath { get; set; } = string.Empty;
    public string DefaultServersPath { get; set; } = string.Empty;
    public string DefaultBackupPath { get; set; } = string.Empty;
    public string DefaultExportPath { get; set; } = string.Empty;
    /// <summary>
    /// These behaviour switches start on, so a state created without saved values has them enabled.
    /// </summary>
    public bool EnableResourceAlerts { get; set; } = true;
    public bool StartResourceAlertsOnLaunch { get; set; } = true;
    public bool StartScheduledTasksOnLaunch { get; set; } = true;
    public bool ConfirmStartStopActions { get; set; } = true;
    public bool ConfirmDangerousActions { get; set; } = true;
}
