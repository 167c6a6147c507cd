/*
 * Holds the remote console settings for one server and the result of a single console command.
 * Normalize repairs a settings record against its ServerInstance in a fixed order. It trims and
 * clamps the basic fields, then borrows a port whose key contains "rcon" and applies the game's
 * command templates once. It then picks a fallback port for the game's transport and refills any
 * blank command with a generic default. Game defaults run before the command normalization, so
 * their templates are the ones that get trimmed and kept. Clone copies every property into a new
 * instance.
 */
using ValnoVik.Services.GameTools;

namespace ValnoVik.Models;

public sealed class RconSettings
{
	public bool Enabled { get; set; }

	public string Host { get; set; } = "127.0.0.1";

	/// <summary>
	/// Zero or less means unset. Normalize fills it from the server's ports or from a transport
	/// default, and it can still be 0 afterwards.
	/// </summary>
	public int Port { get; set; }

	/// <summary>
	/// Key of the server port entry that Port came from. It is replaced with the matching key
	/// whenever Port is borrowed from ServerInstance.Ports.
	/// </summary>
	public string PortKey { get; set; } = "RCON";

	public string ProtectedPassword { get; set; } = string.Empty;

	public string SatisfactoryCertificateSha256 { get; set; } = string.Empty;

	public string SatisfactoryCertificateHost { get; set; } = string.Empty;

	public int SatisfactoryCertificatePort { get; set; } = 0;

	/// <summary>
	/// Normalize clamps this to 2..60, so 0 becomes 2 and 120 becomes 60.
	/// </summary>
	public int TimeoutSeconds { get; set; } = 8;

	/// <summary>
	/// Normalize clamps this to 5..300.
	/// </summary>
	public int AutoRefreshSeconds { get; set; } = 15;

	public RconPlayerParserType PlayerParser { get; set; }

	public string PlayerListCommand { get; set; } = "status";

	/// <summary>
	/// Templates carry brace placeholders such as {message}, {id}, {name} and {reason}. Some game
	/// defaults use {name} where the generic defaults use {id}.
	/// </summary>
	public string BroadcastCommandTemplate { get; set; } = "say {message}";

	public string KickCommandTemplate { get; set; } = "kick {id} {reason}";

	public string BanCommandTemplate { get; set; } = "ban {id} {reason}";

	public string UnbanCommandTemplate { get; set; } = "unban {id}";

	public string WhitelistAddCommandTemplate { get; set; } = "whitelist add {id}";

	public string WhitelistRemoveCommandTemplate { get; set; } = "whitelist remove {id}";

	public string SaveCommand { get; set; } = "save";

	/// <summary>
	/// Once true, Normalize no longer runs ApplyGameDefaults for this record, except through the
	/// legacy branch for DefaultsVersion below 2. Templates edited by the user therefore survive
	/// later normalizations.
	/// </summary>
	public bool DefaultsApplied { get; set; }

	public RconTransport Transport { get; set; }

	/// <summary>Bumped when ApplyGameDefaults gains fields so legacy records can be retro-populated.</summary>
	public int DefaultsVersion { get; set; } = 0;

