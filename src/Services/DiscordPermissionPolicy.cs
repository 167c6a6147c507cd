using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Authorization policy for Discord command execution.
/// </summary>
public static class DiscordPermissionPolicy
{
    public static readonly string[] ViewCommands = ["status", "players", "mods"];
    public static readonly string[] AllCommands = ["status", "players", "mods", "start", "stop", "restart", "backup", "say", "kick", "ban"];

    /// <summary>
    /// Anything not in ViewCommands counts as control, including unknown or misspelled commands, so
    /// a new read-only command must be added there or it will be treated as control.
    /// </summary>
    public static bool IsControlCommand(string command)
        => !ViewCommands.Contains(command, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Blank, non-numeric, negative and zero entries all map to 0 and are dropped; duplicates
    /// collapse, so the result holds distinct nonzero ids.
    /// </summary>
    public static List<ulong> ParseIds(IEnumerable<string> ids)
        => (ids ?? Array.Empty<string>()).Select(i => ulong.TryParse(i?.Trim(), out var v) ? v : 0UL).Where(v => v != 0).Distinct().ToList();

    /// <summary>
    /// Null when the command may run, else the reason shown to the user. Only the pinned guild is
    /// answered; /kick, /ban and /mods only while the settings allow them. Administrators pass the
    /// role checks. A command with its own role IDs needs one of them; otherwise control commands
    /// need a control role, and view commands a view role (none listed = everyone) or a control role.
    /// A named server must also be visible to the user (CanSeeServer).
    /// </summary>
    public static string? Check(DiscordBotSettings settings, ulong? guildId, bool admin, HashSet<ulong> roles, string command, string? serverId)
    {
        if (!ulong.TryParse(settings.GuildId?.Trim(), out var pinned) || guildId != pinned)
        {
            return "This bot only answers in its own Discord server.";
        }

        if (!settings.AllowKickBan && (command.Equals("kick", StringComparison.OrdinalIgnoreCase) || command.Equals("ban", StringComparison.OrdinalIgnoreCase)))
        {
            return "/kick and /ban are turned off in the bot settings.";
        }

        if (!settings.AllowModsCommand && command.Equals("mods", StringComparison.OrdinalIgnoreCase))
        {
            return "/mods is turned off in the bot settings.";
        }

        if (!admin)
        {
            var commandRoles = ParseIds(Lookup(settings.CommandRoleIds, command) ?? []);
            var control = ParseIds(settings.ControlRoleIds);
            var view = ParseIds(settings.ViewRoleIds);
            var allowed = commandRoles.Count > 0 ? commandRoles.Any(roles.Contains)
                : IsControlCommand(command) ? control.Any(roles.Contains)
                : view.Count == 0 || view.Any(roles.Contains) || control.Any(roles.Contains);
            if (!allowed)
            {
                return $"You don't have a role that may use /{command}.";
            }
        }

        return serverId != null && !CanSeeServer(settings, admin, roles, serverId)
            ? "You don't have access to that server."
            : null;
    }

    /// <summary>A server with role IDs of its own is visible only to those roles and administrators.</summary>
    public static bool CanSeeServer(DiscordBotSettings settings, bool admin, HashSet<ulong> roles, string serverId)
    {
        if (admin)
        {
            return true;
        }

        var serverRoles = ParseIds(Lookup(settings.ServerRoleIds, serverId) ?? []);
        return serverRoles.Count == 0 || serverRoles.Any(roles.Contains);
    }

    private static List<string>? Lookup(Dictionary<string, List<string>>? map, string key)
    {
        if (map is null)
        {
            return null;
        }

        return map.FirstOrDefault(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
    }
}
