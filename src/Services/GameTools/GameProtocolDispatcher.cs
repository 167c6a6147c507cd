using ValnoVik.Models;

namespace ValnoVik.Services.GameTools;

/// <summary>
/// Chooses the runtime RCON transport for a game. Games whose
/// <see cref="RconSettings.Transport"/> is left at <see cref="RconTransport.Auto"/>
/// are routed to a game-specific protocol client at call time; explicit
/// transports passed by the caller always win.
/// </summary>
public static class GameProtocolDispatcher
{
    /// <summary>
    /// Resolves the transport to use for the given settings and game id.
    /// </summary>
    public static RconTransport Resolve(RconSettings settings, string gameId)
    {
        // An explicit transport wins; only Auto falls through to the per-game mapping.
        if (settings.Transport != RconTransport.Auto) return settings.Transport;
        return ResolveForGame(gameId);
    }

    /// <summary>Static mapping used by the auto-route path.</summary>
    public static RconTransport ResolveForGame(string gameId)
    {
        // Ids are trimmed and lower-cased, so " Rust " maps like "rust"; null and unknown ids fall
        // to Source RCON.
        var normalized = (gameId ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "rust" => RconTransport.RustWebRcon,
            "seven-days-to-die" => RconTransport.Telnet,
            "palworld" => RconTransport.PalworldRest,
            "satisfactory" => RconTransport.SatisfactoryApi,
            _ => RconTransport.SourceRcon
        };
    }

    /// <summary>
    /// Each transport gets its own harmless probe command; Source RCON uses its client's own test.
    /// </summary>
    public static Task<RconCommandResult> TestAsync(
        RconSettings settings, string gameId, string password, CancellationToken ct)
    {
        var transport = Resolve(settings, gameId);
        return transport switch
        {
            RconTransport.RustWebRcon => RustWebRconClient.ExecuteAsync(settings, password, "serverinfo", ct),
            RconTransport.Telnet => SevenDaysTelnetClient.ExecuteAsync(settings, password, "version", ct),
            RconTransport.PalworldRest => PalworldRestClient.ExecuteAsync(settings, password, "Info", ct),
            RconTransport.SatisfactoryApi => SatisfactoryApiClient.ExecuteAsync(settings, password, "state", ct),
            _ => RconProtocolClient.TestAsync(settings, password, ct)
        };
    }

    public static Task<RconCommandResult> ExecuteAsync(
        RconSettings settings, string gameId, string password, string command, CancellationToken ct)
    {
        var transport = Resolve(settings, gameId);
        return transport switch
        {
            RconTransport.RustWebRcon => RustWebRconClient.ExecuteAsync(settings, password, command, ct),
            RconTransport.Telnet => SevenDaysTelnetClient.ExecuteAsync(settings, password, command, ct),
            RconTransport.PalworldRest => PalworldRestClient.ExecuteAsync(settings, password, command, ct),
            RconTransport.SatisfactoryApi => SatisfactoryApiClient.ExecuteAsync(settings, password, command, ct),
            _ => RconProtocolClient.ExecuteAsync(settings, password, command, ct)
        };
    }
}