	public void Normalize(ServerInstance server)
	{
		Host = string.IsNullOrWhiteSpace(Host) ? "127.0.0.1" : Host.Trim();
		PortKey = string.IsNullOrWhiteSpace(PortKey) ? "RCON" : PortKey.Trim();
		TimeoutSeconds = Math.Clamp(TimeoutSeconds, 2, 60);
		AutoRefreshSeconds = Math.Clamp(AutoRefreshSeconds, 5, 300);
		ProtectedPassword ??= string.Empty;

		// Ports are borrowed before defaults are applied. An explicitly set positive Port is never
		// overwritten.
		if (Port <= 0)
		{
			// FirstOrDefault on a dictionary yields a default pair with a null key and value 0
			// when no key contains "rcon". The Value > 0 test below therefore also covers the
			// no-match case. When several keys match, the first one in dictionary enumeration
			// order wins.
			var configuredPort = server.Ports
				.FirstOrDefault(pair => pair.Key.Contains("rcon", StringComparison.OrdinalIgnoreCase));

			if (configuredPort.Value > 0)
			{
				PortKey = configuredPort.Key;
				Port = configuredPort.Value;
			}
		}

		// This is a first normalization. Stamping version 2 here keeps the legacy branch below
		// from ever reapplying defaults to this record.
		if (!DefaultsApplied)
		{
			ApplyGameDefaults(server.GameId);
			DefaultsApplied = true;
			DefaultsVersion = 2;
		}
		else if (DefaultsVersion < 2)
		{
			// Reapply defaults to legacy configs of the affected games.
			var id = (server.GameId ?? string.Empty).Trim().ToLowerInvariant();
			// Legacy records get their templates overwritten only for these games, which replaces
			// any custom commands. Every other game only gets the version bumped and keeps its
			// commands.
			if (id == "seven-days-to-die" || id == "satisfactory" || id == "project-zomboid" || SourceGameTools.IsSourceGame(id))
			{
				ApplyGameDefaults(server.GameId);
			}
			DefaultsVersion = 2;
		}

		if (Port <= 0)
		{
			// Pick a default port of the right family for the resolved transport.
			var transport = GameProtocolDispatcher.ResolveForGame(server.GameId);
			// Examples: a Telnet game with no rcon port gets 8081. SatisfactoryApi reuses a
			// positive "gamePort", so 7778 gives 7778, and otherwise it gets 7777. Any other
			// transport leaves Port at 0.
			var defaultPort = transport switch
			{
				RconTransport.PalworldRest => 8212,
				RconTransport.Telnet => 8081,
				RconTransport.SatisfactoryApi => server.Ports.TryGetValue("gamePort", out var gp) && gp > 0 ? gp : 7777,
				// Other transports get no default port.
				_ => 0
			};
			if (defaultPort > 0)
			{
				Port = defaultPort;
			}
		}

		// This runs after the defaults, so blank commands get the generic fallbacks. Game ids that
		// match no branch in ApplyGameDefaults also keep these fallbacks. Non-blank values are
		// trimmed.
		PlayerListCommand = NormalizeCommand(PlayerListCommand, "status");
		BroadcastCommandTemplate = NormalizeCommand(BroadcastCommandTemplate, "say {message}");
		KickCommandTemplate = NormalizeCommand(KickCommandTemplate, "kick {id} {reason}");
		BanCommandTemplate = NormalizeCommand(BanCommandTemplate, "ban {id} {reason}");
		UnbanCommandTemplate = NormalizeCommand(UnbanCommandTemplate, "unban {id}");
		WhitelistAddCommandTemplate = NormalizeCommand(WhitelistAddCommandTemplate, "whitelist add {id}");
		WhitelistRemoveCommandTemplate = NormalizeCommand(WhitelistRemoveCommandTemplate, "whitelist remove {id}");
		SaveCommand = NormalizeCommand(SaveCommand, "save");
	}

	public RconSettings Clone()
	{
		return new RconSettings
		{
			Enabled = Enabled,
			Host = Host,
			Port = Port,
			PortKey = PortKey,
			ProtectedPassword = ProtectedPassword,
			SatisfactoryCertificateSha256 = SatisfactoryCertificateSha256,
			SatisfactoryCertificateHost = SatisfactoryCertificateHost,
			SatisfactoryCertificatePort = SatisfactoryCertificatePort,
			TimeoutSeconds = TimeoutSeconds,
			AutoRefreshSeconds = AutoRefreshSeconds,
			PlayerParser = PlayerParser,
			PlayerListCommand = PlayerListCommand,
			BroadcastCommandTemplate = BroadcastCommandTemplate,
			KickCommandTemplate = KickCommandTemplate,
			BanCommandTemplate = BanCommandTemplate,
			UnbanCommandTemplate = UnbanCommandTemplate,
			WhitelistAddCommandTemplate = WhitelistAddCommandTemplate,
			WhitelistRemoveCommandTemplate = WhitelistRemoveCommandTemplate,
			SaveCommand = SaveCommand,
			DefaultsApplied = DefaultsApplied,
			Transport = Transport,
			DefaultsVersion = DefaultsVersion
		};
	}

