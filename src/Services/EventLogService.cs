/*
 * Records each event twice under the logs folder, as a readable text line and as a JSON line, then
 * raises EventAdded. One lock serializes all writes, and both files go through the rotation helper
 * with a 5 MB limit and three archives before anything is appended. When the caller gives no
 * severity, it is guessed from keywords in the type and message. Reads return the newest entries
 * from the JSON file or the tail of the text file.
 */
using System.Text.Json;

namespace ValnoVik.Services;

public sealed class EventLogService
{
    private readonly AppPaths _paths;
    private readonly object _lock = new();
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = false };
    private const long MaximumLogBytes = 5 * 1024 * 1024;
    private const int ArchivesToKeep = 3;

    public EventLogService(AppPaths paths) => _paths = paths;

    public event EventHandler<Models.ServerEvent>? EventAdded;

    /// <summary>
    /// For example, a message of "Process exited" gives Warning, while "crash after stopped" gives
    /// Error because error words are checked first.
    /// </summary>
    public void Add(string? serverId, string type, string message) => Add(serverId, type, message, InferSeverity(type, message));

    public void Add(string? serverId, string type, string message, string severity)
    {
        var evt = new Models.ServerEvent
        {
            Id = Guid.NewGuid().ToString("N"),
            ServerId = serverId,
            Type = string.IsNullOrWhiteSpace(type) ? "Info" : type,
            Severity = string.IsNullOrWhiteSpace(severity) ? "Info" : severity,
            Message = message,
            CreatedAtUtc = DateTime.UtcNow
        };

        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(_paths.Logs);
                var textPath = Path.Combine(_paths.Logs, "events.log");
                var structuredPath = Path.Combine(_paths.Logs, "events.jsonl");

                LogFileRotation.RotateIfNeeded(textPath, MaximumLogBytes, ArchivesToKeep);
                LogFileRotation.RotateIfNeeded(structuredPath, MaximumLogBytes, ArchivesToKeep);

                File.AppendAllText(textPath, $"{evt.CreatedAtUtc:O} [{serverId}] [{evt.Type}] [{evt.Severity}] {message}{Environment.NewLine}");
                File.AppendAllText(structuredPath, JsonSerializer.Serialize(evt, _jsonOptions) + Environment.NewLine);
            }
            catch (Exception)
            {
                // Event logging must never break server supervision.
            }
        }

        // File failures are swallowed inside the lock, yet listeners are still notified outside
        // it, so subscribers see every event even when the disk write fails.
        EventAdded?.Invoke(this, evt);
    }

    public IReadOnlyList<Models.ServerEvent> ReadRecent(int limit = 200, string? serverId = null, string? minimumSeverity = null)
    {
        // A limit of 0 or less still returns up to one event, and anything above 500 is capped.
        limit = Math.Clamp(limit, 1, 500);
        var path = Path.Combine(_paths.Logs, "events.jsonl");
        if (!File.Exists(path)) return Array.Empty<Models.ServerEvent>();

        // Reads the whole file and walks it from the newest line back. Lines that fail to parse
        // are skipped, and the server filter ignores case.
        IEnumerable<Models.ServerEvent> events = File.ReadLines(path).Reverse()
            .Select(TryParseEvent)
            .Where(e => e is not null)
            .Select(e => e!)
            .Where(e => string.IsNullOrWhiteSpace(serverId) || string.Equals(e.ServerId, serverId, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(minimumSeverity))
        {
            var minLevel = SeverityLevel(minimumSeverity);
            // Missing or unknown severities rank as Info, so a minimum of Warning drops them while
            // a minimum of Info keeps them.
            events = events.Where(e => SeverityLevel(e.Severity) >= minLevel);
        }

        return events.Take(limit).ToList();
    }

    public IEnumerable<string> ReadTail(int lineCount = 200)
    {
        var logPath = Path.Combine(_paths.Logs, "events.log");
        if (!File.Exists(logPath)) return Array.Empty<string>();
        // A lineCount of zero or less yields an empty list.
        return File.ReadLines(logPath).TakeLast(lineCount).ToList();
    }

    private Models.ServerEvent? TryParseEvent(string line)
    {
        try { return JsonSerializer.Deserialize<Models.ServerEvent>(line, _jsonOptions); }
        catch { return null; }
    }

    private static string InferSeverity(string type, string message)
    {
        var text = (type + " " + message).ToLowerInvariant();
        if (text.Contains("crash") || text.Contains("failed") || text.Contains("error") || text.Contains("exception")) return "Error";
        if (text.Contains("exited") || text.Contains("stopped") || text.Contains("killed") || text.Contains("warning")) return "Warning";
        return "Info";
    }

    private static int SeverityLevel(string? severity) => severity?.ToLowerInvariant() switch
    {
        "debug" => 0,
        "info" => 1,
        "warning" => 2,
        "warn" => 2,
        "error" => 3,
        "critical" => 4,
        _ => 1
    };
}
