/*
 * Player-list parser choice; Auto is value zero, the default.
 */
namespace ValnoVik.Models;

public enum RconPlayerParserType
{
    Auto,
    Ark,
    Minecraft,
    Rust,
    Palworld,
    LineBased,
    SevenDays,
    SourceStatus,
    Zomboid
}
