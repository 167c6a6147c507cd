/*
 * A scheduled task profile with its schedule settings, ordered steps, run timestamps and display
 * strings, plus a run result that collects messages and failure counts.
 */
namespace ValnoVik.Models;

public sealed class ScheduledTaskProfile
{
	public string Id { get; set; } = Guid.NewGuid().ToString("N");

	public string Name { get; set; } = "";

	public string ServerId { get; set; } = "";

	public bool Enabled { get; set; } = true;

	public ScheduledTaskProfileScheduleType ScheduleType { get; set; }

	public int IntervalHours { get; set; } = 24;

	public TimeSpan TimeOfDay { get; set; } = new TimeSpan(4, 0, 0);

	public DayOfWeek DayOfWeek { get; set; } = DayOfWeek.Sunday;

	public string CronExpression { get; set; } = "";

	public List<ScheduledTaskProfileStep> Steps { get; set; } = new List<ScheduledTaskProfileStep>();

	public DateTimeOffset? LastRunUtc { get; set; }

	public DateTimeOffset? NextRunUtc { get; set; }

	public bool IsRunning { get; set; }

	public string DisplaySchedule
	{
		get
		{
			// Example: DailyAtTime with 04:00 shows "Daily at 04:00", and WeeklyAtTime on Sunday
			// shows "Sunday at 04:00". The escaped colon is required in TimeSpan custom formats.
			// "hh" shows only the hours component, so any days part is dropped. Enum values not
			// listed fall back to their names.
			return ScheduleType switch
			{
				ScheduledTaskProfileScheduleType.ManualOnly => "Manual only",
				ScheduledTaskProfileScheduleType.EveryXHours => $"Every {IntervalHours} hour(s)",
				ScheduledTaskProfileScheduleType.DailyAtTime => $"Daily at {TimeOfDay:hh\\:mm}",
				ScheduledTaskProfileScheduleType.WeeklyAtTime => $"{DayOfWeek} at {TimeOfDay:hh\\:mm}",
				ScheduledTaskProfileScheduleType.Cron => "Cron: " + CronExpression,
				_ => ScheduleType.ToString(),
			};
		}
	}

	public string DisplayLastRun
	{
		get
		{
			if (!LastRunUtc.HasValue)
			{
				return "-";
			}
			// A null value shows "-". Otherwise the time is converted to the machine's local time
			// zone before formatting.
			return LastRunUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
		}
	}

	public string DisplayNextRun
	{
		get
		{
			if (!NextRunUtc.HasValue)
			{
				return "-";
			}
			return NextRunUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
		}
	}
}

/// <summary>
/// Success starts true and turns false on the first AddFailure. Neither method changes StepCount.
/// </summary>
public sealed class ScheduledTaskProfileRunResult
{
	public bool Success { get; set; } = true;

	public List<string> Messages { get; set; } = new List<string>();

	public int StepCount { get; set; }

	public int FailedStepCount { get; set; }

	public void AddInfo(string message)
	{
		Messages.Add(message);
	}

	/// <summary>
	/// Each call increments FailedStepCount and stores the message with a "FAILED: " prefix.
	/// </summary>
	public void AddFailure(string message)
	{
		Success = false;
		FailedStepCount++;
		Messages.Add("FAILED: " + message);
	}
}
