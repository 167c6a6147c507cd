/*
 * Tracks which players are online on each managed server by matching the profile's join and leave
 * patterns against captured process output. It records joins, leaves and panel actions as one JSON
 * object per line in a per-server history file, and it runs kick, ban, unban and whitelist
 * actions. Process events feed OnOutput and ResetOnline, which update the in-memory online map,
 * append history and raise PlayersChanged. ExecuteAsync cleans the input and checks
 * GetUnavailableReason. For a stopped list-file server it then edits whitelist.json or
 * banned-players.json directly; otherwise it fills the profile's command template and sends it
 * through the console or RCON. History and lists.json reads and writes go through WithFileLock, a
 * named mutex shared between processes.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>Player management (kick/ban/whitelist) plus the lightweight online/history model.</summary>
public sealed class PlayerToolsService : IDisposable
{
    /// <summary>
    /// PruneHistory drops history entries older than this many days.
    /// </summary>
    public const int RetentionDays = 90;
    /// <summary>
    /// PruneHistory keeps at most this many entries per server, always the newest ones.
    /// </summary>
    public const int MaxHistoryEntriesPerServer = 20_000;
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session, so it is shared only by processes
    /// in that session.
    /// </summary>
    private const string MutexName = @"Local\ValnoVik.PlayerTools.v1";

    /// <summary>
    /// Used for lists.json. The Web defaults give camelCase property names and case-insensitive
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// History uses no indentation, because each JSONL entry must stay on a single line.
    /// </summary>
    private static readonly JsonSerializerOptions LineOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Shared by UUID lookups. A request that runs past ten seconds ends in TaskCanceledException,
    /// which LookupMinecraftUuidAsync turns into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Output arrives as "[serverId] text". For example, "[srv-1] Steve joined" gives id "srv-1"
    /// and line "Steve joined", and OnOutput ignores lines without this prefix.
    /// </summary>
    private static readonly Regex OutputPrefix = new(@"^\[(?<id>[^\]]+)\] (?<line>.*)$", RegexOptions.Compiled);

    private readonly AppHost _host;
    /// <summary>
    /// Maps server id to a map of player name to OnlinePlayer. Both levels are case-insensitive, so
    /// a leave line with different casing still removes the matching join.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, OnlinePlayer>> _online = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caches the compiled join/leave pair per game id and pattern text. A null element means
    /// tracking in that direction is off.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Regex? Join, Regex? Leave)> _regexCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Marks servers whose history was pruned in this process, so pruning runs only on the first
    /// append per server.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _prunedThisSession = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Dispose sets this, and OnOutput checks it to stop parsing lines that still arrive.
    /// </summary>
    private bool _disposed;

    public PlayerToolsService(AppHost host)
    {
        _host = host;
        // Creates the folder up front so the first history append or list write has somewhere to
        // go.
        Directory.CreateDirectory(Root);
        _host.Processes.OutputReceived += OnOutput;
        // A fresh start clears the online list without a reason, so no Left entries are written
        // for it.
        _host.Processes.ProcessStarted += (_, server) => ResetOnline(server.Id, reason: null);
        // On exit, every player still listed gets a Left history entry with the reason "Server
        // stopped".
        _host.Processes.ProcessExited += (_, serverId) => ResetOnline(serverId, reason: "Server stopped");
    }

    /// <summary>The player-tools folder under the application's data root.</summary>
    private string Root => Path.Combine(_host.Paths.DataRoot, "player-tools");

    /// <summary>
    /// Example: id "my server/1" becomes "my_server_1.history.jsonl" under Root.
    /// </summary>
    private string HistoryFile(string serverId) => Path.Combine(Root, SafeId(serverId) + ".history.jsonl");
    private string ListsFile(string serverId) => Path.Combine(Root, SafeId(serverId) + ".lists.json");

    /// <summary>
    /// Replaces each character other than a letter, digit, '-' or '_' with '_' so the id cannot
    /// form a path separator. A null id becomes "unknown".
    /// </summary>
    private static string SafeId(string id) => string.Concat((id ?? "unknown").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_'));

    // ------------------------------------------------------------------
    // Availability
    // ------------------------------------------------------------------

    /// <summary>Templates are read from the server's game profile, falling back to built-in defaults.</summary>
    public PlayerToolTemplates GetTemplates(ServerInstance server)
        => PlayerToolDefaults.Resolve(_host.Profiles.Get(server.GameId), server.GameId);

    /// <summary>
    /// Any other action yields an empty template, which GetUnavailableReason reports as a missing
    /// command template.
    /// </summary>
    public static string GetTemplate(PlayerToolTemplates t, PlayerAction action) => action switch
    {
        PlayerAction.Kick => t.KickCommandTemplate,
        PlayerAction.Ban => t.BanCommandTemplate,
        PlayerAction.Unban => t.UnbanCommandTemplate,
        PlayerAction.WhitelistAdd => t.WhitelistAddCommandTemplate,
        PlayerAction.WhitelistRemove => t.WhitelistRemoveCommandTemplate,
        _ => string.Empty,
    };

    /// <summary>True only when this process owns the running server's stdin (not adopted, not a separate console window).</summary>
    public bool HasConsole(ServerInstance server)
    {
        // A stopped or adopted server has no stdin owned by this process.
        if (!_host.Processes.IsRunning(server.Id) || _host.Processes.IsAdopted(server.Id)) return false;
        var profile = _host.Profiles.Get(server.GameId);
        // A server without a profile is assumed to have captured stdin. Only the ConsoleWindow
        // mode, compared case-insensitively, rules the console out.
        return profile == null || !profile.ProcessMode.Equals("ConsoleWindow", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Requires both RCON enabled in the server settings and a running process.
    /// </summary>
    public bool HasRcon(ServerInstance server)
        => server.Rcon?.Enabled == true && _host.Processes.IsRunning(server.Id);

    /// <summary>Null when the panel action is usable right now; otherwise the reason to show instead.</summary>
    public string? GetUnavailableReason(ServerInstance server, PlayerAction action)
    {
        var t = GetTemplates(server);
        var running = _host.Processes.IsRunning(server.Id);
        // List-file profiles can do every action except Kick while stopped, because ExecuteAsync
        // edits the files directly; a Kick needs a live server.
        if (t.SupportsMinecraftListFiles && !running && action != PlayerAction.Kick) return null;
        // The template check comes before the running check, so a missing template is reported
        // even for a stopped server.
        if (string.IsNullOrWhiteSpace(GetTemplate(t, action))) return $"This game profile has no {action} command template.";
        if (!running) return "The server is not running.";
        // Either channel is enough; ExecuteAsync prefers the console when both exist.
        if (HasConsole(server) || HasRcon(server)) return null;
        return _host.Processes.IsAdopted(server.Id)
            ? "This server was adopted by the background agent and has no console in this process. Enable RCON to use player commands."
            : "This server runs in its own console window (no captured stdin). Enable RCON to use player commands.";
    }

    // ------------------------------------------------------------------
    // Online tracking (join/leave lines parsed from the process output stream)
    // ------------------------------------------------------------------

    public IReadOnlyList<OnlinePlayer> GetOnline(string serverId)
        => _online.TryGetValue(serverId, out var players) ? players.Values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList() : new List<OnlinePlayer>();

    /// <summary>
    /// Removes the whole per-server map at once. RaiseChanged fires even when nothing was removed,
    /// so the UI refreshes on every start and exit.
    /// </summary>
    private void ResetOnline(string serverId, string? reason)
    {
        if (_online.TryRemove(serverId, out var players))
        {
            // A null reason, used on process start, clears the list without writing history.
            if (reason != null)
                foreach (var p in players.Values)
                    AppendHistory(new PlayerHistoryEntry { ServerId = serverId, PlayerName = p.Name, PlayerId = p.Id, Event = "Left", Details = reason });
        }
        RaiseChanged(serverId);
    }

    private void OnOutput(object? sender, string formatted)
    {
        if (_disposed || string.IsNullOrEmpty(formatted)) return;
        try
        {
            var m = OutputPrefix.Match(formatted);
            if (!m.Success) return;
            var serverId = m.Groups["id"].Value;
            var line = m.Groups["line"].Value;
            // Lines tagged with an id the repository does not know are ignored.
            var server = _host.Repository.GetServer(serverId);
            if (server == null) return;
            var (join, leave) = GetRegexes(server);
            string name, id;
            // The join pattern is tried first, so a line matching both patterns counts only as a
            // join.
            if (join != null && TryMatch(join, line, out name, out id))
            {
                // Creates the server's map on first use. A repeat join under the same name
                // overwrites the entry and updates its id.
                _online.GetOrAdd(serverId, _ => new ConcurrentDictionary<string, OnlinePlayer>(StringComparer.OrdinalIgnoreCase))[name] = new OnlinePlayer { Name = name, Id = id };
                AppendHistory(new PlayerHistoryEntry { ServerId = serverId, PlayerName = name, PlayerId = id, Event = "Joined" });
                RaiseChanged(serverId);
            }
            else if (leave != null && TryMatch(leave, line, out name, out id))
            {
                // A leave for a name that is not tracked still writes a Left history entry.
                if (_online.TryGetValue(serverId, out var players)) players.TryRemove(name, out _);
                AppendHistory(new PlayerHistoryEntry { ServerId = serverId, PlayerName = name, PlayerId = id, Event = "Left" });
                RaiseChanged(serverId);
            }
        }
        catch
        {
            // Never let parsing escape the output pump thread.
        }
    }

    private static bool TryMatch(Regex regex, string line, out string name, out string id)
    {
        // The out values are set before any return, so callers see empty strings on failure.
        name = id = string.Empty;
        var m = regex.Match(line);
        if (!m.Success) return false;
        // Takes the named group "name" if it matched, else the first capture group. For example,
        // "^(\w+) joined" on "Steve joined" gives "Steve", while a pattern with no groups gives an
        // empty name and the method returns false.
        name = (m.Groups["name"].Success ? m.Groups["name"].Value : m.Groups.Count > 1 ? m.Groups[1].Value : string.Empty).Trim();
        // The id comes only from a named group "id"; without one, it stays empty.
        id = m.Groups["id"].Success ? m.Groups["id"].Value.Trim() : string.Empty;
        return name.Length > 0;
    }

    private (Regex? Join, Regex? Leave) GetRegexes(ServerInstance server)
    {
        var t = GetTemplates(server);
        var key = server.GameId + "\u0001" + t.PlayerJoinRegex + "\u0001" + t.PlayerLeaveRegex;
        return _regexCache.GetOrAdd(key, _ => (Compile(t.PlayerJoinRegex), Compile(t.PlayerLeaveRegex)));
    }

    /// <summary>Invalid or overlong patterns are treated as "no tracking", never as a crash.</summary>
    internal static Regex? Compile(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return null;
        // A bad pattern throws ArgumentException here and becomes null. A match that exceeds 250
        // ms throws at match time instead, and OnOutput's catch absorbs it.
        try { return new Regex(pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250)); }
        catch (ArgumentException) { return null; }
    }

    // ------------------------------------------------------------------
    // History (per-server JSONL in the player-tools folder)
    // ------------------------------------------------------------------

    public void AppendHistory(PlayerHistoryEntry entry)
    {
        try
        {
            // Serialising before taking the lock keeps the mutex held only for the file append.
            var line = JsonSerializer.Serialize(entry, LineOptions);
            WithFileLock(() =>
            {
                Directory.CreateDirectory(Root);
                // Re-creates the folder in case it was removed after construction.
                File.AppendAllText(HistoryFile(entry.ServerId), line + Environment.NewLine, Encoding.UTF8);
            });
            // TryAdd succeeds only once per server per process, so the first append also triggers
            // a prune.
            if (_prunedThisSession.TryAdd(entry.ServerId, true)) PruneHistory(entry.ServerId);
        }
        catch
        {
            // Logging must never break the caller.
        }
    }

    public IReadOnlyList<PlayerHistoryEntry> GetHistory(string serverId, string? search = null, int max = 2000)
    {
        // Loads the whole file on every call; filtering and sorting happen in memory.
        IEnumerable<PlayerHistoryEntry> all = ReadHistory(serverId);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            // Matches a case-insensitive substring in any of four fields, so "kick" finds Event
            // "Kicked".
            all = all.Where(e => e.PlayerName.Contains(s, StringComparison.OrdinalIgnoreCase)
                              || e.PlayerId.Contains(s, StringComparison.OrdinalIgnoreCase)
                              || e.Event.Contains(s, StringComparison.OrdinalIgnoreCase)
                              || e.Details.Contains(s, StringComparison.OrdinalIgnoreCase));
        }
        // Sorts newest first before Take, so max keeps the most recent matches.
        return all.OrderByDescending(e => e.CreatedUtc).Take(max).ToList();
    }

    private List<PlayerHistoryEntry> ReadHistory(string serverId)
    {
        var list = new List<PlayerHistoryEntry>();
        var path = HistoryFile(serverId);
        var lines = Array.Empty<string>();
        // Only the raw read happens under the lock; parsing runs after the mutex is released. A
        // missing file leaves the array empty.
        WithFileLock(() => { if (File.Exists(path)) lines = File.ReadAllLines(path, Encoding.UTF8); });
        foreach (var raw in lines)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            try
            {
                // A line holding the JSON literal null deserialises to null and is skipped.
                var e = JsonSerializer.Deserialize<PlayerHistoryEntry>(raw, LineOptions);
                if (e != null) list.Add(e);
            }
            catch (JsonException)
            {
                // A corrupt line must never break the panel.
            }
        }
        return list;
    }

    /// <summary>Keeps the newest entries inside the retention window; idempotent (rewrites atomically only when needed).</summary>
    public void PruneHistory(string serverId)
    {
        try
        {
            var cutoff = DateTimeOffset.UtcNow.AddDays(-RetentionDays);
            var entries = ReadHistory(serverId);
            // Keeps entries inside the window, oldest first, then the last 20,000, which are the
            // newest. Example: 20,050 recent entries lose their 50 oldest.
            var keep = entries.Where(e => e.CreatedUtc >= cutoff).OrderBy(e => e.CreatedUtc).TakeLast(MaxHistoryEntriesPerServer).ToList();
            // When nothing was dropped, the file is not rewritten, so repeated calls are cheap.
            if (keep.Count == entries.Count) return;
            var path = HistoryFile(serverId);
            WithFileLock(() =>
            {
                var tmp = path + ".tmp";
                // Writes to a .tmp file and then moves it over the original, so a reader never
                // sees a half-written file.
                File.WriteAllLines(tmp, keep.Select(e => JsonSerializer.Serialize(e, LineOptions)), Encoding.UTF8);
                File.Move(tmp, path, overwrite: true);
            });
        }
        catch
        {
            // Best-effort maintenance.
        }
    }

    /// <summary>Known names for autocomplete: online players first, then recent distinct history names.</summary>
    public IReadOnlyList<string> GetKnownPlayerNames(string serverId, int max = 50)
    {
        var names = new List<string>();
        // Online names go first, so Distinct below keeps them ahead of history names.
        names.AddRange(GetOnline(serverId).Select(p => p.Name));
        // History comes back newest first, so recently seen names follow the online ones.
        names.AddRange(GetHistory(serverId, max: 1000).Select(e => e.PlayerName));
        // Blank names are dropped, and case-insensitive duplicates keep their first occurrence
        // before max is applied.
        return names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).Take(max).ToList();
    }

    // ------------------------------------------------------------------
    // Whitelist / bans
    //   Minecraft: native whitelist.json / banned-players.json files (read always, edited directly while the server is stopped).
    //   Everything else: the manager's own lists (lists.json) made effective through command templates.
    // ------------------------------------------------------------------

    public PlayerListsState GetLists(ServerInstance server)
    {
        var manager = LoadManagerLists(server.Id);
        var t = GetTemplates(server);
        // For list-file profiles with an install path, the server's own files replace the
        // whitelist and bans from lists.json in the returned state.
        if (t.SupportsMinecraftListFiles && !string.IsNullOrWhiteSpace(server.InstallPath))
        {
            manager.Whitelist = ReadMinecraftList(Path.Combine(server.InstallPath, "whitelist.json"), bans: false);
            manager.Bans = ReadMinecraftList(Path.Combine(server.InstallPath, "banned-players.json"), bans: true);
        }
        return manager;
    }

    private PlayerListsState LoadManagerLists(string serverId)
    {
        PlayerListsState? state = null;
        WithFileLock(() =>
        {
            var path = ListsFile(serverId);
            // A missing file or invalid JSON both yield an empty PlayerListsState.
            if (!File.Exists(path)) return;
            try { state = JsonSerializer.Deserialize<PlayerListsState>(File.ReadAllText(path, Encoding.UTF8), JsonOptions); }
            catch (JsonException) { state = null; }
        });
        return state ?? new PlayerListsState();
    }

    /// <summary>
    /// Reading, changing and writing all happen inside one lock, so two updates cannot interleave.
    /// A corrupt file starts from an empty state and is overwritten.
    /// </summary>
    private void UpdateManagerLists(string serverId, Action<PlayerListsState> change)
        => WithFileLock(() =>
        {
            var path = ListsFile(serverId);
            var state = new PlayerListsState();
            if (File.Exists(path))
                try { state = JsonSerializer.Deserialize<PlayerListsState>(File.ReadAllText(path, Encoding.UTF8), JsonOptions) ?? new PlayerListsState(); }
                catch (JsonException) { state = new PlayerListsState(); }
            change(state);
            Directory.CreateDirectory(Root);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, JsonOptions), Encoding.UTF8);
            File.Move(tmp, path, overwrite: true);
        });

    /// <summary>
    /// A top-level value that is not an array yields no entries, and non-object elements are
    /// skipped. If a field is not a string, GetValue throws, and the catch returns the entries read
    /// up to that point.
    /// </summary>
    private static List<PlayerListEntry> ReadMinecraftList(string path, bool bans)
    {
        var entries = new List<PlayerListEntry>();
        try
        {
            if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonArray arr) return entries;
            foreach (var node in arr)
            {
                if (node is not JsonObject o) continue;
                var entry = new PlayerListEntry
                {
                    Name = o["name"]?.GetValue<string>() ?? string.Empty,
                    Id = o["uuid"]?.GetValue<string>() ?? string.Empty,
                };
                // Only banned-players.json carries reason, source and created fields.
                if (bans)
                {
                    entry.Reason = o["reason"]?.GetValue<string>() ?? string.Empty;
                    entry.AddedBy = o["source"]?.GetValue<string>() ?? string.Empty;
                    // An unparseable created value leaves CreatedUtc at its default.
                    if (DateTimeOffset.TryParse(o["created"]?.GetValue<string>(), out var created)) entry.CreatedUtc = created;
                }
                entries.Add(entry);
            }
        }
        catch
        {
            // An unreadable list file just shows empty; the server owns the file.
        }
        return entries;
    }

    /// <summary>
    /// Executes one panel action. A stopped Minecraft server has its list files edited directly;
    /// otherwise the profile's command template is sent through the console or RCON.
    /// </summary>
    public async Task<string> ExecuteAsync(ServerInstance server, PlayerAction action, string playerName, string reason, string actor, CancellationToken cancellationToken = default)
    {
        // The name is sanitised before the empty check, so a name of only quotes-turned-spaces or
        // separators is rejected.
        var name = Sanitize(playerName);
        if (name.Length == 0) throw new InvalidOperationException("Player name is required.");
        var why = Sanitize(reason);
        // Availability is checked before any side effect, so a refused action writes nothing.
        var unavailable = GetUnavailableReason(server, action);
        if (unavailable != null) throw new InvalidOperationException(unavailable);

        var t = GetTemplates(server);
        var running = _host.Processes.IsRunning(server.Id);
        // The id is resolved before the action runs, from the online list or from history.
        var id = FindPlayerId(server.Id, name);
        string outcome;
        // Mirrors the list-file branch in GetUnavailableReason: a stopped list-file server gets
        // its files edited.
        if (t.SupportsMinecraftListFiles && !running)
        {
            outcome = await EditMinecraftFilesAsync(server, action, name, why, actor, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var template = GetTemplate(t, action);
            var command = FillTemplate(template, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["name"] = name,
                ["id"] = string.IsNullOrWhiteSpace(id) ? name : Sanitize(id),
                ["reason"] = why,
            }).Trim();
            if (HasConsole(server))
            {
                await _host.Processes.SendCommandAsync(server.Id, command, cancellationToken).ConfigureAwait(false);
                outcome = "Sent via console: " + command;
            }
            else
            {
                var rcon = await _host.PlayerRcon.ExecuteCommandAsync(server, command, actor, action.ToString(), name, true, cancellationToken).ConfigureAwait(false);
                // A failed RCON call throws, so no list change or history entry is recorded.
                if (!rcon.Success) throw new InvalidOperationException("RCON command failed: " + rcon.Response);
                outcome = "Sent via RCON: " + command + (string.IsNullOrWhiteSpace(rcon.Response) ? string.Empty : " → " + rcon.Response.Trim());
            }
            // Only profiles without list files mirror the action into lists.json; list-file
            // profiles read the server's own files in GetLists.
            if (!t.SupportsMinecraftListFiles) RecordManagerList(server.Id, action, name, id, why, actor);
        }

        // The default arm names WhitelistRemove and also catches any other value.
        var eventName = action switch
        {
            PlayerAction.Kick => "Kicked",
            PlayerAction.Ban => "Banned",
            PlayerAction.Unban => "Unbanned",
            PlayerAction.WhitelistAdd => "WhitelistAdded",
            _ => "WhitelistRemoved",
        };
        // Example: reason "griefing" and actor "admin" give Details "griefing by admin"; with an
        // empty reason it is just "by admin".
        AppendHistory(new PlayerHistoryEntry { ServerId = server.Id, PlayerName = name, PlayerId = id, Event = eventName, Details = (why.Length > 0 ? why + " " : string.Empty) + "by " + actor });
        _host.Events.Add(server.Id, "Player Tools", $"{eventName} {name} by {actor}. {outcome}", "Info");
        RaiseChanged(server.Id);
        return outcome;
    }

    private string FindPlayerId(string serverId, string name)
    {
        // An online entry with a non-empty id wins. Otherwise the newest history entry for that
        // name with an id, within the latest 500, is used; failing both, the id is empty.
        if (_online.TryGetValue(serverId, out var players) && players.TryGetValue(name, out var online) && online.Id.Length > 0) return online.Id;
        var recent = GetHistory(serverId, max: 500).FirstOrDefault(e => e.PlayerName.Equals(name, StringComparison.OrdinalIgnoreCase) && e.PlayerId.Length > 0);
        return recent?.PlayerId ?? string.Empty;
    }

    /// <summary>Keeps the manager's own list in step with console actions so the Bans/Whitelist tabs are always accurate.</summary>
    private void RecordManagerList(string serverId, PlayerAction action, string name, string id, string reason, string actor)
    {
        // A kick changes no list.
        if (action == PlayerAction.Kick) return;
        UpdateManagerLists(serverId, state =>
        {
            var list = action is PlayerAction.Ban or PlayerAction.Unban ? state.Bans : state.Whitelist;
            // Removing every same-name entry first keeps at most one entry per name. Unban and
            // WhitelistRemove stop after this removal.
            list.RemoveAll(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (action is PlayerAction.Ban or PlayerAction.WhitelistAdd)
                list.Add(new PlayerListEntry { Name = name, Id = id, Reason = reason, AddedBy = actor });
        });
    }

    // ---- Minecraft: native list files (server stopped) ----

    private static async Task<string> EditMinecraftFilesAsync(ServerInstance server, PlayerAction action, string name, string reason, string actor, CancellationToken ct)
    {
        // Editing needs an existing install folder, since the list files live there.
        if (string.IsNullOrWhiteSpace(server.InstallPath) || !Directory.Exists(server.InstallPath))
            throw new InvalidOperationException("Server install folder not found.");
        // Ban and Unban edit banned-players.json; the whitelist actions edit whitelist.json.
        var bans = action is PlayerAction.Ban or PlayerAction.Unban;
        var add = action is PlayerAction.Ban or PlayerAction.WhitelistAdd;
        var file = Path.Combine(server.InstallPath, bans ? "banned-players.json" : "whitelist.json");

        var arr = new JsonArray();
        if (File.Exists(file))
        {
            // If the file parses but is not an array, editing starts from an empty array. Invalid
            // JSON aborts before anything is written.
            try { arr = JsonNode.Parse(await File.ReadAllTextAsync(file, ct).ConfigureAwait(false)) as JsonArray ?? new JsonArray(); }
            catch (JsonException) { throw new InvalidOperationException(Path.GetFileName(file) + " is not valid JSON; fix or delete it first."); }
        }

        // Drop every existing entry for this name.
        for (var i = arr.Count - 1; i >= 0; i--)
            if (arr[i] is JsonObject o && string.Equals(o["name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase)) arr.RemoveAt(i);

        if (add)
        {
            // The UUID is looked up only when adding; a failed lookup throws before the file is
            // touched.
            var uuid = await LookupMinecraftUuidAsync(name, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Could not find a Mojang account named '" + name + "'.");
            var entry = new JsonObject { ["uuid"] = uuid, ["name"] = name };
            if (bans)
            {
                // banned-players.json dates use "yyyy-MM-dd HH:mm:ss +hhmm".
                entry["created"] = FormatMinecraftDate(DateTimeOffset.Now);
                entry["source"] = "ValnoVik (" + actor + ")";
                // Bans written here never expire.
                entry["expires"] = "forever";
                // An empty reason falls back to a fixed default text.
                entry["reason"] = reason.Length > 0 ? reason : "Banned by an operator.";
            }
            arr.Add(entry);
        }

        // Keeps the previous content as a .bak copy before overwriting.
        if (File.Exists(file)) File.Copy(file, file + ".bak", overwrite: true);
        await File.WriteAllTextAsync(file, arr.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), ct).ConfigureAwait(false);
        return "Server is stopped; updated " + Path.GetFileName(file) + " directly.";
    }

    private static string FormatMinecraftDate(DateTimeOffset now)
    {
        var offset = now.Offset;
        // Example: an offset of minus 5 h 30 min gives "-0530". Duration makes the offset
        // positive, so the hours and minutes print without a minus sign of their own.
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        offset = offset.Duration();
        return $"{now:yyyy-MM-dd HH:mm:ss} {sign}{offset.Hours:00}{offset.Minutes:00}";
    }

    /// <summary>Resolves an account's UUID through the Mojang profile API; null when it cannot be found.</summary>
    private static async Task<string?> LookupMinecraftUuidAsync(string name, CancellationToken ct)
    {
        try
        {
            // The name is escaped so spaces or slashes cannot change the request path.
            using var resp = await Http.GetAsync("https://api.mojang.com/users/profiles/minecraft/" + Uri.EscapeDataString(name), ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var raw = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false))?["id"]?.GetValue<string>();
            // Accepts only 32 hex digits without dashes, parsed with "N" and returned in dashed
            // "D" form (8-4-4-4-12); anything else gives null.
            return raw != null && raw.Length == 32 && Guid.TryParseExact(raw, "N", out var g) ? g.ToString("D") : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Sanitization + template filling
    // ------------------------------------------------------------------

    /// <summary>
    /// Strips/neutralises characters that could break command parsing — even when a command rides inside a quoted token
    /// (e.g. Minecraft <c>/kick "X"</c>): quotes → apostrophes, control chars removed, and the statement separators
    /// Source-engine games honour even mid-quote (<c>;</c>, <c>{</c>, <c>}</c>) are dropped entirely.
    /// </summary>
    public static string Sanitize(string? value)
    {
        // A null value is treated as empty, so the result is an empty string.
        var sb = new StringBuilder((value ?? string.Empty).Length);
        foreach (var c in value ?? string.Empty)
        {
            // These characters are dropped rather than replaced, e.g. `Steve"; stop` becomes
            // `Steve' stop`.
            if (c is '\0' or ';' or '{' or '}') continue;
            sb.Append(c == '"' ? '\'' : char.IsControl(c) ? ' ' : c);
        }
        // Control characters became spaces, so trimming also removes leading or trailing ones.
        return sb.ToString().Trim();
    }

    /// <summary>Unknown tokens are left untouched; values are placed once so a {name} containing "{id}" can't expand recursively.</summary>
    public static string FillTemplate(string template, IReadOnlyDictionary<string, string> values)
        => Regex.Replace(template ?? string.Empty, @"\{([A-Za-z0-9_]+)\}", m => values.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);

    /// <summary>Cross-process serialisation through a named mutex (panel + background agent both write these files).</summary>
    private static void WithFileLock(Action action)
    {
        // A handle is opened per call and disposed afterwards; the name alone ties the calls
        // together across processes.
        using var mutex = new Mutex(false, MutexName);
        var acquired = false;
        try
        {
            // An abandoned mutex, left by a holder that exited without releasing it, passes
            // ownership to this thread, so it counts as acquired.
            try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { acquired = true; }
            action();
        }
        finally
        {
            // The release happens only when acquired. An ApplicationException from ReleaseMutex is
            // handed to QuietLog.Ignored.
            if (acquired) try { mutex.ReleaseMutex(); } catch (ApplicationException ex) { QuietLog.Ignored(ex); }
        }
    }

    private void RaiseChanged(string serverId)
    {
        // Exceptions from handlers are swallowed so parsing and ExecuteAsync carry on.
        try { PlayersChanged?.Invoke(this, serverId); }
        catch
        {
            // A UI subscriber must never break the producer.
        }
    }

    /// <summary>
    /// The event argument is the id of the server whose players or lists changed.
    /// </summary>
    public event EventHandler<string>? PlayersChanged;

    public void Dispose()
    {
        // The flag is set before unsubscribing, so a line already being delivered to OnOutput is
        // dropped.
        _disposed = true;
        _host.Processes.OutputReceived -= OnOutput;
    }
}
