/*
 * Preset templates for creating servers, holding named ports, launch arguments and settings, with
 * display strings for listing them.
 */
using System.Collections.Generic;

namespace ValnoVik.Models;

public sealed class ServerTemplatePort
{
	public string Name { get; set; } = "";

	public int Port { get; set; }

	/// <summary>
	/// Example: Name "Game" with Port 7777 gives "Game: 7777".
	/// </summary>
	public string DisplayText => $"{Name}: {Port}";
}

public sealed class ServerTemplatePreset
{
	public string Id { get; set; } = "";

	public string Name { get; set; } = "";

	public string GameId { get; set; } = "";

	public string Description { get; set; } = "";

	public string DefaultServerName { get; set; } = "";

	public string DefaultInstallFolderName { get; set; } = "";

	public List<ServerTemplatePort> Ports { get; set; } = new List<ServerTemplatePort>();

	public List<string> LaunchArguments { get; set; } = new List<string>();

	/// <summary>
	/// Uses the default case-sensitive comparer, unlike ServerInstance.Settings.
	/// </summary>
	public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();

	public string DisplayPorts
	{
		get
		{
			// An empty list gives "-". Otherwise the ports are joined with ", ", for example
			// "Game: 7777, Query: 27015".
			if (Ports.Count == 0)
			{
				return "-";
			}
			var values = new List<string>();
			foreach (var port in Ports)
			{
				values.Add(port.DisplayText);
			}
			return string.Join(", ", values);
		}
	}

	public string DisplayLaunchArgs
	{
		get
		{
			if (LaunchArguments.Count == 0)
			{
				return "-";
			}
			// Arguments are joined with single spaces and are not quoted, so an argument
			// containing spaces shows as several words.
			return string.Join(" ", LaunchArguments);
		}
	}
}
