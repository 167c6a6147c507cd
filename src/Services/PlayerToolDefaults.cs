/*
 * Supplies per-game default regexes for spotting player joins and leaves in server console lines,
 * plus command templates for kick, ban, unban and whitelist actions. GetBuiltIn maps a game id,
 * ignoring case and surrounding whitespace, to a newly built template set. Resolve then lays any
 * non-blank values from a GameProfile over it. An explicit gameId argument wins over the profile's
 * own GameId.
 */
using ValnoVik.Models;

namespace ValnoVik.Services;

public static class PlayerToolDefaults
{
    /// <summary>
    /// Java-edition server variants that all share one template set, including
    /// SupportsMinecraftListFiles.
    /// </summary>
    private static readonly string[] MinecraftJavaIds =
    [
        "minecraft-java",
        "minecraft-paper",
        "minecraft-purpur",
        "minecraft-fabric",
        "minecraft-forge",
        "minecraft-neoforge"
    ];

    /// <summary>
    /// The name must follow line start, "]" with an optional colon and one whitespace, or ": ". For
    /// "[Server thread/INFO]: Steve joined the game", the "]: " prefix matches and name is "Steve".
    /// Names must be 2 to 16 letters, digits or underscores.
    /// </summary>
    private const string MinecraftJavaJoin =
        @"(?:^|\]:?\s|:\s)(?<name>[A-Za-z0-9_]{2,16}) joined the game\s*$";

    private const string MinecraftJavaLeave =
        @"(?:^|\]:?\s|:\s)(?<name>[A-Za-z0-9_]{2,16}) left the game\s*$";

    public static bool IsMinecraftJava(string gameId)
    {
        return !string.IsNullOrWhiteSpace(gameId)
               && MinecraftJavaIds.Contains(gameId.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A new object comes from GetBuiltIn on every call, so setting its properties here changes no
    /// other caller's copy.
    /// </summary>
    public static PlayerToolTemplates Resolve(GameProfile? profile, string? gameId)
    {
        var builtIn = GetBuiltIn(gameId ?? profile?.GameId);
        if (profile == null)
        {
            return builtIn;
        }

        // A blank profile value keeps the built-in default; a set value is trimmed and replaces
        // it. SupportsMinecraftListFiles is never overridden from the profile.
        builtIn.PlayerJoinRegex = Pick(profile.PlayerJoinRegex, builtIn.PlayerJoinRegex);
        builtIn.PlayerLeaveRegex = Pick(profile.PlayerLeaveRegex, builtIn.PlayerLeaveRegex);
        builtIn.KickCommandTemplate = Pick(profile.KickCommandTemplate, builtIn.KickCommandTemplate);
        builtIn.BanCommandTemplate = Pick(profile.BanCommandTemplate, builtIn.BanCommandTemplate);
        builtIn.UnbanCommandTemplate = Pick(profile.UnbanCommandTemplate, builtIn.UnbanCommandTemplate);
        builtIn.WhitelistAddCommandTemplate = Pick(profile.WhitelistAddCommandTemplate, builtIn.WhitelistAddCommandTemplate);
        builtIn.WhitelistRemoveCommandTemplate = Pick(profile.WhitelistRemoveCommandTemplate, builtIn.WhitelistRemoveCommandTemplate);

        return builtIn;
    }

    private static string Pick(string? profileValue, string fallback)
    {
        return string.IsNullOrWhiteSpace(profileValue) ? fallback : profileValue.Trim();
    }

    public static PlayerToolTemplates GetBuiltIn(string? gameId)
    {
        // Lowercasing is required because the switch below compares ids case-sensitively; "
        // Factorio " becomes "factorio".
        var normalized = (gameId ?? string.Empty).Trim().ToLowerInvariant();

        if (IsMinecraftJava(normalized))
        {
            return new PlayerToolTemplates
            {
                PlayerJoinRegex = MinecraftJavaJoin,
                PlayerLeaveRegex = MinecraftJavaLeave,
                KickCommandTemplate = "kick {name} {reason}",
                BanCommandTemplate = "ban {name} {reason}",
                UnbanCommandTemplate = "pardon {name}",
                WhitelistAddCommandTemplate = "whitelist add {name}",
                WhitelistRemoveCommandTemplate = "whitelist remove {name}",
                SupportsMinecraftListFiles = true
            };
        }

        // Bedrock has no ban or unban template, and plain Terraria takes no {reason}. Unknown ids
        // get a template with nothing set here.
        return normalized switch
        {
            "minecraft-bedrock" or "minecraft-bedrock-auto" => new PlayerToolTemplates
            {
                PlayerJoinRegex = @"Player connected: (?<name>[^,]+), xuid: (?<id>\d*)",
                PlayerLeaveRegex = @"Player disconnected: (?<name>[^,]+), xuid: (?<id>\d*)",
                KickCommandTemplate = "kick \"{name}\" {reason}",
                WhitelistAddCommandTemplate = "allowlist add \"{name}\"",
                WhitelistRemoveCommandTemplate = "allowlist remove \"{name}\""
            },
            "factorio" => new PlayerToolTemplates
            {
                PlayerJoinRegex = @"\[JOIN\] (?<name>\S+) joined the game",
                PlayerLeaveRegex = @"\[LEAVE\] (?<name>\S+) left the game",
                KickCommandTemplate = "/kick {name} {reason}",
                BanCommandTemplate = "/ban {name} {reason}",
                UnbanCommandTemplate = "/unban {name}",
                WhitelistAddCommandTemplate = "/whitelist add {name}",
                WhitelistRemoveCommandTemplate = "/whitelist remove {name}"
            },
            "terraria" => new PlayerToolTemplates
            {
                PlayerJoinRegex = @"^(?:\[[^\]]*\]\s*)?(?<name>.+?) has joined\.\s*$",
                PlayerLeaveRegex = @"^(?:\[[^\]]*\]\s*)?(?<name>.+?) has left\.\s*$",
                KickCommandTemplate = "kick {name}",
                BanCommandTemplate = "ban {name}"
            },
            "terraria-tshock" => new PlayerToolTemplates
            {
                PlayerJoinRegex = @"^(?:\[[^\]]*\]\s*)?(?<name>.+?) has joined\.\s*$",
                PlayerLeaveRegex = @"^(?:\[[^\]]*\]\s*)?(?<name>.+?) has left\.\s*$",
                KickCommandTemplate = "kick \"{name}\" {reason}",
                BanCommandTemplate = "ban add \"{name}\" {reason}"
            },
            _ => new PlayerToolTemplates()
        };
    }
}
