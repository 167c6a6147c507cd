/*
 * Describes a maintenance plan for one server and the record of each run. MaintenancePlan stores
 * the schedule and the options for a run (warnings, backup, updates, restart, rollback, player and
 * quiet-hour rules) plus its last and next run state. Normalize fills defaults and clamps numbers
 * into range, and the JsonIgnore display properties format the schedule and next run for display
 * without being serialized. MaintenanceHistoryEntry captures one run's start, stage, outcome,
 * backup path and rollback result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ValnoVik.Models;

public sealed class MaintenancePlan
{
    public string Id { get; set; }
    public string ServerId { get; set; }
    public string Name { get; set; }
    public bool Enabled { get; set; }
    public MaintenanceScheduleType ScheduleType { get; set; }
    public DateTimeOffset? OneTimeLocal { get; set; }
    public TimeSpan TimeOfDay { get; set; }
    public DayOfWeek DayOfWeek { get; set; }
    public int DayOfMonth { get; set; }

    public bool SendPlayerWarnings { get; set; }
    public List<int> WarningOffsetsMinutes { get; set; }
    public string WarningMessageTemplate { get; set; }
    public bool NotifyDiscord { get; set; }
    public bool CreateBackup { get; set; }
    public BackupScope BackupScope { get; set; }
    public bool UpdateServer { get; set; }
    public bool UpdateWorkshopMods { get; set; }
    public bool ApplyWorkshopInstallRules { get; set; }
    public bool UpdateSelectedMap { get; set; }
    public bool RestartAfterMaintenance { get; set; }
    public bool RollbackOnFailure { get; set; }
    public bool BlockWhenPlayersOnline { get; set; }
    public bool ForceWithPlayersOnline { get; set; }
    public int PlayerPostponeMinutes { get; set; }
    public bool QuietHoursEnabled { get; set; }
    public TimeSpan QuietHoursStart { get; set; }
    public TimeSpan QuietHoursEnd { get; set; }
    public int StartupRetryCount { get; set; }
    public int HealthCheckDelaySeconds { get; set; }

    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
    public DateTimeOffset? LastRunUtc { get; set; }
    public DateTimeOffset? NextRunUtc { get; set; }
    public MaintenanceRunStatus LastStatus { get; set; }
    public string LastMessage { get; set; }
    public bool IsRunning { get; set; }

    [JsonIgnore]
    public string DisplaySchedule
    {
        get
        {
            // Each schedule type reads only its own fields: Daily uses TimeOfDay, Weekly adds
            // DayOfWeek, Monthly adds DayOfMonth, and OneTime uses OneTimeLocal alone. For
            // example, Weekly with Monday and 03:00 shows "Monday at 3:00 AM" in an English
            // culture.
            switch (ScheduleType)
            {
                case MaintenanceScheduleType.ManualOnly:
                    return "Manual only";
                case MaintenanceScheduleType.OneTime:
                    return OneTimeLocal.HasValue
                        ? OneTimeLocal.Value.ToString("yyyy-MM-dd h:mm tt")
                        : "One-time date not set";
                case MaintenanceScheduleType.Daily:
                    return "Daily at " + FormatTime(TimeOfDay);
                case MaintenanceScheduleType.Weekly:
                    return DayOfWeek + " at " + FormatTime(TimeOfDay);
                case MaintenanceScheduleType.Monthly:
                    return "Day " + DayOfMonth + " at " + FormatTime(TimeOfDay);
                default:
                    return ScheduleType.ToString();
            }
        }
    }

    [JsonIgnore]
    public string DisplayNextRun
    {
        get
        {
            // NextRunUtc is kept in UTC and converted to the machine's local time only for
            // display, in 24-hour form.
            return NextRunUtc.HasValue
                ? NextRunUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
                : "-";
        }
    }

    public void Normalize()
    {
        // A blank Id gets a new GUID written as 32 hex digits without hyphens, so a plan always
        // has a key after normalizing.
        Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N") : Id.Trim();
        ServerId = ServerId ?? string.Empty;
        Name = string.IsNullOrWhiteSpace(Name) ? "Scheduled Maintenance" : Name.Trim();
        WarningMessageTemplate = string.IsNullOrWhiteSpace(WarningMessageTemplate)
            ? "Server maintenance begins in {TimeRemaining}."
            : WarningMessageTemplate.Trim();
        // Drops zero and negative offsets, caps each at one day, removes duplicates and sorts
        // largest first; for example, [5, 0, 2000, 5, 30] becomes [1440, 30, 5].
        WarningOffsetsMinutes = (WarningOffsetsMinutes ?? new List<int>())
            .Where(value => value > 0)
            .Select(value => Math.Clamp(value, 1, 1440))
            .Distinct()
            .OrderByDescending(value => value)
            .ToList();
        // An unset value of 0 becomes the minimum of 1 minute, and likewise a
        // HealthCheckDelaySeconds of 0 becomes 2.
        PlayerPostponeMinutes = Math.Clamp(PlayerPostponeMinutes, 1, 1440);
        DayOfMonth = Math.Clamp(DayOfMonth, 1, 31);
        StartupRetryCount = Math.Clamp(StartupRetryCount, 0, 5);
        HealthCheckDelaySeconds = Math.Clamp(HealthCheckDelaySeconds, 2, 120);
        // Timestamps are only filled while still default, so normalizing an existing plan does not
        // move UpdatedUtc forward.
        UpdatedUtc = UpdatedUtc == default ? DateTimeOffset.UtcNow : UpdatedUtc;
        CreatedUtc = CreatedUtc == default ? DateTimeOffset.UtcNow : CreatedUtc;
    }

    private static string FormatTime(TimeSpan value)
    {
        // Adds the span to today's date only to reuse 12-hour DateTime formatting; a TimeOfDay of
        // 14:30 gives "2:30 PM" in an English culture.
        return DateTime.Today.Add(value).ToString("h:mm tt");
    }
}

public sealed class MaintenanceHistoryEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string PlanId { get; set; } = string.Empty;
    public string PlanName { get; set; } = string.Empty;
    public string ServerId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public DateTimeOffset StartedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CompletedUtc { get; set; }
    public MaintenanceRunStatus Status { get; set; }
    public string Stage { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string BackupPath { get; set; } = string.Empty;
    public bool RollbackAttempted { get; set; }
    public bool RollbackSucceeded { get; set; }

    [JsonIgnore]
    public string DisplayStarted
    {
        get
        {
            return StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

    [JsonIgnore]
    public string DisplayDuration
    {
        get
        {
            // A run with no CompletedUtc is still in progress, so its duration is measured up to
            // now.
            var end = CompletedUtc ?? DateTimeOffset.UtcNow;
            var duration = end - StartedUtc;
            // Runs of an hour or more show hours, so 90 minutes appears as "01:30:00", while 45
            // seconds appears as "00:45".
            return duration.TotalHours >= 1
                ? duration.ToString(@"hh\:mm\:ss")
                : duration.ToString(@"mm\:ss");
        }
    }
}
