/*
 * Runs an optional Discord bot that turns guild slash commands, autocomplete requests and
 * confirmation buttons into calls on the host's server, process, backup and player services. A
 * 30-second timer, Start and SaveSettings all funnel into RestartAsync. One call at a time, it
 * tears down any client, reloads discord-bot.json and, when enabled and configured, logs in a new
 * client and snapshots the settings into _active. Commands are registered once the gateway reports
 * Ready, and each interaction is handled on the thread pool. Slash commands pass the permission
 * policy and the per-user rate limiter, while autocomplete and confirmed buttons pass the policy;
 * outcomes go through Audit. Stop and restart span two interactions: the slash command stores a
 * pending prompt keyed by a random token, and the button handler consumes it.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Discord;
using Discord.WebSocket;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Optional Discord command bot (Settings): connects with a bot token, registers guild slash
/// commands, and exposes server operations (status, players, mods, start/stop/restart,
/// backup, broadcast, kick/ban) backed by services the app already has. Commands are
/// permission-gated per Discord role, rate limited per user, and audited to the server event
/// log and an optional audit channel. Runs only while this process owns automation and the
/// bot is enabled.
/// </summary>
public sealed class DiscordBotService : IDisposable
{
    /// <summary>
    /// Category label used for every entry this class writes to the host event log.
    /// </summary>
    private const string EventType = "Discord Bot";
    /// <summary>
    /// Custom-ID prefixes for the confirm and cancel buttons; the 12-character token after the
    /// prefix is the key into _pending, and HandleButtonAsync ignores any other custom ID.
    /// </summary>
    private const string ConfirmPrefix = "osm:confirm:";
    private const string CancelPrefix = "osm:cancel:";
    /// <summary>
    /// How long a stop/restart prompt stays valid; the prompt text also says 60 seconds, so the two
    /// must change together.
    /// </summary>
    private static readonly TimeSpan ConfirmLifetime = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; indenting keeps the settings
    /// file readable when edited by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// One outstanding stop or restart prompt: which action, which server by ID, which user may
    /// answer it and when it lapses.
    /// </summary>
    private sealed record PendingConfirm(string Action, string ServerId, ulong UserId, DateTimeOffset ExpiresUtc);

    private readonly AppHost _host;
    private readonly System.Threading.Timer _settingsWatch;
    /// <summary>
    /// Prompts awaiting a button press, keyed by token; written by the slash handler and read and
    /// removed by the button handler, which may run concurrently on the thread pool.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingConfirm> _pending = new();
    /// <summary>
    /// Single-slot lock so only one RestartAsync at a time stops and replaces the client; the
    /// timer, Start and SaveSettings can all trigger it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The live client, or null when stopped; swapped atomically in StopClientAsync so only one
    /// caller stops and disposes a given instance.
    /// </summary>
    private DiscordSocketClient? _client;
    /// <summary>
    /// Last-write time of the settings file when the client was last rebuilt; the timer compares
    /// the file against it to spot edits.
    /// </summary>
    private DateTime _settingsStamp;
    /// <summary>
    /// Settings the current client was built from; all command handling reads this snapshot rather
    /// than the file, so edits apply only after the next restart.
    /// </summary>
    private DiscordBotSettings _active = new();
    private bool _disposed;

    public string StatusText { get; private set; } = "Not running";
    public bool IsConnected => _client is { ConnectionState: ConnectionState.Connected };

    public DiscordBotService(AppHost host)
    {
        _host = host;
        // Polls every 30 seconds, with the first check after 30, so edits to the settings file
        // made outside SaveSettings still restart the bot.
        _settingsWatch = new System.Threading.Timer(_ => CheckSettingsChanged(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    private string SettingsFile => Path.Combine(_host.Paths.DataRoot, "discord-bot.json");
    /// <summary>
    /// Per-user command budget; only consulted for slash commands from non-admins.
    /// </summary>
    private readonly DiscordRateLimiter _rateLimiter = new();

    /// <summary>
    /// Missing, unreadable or malformed files, and a file holding JSON null, all yield a fresh
    /// default settings object; read errors are logged, never thrown.
    /// </summary>
    public DiscordBotSettings LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsFile))
            {
                return JsonSerializer.Deserialize<DiscordBotSettings>(File.ReadAllText(SettingsFile, Encoding.UTF8), JsonOptions) ?? new DiscordBotSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _host.Events.Add("system", EventType, "Could not read discord-bot.json: " + ex.Message, "Warning");
        }

        return new DiscordBotSettings();
    }

    public void SaveSettings(DiscordBotSettings settings)
    {
        // Writes a temp file and moves it over the real one so a reader such as the timer-driven
        // reload never sees a half-written file; IO errors propagate to the caller.
        Directory.CreateDirectory(_host.Paths.DataRoot);
        var tmp = SettingsFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, JsonOptions), Encoding.UTF8);
        File.Move(tmp, SettingsFile, overwrite: true);
        // Applies the new settings right away when this process owns automation; otherwise the
        // file is only written.
        if (_host.AutomationActive)
        {
            _ = RestartAsync();
        }
    }

    /// <summary>
    /// True only when the stored token can be unprotected and is non-empty; the token itself is not
    /// returned.
    /// </summary>
    public static bool HasToken(DiscordBotSettings s)
        => SecretProtectionService.TryUnprotectFromStorage(s.ProtectedToken, out var token) && token.Length > 0;

    /// <summary>
    /// Returns the trimmed token, or an empty string when unprotecting fails; RestartAsync treats
    /// empty as not configured.
    /// </summary>
    private static string GetToken(DiscordBotSettings s)
        => SecretProtectionService.TryUnprotectFromStorage(s.ProtectedToken, out var token) ? token.Trim() : string.Empty;

    private void CheckSettingsChanged()
    {
        try
        {
            // Does nothing after disposal or while automation is owned elsewhere.
            if (_disposed || !_host.AutomationActive)
            {
                return;
            }

            // A missing file maps to DateTime.MinValue, so creating or deleting the file also
            // counts as a change.
            var stamp = File.Exists(SettingsFile) ? File.GetLastWriteTimeUtc(SettingsFile) : DateTime.MinValue;
            if (stamp != _settingsStamp)
            {
                // Fire-and-forget; RestartAsync reports its own failures through StatusText and
                // the event log.
                _ = RestartAsync();
            }
        }
        catch
        {
            // revisited on the next change
        }
    }

    /// <summary>
    /// Initial connection takes the same path as any restart, so a disabled or unconfigured bot
    /// just ends with a matching StatusText.
    /// </summary>
    public void Start() => _ = RestartAsync();

    /// <summary>Connects (or reconnects) to Discord based on current settings. Serialized.</summary>
    public async Task RestartAsync()
    {
        // Quick exit before taking the lock; the flag is checked again after StopClientAsync
        // because Dispose may run while this call waits.
        if (_disposed)
        {
            return;
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The old client is dropped first on every path, so each outcome below, including
            // Disabled, leaves at most one client connected.
            await StopClientAsync().ConfigureAwait(false);
            // Recorded before any early return so an unchanged but disabled or invalid file does
            // not make the timer restart every 30 seconds.
            _settingsStamp = File.Exists(SettingsFile) ? File.GetLastWriteTimeUtc(SettingsFile) : DateTime.MinValue;

            if (_disposed || !_host.AutomationActive)
            {
                StatusText = "Not running (another Obli process owns automation)";
                return;
            }

            // The order of checks decides StatusText: disabled wins over missing values, and an
            // enabled file with a token but GuildId "abc" gives Not configured.
            var settings = LoadSettings();
            var token = GetToken(settings);
            if (!settings.Enabled)
            {
                StatusText = "Disabled";
                return;
            }

            if (token.Length == 0 || !ulong.TryParse(settings.GuildId, out _))
            {
                StatusText = "Not configured (token and guild ID required)";
                return;
            }

            // Snapshot taken only once the settings are usable; on the early returns above,
            // _active keeps its previous values.
            _active = settings;
            // Only the Guilds intent is requested; slash commands, buttons and autocomplete arrive
            // as interactions.
            var client = new DiscordSocketClient(new DiscordSocketConfig
            {
                GatewayIntents = GatewayIntents.Guilds,
                LogLevel = LogSeverity.Warning
            });
            client.Log += OnLog;
            // Each handler hands off to the thread pool and returns at once, because Discord.Net
            // runs event handlers on its gateway task and a slow handler would stall it.
            client.Ready += () =>
            {
                _ = Task.Run(RegisterCommandsAsync);
                return Task.CompletedTask;
            };
            client.SlashCommandExecuted += cmd =>
            {
                _ = Task.Run(() => HandleSlashAsync(cmd));
                return Task.CompletedTask;
            };
            client.AutocompleteExecuted += ac =>
            {
                _ = Task.Run(() => HandleAutocompleteAsync(ac));
                return Task.CompletedTask;
            };
            client.ButtonExecuted += btn =>
            {
                _ = Task.Run(() => HandleButtonAsync(btn));
                return Task.CompletedTask;
            };

            // Published before login so StopClientAsync can tear it down even if LoginAsync or
            // StartAsync throws below.
            _client = client;
            StatusText = "Connecting...";
            await client.LoginAsync(TokenType.Bot, token).ConfigureAwait(false);
            // StartAsync returns once connecting begins; the Ready handler does the rest, and
            // StatusText stays Connecting until RegisterCommandsAsync or OnLog changes it.
            await client.StartAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Login failures such as a rejected token land here, and the half-built client is
            // discarded.
            StatusText = "Error: " + ex.Message;
            _host.Events.Add("system", EventType, "Discord bot could not start: " + ex.Message, "Error");
            await StopClientAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StopClientAsync()
    {
        // Takes ownership of the client so concurrent callers, RestartAsync and Dispose, never
        // stop or dispose the same instance twice.
        var client = Interlocked.Exchange(ref _client, null);
        if (client == null)
        {
            return;
        }

        try
        {
            await client.StopAsync().ConfigureAwait(false);
            await client.LogoutAsync().ConfigureAwait(false);
        }
        catch
        {
            // best effort
        }
        finally
        {
            // Disposed even if stop or logout threw; RestartAsync usually overwrites the Stopped
            // status right after.
            client.Dispose();
            StatusText = "Stopped";
        }
    }

    private Task OnLog(LogMessage msg)
    {
        // LogSeverity orders Critical lowest, so this keeps Critical and Error and ignores
        // warnings and below; the entry is logged at Warning level.
        if (msg.Severity <= LogSeverity.Error)
        {
            // Prefers the innermost exception message over the log line, falling back to a fixed
            // text when both are absent.
            var text = msg.Exception?.GetBaseException().Message ?? msg.Message ?? "Unknown error";
            StatusText = "Error: " + text;
            _host.Events.Add("system", EventType, msg.Source + ": " + text, "Warning");
        }

        return Task.CompletedTask;
    }

    /// <summary>Logs in over REST, checks the server is reachable, and reports a result line.</summary>
    public static async Task<string> TestConnectionAsync(string token, string guildId)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("Enter a bot token.");
        }

        if (!ulong.TryParse(guildId?.Trim(), out var gid))
        {
            throw new InvalidOperationException("Enter a numeric guild (server) ID.");
        }

        using var rest = new Discord.Rest.DiscordRestClient();
        await rest.LoginAsync(TokenType.Bot, token.Trim()).ConfigureAwait(false);
        try
        {
            var bot = rest.CurrentUser?.Username ?? "bot";
            var guild = await rest.GetGuildAsync(gid).ConfigureAwait(false);
            // A null guild means the token works but the bot has not been invited to that guild.
            return guild == null
                ? $"Token OK (logged in as {bot}), but the bot is not in guild {gid}. Invite it with the applications.commands and bot scopes."
                : $"OK: logged in as {bot}; guild \"{guild.Name}\" found.";
        }
        finally
        {
            // Logs out in finally even if the guild lookup throws.
            await rest.LogoutAsync().ConfigureAwait(false);
        }
    }

    private async Task RegisterCommandsAsync()
    {
        // Snapshot so a concurrent restart swapping _client mid-way cannot change which client
        // this run uses.
        var client = _client;
        try
        {
            if (client == null || !ulong.TryParse(_active.GuildId, out var gid))
            {
                return;
            }

            // GetGuild reads the gateway cache, which Ready has filled, so null here means the bot
            // is not a member of the configured guild.
            var guild = client.GetGuild(gid);
            if (guild == null)
            {
                StatusText = $"Connected as {client.CurrentUser?.Username}, but not in guild {gid}";
                _host.Events.Add("system", EventType, StatusText, "Warning");
                return;
            }

            // Adds the server option, required or optional, with autocomplete;
            // HandleAutocompleteAsync answers it with server IDs as values.
            static SlashCommandBuilder WithSrv(SlashCommandBuilder b, bool required)
                => b.AddOption("server", ApplicationCommandOptionType.String, "Server name",
                    isRequired: required, isAutocomplete: true);

            var commands = new List<ApplicationCommandProperties>
            {
                WithSrv(new SlashCommandBuilder().WithName("status").WithDescription("Show server status"), false).Build(),
                WithSrv(new SlashCommandBuilder().WithName("players").WithDescription("Show online players"), false).Build(),
                WithSrv(new SlashCommandBuilder().WithName("start").WithDescription("Start a server"), true).Build(),
                WithSrv(new SlashCommandBuilder().WithName("stop").WithDescription("Stop a server (asks for confirmation)"), true).Build(),
                WithSrv(new SlashCommandBuilder().WithName("restart").WithDescription("Restart a server (asks for confirmation)"), true).Build(),
                WithSrv(new SlashCommandBuilder().WithName("backup").WithDescription("Back up a server now"), true).Build()
            };
            // Seven commands always; mods adds one and kick/ban add two, so a fully enabled bot
            // registers 10.
            commands.Add(WithSrv(new SlashCommandBuilder().WithName("say").WithDescription("Broadcast a message in-game"), true)
                .AddOption("message", ApplicationCommandOptionType.String, "Message to broadcast", isRequired: true).Build());
            if (_active.AllowModsCommand)
            {
                commands.Add(WithSrv(new SlashCommandBuilder().WithName("mods").WithDescription("List installed mods/plugins"), false).Build());
            }

            if (_active.AllowKickBan)
            {
                foreach (var (name, desc) in new[] { ("kick", "Kick a player"), ("ban", "Ban a player") })
                {
                    commands.Add(WithSrv(new SlashCommandBuilder().WithName(name).WithDescription(desc), true)
                        .AddOption("player", ApplicationCommandOptionType.String, "Player name", isRequired: true, isAutocomplete: true)
                        .AddOption("reason", ApplicationCommandOptionType.String, "Reason", isRequired: false).Build());
                }
            }

            // Bulk overwrite replaces the guild's whole command set, so turning AllowModsCommand
            // or AllowKickBan off removes those commands on the next restart.
            await guild.BulkOverwriteApplicationCommandAsync(commands.ToArray()).ConfigureAwait(false);

            // Guild commands are invisible everywhere else. Clear command lists left on any
            // other guild (old or copied token) but leave those guilds' own bots untouched.
            if (_active.RemoveCommandsFromOtherGuilds)
            {
                // ToList copies the guild cache before the awaits below; one failing guild is
                // logged and the loop continues.
                foreach (var other in client.Guilds.Where(g => g.Id != gid).ToList())
                {
                    try { await other.DeleteApplicationCommandsAsync().ConfigureAwait(false); }
                    catch (Exception ex) { _host.Events.Add("system", EventType, $"Could not remove commands from guild {other.Id}: {ex.Message}", "Warning"); }
                }
            }

            StatusText = $"Connected as {client.CurrentUser?.Username} in \"{guild.Name}\" ({commands.Count} commands)";
            _host.Events.Add("system", EventType, StatusText);
        }
        catch (Exception ex)
        {
            // Registration errors leave the client connected and only change StatusText and the
            // event log.
            StatusText = "Connected, but command registration failed: " + ex.Message;
            _host.Events.Add("system", EventType, StatusText, "Error");
        }
    }

    /// <summary>
    /// Admin flag and role IDs of the invoking member; a user outside a guild counts as a non-admin
    /// with no roles.
    /// </summary>
    private static (bool admin, HashSet<ulong> roles) UserInfo(SocketInteraction interaction)
    {
        if (interaction.User is not SocketGuildUser member)
        {
            return (false, new HashSet<ulong>());
        }

        return (member.GuildPermissions.Administrator, member.Roles.Select(r => r.Id).ToHashSet());
    }

    /// <summary>
    /// Returns null when allowed, otherwise the text shown to the user. DMs are refused before the
    /// policy runs; the server ID may be null for commands that cover every server.
    /// </summary>
    private string? CheckAllowed(SocketInteraction interaction, string command, string? serverId)
    {
        if (interaction.User is not SocketGuildUser)
        {
            return "Use the bot inside its server, not in DMs.";
        }

        var (admin, roles) = UserInfo(interaction);
        return DiscordPermissionPolicy.Check(_active, interaction.GuildId, admin, roles, command, serverId);
    }

    /// <summary>Per-server scoping, using the same policy as every other surface.</summary>
    private bool CanSeeServer(SocketInteraction interaction, ServerInstance server)
    {
        var (admin, roles) = UserInfo(interaction);
        return DiscordPermissionPolicy.CanSeeServer(_active, admin, roles, server.Id);
    }

    /// <summary>
    /// Admins skip the limiter entirely, so their commands never take a slot; for others, a false
    /// TryAcquire means the per-minute budget from _active is used up.
    /// </summary>
    private bool IsRateLimited(SocketInteraction interaction)
        => !UserInfo(interaction).admin
           && !_rateLimiter.TryAcquire(interaction.User.Id, _active.RateLimitPerMinute, DateTimeOffset.UtcNow);

    /// <summary>
    /// Resolution order is exact ID, then exact name, then a unique partial name, all
    /// case-insensitive. With servers Main and Main Test, "main" picks Main, "test" picks Main
    /// Test, and "mai" returns null because two names contain it.
    /// </summary>
    private ServerInstance? FindServer(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var query = value.Trim();
        // Copied once so all three lookups see the same list.
        var all = _host.Repository.Servers.ToList();
        var exact = all.FirstOrDefault(s => s.Id.Equals(query, StringComparison.OrdinalIgnoreCase))
                    ?? all.FirstOrDefault(s => s.Name.Equals(query, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
        {
            return exact;
        }

        // Partial names resolve only when unambiguous.
        var matches = all.Where(s => s.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
        // Stopping at two matches is enough to tell a unique partial match from an ambiguous one.
        return matches.Count == 1 ? matches[0] : null;
    }

    private async Task HandleAutocompleteAsync(SocketAutocompleteInteraction ac)
    {
        try
        {
            // The focused option decides which list to offer; any option other than player gets
            // the server list.
            var focused = ac.Data.Current.Name;
            var typed = ac.Data.Current.Value?.ToString() ?? string.Empty;

            // Autocomplete data is disclosure too: never feed it to users who lack access or to
            // commands that cannot be used.
            IEnumerable<AutocompleteResult> results;
            // Checked with no server, so only command-level access matters here; the per-server
            // filter below then hides servers the user cannot see.
            if (CheckAllowed(ac, ac.Data.CommandName, null) != null)
            {
                results = Array.Empty<AutocompleteResult>();
            }
            else if (focused == "player")
            {
                // The server already chosen in the same command, usually a server ID from earlier
                // autocomplete, limits player names to that server; no server or an unmatched one
                // gives no suggestions.
                var serverArg = ac.Data.Options.FirstOrDefault(o => o.Name == "server")?.Value?.ToString();
                var server = FindServer(serverArg);
                results = server == null || !CanSeeServer(ac, server)
                    ? Array.Empty<AutocompleteResult>()
                    : _host.PlayerTools.GetKnownPlayerNames(server.Id, 50)
                        .Where(n => n.Contains(typed, StringComparison.OrdinalIgnoreCase))
                        .Take(25)
                        .Select(n => new AutocompleteResult(n, n));
            }
            else
            {
                // Suggestions show the name but submit the ID, so FindServer later matches
                // exactly; 25 choices and 100-character choice names are Discord's caps.
                results = _host.Repository.Servers
                    .Where(s => s.Name.Contains(typed, StringComparison.OrdinalIgnoreCase) && CanSeeServer(ac, s))
                    .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                    .Take(25)
                    .Select(s => new AutocompleteResult(Trim(s.Name, 100), s.Id));
            }

            await ac.RespondAsync(results).ConfigureAwait(false);
        }
        catch
        {
            // Autocomplete races Discord's own timeout; never surface this as a user error.
        }
    }

    /// <summary>
    /// Checks run in a fixed order: permission, rate limit, unmatched server, missing server, then
    /// the command. A denied user never reaches the limiter, and the permission check sees a null
    /// server ID when the name did not resolve.
    /// </summary>
    private async Task HandleSlashAsync(SocketSlashCommand cmd)
    {
        // Returns an empty string, never null, for an absent option, so the Length checks below
        // work for optional arguments.
        string? Arg(string key)
        {
            var o = cmd.Data.Options.FirstOrDefault(o => o.Name == key);
            return o?.Value?.ToString() ?? string.Empty;
        }

        var name = cmd.Data.Name;
        var server = FindServer(Arg("server"));
        // Actor label handed to the control helpers and to the player tools for kick and ban.
        var actor = "Discord:" + cmd.User.Username;
        try
        {
            var denied = CheckAllowed(cmd, name, server?.Id);
            if (denied != null)
            {
                // Denials carry the guild ID so Audit mirrors them only when they come from the
                // configured guild.
                Audit(server?.Id, cmd.User.Username, name, "denied: " + denied, "Warning", cmd.GuildId);
                await Ephemeral(cmd, denied).ConfigureAwait(false);
                return;
            }

            if (IsRateLimited(cmd))
            {
                Audit(server?.Id, cmd.User.Username, name, "denied: rate limit", "Warning", cmd.GuildId);
                await Ephemeral(cmd, $"Slow down: at most {_active.RateLimitPerMinute} commands per minute.").ConfigureAwait(false);
                return;
            }

            // A typed server that did not resolve gets its own message, before the generic
            // missing-server check.
            if (Arg("server").Length > 0 && server == null)
            {
                await Ephemeral(cmd, "No server matches \"" + Arg("server") + "\".").ConfigureAwait(false);
                return;
            }

            // Only status, players and mods may run without a server; they then cover every
            // visible server.
            if (server == null && name is not ("status" or "players" or "mods"))
            {
                await Ephemeral(cmd, "Pick a server.").ConfigureAwait(false);
                return;
            }

            switch (name)
            {
                case "status":
                {
                    // Deferred because building the embed may query several servers, each for up
                    // to 4 seconds; the reply stays public.
                    await cmd.DeferAsync().ConfigureAwait(false);
                    var embed = await BuildStatusEmbedAsync(server, s => CanSeeServer(cmd, s)).ConfigureAwait(false);
                    await cmd.FollowupAsync(embed: embed).ConfigureAwait(false);
                    Audit(server?.Id, cmd.User.Username, name, "ok");
                    break;
                }
                case "players":
                {
                    await cmd.DeferAsync().ConfigureAwait(false);
                    var embed = await BuildPlayersEmbedAsync(server, s => CanSeeServer(cmd, s)).ConfigureAwait(false);
                    await cmd.FollowupAsync(embed: embed).ConfigureAwait(false);
                    Audit(server?.Id, cmd.User.Username, name, "ok");
                    break;
                }
                case "mods":
                {
                    await cmd.DeferAsync().ConfigureAwait(false);
                    var embed = BuildModsEmbed(server, s => CanSeeServer(cmd, s));
                    await cmd.FollowupAsync(embed: embed).ConfigureAwait(false);
                    Audit(server?.Id, cmd.User.Username, name, "ok");
                    break;
                }
                case "stop":
                case "restart":
                {
                    // Stop/restart disconnect players immediately: confirm through a button the
                    // same user must press within a minute (expired or foreign clicks are refused).
                    var token = Guid.NewGuid().ToString("N")[..12];
                    // Stores the server ID rather than the object, so the button handler re-reads
                    // the server and notices if it was removed.
                    _pending[token] = new PendingConfirm(name, server!.Id, cmd.User.Id, DateTimeOffset.UtcNow + ConfirmLifetime);
                    var buttons = new ComponentBuilder()
                        .WithButton($"Yes, {name} {Trim(server.Name, 40)}", ConfirmPrefix + token, ButtonStyle.Danger)
                        .WithButton("Cancel", CancelPrefix + token, ButtonStyle.Secondary)
                        .Build();
                    // Ephemeral prompt: only the invoker sees the buttons, and HandleButtonAsync
                    // also rejects clicks from other users.
                    await cmd.RespondAsync($"Really **{name}** **{server.Name}**? (expires in 60 seconds)", components: buttons, ephemeral: true).ConfigureAwait(false);
                    Audit(server.Id, cmd.User.Username, name, "awaiting confirmation");
                    break;
                }
                case "start":
                    // Runs inside the host's operation runner under a labelled name; a
                    // ServerOperationBusyException is shown to the user as-is by RunControlAsync.
                    await RunControlAsync(cmd, server!, name, actor, async ct =>
                    {
                        await _host.Operations.RunAsync(server!, "Start (Discord)", t => _host.Processes.StartAsync(server!, t), ct).ConfigureAwait(false);
                        return $"▶️ **{server!.Name}** started.";
                    }).ConfigureAwait(false);
                    break;
                case "backup":
                    await RunControlAsync(cmd, server!, name, actor, async ct =>
                    {
                        var path = string.Empty;
                        // The backup path is captured from inside the runner's callback, and only
                        // its file name is shown.
                        await _host.Operations.RunAsync(server!, "Backup (Discord)", async t => { path = await _host.Backups.CreateBackupAsync(server!, t).ConfigureAwait(false); }, ct).ConfigureAwait(false);
                        return $"💾 Backup of **{server!.Name}** created: `{Path.GetFileName(path)}`";
                    }).ConfigureAwait(false);
                    break;
                case "say":
                {
                    // Line breaks become spaces so the broadcast is one line; it is capped at 400
                    // characters both when sent and in the reply.
                    var message = Arg("message").Replace("\r", " ").Replace("\n", " ").Trim();
                    // Checked before deferring so the not-running reply is ephemeral and no
                    // placeholder is left behind.
                    if (!_host.Processes.IsRunning(server!.Id))
                    {
                        await Ephemeral(cmd, "**" + server.Name + "** is not running.").ConfigureAwait(false);
                        break;
                    }

                    await RunControlAsync(cmd, server, name, actor, async ct =>
                    {
                        await new ServerBroadcastWarningService(_host).SendBroadcastNowAsync(server, Trim(message, 400), null, ct).ConfigureAwait(false);
                            return "📢 Broadcast sent to **" + server.Name + "**: " + Trim(message, 400);
                    }).ConfigureAwait(false);
                    break;
                }
                case "kick":
                case "ban":
                {
                    var action = name == "kick" ? PlayerAction.Kick : PlayerAction.Ban;
                    // The player tools may refuse this action for the server; their reason text is
                    // shown instead.
                    var unavailable = _host.PlayerTools.GetUnavailableReason(server!, action);
                    if (unavailable != null)
                    {
                        await Ephemeral(cmd, unavailable).ConfigureAwait(false);
                        break;
                    }

                    // The player name is free text; autocomplete only suggests names, so any typed
                    // value is passed on to the player tools.
                    var player = Arg("player");
                    var why = Arg("reason");
                    await RunControlAsync(cmd, server!, name, actor, async ct =>
                    {
                        await _host.PlayerTools.ExecuteAsync(server!, action, player, why, actor, ct).ConfigureAwait(false);
                        return $"{(action == PlayerAction.Kick ? "👢 Kicked" : "🔨 Banned")} **{player}** on **{server!.Name}**.";
                    }).ConfigureAwait(false);
                    break;
                }
                default:
                    await Ephemeral(cmd, "Unknown command.").ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Catches failures outside RunControlAsync, such as Discord rejecting a reply;
            // SafeError picks respond or followup depending on whether the interaction was already
            // answered.
            Audit(server?.Id, cmd.User.Username, name, "failed: " + ex.Message, "Error");
            await SafeError(cmd, ex.Message).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Control actions can take a while: the reply is deferred and the work is capped at 14
    /// minutes, inside the interaction's 15 minute followup window.
    /// </summary>
    private async Task RunControlAsync(SocketInteraction interaction, ServerInstance server, string name, string actor, Func<CancellationToken, Task<string>> work)
    {
        // Deferral must come first: Discord expects an answer within 3 seconds, and after
        // deferring, the followup window covers the long-running work.
        await interaction.DeferAsync().ConfigureAwait(false);
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(14));
            var result = await work(cts.Token).ConfigureAwait(false);
            await interaction.FollowupAsync(result).ConfigureAwait(false);
            Audit(server.Id, interaction.User.Username, name, "ok");
        }
        catch (Exception ex)
        {
            // Busy errors already read as a user message; others get a prefix, so a backup failing
            // with "disk full" reads /backup failed: disk full.
            var message = ex is ServerOperationBusyException ? ex.Message : "/" + name + " failed: " + ex.Message;
            Audit(server.Id, interaction.User.Username, name, "failed: " + ex.Message, "Error");
            // Deletes the public thinking placeholder so the failure appears only as an ephemeral
            // followup to the invoker.
            try { await interaction.DeleteOriginalResponseAsync().ConfigureAwait(false); } catch { /* best effort */ }
            await interaction.FollowupAsync(Trim(message, 1900), ephemeral: true).ConfigureAwait(false);
        }
    }

    private async Task HandleButtonAsync(SocketMessageComponent btn)
    {
        try
        {
            // Custom IDs from other components are ignored without a response.
            var id = btn.Data.CustomId ?? string.Empty;
            var confirm = id.StartsWith(ConfirmPrefix, StringComparison.Ordinal);
            if (!confirm && !id.StartsWith(CancelPrefix, StringComparison.Ordinal))
            {
                return;
            }

            var token = id[(confirm ? ConfirmPrefix.Length : CancelPrefix.Length)..];
            // A missing token means the prompt was already used, was pruned after expiry, or was
            // issued by an earlier run of the process.
            if (!_pending.TryGetValue(token, out var pending))
            {
                await btn.RespondAsync("This confirmation has expired. Run the command again.", ephemeral: true).ConfigureAwait(false);
                return;
            }

            // Only the user who started it may answer its prompt; one-time either way.
            if (pending.UserId != btn.User.Id)
            {
                // The entry stays in place so the right user can still answer it.
                await btn.RespondAsync("Only the person who ran the command can confirm it.", ephemeral: true).ConfigureAwait(false);
                return;
            }

            // Removed before the expiry check so an expired prompt is consumed too; pruning here
            // is the only cleanup of prompts nobody answered.
            _pending.TryRemove(token, out _);
            PrunePending();

            // Expiry is checked on click rather than by a timer, so an old prompt still shows its
            // buttons until pressed.
            if (pending.ExpiresUtc < DateTimeOffset.UtcNow)
            {
                await btn.UpdateAsync(m => { m.Content = "Confirmation expired."; m.Components = new ComponentBuilder().Build(); }).ConfigureAwait(false);
                return;
            }

            var server = _host.Repository.GetServer(pending.ServerId);
            // Cancel, or a server deleted since the prompt, closes the prompt without acting; both
            // are audited as cancelled.
            if (!confirm || server == null)
            {
                await btn.UpdateAsync(m => { m.Content = server == null ? "Server no longer exists." : "Cancelled."; m.Components = new ComponentBuilder().Build(); }).ConfigureAwait(false);
                Audit(pending.ServerId, btn.User.Username, pending.Action, "cancelled");
                return;
            }

            // Re-check now: permissions may have changed since the prompt was shown.
            var denied = CheckAllowed(btn, pending.Action, server.Id);
            if (denied != null)
            {
                Audit(server.Id, btn.User.Username, pending.Action, "denied at confirmation: " + denied, "Warning", btn.GuildId);
                await btn.RespondAsync(denied, ephemeral: true).ConfigureAwait(false);
                return;
            }

            // Buttons are removed before the work starts so the prompt cannot be pressed again;
            // later messages go out as followups.
            await btn.UpdateAsync(m => { m.Content = $"Confirmed: {pending.Action} {server.Name}..."; m.Components = new ComponentBuilder().Build(); }).ConfigureAwait(false);
            try
            {
                // Same 14-minute cap as RunControlAsync, inside the interaction's followup window.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(14));
                // Any pending action other than stop is a restart, since only those two create
                // prompts.
                if (pending.Action == "stop")
                {
                    await _host.Operations.RunAsync(server, "Stop (Discord)", t => _host.Processes.StopAsync(server, t), cts.Token).ConfigureAwait(false);
                    await btn.FollowupAsync($"⏹️ **{server.Name}** stopped by {btn.User.Username}.").ConfigureAwait(false);
                }
                else
                {
                    await _host.Operations.RunAsync(server, "Restart (Discord)", t => _host.RestartUpdates.RestartAsync(server, t), cts.Token).ConfigureAwait(false);
                    await btn.FollowupAsync($"🔄 **{server.Name}** restarted by {btn.User.Username}.").ConfigureAwait(false);
                }

                Audit(server.Id, btn.User.Username, pending.Action, "ok (confirmed)");
            }
            catch (Exception ex)
            {
                Audit(server.Id, btn.User.Username, pending.Action, "failed: " + ex.Message, "Error");
                await btn.FollowupAsync(Trim("/" + pending.Action + " failed: " + ex.Message, 1900), ephemeral: true).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            await SafeError(btn, ex.Message).ConfigureAwait(false);
        }
    }

    private void PrunePending()
    {
        // ToList snapshots the expired entries before removal, and TryRemove tolerates another
        // thread having removed one first.
        foreach (var entry in _pending.Where(kv => kv.Value.ExpiresUtc < DateTimeOffset.UtcNow).ToList())
        {
            _pending.TryRemove(entry.Key, out _);
        }
    }

    /// <summary>
    /// Count text for one server: "-" when stopped, the console-tracked count when the game tracks
    /// players and has a console, otherwise a server query capped at 4 seconds, with "?" when it
    /// fails or returns nothing.
    /// </summary>
    private async Task<string> GetPlayerTextAsync(ServerInstance s)
    {
        if (!_host.Processes.IsRunning(s.Id))
        {
            return "-";
        }

        if (_host.PlayerTools.GetTemplates(s).CanTrackPlayers && _host.PlayerTools.HasConsole(s))
        {
            return _host.PlayerTools.GetOnline(s.Id).Count.ToString();
        }

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            var text = await new SteamServerQueryService().GetPlayerTextAsync(s, cts.Token).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(text) ? "?" : text;
        }
        catch
        {
            // query timeout / A2S_INFO unsupported: show unknown instead of failing the embed
        }

        return "?";
    }

    private async Task<Embed> BuildStatusEmbedAsync(ServerInstance? only, Func<ServerInstance, bool> visible)
    {
        // With only set, shows that one server; otherwise up to 25 visible servers sorted by name,
        // matching the embed field limit.
        var servers = only != null ? new List<ServerInstance> { only }
            : _host.Repository.Servers.Where(visible).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).Take(25).ToList();
        var eb = new EmbedBuilder().WithTitle(only == null ? "Server status" : only.Name).WithCurrentTimestamp();
        var running = 0;

        foreach (var s in servers)
        {
            var up = _host.Processes.IsRunning(s.Id);
            running += up ? 1 : 0;
            // Queried one server at a time, so servers without console tracking can add up to 4
            // seconds each to the build.
            var players = await GetPlayerTextAsync(s).ConfigureAwait(false);
            var profileName = _host.Profiles.Get(s.GameId)?.DisplayName ?? s.GameId;
            // The peak is shown only when performance history exists and has a value for the
            // server.
            var peak = _host.PerformanceHistory?.GetPeakPlayers24h(s.Id);
            var peakText = peak.HasValue ? $" • 24h peak: {peak.Value}" : string.Empty;
            // Fields go inline only in the all-servers view; name and value are cut to Discord's
            // 256 and 1024 character field limits.
            eb.AddField(Trim((up ? "🟢" : "🔴") + " " + s.Name, 256), Trim($"{profileName}\n{(up ? "Running" : s.Status.ToString())} • Players: {players}{peakText}", 1024), inline: only == null);
        }

        if (servers.Count == 0)
        {
            eb.WithDescription("No servers configured.");
        }

        // Green when at least one listed server is running, red otherwise, including for an empty
        // list.
        eb.WithColor(running > 0 ? new Discord.Color(0x2ECC71) : new Discord.Color(0xE74C3C));
        return eb.Build();
    }

    /// <summary>Mods/plugins per server, from the mod manager and the Workshop mod list.</summary>
    private Embed BuildModsEmbed(ServerInstance? only, Func<ServerInstance, bool> visible)
    {
        // Services are created per call; the Workshop service is created per server inside the
        // loop.
        var mods = new ModManagerService(_host);
        var eb = new EmbedBuilder().WithTitle("Mods & plugins").WithColor(new Discord.Color(0x5865F2)).WithCurrentTimestamp();
        var servers = only != null
            ? new List<ServerInstance> { only }
            : _host.Repository.Servers.Where(visible).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var shown = 0;
        foreach (var s in servers)
        {
            var state = mods.Load(s);
            var workshop = new ServerWorkshopModService(_host).GetMods(s).Count(m => m.Enabled);
            // In the all-servers view, a server with no managed mods, no queued changes and no
            // enabled Workshop items is skipped and does not count toward the 25 fields.
            if (only == null && state.Mods.Count == 0 && state.Pending.Count == 0 && workshop == 0)
            {
                continue;
            }

            // An embed holds at most 25 fields.
            if (++shown > 25)
            {
                break;
            }

            var platform = mods.DetectPlatform(s, state);
            string value;
            // The single-server view lists each managed mod with its state; the overview gives
            // counts only, such as the platform line, then 3 enabled, 1 disabled, 2 Workshop.
            if (only != null)
            {
                var lines = state.Mods.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(m => $"{(m.Enabled ? "✅" : "⛔")} {m.Name} {m.VersionNumber}".TrimEnd()).ToList();
                if (workshop > 0)
                {
                    lines.Add($"+ {workshop} Steam Workshop item(s)");
                }

                if (state.Pending.Count > 0)
                {
                    lines.Add($"⏳ {state.Pending.Count} change(s) queued for next start");
                }

                // An empty list still yields a field, so asking about a single server always gets
                // an answer.
                value = platform.Describe() + "\n" + (lines.Count == 0 ? "No managed mods." : string.Join("\n", lines));
            }
            else
            {
                value = $"{platform.Describe()}\n{state.Mods.Count(m => m.Enabled)} enabled, {state.Mods.Count(m => !m.Enabled)} disabled"
                        + (workshop > 0 ? $", {workshop} Workshop" : "") + (state.Pending.Count > 0 ? $", {state.Pending.Count} queued" : "");
            }

            eb.AddField(Trim(s.Name, 256), Trim(value, 1024));
        }

        if (shown == 0)
        {
            eb.WithDescription("No server has managed mods.");
        }

        return eb.Build();
    }

    /// <summary>Player names where the console tracks them, live counts for everything else.</summary>
    private async Task<Embed> BuildPlayersEmbedAsync(ServerInstance? only, Func<ServerInstance, bool> visible)
    {
        // The overview lists only running servers, up to 25; a server named explicitly is shown
        // even when stopped, which is why the running check is repeated in the loop.
        var servers = only != null ? new List<ServerInstance> { only }
            : _host.Repository.Servers.Where(visible).Where(s => _host.Processes.IsRunning(s.Id))
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).Take(25).ToList();
        var eb = new EmbedBuilder().WithTitle("Online players").WithColor(new Discord.Color(0x5865F2)).WithCurrentTimestamp();

        foreach (var s in servers)
        {
            string line;
            if (!_host.Processes.IsRunning(s.Id))
            {
                line = "Server is not running.";
            }
            else if (_host.PlayerTools.GetTemplates(s).CanTrackPlayers && _host.PlayerTools.HasConsole(s))
            {
                var players = _host.PlayerTools.GetOnline(s.Id);
                // Each name gets its time online from FormatAge, comma-separated on one field
                // line.
                line = players.Count == 0 ? "Nobody online." : string.Join(", ", players.Select(p => p.Name + " (" + FormatAge(p.JoinedUtc) + ")"));
            }
            else
            {
                var text = await GetPlayerTextAsync(s).ConfigureAwait(false);
                line = "Count: " + text + " (names not tracked for this game/process)";
            }

            eb.AddField(Trim(s.Name, 256), Trim(line, 1024));
        }

        if (servers.Count == 0)
        {
            eb.WithDescription("No servers are running.");
        }

        return eb.Build();
    }

    /// <summary>
    /// Hours plus leftover minutes from one hour up, so 65 minutes gives 1h 5m; below an hour, just
    /// minutes, with a join time in the future clamped to 0m.
    /// </summary>
    private static string FormatAge(DateTimeOffset since)
    {
        var age = DateTimeOffset.UtcNow - since;
        return age.TotalHours >= 1 ? $"{(int)age.TotalHours}h {age.Minutes}m" : $"{Math.Max(0, age.Minutes)}m";
    }

    /// <summary>
    /// Always writes to the host event log under the server ID or system; the Discord mirror below
    /// is an optional extra.
    /// </summary>
    private void Audit(string? serverId, string user, string command, string outcome, string severity = "Info", ulong? guildId = null)
    {
        _host.Events.Add(string.IsNullOrWhiteSpace(serverId) ? "system" : serverId, EventType, $"{user} ran /{command}: {outcome}", severity);

        // Optional mirror into a Discord channel, e.g. an admin-only #obli-audit channel. Only
        // from the bot's own guild, so a typoed ID cannot leak events into another server.
        if (!ulong.TryParse(_active.AuditChannelId?.Trim(), out var channelId)
            || !ulong.TryParse(_active.GuildId?.Trim(), out var configuredGuildId)
            || (guildId.HasValue && guildId.Value != configuredGuildId))
        {
            return;
        }

        // The channel must also be a text channel in the configured guild; a null guild ID from
        // the caller skips only the earlier guild check, not this one.
        if (_client?.GetChannel(channelId) is not SocketTextChannel channel || channel.Guild.Id != configuredGuildId)
        {
            return;
        }

        // An event with no server reads as all servers in the mirrored line.
        var serverName = !string.IsNullOrWhiteSpace(serverId)
            ? _host.Repository.GetServer(serverId)?.Name ?? serverId
            : "all servers";
        var icon = severity switch { "Error" => "❌", "Warning" => "⚠️", _ => "✅" };
        var line = Trim($"{icon} **{Sanitize(user)}** /{command} on **{Sanitize(serverName)}**: {Sanitize(outcome)}", 1900);
        // Not awaited, so a slow or failing send never delays or fails the command being audited;
        // AllowedMentions.None stops any ping.
        channel.SendMessageAsync(line, allowedMentions: AllowedMentions.None).ContinueWith(_ => { },
            TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Breaks up @mentions and backticks in an audit line. Server names, user names and
    /// outcome text can embed anything; allowed mentions are already none, this just keeps
    /// the raw text readable.
    /// </summary>
    private static string Sanitize(string text)
        => text.Replace("@", "@\u200B").Replace("`", "'");

    /// <summary>
    /// Private replies are capped at 1900 characters, below Discord's 2000-character message limit.
    /// </summary>
    private static Task Ephemeral(SocketInteraction i, string text) => i.RespondAsync(Trim(text, 1900), ephemeral: true);

    /// <summary>
    /// Sends the error whether or not the interaction was already deferred or answered; if Discord
    /// rejects even that, the error is dropped.
    /// </summary>
    private static async Task SafeError(SocketInteraction i, string message)
    {
        try
        {
            if (i.HasResponded)
            {
                await i.FollowupAsync(Trim("Error: " + message, 1900), ephemeral: true).ConfigureAwait(false);
            }
            else
            {
                await i.RespondAsync(Trim("Error: " + message, 1900), ephemeral: true).ConfigureAwait(false);
            }
        }
        catch
        {
            // interaction timed out / connection lost
        }
    }

    /// <summary>
    /// Cuts to max characters including the ellipsis, so a 50-character name with max 40 keeps 39
    /// characters plus the ellipsis; shorter strings pass through unchanged.
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

    /// <summary>
    /// Idempotent: the flag is set first so timer callbacks and later RestartAsync calls exit
    /// early, and shutdown waits up to 5 seconds for the client to stop and log out.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _settingsWatch.Dispose();
        try { Task.Run(StopClientAsync).Wait(TimeSpan.FromSeconds(5)); } catch { /* best effort */ }
    }
}
