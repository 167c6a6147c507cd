/*
 * Keeps one JSON list of banned player names, each with a reason and the name of whoever added it.
 * Every operation takes the same lock and rereads the file. Writes go to a temporary file that
 * then replaces the real one. Reading for display tolerates malformed JSON, while changes do not.
 */
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services.Addons;

/// <summary>
/// Operator ban list shared between servers, stored as a JSON file.
/// </summary>
public sealed class SharedBanListService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _file;
    private readonly object _sync = new();

    public SharedBanListService(string file)
    {
        _file = file;
    }

    /// <summary>
    /// The file is always named shared-bans.json and sits directly inside the given root.
    /// </summary>
    public static SharedBanListService ForDataRoot(string dataRoot) => new(Path.Combine(dataRoot, "shared-bans.json"));

    public List<PlayerListEntry> GetAll()
    {
        lock (_sync)
        {
            try
            {
                return ReadAllOrThrow();
            }
            catch (JsonException)
            {
                // Malformed JSON yields an empty list here, but other I/O errors still propagate
                // to the caller.
                return new List<PlayerListEntry>();
            }
        }
    }

    /// <summary>
    /// The changes read through this, so a malformed file throws instead of being saved over with
    /// a list that lost every ban.
    /// </summary>
    private List<PlayerListEntry> ReadAllOrThrow() =>
        File.Exists(_file)
            ? JsonSerializer.Deserialize<List<PlayerListEntry>>(File.ReadAllText(_file)) ?? new List<PlayerListEntry>()
            : new List<PlayerListEntry>();

    public bool AddOrUpdate(string player, string reason, string addedBy)
    {
        player = (player ?? "").Trim();
        if (player.Length == 0) return false;

        lock (_sync)
        {
            var all = ReadAllOrThrow();
            // Names match ignoring case, so adding "Bob" replaces an existing "bob" entry instead
            // of duplicating it.
            all.RemoveAll(e => string.Equals(e.Name, player, StringComparison.OrdinalIgnoreCase));
            all.Add(new PlayerListEntry { Name = player, Reason = (reason ?? "").Trim(), AddedBy = addedBy ?? "" });
            Save(all);
            return true;
        }
    }

    public bool Remove(string player)
    {
        lock (_sync)
        {
            var all = ReadAllOrThrow();
            var removed = all.RemoveAll(e => string.Equals(e.Name, (player ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            // Nothing is written when no name matched, so the file is left untouched.
            if (removed > 0) Save(all);
            return removed > 0;
        }
    }

    private void Save(List<PlayerListEntry> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        var tmp = _file + ".tmp";
        // Entries are sorted by name ignoring case, which keeps the file order stable from one
        // save to the next.
        File.WriteAllText(tmp, JsonSerializer.Serialize(all.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList(), Json));
        // If writing the temporary file fails, the existing list stays in place, because only this
        // move replaces it.
        File.Move(tmp, _file, overwrite: true);
    }
}
