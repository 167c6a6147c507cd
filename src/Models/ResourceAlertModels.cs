/*
 * Data shapes for logged player presence events, for the resource alert thresholds and check
 * timing, and for per-metric alert tracking state.
 */
namespace ValnoVik.Models;

public sealed class PlayerPresenceEntry
{
	/// <summary>
	/// Each entry gets a new GUID in "N" format, which is 32 hex digits without hyphens.
	/// </summary>
	public string Id { get; set; } = Guid.NewGuid().ToString("N");

	public string ServerId { get; set; } = string.Empty;

	public string ServerName { get; set; } = string.Empty;

	public string PlayerName { get; set; } = string.Empty;

	public string Identifier { get; set; } = string.Empty;

	public string Event { get; set; } = string.Empty;

	public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class ResourceAlertSettings
{
	public bool Enabled { get; set; } = true;

	public int CheckIntervalSeconds { get; set; } = 60;

	public int ConsecutiveChecksRequired { get; set; } = 3;

	public int AlertCooldownMinutes { get; set; } = 15;

	public bool CpuEnabled { get; set; } = true;

	public double CpuThresholdPercent { get; set; } = 90;

	public bool RamEnabled { get; set; } = true;

	public double RamThresholdMb { get; set; } = 4096;

	public bool DiskEnabled { get; set; } = true;

	public double DiskFreeThresholdGb { get; set; } = 10;

	public bool MissingProcessEnabled { get; set; } = true;
}

public sealed class ResourceAlertRuntimeState
{
	public string Key { get; set; } = "";

	public string ServerId { get; set; } = "";

	public ResourceAlertMetricType MetricType { get; set; }

	public string LastValue { get; set; } = "";

	public int ConsecutiveFailureCount { get; set; }

	/// <summary>
	/// Null until a time is stored.
	/// </summary>
	public DateTimeOffset? LastAlertUtc { get; set; }

	/// <summary>
	/// Defaults to the moment the object is constructed.
	/// </summary>
	public DateTimeOffset LastCheckedUtc { get; set; } = DateTimeOffset.UtcNow;
}
