/*
 * Appends lifecycle records for servers to one JSON file and trims that file to the newest
 * entries. Add holds a lock across the whole read, append, trim and write, so two callers in this
 * process cannot lose each other's entries. Each call reloads the full list and writes it to a
 * temporary file, which then replaces or becomes the real file. Enums are stored by name, and any
 * failure is logged and swallowed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Keeps a per-server history of lifecycle steps (started, completed, failed) as one JSON list,
/// newest last, capped at the most recent entries.
/// </summary>
public sealed class ServerStatusTimelineService
{
    /// <summary>
    /// Upper bound on stored entries; when the list grows past it, the oldest entries are dropped
    /// first.
    /// </summary>
    private const int MaximumEntries = 2000;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _filePath;
    private readonly object _lock = new();

    public ServerStatusTimelineService(string filePath) => _filePath = filePath;

    private sealed class Entry
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ServerId { get; set; } = string.Empty;
        public string ServerName { get; set; } = string.Empty;
        public ServerStatusTimelineType Type { get; set; }
        public string Message { get; set; } = string.Empty;
        public string? Details { get; set; }
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    }

    public void Add(string serverId, string serverName, ServerStatusTimelineType type, string message, string? details = null)
    {
        lock (_lock)
        {
            try
            {
                var entries = Load();
                entries.Add(new Entry { ServerId = serverId, ServerName = serverName, Type = type, Message = message, Details = details });
                // Entries are kept oldest first, so trimming from index 0 keeps the newest. For
                // example, 2001 entries after the append gives RemoveRange(0, 1).
                if (entries.Count > MaximumEntries) entries.RemoveRange(0, entries.Count - MaximumEntries);

                // GetFullPath ensures that a bare file name still yields a directory to create.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
                var temp = _filePath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(entries, JsonOptions));
                // The .tmp file is fully written before it is swapped in. File.Replace needs an
                // existing destination, so the very first write uses Move instead.
                if (File.Exists(_filePath)) File.Replace(temp, _filePath, null);
                else File.Move(temp, _filePath);
            }
            catch (Exception error)
            {
                // The timeline is a record only; a failed write never fails the operation itself.
                QuietLog.Ignored(error, "ServerStatusTimelineService.Add");
            }
        }
    }

    private List<Entry> Load()
    {
        if (!File.Exists(_filePath)) return new List<Entry>();
        // A malformed file, or one holding JSON null, counts as empty, so the next Add starts a
        // fresh list and overwrites it.
        try { return JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_filePath), JsonOptions) ?? new List<Entry>(); }
        catch (JsonException) { return new List<Entry>(); }
    }
}
