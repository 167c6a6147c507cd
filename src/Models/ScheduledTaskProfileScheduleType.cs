/*
 * How a scheduled task profile is triggered, from manual through cron.
 */
namespace ValnoVik.Models;

public enum ScheduledTaskProfileScheduleType
{
    ManualOnly,
    EveryXHours,
    DailyAtTime,
    WeeklyAtTime,
    Cron
}
