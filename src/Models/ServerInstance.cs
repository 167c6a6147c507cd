/*
 * Root record for one managed server. It holds the server's identity, install path, status,
 * timestamps, named ports and settings, together with nested schedule, backup, RCON, port
 * forwarding, performance, launch argument and mod data.
 */
namespace ValnoVik.Models;

public sealed class ServerInstance
{
	/// <summary>
	/// New GUID in "N" format, without hyphens.
	/// </summary>
	public string Id { get; set; } = Guid.NewGuid().ToString("N");

	public string GameId { get; set; } = string.Empty;

	public string Name { get; set; } = "New Server";

	public string InstallPath { get; set; } = string.Empty;

	public ServerStatus Status { get; set; } = ServerStatus.Stopped;

	public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

	public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

	public bool AutoStart { get; set; }

	/// <summary>
	/// Key lookups ignore case, so "RCON" and "rcon" name the same entry. RconSettings.Normalize
	/// searches this map and reads "gamePort" from it.
	/// </summary>
	public Dictionary<string, int> Ports { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

	public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

	public ScheduleSettings Schedule { get; set; } = new ScheduleSettings();

	public ServerBackupPolicy BackupPolicy { get; set; } = new ServerBackupPolicy();

	public string? Notes { get; set; }

	/// <summary>
	/// Starts with default settings. RconSettings.Normalize takes this instance as its argument to
	/// resolve ports and game defaults.
	/// </summary>
	public RconSettings Rcon { get; set; } = new RconSettings();

	public PortForwardingSettings PortForwarding { get; set; } = new PortForwardingSettings();

	public ServerPerformanceSettings Performance { get; set; } = new ServerPerformanceSettings();

	/// <summary>Extra launch arguments applied when this server is started. One argument per entry.</summary>
	public List<string> ExtraLaunchArguments { get; set; } = new();

	/// <summary>Mods tracked for this server.</summary>
	public List<ServerMod> Mods { get; set; } = new();

	/// <summary>Template preset id this instance was created from, or empty.</summary>
	public string PresetId { get; set; } = string.Empty;

}
