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

    private static List<string>? Lookup(Dictionary<string, List<string>>? map, string key)
    {
        if (map is null)
        {
            return null;
        }

        return map.FirstOrDefault(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
    }
}
