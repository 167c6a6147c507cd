namespace ValnoVik.Models;

/// <summary>
/// One line of the event log (events.jsonl). Severity is a name such as Info, Warning or Error.
/// </summary>
public sealed class ServerEvent
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? ServerId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Severity { get; set; } = "Info";
    public string Message { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
