namespace ValnoVik.Models;

public sealed class DiscordBotSettings
{
    public bool Enabled { get; set; }
    public bool AllowKickBan { get; set; }
    public string ProtectedToken { get; set; } = string.Empty;
    public string GuildId { get; set; } = string.Empty;
    /// <summary>
    /// Fallback role lists, used when CommandRoleIds has no entry for a command.
    /// </summary>
    public List<string> ViewRoleIds { get; set; } = new();
    public List<string> ControlRoleIds { get; set; } = new();
    public bool AllowModsCommand { get; set; } = true;

    // Customer-defined roles by individual bot command and/or server
    // command area. Keys are case-insensitive command names such as
    // "start", "mods", "restart", or "chat". Fixed role arrays above
    // remain as defaults when no customer mapping exists.
    public Dictionary<string, List<string>> CommandRoleIds { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    // Optional server-specific role map. Keys are Manager server IDs.
    // This adds access for one server without giving the role broad
    // ownership of every game server.
    public Dictionary<string, List<string>> ServerRoleIds { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Default cap of 6 commands per minute.
    /// </summary>
    public int RateLimitPerMinute { get; set; } = 6;
    public string AuditChannelId { get; set; } = string.Empty;
    public bool RemoveCommandsFromOtherGuilds { get; set; } = true;
}
