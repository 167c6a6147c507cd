using System.Text.Json.Serialization;

namespace ValnoVik.Models;

/// <summary>
/// A player parsed from an RCON player list. Identifier is the game's id (SteamID, UUID, ...) and
/// may be empty.
/// </summary>
public sealed class RconPlayer
{
    public string Name { get; set; } = string.Empty;
    public string Identifier { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public DateTimeOffset SeenUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The identifier commands should target: Identifier, or Name when Identifier is blank.
    /// </summary>
    [JsonIgnore]
    public string DisplayIdentifier => string.IsNullOrWhiteSpace(Identifier) ? Name : Identifier;
}

/// <summary>
/// A ban that is lifted automatically at ExpiresUtc (temporary-bans.json).
/// </summary>
public sealed class TemporaryBanEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ServerId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string PlayerName { get; set; } = string.Empty;
    public string Identifier { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string BannedBy { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresUtc { get; set; }
    public DateTimeOffset? ReleasedUtc { get; set; }
    public int ReleaseAttempts { get; set; }
    public string LastError { get; set; } = string.Empty;

    /// <summary>
    /// Still waiting to be lifted; a failed release attempt keeps the entry active.
    /// </summary>
    [JsonIgnore]
    public bool IsActive => ReleasedUtc == null;
}

/// <summary>
/// One RCON command run from the manager (rcon-audit.json); Command and Details are redacted.
/// </summary>
public sealed class RconAuditEntry
{
    public string ServerId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string Actor { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Details { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
