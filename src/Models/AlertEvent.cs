/*
 * Plain data classes for alert records and alert settings, plus the application's default folders
 * and its launch and confirmation options. Every property has a default, so a freshly constructed
 * instance is usable before any values are assigned to it.
 */
namespace ValnoVik.Models;

public sealed class AlertEvent
{
    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens, so each new event starts with a distinct id
    /// that has no separators.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public AlertEventType Type { get; set; } = AlertEventType.Generic;
    public AlertSeverity Severity { get; set; }
    public string ServerId { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string Details { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Converts the UTC timestamp to the machine's local zone and formats it on a 24-hour clock, so
    /// an afternoon alert shows an hour between 13 and 23 and no AM/PM marker.
    /// </summary>
    public string DisplayCreated => CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
}

public sealed class AlertSettings
{
    public bool Enabled { get; set; } = true;
    public bool DiscordEnabled { get; set; }
    public bool DiscordServerStatusEnabled { get; set; }
    public bool DiscordEventAlertsEnabled { get; set; }
    public string DiscordWebhookUrl { get; set; } = "";
    public int DiscordServerStatusIntervalMinutes { get; set; } = 60;
    public bool DiscordNotifyScheduledTaskRun { get; set; }
    public List<string> DiscordAdditionalWebhookUrls { get; set; } = new();
    public bool DiscordNotifyCrash { get; set; } = true;
    public bool DiscordNotifyUnexpectedStop { get; set; } = true;
    public bool DiscordNotifyRestart { get; set; } = true;
    public bool DiscordNotifyScheduledTaskFail { get; set; } = true;
    public bool DiscordNotifyUpdateApplied { get; set; } = true;
    /// <summary>
    /// Off by default, but the threshold keeps its default of 10 players even while this switch is
    /// off.
    /// </summary>
    public bool DiscordNotifyPlayerThreshold { get; set; }
    public int DiscordPlayerThreshold { get; set; } = 10;
    public bool DiscordNotifyWipe { get; set; } = true;
    public bool DiscordNotifyStartStop { get; set; }
    public bool GenericWebhookEnabled { get; set; }
    public string GenericWebhookUrl { get; set; } = "";
    public bool TelegramEnabled { get; set; }
    public string TelegramBotToken { get; set; } = "";
    public string TelegramChatId { get; set; } = "";
    public bool NtfyEnabled { get; set; }
    /// <summary>
    /// The server URL defaults to the public ntfy service, while the topic stays empty until it is
    /// assigned.
    /// </summary>
    public string NtfyServerUrl { get; set; } = "https://ntfy.sh";
    public string NtfyTopic { get; set; } = "";
    public string NtfyAccessToken { get; set; } = "";
    public bool EmailEnabled { get; set; }
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public bool SmtpUseSsl { get; set; } = true;
    public string SmtpUsername { get; set; } = "";
    public string SmtpPassword { get; set; } = "";
    public string EmailFrom { get; set; } = "";
    public string EmailTo { get; set; } = "";
    /// <summary>
    /// All four Send flags start true.
    /// </summary>
    public bool SendInfo { get; set; } = true;
    public bool SendSuccess { get; set; } = true;
    public bool SendWarnings { get; set; } = true;
    public bool SendCritical { get; set; } = true;
}

public sealed class AppControlCenterSettings
{
    public string SteamCmdPath { get; set; } = "";
    /// <summary>
    /// Computed when the object is constructed, by the static helper on AppSettings.
    /// </summary>
    public string DefaultServersFolder { get; set; } = AppSettings.GetRecommendedServerRoot();
    /// <summary>
    /// Both default folders are built from the current user's Documents and Desktop special folders
    /// when the object is created.
    /// </summary>
    public string DefaultBackupFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElsatiaServerBackups");
    public string DefaultExportFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "ValnoVikExports");
    public bool StartResourceAlertsOnLaunch { get; set; } = true;
    public bool StartScheduledTasksOnLaunch { get; set; } = true;
    public bool ConfirmStartStopActions { get; set; } = true;
    public bool ConfirmDangerousActions { get; set; } = true;
    /// <summary>
    /// Defaults to construction time, and DisplayLastSaved renders it in local time in the same
    /// format as alert timestamps.
    /// </summary>
    public DateTimeOffset LastSavedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string DisplayLastSaved => LastSavedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
}
