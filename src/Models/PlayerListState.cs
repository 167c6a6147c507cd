/*
 * Holds whitelist and ban entry lists for players. It also holds templates of log-matching
 * patterns and command strings for player management.
 */
using System.Collections.Generic;

namespace ValnoVik.Models;

public sealed class PlayerListsState
{
    public List<PlayerListEntry> Whitelist { get; set; } = new List<PlayerListEntry>();

    public List<PlayerListEntry> Bans { get; set; } = new List<PlayerListEntry>();
}

public sealed class PlayerToolTemplates
{
    public bool SupportsMinecraftListFiles { get; set; }

    /// <summary>
    /// Tracking needs both patterns: if either the join or the leave regex is blank, this is false.
    /// </summary>
    public bool CanTrackPlayers
    {
        get { return !string.IsNullOrWhiteSpace(PlayerJoinRegex) && !string.IsNullOrWhiteSpace(PlayerLeaveRegex); }
    }

    public string PlayerJoinRegex { get; set; } = string.Empty;

    public string PlayerLeaveRegex { get; set; } = string.Empty;

    /// <summary>
    /// All command templates default to empty strings.
    /// </summary>
    public string KickCommandTemplate { get; set; } = string.Empty;

    public string BanCommandTemplate { get; set; } = string.Empty;

    public string UnbanCommandTemplate { get; set; } = string.Empty;

    public string WhitelistAddCommandTemplate { get; set; } = string.Empty;

    public string WhitelistRemoveCommandTemplate { get; set; } = string.Empty;
}