	/// <summary>
	/// The branches are tested in order and the first match returns. The substring checks for
	/// "ark", "minecraft" and "rust" come before the exact ids, so any id containing "ark" takes
	/// the Ark branch. An id that matches nothing leaves every field unchanged.
	/// </summary>
	private void ApplyGameDefaults(string gameId)
	{
		var id = (gameId ?? string.Empty).Trim().ToLowerInvariant();

		if (id.Contains("ark", StringComparison.Ordinal))
		{
			PlayerParser = RconPlayerParserType.Ark;
			PlayerListCommand = "ListPlayers";
			BroadcastCommandTemplate = "ServerChat \"{message}\"";
			KickCommandTemplate = "KickPlayer {id}";
			BanCommandTemplate = "BanPlayer {id}";
			UnbanCommandTemplate = "UnBanPlayer {id}";
			WhitelistAddCommandTemplate = "AllowPlayerToJoinNoCheck {id}";
			WhitelistRemoveCommandTemplate = "DisallowPlayerToJoinNoCheck {id}";
			SaveCommand = "SaveWorld";
			return;
		}

		if (id.Contains("minecraft", StringComparison.Ordinal))
		{
			PlayerParser = RconPlayerParserType.Minecraft;
			PlayerListCommand = "list";
			BroadcastCommandTemplate = "say {message}";
			KickCommandTemplate = "kick {name} {reason}";
			BanCommandTemplate = "ban {name} {reason}";
			UnbanCommandTemplate = "pardon {name}";
			WhitelistAddCommandTemplate = "whitelist add {name}";
			WhitelistRemoveCommandTemplate = "whitelist remove {name}";
			SaveCommand = "save-all flush";
			return;
		}

		if (id.Contains("rust", StringComparison.Ordinal))
		{
			PlayerParser = RconPlayerParserType.Rust;
			PlayerListCommand = "status";
			BroadcastCommandTemplate = "say \"{message}\"";
			KickCommandTemplate = "kick {id} \"{reason}\"";
			BanCommandTemplate = "banid {id} \"{reason}\"";
			UnbanCommandTemplate = "unban {id}";
			WhitelistAddCommandTemplate = "ownerid {id} \"{name}\"";
			WhitelistRemoveCommandTemplate = "removeowner {id}";
			SaveCommand = "server.writecfg";
			return;
		}

		if (id == "seven-days-to-die")
		{
			PlayerParser = RconPlayerParserType.SevenDays;
			PlayerListCommand = "listplayers";
			BroadcastCommandTemplate = "say \"{message}\"";
			KickCommandTemplate = "kick {id} \"{reason}\"";
			BanCommandTemplate = "ban add {id} 10 years \"{reason}\"";
			UnbanCommandTemplate = "ban remove {id}";
			WhitelistAddCommandTemplate = "whitelist add {id}";
			WhitelistRemoveCommandTemplate = "whitelist remove {id}";
			SaveCommand = "saveworld";
			return;
		}

		if (id == "satisfactory")
		{
			// The state query doubles as the player list.
			PlayerParser = RconPlayerParserType.LineBased;
			PlayerListCommand = "state";
			BroadcastCommandTemplate = "command say {message}";
			KickCommandTemplate = "command kick {name}";
			BanCommandTemplate = "command ban {name}";
			UnbanCommandTemplate = "command unban {name}";
			WhitelistAddCommandTemplate = "state";
			WhitelistRemoveCommandTemplate = "state";
			SaveCommand = "save";
			return;
		}

		if (id == "project-zomboid")
		{
			PlayerParser = RconPlayerParserType.Zomboid;
			PlayerListCommand = "players";
			BroadcastCommandTemplate = "servermsg \"{message}\"";
			KickCommandTemplate = "kickuser \"{name}\" -r \"{reason}\"";
			BanCommandTemplate = "banuser \"{name}\" -r \"{reason}\"";
			UnbanCommandTemplate = "unbanuser \"{name}\"";
			WhitelistAddCommandTemplate = "addusertowhitelist \"{name}\"";
			WhitelistRemoveCommandTemplate = "removeuserfromwhitelist \"{name}\"";
			SaveCommand = "save";
			return;
		}

		if (ValnoVik.Services.GameTools.SourceGameTools.IsSourceGame(id))
		{
			PlayerParser = RconPlayerParserType.SourceStatus;
			PlayerListCommand = "status";
			BroadcastCommandTemplate = "say {message}";
			KickCommandTemplate = "kickid {id} {reason}";
			BanCommandTemplate = "banid 0 {id} kick";
			UnbanCommandTemplate = "removeid {id}";
			WhitelistAddCommandTemplate = "status";
			WhitelistRemoveCommandTemplate = "status";
			SaveCommand = "writeid";
			return;
		}

		if (id.Contains("palworld", StringComparison.Ordinal))
		{
			PlayerParser = RconPlayerParserType.Palworld;
			PlayerListCommand = "ShowPlayers";
			BroadcastCommandTemplate = "Broadcast {message}";
			KickCommandTemplate = "KickPlayer {id}";
			BanCommandTemplate = "BanPlayer {id}";
			UnbanCommandTemplate = "UnBanPlayer {id}";
			WhitelistAddCommandTemplate = "Info";
			WhitelistRemoveCommandTemplate = "Info";
			SaveCommand = "Save";
			return;
		}
	}

	/// <summary>
	/// Returns the fallback for null, empty or whitespace input. Otherwise it trims, so "  list "
	/// becomes "list".
	/// </summary>
	private static string NormalizeCommand(string value, string fallback)
	{
		return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
	}
}

/// <summary>
/// Outcome of one console command: a success flag, the response text and the elapsed time.
/// </summary>
public sealed class RconCommandResult
{
	public bool Success { get; set; }

	public string Response { get; set; } = string.Empty;

	public TimeSpan Duration { get; set; }
}
