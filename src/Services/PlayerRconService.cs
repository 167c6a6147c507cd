/*
 * Runs RCON commands against game servers and keeps three JSON files: an audit log of commands, a
 * history of players joining and leaving, and a list of temporary bans that a background timer
 * lifts after they expire. Every command goes through ExecuteCommandAsync, which normalizes the
 * server's settings, decrypts the stored password, passes the command to GameProtocolDispatcher
 * and, when asked, records the outcome. Player lists come back as raw text, and a format-specific
 * parser turns them into RconPlayer records. Each list is then compared with the previous
 * in-memory snapshot for that server to log joins and leaves. Each file has its own lock, and
 * every change reads the whole list, edits and trims it, and replaces the file through a temporary
 * file. Call Start to begin the expiry sweep; Dispose stops further sweeps.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValnoVik.Models;
using ValnoVik.Services.GameTools;

namespace ValnoVik.Services
{
    /// <summary>
    /// Holds no connection of its own. The only in-memory state is the per-server player snapshot,
    /// the sweep timer and the sweep-running flag; everything else lives in the files under the
    /// host's paths.
    /// </summary>
    public sealed class PlayerRconService : IDisposable
    {
        private readonly AppHost _host;
        /// <summary>
        /// Each of the three locks guards one file: audit, presence and temporary bans. A
        /// read-modify-write on one file therefore never interleaves with another on the same file,
        /// and the files don't block each other.
        /// </summary>
        private readonly object _auditLock = new();
        private readonly object _presenceLock = new();
        private readonly object _temporaryBanLock = new();
        /// <summary>
        /// The last parsed player set for each server id, keyed by PlayerKey. It lives only in
        /// memory, so after a restart the first refresh of each server logs everyone as online at
        /// monitoring start.
        /// </summary>
        private readonly ConcurrentDictionary<string, Dictionary<string, RconPlayer>> _lastPlayers = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// All three files are written and read with these options, so enums are stored as names
        /// and properties round-trip regardless of case.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };
        /// <summary>
        /// Created by Start. It is null before Start and after Dispose.
        /// </summary>
        private System.Threading.Timer? _temporaryBanTimer;
        /// <summary>
        /// Set to 1 while a sweep runs and back to 0 when it ends. It keeps timer ticks from
        /// starting a second sweep while a slow one is still in progress.
        /// </summary>
        private int _processingTemporaryBans;

        public PlayerRconService(AppHost host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// Passed only to the connection test, where the settings may not yet belong to a saved
        /// server with its own GameId.
        /// </summary>
        public string? GameIdHint { get; set; }

        public void Start()
        {
            // The ??= makes repeated calls to Start keep the first timer. The first tick comes
            // after 10 seconds, then one every minute. The callback discards the sweep's task
            // rather than waiting on it.
            _temporaryBanTimer ??= new System.Threading.Timer(_ =>
            {
                _ = ProcessExpiredTemporaryBansAsync();
            }, null, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(1));
        }

        public void Dispose()
        {
            // Stops future ticks. A sweep already running continues to its end.
            _temporaryBanTimer?.Dispose();
            _temporaryBanTimer = null;
        }

        /// <summary>
        /// Static entry point for callers without an instance. It throws the same errors as
        /// GetPassword when no password is saved or it can't be decrypted.
        /// </summary>
        public static string GetPasswordForTools(RconSettings settings) => GetPassword(settings);

        public async Task<RconCommandResult> TestConnectionAsync(RconSettings settings, string? password, CancellationToken cancellationToken = default)
        {
            // The timeout is clamped on the clone, not on the settings passed in: 0 becomes 2 and
            // 300 becomes 60. The password is passed in directly, so a value that has not been
            // saved can be tested.
            var clone = settings.Clone();
            clone.TimeoutSeconds = Math.Clamp(clone.TimeoutSeconds, 2, 60);
            return await GameProtocolDispatcher.TestAsync(clone, GameIdHint, password, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The single path for sending commands. It returns the dispatcher's result or rethrows its
        /// exception. With audit set, it writes an audit entry and a host event for either outcome;
        /// player refreshes turn this off.
        /// </summary>
        public async Task<RconCommandResult> ExecuteCommandAsync(ServerInstance server, string command, string? actor, string action = "Command", string target = "", bool audit = true, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(server);
            // The settings are created if missing and normalized against the server before Enabled
            // is read, so the check sees the normalized state.
            server.Rcon ??= new RconSettings();
            server.Rcon.Normalize(server);
            if (!server.Rcon.Enabled)
            {
                throw new InvalidOperationException("RCON is disabled for this server. Enable it in the Player & RCON Center settings tab.");
            }

            // Runs before the try block, so a missing or undecryptable password throws without an
            // audit entry or event.
            var password = GetPassword(server.Rcon);
            // Captured before the call, so audit entries carry the time the command was issued,
            // not the time it finished.
            var started = DateTimeOffset.UtcNow;
            try
            {
                var result = await GameProtocolDispatcher.ExecuteAsync(server.Rcon, server.GameId, password, command, cancellationToken).ConfigureAwait(false);
                if (audit)
                {
                    // Both the command and the response pass through redaction before storage. The
                    // response is then cut to 2000 characters.
                    AddAudit(new RconAuditEntry
                    {
                        ServerId = server.Id,
                        ServerName = server.Name,
                        Actor = NormalizeActor(actor),
                        Action = action,
                        Target = target,
                        Command = PrivacyRedactionService.Redact(command),
                        Success = true,
                        Details = Truncate(PrivacyRedactionService.Redact(result.Response), 2000),
                        CreatedUtc = started
                    });
                    // The target is appended as " for X" only when it is non-blank, e.g. "Alice
                    // completed Kick for 123."
                    _host.Events.Add(server.Id, "RCON", $"{NormalizeActor(actor)} completed {action}{FormatTarget(target)}.");
                }
                return result;
            }
            catch (Exception ex)
            {
                if (audit)
                {
                    // Stores the redacted exception message as details, flagged as unsuccessful,
                    // with the same start time.
                    AddAudit(new RconAuditEntry
                    {
                        ServerId = server.Id,
                        ServerName = server.Name,
                        Actor = NormalizeActor(actor),
                        Action = action,
                        Target = target,
                        Command = PrivacyRedactionService.Redact(command),
                        Success = false,
                        Details = Truncate(PrivacyRedactionService.Redact(ex.Message), 2000),
                        CreatedUtc = started
                    });
                    _host.Events.Add(server.Id, "RCON", $"{NormalizeActor(actor)} failed {action}{FormatTarget(target)}: {ex.Message}", "Error");
                }
                // Rethrows after logging, so callers still see the original failure.
                throw;
            }
        }

        /// <summary>
        /// Runs the server's configured list command without auditing and parses the reply with the
        /// configured parser. As a side effect it records joins and leaves against the previous
        /// snapshot.
        /// </summary>
        public async Task<IReadOnlyList<RconPlayer>> GetPlayersAsync(ServerInstance server, string actor, CancellationToken cancellationToken = default)
        {
            var result = await ExecuteCommandAsync(server, server.Rcon.PlayerListCommand, actor, "Refresh players", audit: false, cancellationToken: cancellationToken).ConfigureAwait(false);
            var players = ParsePlayers(result.Response, server.Rcon.PlayerParser);
            RecordPresenceSnapshot(server, players);
            return players;
        }

        public async Task SaveSettingsAsync(ServerInstance server, RconSettings settings, string? newPassword, bool replacePassword, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(server);
            ArgumentNullException.ThrowIfNull(settings);
            // The incoming settings are copied. Only the password field is then decided here.
            var saved = settings.Clone();
            if (replacePassword)
            {
                // With replacePassword set, a blank new password clears the stored one; anything
                // else is encrypted for storage.
                saved.ProtectedPassword = string.IsNullOrWhiteSpace(newPassword)
                    ? string.Empty
                    : SecretProtectionService.ProtectForStorage(newPassword);
            }
            else
            {
                // Without replacePassword, the server's existing encrypted password is kept and
                // whatever ProtectedPassword the incoming settings carried is ignored.
                saved.ProtectedPassword = server.Rcon?.ProtectedPassword ?? string.Empty;
            }
            saved.Normalize(server);
            server.Rcon = saved;
            _host.Repository.UpsertServer(server);
            // WaitAsync lets cancellation stop the wait, but the save itself is not cancelled.
            await _host.SaveAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            _host.Events.Add(server.Id, "RCON", saved.Enabled ? "RCON settings saved and enabled." : "RCON settings saved and disabled.");
        }

        /// <summary>
        /// Instance form of GetPassword. It throws the same errors.
        /// </summary>
        public string GetSavedPassword(RconSettings settings) => GetPassword(settings);

        /// <summary>
        /// Fills the placeholders {id}, {name}, {address}, {reason} and {minutes}. For example,
        /// "ban {id} {reason}" for a player with a blank Identifier and Name "Bob", with no reason,
        /// gives "ban Bob Removed by administrator". Negative minutes become "0".
        /// </summary>
        public string BuildPlayerCommand(string template, RconPlayer player, string? reason = null, int minutes = 0)
        {
            if (string.IsNullOrWhiteSpace(template))
            {
                throw new InvalidOperationException("The command template is empty.");
            }

            // When the identifier is blank, the name stands in as {id}.
            var primaryIdentifier = string.IsNullOrWhiteSpace(player.Identifier) ? player.Name : player.Identifier;
            return ApplyTemplate(template, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["id"] = SanitizeToken(primaryIdentifier),
                ["name"] = SanitizeToken(player.Name),
                ["address"] = SanitizeToken(player.Address),
                ["reason"] = SanitizeToken(string.IsNullOrWhiteSpace(reason) ? "Removed by administrator" : reason),
                ["minutes"] = Math.Max(0, minutes).ToString()
            });
        }

        /// <summary>
        /// Fills only {message}. The template itself is not checked, so a blank template yields an
        /// empty string.
        /// </summary>
        public string BuildMessageCommand(string template, string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                throw new InvalidOperationException("Message is required.");
            }

            return ApplyTemplate(template, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["message"] = SanitizeToken(message)
            });
        }


        /// <summary>
        /// Only records the ban for later release; it sends no command to the server. Any positive
        /// duration up to 365 days is accepted.
        /// </summary>
        public TemporaryBanEntry ScheduleTemporaryBan(ServerInstance server, RconPlayer player, TimeSpan duration, string? reason, string actor)
        {
            if (duration <= TimeSpan.Zero || duration > TimeSpan.FromDays(365))
            {
                throw new InvalidOperationException("Temporary ban duration must be between one minute and 365 days.");
            }

            // The entry stores the player's DisplayIdentifier. The sweep later passes it as the
            // identifier in the unban command.
            var entry = new TemporaryBanEntry
            {
                ServerId = server.Id,
                ServerName = server.Name,
                PlayerName = player.Name,
                Identifier = player.DisplayIdentifier,
                Reason = string.IsNullOrWhiteSpace(reason) ? "Temporary ban" : reason.Trim(),
                BannedBy = NormalizeActor(actor),
                CreatedUtc = DateTimeOffset.UtcNow,
                ExpiresUtc = DateTimeOffset.UtcNow.Add(duration)
            };

            lock (_temporaryBanLock)
            {
                // Uses the throwing reader, so a corrupt file makes scheduling fail instead of
                // being overwritten with a list holding only the new entry.
                var entries = ReadListOrThrowNoLock<TemporaryBanEntry>(_host.Paths.TemporaryBansFile);
                entries.Add(entry);
                // Keeps the newest 2000 entries by creation time. Older entries are dropped,
                // whether or not they were released.
                WriteListNoLock(_host.Paths.TemporaryBansFile, entries
                    .OrderByDescending(item => item.CreatedUtc)
                    .Take(2000)
                    .ToList());
            }

            // The event is added outside the lock, after the file has been written.
            _host.Events.Add(server.Id, "RCON", $"{entry.BannedBy} scheduled automatic unban for {entry.Identifier} at {entry.ExpiresUtc.LocalDateTime:g}.");
            return entry;
        }

        /// <summary>
        /// Records a release without sending any unban command, storing the details text in
        /// LastError. An unknown id leaves the file untouched.
        /// </summary>
        public void MarkTemporaryBanReleased(string entryId, string details = "Released manually")
        {
            lock (_temporaryBanLock)
            {
                var entries = ReadListOrThrowNoLock<TemporaryBanEntry>(_host.Paths.TemporaryBansFile);
                var entry = entries.FirstOrDefault(item => string.Equals(item.Id, entryId, StringComparison.OrdinalIgnoreCase));
                if (entry is null)
                {
                    return;
                }

                entry.ReleasedUtc = DateTimeOffset.UtcNow;
                entry.LastError = details;
                WriteListNoLock(_host.Paths.TemporaryBansFile, entries);
            }
        }

        /// <summary>
        /// Uses the forgiving reader, so an unreadable file gives an empty list. The limit is
        /// clamped to 1 through 2000, so 0 returns at most one entry.
        /// </summary>
        public IReadOnlyList<TemporaryBanEntry> ReadTemporaryBans(string? serverId = null, int limit = 500)
        {
            lock (_temporaryBanLock)
            {
                return ReadListNoLock<TemporaryBanEntry>(_host.Paths.TemporaryBansFile)
                    .Where(entry => string.IsNullOrWhiteSpace(serverId) || string.Equals(entry.ServerId, serverId, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(entry => entry.CreatedUtc)
                    .Take(Math.Clamp(limit, 1, 2000))
                    .ToList();
            }
        }

        /// <summary>
        /// Same pattern as ReadTemporaryBans, with the limit clamped to 1 through 5000.
        /// </summary>
        public IReadOnlyList<PlayerPresenceEntry> ReadPresenceHistory(string? serverId = null, int limit = 1000)
        {
            lock (_presenceLock)
            {
                return ReadListNoLock<PlayerPresenceEntry>(_host.Paths.PlayerPresenceFile)
                    .Where(entry => string.IsNullOrWhiteSpace(serverId) || string.Equals(entry.ServerId, serverId, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(entry => entry.CreatedUtc)
                    .Take(Math.Clamp(limit, 1, 5000))
                    .ToList();
            }
        }

        /// <summary>
        /// Sends unban commands for due bans, oldest expiry first, and writes each outcome back to
        /// the file.
        /// </summary>
        private async Task ProcessExpiredTemporaryBansAsync()
        {
            // Sets the flag only if it was 0. If a previous sweep still holds it, this tick does
            // nothing.
            if (Interlocked.CompareExchange(ref _processingTemporaryBans, 1, 0) != 0)
            {
                return;
            }

            try
            {
                List<TemporaryBanEntry> due;
                lock (_temporaryBanLock)
                {
                    // Due entries are copied out under the lock, and the lock is released before
                    // any network call so other ban operations aren't held up by slow servers. At
                    // most 25 entries are taken per tick; the rest wait for later ticks. An
                    // unreadable file means nothing is done.
                    due = ReadListNoLock<TemporaryBanEntry>(_host.Paths.TemporaryBansFile)
                        .Where(entry => entry.IsActive && entry.ExpiresUtc <= DateTimeOffset.UtcNow)
                        .OrderBy(entry => entry.ExpiresUtc)
                        .Take(25)
                        .ToList();
                }

                foreach (var entry in due)
                {
                    // When the server record is gone, an attempt is counted and the error is
                    // stored, but ReleasedUtc stays unset.
                    var server = _host.Repository.GetServer(entry.ServerId);
                    if (server is null)
                    {
                        entry.ReleaseAttempts++;
                        entry.LastError = "The server record no longer exists.";
                        UpdateTemporaryBan(entry);
                        continue;
                    }

                    // The rebuilt player has only a name and identifier, so an unban template
                    // using {address} gets an empty value.
                    var player = new RconPlayer
                    {
                        Name = entry.PlayerName,
                        Identifier = entry.Identifier
                    };

                    try
                    {
                        // No reason or minutes are given, so {reason} becomes "Removed by
                        // administrator" and {minutes} becomes "0".
                        var command = BuildPlayerCommand(server.Rcon.UnbanCommandTemplate, player);
                        // Audited under a fixed actor name. CancellationToken.None means a started
                        // unban isn't cancelled.
                        await ExecuteCommandAsync(server, command, "Automatic temporary-ban service", "Temporary ban expired", entry.Identifier, audit: true, CancellationToken.None).ConfigureAwait(false);
                        entry.ReleaseAttempts++;
                        entry.ReleasedUtc = DateTimeOffset.UtcNow;
                        entry.LastError = string.Empty;
                    }
                    catch (Exception ex)
                    {
                        // On failure ReleasedUtc stays unset. The error is redacted and cut to
                        // 1000 characters.
                        entry.ReleaseAttempts++;
                        entry.LastError = Truncate(PrivacyRedactionService.Redact(ex.Message), 1000);
                    }

                    // Each entry is written back on its own. UpdateTemporaryBan re-reads the file
                    // under the lock, so entries added since the snapshot are kept.
                    UpdateTemporaryBan(entry);
                }
            }
            finally
            {
                // Reset in finally, so an exception from a write doesn't block every later sweep.
                Interlocked.Exchange(ref _processingTemporaryBans, 0);
            }
        }

        /// <summary>
        /// Diffs the new player list against the last one for the server. For example, previous {A,
        /// B} and current {B, C} log C as Joined and A as Left.
        /// </summary>
        private void RecordPresenceSnapshot(ServerInstance server, IReadOnlyList<RconPlayer> players)
        {
            // Players sharing a key, compared case-insensitively, collapse to the first one, so
            // duplicates in a reply count once.
            var current = players
                .GroupBy(PlayerKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // On the first refresh for a server there is nothing to compare with, so every player
            // is logged with the monitoring-started event.
            if (!_lastPlayers.TryGetValue(server.Id, out var previous))
            {
                _lastPlayers[server.Id] = current;
                foreach (var player in current.Values)
                {
                    AddPresence(server, player, "Online when monitoring started");
                }

                return;
            }

            foreach (var pair in current)
            {
                var key = pair.Key;
                var player = pair.Value;
                if (!previous.ContainsKey(key))
                {
                    AddPresence(server, player, "Joined");
                }
            }

            foreach (var pair in previous)
            {
                var key = pair.Key;
                var player = pair.Value;
                if (!current.ContainsKey(key))
                {
                    AddPresence(server, player, "Left");
                }
            }

            // The snapshot is replaced only after both comparisons, so the loops above see the old
            // state.
            _lastPlayers[server.Id] = current;
        }

        /// <summary>
        /// Appends one presence event and keeps the newest 5000. If the existing file can't be
        /// read, the event is dropped and the file is left as it is.
        /// </summary>
        private void AddPresence(ServerInstance server, RconPlayer player, string eventName)
        {
            var entry = new PlayerPresenceEntry
            {
                ServerId = server.Id,
                ServerName = server.Name,
                PlayerName = player.Name,
                Identifier = player.Identifier,
                Event = eventName,
                CreatedUtc = DateTimeOffset.UtcNow
            };

            lock (_presenceLock)
            {
                List<PlayerPresenceEntry> entries;
                try
                {
                    entries = ReadListOrThrowNoLock<PlayerPresenceEntry>(_host.Paths.PlayerPresenceFile);
                }
                catch
                {
                    return;
                }
                entries.Add(entry);
                WriteListNoLock(_host.Paths.PlayerPresenceFile, entries
                    .OrderByDescending(item => item.CreatedUtc)
                    .Take(5000)
                    .ToList());
            }
        }

        /// <summary>
        /// Replaces the entry with the same Id, compared case-insensitively, or appends it if none
        /// is found. It writes without the 2000 trim and throws if the file is unreadable.
        /// </summary>
        private void UpdateTemporaryBan(TemporaryBanEntry updated)
        {
            lock (_temporaryBanLock)
            {
                var entries = ReadListOrThrowNoLock<TemporaryBanEntry>(_host.Paths.TemporaryBansFile);
                var index = entries.FindIndex(entry => string.Equals(entry.Id, updated.Id, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    entries[index] = updated;
                }
                else
                {
                    entries.Add(updated);
                }
                WriteListNoLock(_host.Paths.TemporaryBansFile, entries);
            }
        }

        /// <summary>
        /// Any read or parse error becomes an empty list. It is used only for reads and
        /// due-selection, never before a write, so a corrupt file is not overwritten from it.
        /// </summary>
        private List<T> ReadListNoLock<T>(string path)
        {
            try
            {
                return ReadListOrThrowNoLock<T>(path);
            }
            catch
            {
                return [];
            }
        }

        /// <summary>
        /// A missing file or a JSON null gives an empty list; other errors propagate. The caller
        /// must already hold the lock for that file.
        /// </summary>
        private List<T> ReadListOrThrowNoLock<T>(string path)
        {
            if (!File.Exists(path))
            {
                return [];
            }

            return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), _jsonOptions) ?? [];
        }

        /// <summary>
        /// Writes to a sibling .tmp file and moves it over the target with overwrite, so the file
        /// is replaced in one step rather than rewritten in place. It falls back to DataRoot when
        /// the path has no directory part.
        /// </summary>
        private void WriteListNoLock<T>(string path, List<T> entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? _host.Paths.DataRoot);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(entries, _jsonOptions));
            File.Move(temp, path, true);
        }

        /// <summary>
        /// The trimmed identifier, or the trimmed name when the identifier is blank. This is the
        /// key that presence diffs compare players by.
        /// </summary>
        private static string PlayerKey(RconPlayer player)
        {
            return string.IsNullOrWhiteSpace(player.Identifier) ? player.Name.Trim() : player.Identifier.Trim();
        }

        /// <summary>
        /// The limit is clamped before the lock. A missing or unreadable audit file gives an empty
        /// list.
        /// </summary>
        public IReadOnlyList<RconAuditEntry> ReadAudit(string? serverId = null, int limit = 500)
        {
            limit = Math.Clamp(limit, 1, 2000);
            lock (_auditLock)
            {
                if (!File.Exists(_host.Paths.RconAuditFile))
                {
                    return [];
                }

                try
                {
                    return (JsonSerializer.Deserialize<List<RconAuditEntry>>(File.ReadAllText(_host.Paths.RconAuditFile), _jsonOptions) ?? [])
                        .Where(entry => string.IsNullOrWhiteSpace(serverId) || string.Equals(entry.ServerId, serverId, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(entry => entry.CreatedUtc)
                        .Take(limit)
                        .ToList();
                }
                catch
                {
                    return [];
                }
            }
        }

        /// <summary>
        /// A null reply is treated as empty. Text containing either listed phrase returns no
        /// players whatever parser is set, and an unlisted parser value falls back to ParseAuto.
        /// </summary>
        public static IReadOnlyList<RconPlayer> ParsePlayers(string response, RconPlayerParserType parser)
        {
            var text = response?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text) ||
                text.Contains("No Players Connected", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("0 players online", StringComparison.OrdinalIgnoreCase))
            {
                return [];
            }

            return parser switch
            {
                RconPlayerParserType.Ark => ParseArk(text),
                RconPlayerParserType.Minecraft => ParseMinecraft(text),
                RconPlayerParserType.Rust => ParseRust(text),
                RconPlayerParserType.Palworld => ParsePalworld(text),
                RconPlayerParserType.LineBased => ParseLineBased(text),
                RconPlayerParserType.SevenDays => ParseSevenDays(text),
                RconPlayerParserType.SourceStatus => ParseSourceStatus(text),
                RconPlayerParserType.Zomboid => ParseZomboid(text),
                _ => ParseAuto(text)
            };
        }



        public static IReadOnlyList<RconPlayer> ParseSevenDays(string text)
        {
            var result = new List<RconPlayer>();
            foreach (var line in text.Replace("\r", string.Empty).Split('\n'))
            {
                var match = Regex.Match(line, @"^\s*\d+\.\s*id=(?<id>\d+),\s*(?<name>[^,]+),(?<rest>.*)$");
                if (match.Success)
                {
                    var rest = match.Groups["rest"].Value;
                    var platform = Regex.Match(rest, @"(?:pltfmid|steamid)=(?<v>[^,\s]+)").Groups["v"].Value;
                    var ip = Regex.Match(rest, @"ip=(?<v>[^,\s]+)").Groups["v"].Value;
                    result.Add(new RconPlayer { Name = match.Groups["name"].Value.Trim(), Identifier = string.IsNullOrEmpty(platform) ? match.Groups["id"].Value : platform, Address = ip, Details = "entity " + match.Groups["id"].Value });
                }
            }
            return result;
        }

        public static IReadOnlyList<RconPlayer> ParseSourceStatus(string text)
        {
            var result = new List<RconPlayer>();
            foreach (var line in text.Replace("\r", string.Empty).Split('\n'))
            {
                var match = Regex.Match(line, @"^#\s*(?<uid>\d+)(?:\s+\d+)?\s+""(?<name>.*)""\s+(?<sid>\S+)(?<rest>.*)$");
                if (match.Success)
                {
                    var sid = match.Groups["sid"].Value;
                    if (!sid.Equals("BOT", StringComparison.OrdinalIgnoreCase))
                    {
                        // Takes the first dotted address followed by a port in the rest of the
                        // row, keeping only the address.
                        var ip = Regex.Match(match.Groups["rest"].Value, @"(\d{1,3}(?:\.\d{1,3}){3}):\d+").Groups[1].Value;
                        result.Add(new RconPlayer { Name = match.Groups["name"].Value, Identifier = sid, Address = ip, Details = "userid " + match.Groups["uid"].Value });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps only trimmed lines starting with '-', so "-Alice" gives a player whose name and
        /// identifier are both Alice. Other lines, such as headers, are ignored.
        /// </summary>
        public static IReadOnlyList<RconPlayer> ParseZomboid(string text)
        {
            return text.Replace("\r", string.Empty).Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.StartsWith('-') && l.Length > 1)
                .Select(l => new RconPlayer { Name = l.Substring(1).Trim(), Identifier = l.Substring(1).Trim() })
                .ToList();
        }

        /// <summary>
        /// Tries formats from most to least specific: Minecraft only when its phrasing appears,
        /// Palworld only when its CSV header appears, then numbered Ark lines, then 17-digit Rust
        /// ids. The catch-all line parser comes last because it turns almost any line into a
        /// player.
        /// </summary>
        private static IReadOnlyList<RconPlayer> ParseAuto(string text)
        {
            if (text.Contains("players online", StringComparison.OrdinalIgnoreCase) || text.Contains("There are ", StringComparison.OrdinalIgnoreCase))
            {
                var minecraft = ParseMinecraft(text);
                if (minecraft.Count > 0)
                {
                    return minecraft;
                }
            }

            if (text.Contains("name,playeruid,steamid", StringComparison.OrdinalIgnoreCase))
            {
                var palworld = ParsePalworld(text);
                if (palworld.Count > 0)
                {
                    return palworld;
                }
            }

            var arkCsv = ParseArk(text);
            if (arkCsv.Count > 0)
            {
                return arkCsv;
            }

            var rust = ParseRust(text);
            return rust.Count > 0 ? rust : ParseLineBased(text);
        }

        /// <summary>
        /// Matches lines such as "0. Alice, 76561198000000000": a number and dot, a name, a comma,
        /// and an id of at least five digits ending the line. The lazy name group still allows
        /// commas inside the name.
        /// </summary>
        private static IReadOnlyList<RconPlayer> ParseArk(string text)
        {
            var result = new List<RconPlayer>();
            var csvLine = new Regex(@"^\s*\d+\.\s*(?<name>.+?),\s*(?<id>\d{5,})\s*$", RegexOptions.Compiled);
            foreach (var line in SplitLines(text))
            {
                var match = csvLine.Match(line);
                if (match.Success)
                {
                    result.Add(CreatePlayer(match.Groups["name"].Value, match.Groups["id"].Value, string.Empty, line));
                }
            }

            return DistinctPlayers(result);
        }

        /// <summary>
        /// Takes everything after the last colon as a comma-separated name list. "There are 2 of a
        /// max of 20 players online: Alice, Bob" gives Alice and Bob, each using the name as the
        /// identifier. A reply with no colon, or nothing after it, gives none.
        /// </summary>
        private static IReadOnlyList<RconPlayer> ParseMinecraft(string text)
        {
            var colon = text.LastIndexOf(':');
            if (colon < 0 || colon >= text.Length - 1)
            {
                return [];
            }

            var names = text[(colon + 1)..].Trim();
            if (string.IsNullOrWhiteSpace(names))
            {
                return [];
            }

            return names.SplitTrimmed(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => CreatePlayer(name, name, string.Empty, name))
                .ToList();
        }

        /// <summary>
        /// The first run of 17 digits on a line is the id. The name is the first quoted text on the
        /// line, else the last word before the id, else the first word after it, else the id
        /// itself. For '76561198000000001 "Bob" 45ms', that gives Bob.
        /// </summary>
        private static IReadOnlyList<RconPlayer> ParseRust(string text)
        {
            var result = new List<RconPlayer>();
            var steamId = new Regex(@"(?<id>\d{17})", RegexOptions.Compiled);
            foreach (var line in SplitLines(text))
            {
                var match = steamId.Match(line);
                if (!match.Success)
                {
                    continue;
                }

                var id = match.Groups["id"].Value;
                var before = line[..match.Index].Trim(' ', '\t', ':', ',');
                var after = line[(match.Index + id.Length)..].Trim(' ', '\t', ':', ',');
                var name = ExtractQuotedValue(line)
                    ?? (!string.IsNullOrWhiteSpace(before) ? before.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() : null)
                    ?? (!string.IsNullOrWhiteSpace(after) ? after.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() : null)
                    ?? id;
                result.Add(CreatePlayer(name, id, ExtractIpAddress(line), line));
            }

            return DistinctPlayers(result);
        }

        /// <summary>
        /// Skips the "name," header. For "Alice,1234,7656119..." the third column becomes the
        /// identifier; when it is missing or blank, the second is used. Lines with fewer than two
        /// columns are skipped.
        /// </summary>
        private static IReadOnlyList<RconPlayer> ParsePalworld(string text)
        {
            var result = new List<RconPlayer>();
            foreach (var line in SplitLines(text))
            {
                if (line.StartsWith("name,", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var columns = line.SplitTrimmed(',', StringSplitOptions.TrimEntries);
                if (columns.Length < 2)
                {
                    continue;
                }

                var name = columns[0];
                var identifier = columns.Length >= 3 && !string.IsNullOrWhiteSpace(columns[2]) ? columns[2] : columns[1];
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(identifier))
                {
                    result.Add(CreatePlayer(name, identifier, string.Empty, line));
                }
            }

            return DistinctPlayers(result);
        }

        /// <summary>
        /// The first standalone run of 5 to 20 digits is the id. The rest of the line, with that id
        /// removed and edge punctuation trimmed, is the name. For example, "[12345] - Carol"
        /// becomes "[] - Carol" and then "Carol". Header-like lines and lines shorter than two
        /// characters are skipped.
        /// </summary>
        private static IReadOnlyList<RconPlayer> ParseLineBased(string text)
        {
            var result = new List<RconPlayer>();
            var identifier = new Regex(@"\b\d{5,20}\b", RegexOptions.Compiled);
            foreach (var line in SplitLines(text))
            {
                if (line.Length < 2 || IsHeaderLine(line))
                {
                    continue;
                }

                var match = identifier.Match(line);
                var id = match.Success ? match.Value : string.Empty;
                var withoutId = line;
                if (match.Success)
                {
                    withoutId = line.Remove(match.Index, match.Length).Trim(' ', '\t', ',', ':', '-', '[', ']');
                }
                if (string.IsNullOrWhiteSpace(withoutId))
                {
                    // When nothing but the id was on the line, the id doubles as the name. A line
                    // with neither gives no player.
                    withoutId = id;
                }
                if (string.IsNullOrWhiteSpace(withoutId))
                {
                    continue;
                }
                result.Add(CreatePlayer(withoutId, id, ExtractIpAddress(line), line));
            }

            return DistinctPlayers(result);
        }

        /// <summary>
        /// Appends an entry and keeps the newest 2000, replacing the file through a .tmp file. If
        /// the existing file can't be read, the new entry is dropped and the file is left
        /// untouched.
        /// </summary>
        private void AddAudit(RconAuditEntry entry)
        {
            lock (_auditLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_host.Paths.RconAuditFile) ?? _host.Paths.DataRoot);
                List<RconAuditEntry> entries;
                try
                {
                    entries = ReadListOrThrowNoLock<RconAuditEntry>(_host.Paths.RconAuditFile);
                }
                catch
                {
                    return;
                }

                entries.Add(entry);
                entries = entries.OrderByDescending(item => item.CreatedUtc).Take(2000).ToList();
                var temp = _host.Paths.RconAuditFile + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(entries, _jsonOptions));
                File.Move(temp, _host.Paths.RconAuditFile, true);
            }
        }

        /// <summary>
        /// Throws when no password is stored, or when the stored value can't be unprotected for the
        /// current user. Callers get the plain password only on success.
        /// </summary>
        private static string GetPassword(RconSettings settings)
        {
            if (string.IsNullOrWhiteSpace(settings.ProtectedPassword))
            {
                throw new InvalidOperationException("No RCON password has been saved for this server.");
            }

            if (!SecretProtectionService.TryUnprotectFromStorage(settings.ProtectedPassword, out var password))
            {
                throw new InvalidOperationException("The saved RCON password could not be decrypted for this Windows user. Re-enter it in RCON settings.");
            }

            return password;
        }

        /// <summary>
        /// Trims the template, then replaces each {name} case-insensitively, so {ID} and {id} both
        /// match. Placeholders with no value in the dictionary stay as written.
        /// </summary>
        private static string ApplyTemplate(string template, IReadOnlyDictionary<string, string> values)
        {
            var result = template.Trim();
            foreach (var (name, value) in values)
            {
                result = result.Replace("{" + name + "}", value, StringComparison.OrdinalIgnoreCase);
            }

            return result;
        }

        /// <summary>
        /// Removes NUL characters and turns CR and LF into spaces, so a value stays on one line.
        /// Double quotes are escaped with a backslash: Say "hi" followed by a newline and kick
        /// becomes Say \"hi\" kick.
        /// </summary>
        private static string SanitizeToken(string? value)
        {
            return (value ?? string.Empty)
                .Replace("\0", string.Empty, StringComparison.Ordinal)
                .Replace("\r", " ", StringComparison.Ordinal)
                .Replace("\n", " ", StringComparison.Ordinal)
                .Replace("\"", "\\\"", StringComparison.Ordinal)
                .Trim();
        }

        /// <summary>
        /// Turns CRLF and lone CR into LF before splitting, so replies from any platform split the
        /// same way. TrimEntries and RemoveEmptyEntries are passed on to SplitTrimmed.
        /// </summary>
        private static IEnumerable<string> SplitLines(string text)
        {
            return text.Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n')
                .SplitTrimmed('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Trims every field and stamps SeenUtc. The Seven Days, Source and Zomboid parsers build
        /// players directly and leave SeenUtc unset.
        /// </summary>
        private static RconPlayer CreatePlayer(string name, string id, string address, string details)
        {
            return new RconPlayer
            {
                Name = name.Trim(),
                Identifier = id.Trim(),
                Address = address.Trim(),
                Details = details.Trim(),
                SeenUtc = DateTimeOffset.UtcNow
            };
        }

        /// <summary>
        /// Drops players with neither a name nor an identifier. The rest are de-duplicated by
        /// identifier, or by name when the identifier is blank, case-insensitively, keeping the
        /// first of each group.
        /// </summary>
        private static IReadOnlyList<RconPlayer> DistinctPlayers(IEnumerable<RconPlayer> players)
        {
            return players
                .Where(player => !string.IsNullOrWhiteSpace(player.Name) || !string.IsNullOrWhiteSpace(player.Identifier))
                .GroupBy(player => string.IsNullOrWhiteSpace(player.Identifier) ? player.Name : player.Identifier, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// A case-insensitive prefix check on the trimmed line. The catch-all parser skips any line
        /// it matches.
        /// </summary>
        private static bool IsHeaderLine(string line)
        {
            var lower = line.Trim().ToLowerInvariant();
            return lower.StartsWith("hostname", StringComparison.Ordinal) ||
                lower.StartsWith("version", StringComparison.Ordinal) ||
                lower.StartsWith("map", StringComparison.Ordinal) ||
                lower.StartsWith("players", StringComparison.Ordinal) ||
                lower.StartsWith("id ", StringComparison.Ordinal) ||
                lower.StartsWith("userid", StringComparison.Ordinal) ||
                lower.StartsWith("---", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the first non-empty double-quoted text. A null return lets ParseRust fall
        /// through to its next name choice.
        /// </summary>
        private static string? ExtractQuotedValue(string line)
        {
            var match = Regex.Match(line, @"""(?<name>[^""]+)""");
            return match.Success ? match.Groups["name"].Value : null;
        }

        private static string ExtractIpAddress(string line)
        {
            var match = Regex.Match(line, @"\b(?<ip>(?:\d{1,3}\.){3}\d{1,3})(?::\d{1,5})?\b");
            return match.Success ? match.Groups["ip"].Value : string.Empty;
        }

        private static string NormalizeActor(string? actor)
        {
            // A blank actor is stored as "Unknown user", so audit entries and events always name
            // someone.
            return string.IsNullOrWhiteSpace(actor) ? "Unknown user" : actor.Trim();
        }

        private static string FormatTarget(string target)
        {
            // The leading space and "for" let the result be appended straight after the action in
            // event text.
            return string.IsNullOrWhiteSpace(target) ? string.Empty : " for " + target;
        }

        private static string Truncate(string value, int maximumLength)
        {
            // Longer text is cut and "..." is appended, so the result can run three characters
            // over the limit: 2005 characters at a limit of 2000 gives 2003.
            return value.Length <= maximumLength ? value : value[..maximumLength] + "...";
        }
    }
}
