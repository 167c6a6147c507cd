/*
 * Plain data for daily restart and backup times and for process performance limits with
 * auto-restart thresholds. It also holds named per-server schedules.
 */
using System;
using System.Collections.Generic;

namespace ValnoVik.Models;

public sealed class ScheduleSettings
{
	public bool DailyRestartEnabled { get; set; }

	/// <summary>
	/// The time of day is kept as a string, "04:00" by default. Nothing here parses or validates
	/// it.
	/// </summary>
	public string DailyRestartTime { get; set; } = "04:00";

	public bool DailyBackupEnabled { get; set; }

	public string DailyBackupTime { get; set; } = "03:45";

	public DateTime? LastRestartUtc { get; set; }

	public DateTime? LastBackupUtc { get; set; }
}

public sealed class ServerPerformanceSettings
{
	public bool AutoRestartEnabled { get; set; }

	/// <summary>
	/// Empty by default.
	/// </summary>
	public List<int> AffinityCpus { get; set; } = new List<int>();

	public string PriorityClass { get; set; } = "Normal";

	public long MemoryLimitMb { get; set; }

	public int CpuRateLimitPercent { get; set; }

	public bool AutoRestartOnCpu { get; set; } = true;

	public double AutoRestartCpuPercent { get; set; } = 95.0;

	public bool AutoRestartOnRam { get; set; } = true;

	public long AutoRestartRamMb { get; set; } = 8192L;

	public int SustainedMinutes { get; set; } = 10;

	public int CooldownMinutes { get; set; } = 30;
}

/// <summary>
/// Unlike the other classes here, its string and list properties have no initializers, so a new
/// instance has them all null.
/// </summary>
public sealed class ServerSchedule
{
	public string Id { get; set; }

	public string ServerId { get; set; }

	public string Name { get; set; }

	public string Type { get; set; }

	public string TimeOfDay { get; set; }

	public List<DayOfWeek> DaysOfWeek { get; set; }

	public bool Enabled { get; set; }

	public string LastRunKey { get; set; }

	public DateTime CreatedAtUtc { get; set; }

	public DateTime UpdatedAtUtc { get; set; }
}
