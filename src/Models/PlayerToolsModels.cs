namespace ValnoVik.Models;

/// <summary>
/// A player seen online through the console join lines; Id is empty when the game prints none.
/// </summary>
public sealed class OnlinePlayer
{
    public string Name { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public DateTimeOffset JoinedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// One line of a server's player history (Joined, Left, Kicked, Banned, ...).
/// </summary>
public sealed class PlayerHistoryEntry
{
    public string ServerId { get; set; } = string.Empty;
    public string PlayerName { get; set; } = string.Empty;
    public string PlayerId { get; set; } = string.Empty;
    public string Event { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// A whitelist or ban list entry. Reason and AddedBy are only filled for bans.
/// </summary>
public sealed class PlayerListEntry
{
    public string Name { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string AddedBy { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
