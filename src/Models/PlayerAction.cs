/*
 * Moderation actions on a player: kick, ban, unban, whitelist changes.
 */
namespace ValnoVik.Models;

public enum PlayerAction
{
    Kick,
    Ban,
    Unban,
    WhitelistAdd,
    WhitelistRemove
}
