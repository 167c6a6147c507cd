// Stand-in for Discord.Net: talks to no Discord server. The gateway client connects in memory:
// StartAsync checks the token against the bots a test or try registered (DiscordRestClient.RegisterBot),
// loads that bot's guilds (as GUILD_CREATE would), then raises Ready. An unregistered token is
// closed as the gateway closes it (4004, logged as an error).
//
// Test/try entry points:
//   DiscordSocketClient.FindConnected(token)  the client now connected with that token
//   AddGuild(id, name)                        the bot joins a guild
//   ReceiveSlashCommandAsync(user, name, options)
//   ReceiveAutocompleteAsync(user, command, focusedOption, typed, otherOptions)
//   ReceiveButtonPressAsync(user, customId)
// The Receive methods raise SlashCommandExecuted / AutocompleteExecuted / ButtonExecuted and return
// the interaction, which records what the bot answered. Handlers may answer later (on the thread
// pool), so a caller polls the interaction until the answer it expects is there.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Discord.WebSocket;

public sealed class DiscordSocketConfig
{
    public GatewayIntents GatewayIntents { get; set; }
    public LogSeverity LogLevel { get; set; } = LogSeverity.Info;
}

public sealed class DiscordSocketClient : IDisposable
{
    private static readonly IReadOnlyDictionary<string, object> NoOptions = new Dictionary<string, object>();

    private readonly DiscordSocketConfig _config;
    private string? _token;
    private RegisteredBot? _bot;
    private bool _disposed;

    public DiscordSocketClient(DiscordSocketConfig config) => _config = config;

    public event Func<LogMessage, Task>? Log;
    public event Func<Task>? Ready;
    public event Func<SocketSlashCommand, Task>? SlashCommandExecuted;
    public event Func<SocketAutocompleteInteraction, Task>? AutocompleteExecuted;
    public event Func<SocketMessageComponent, Task>? ButtonExecuted;

    public ConnectionState ConnectionState { get; private set; }
    public SocketSelfUser? CurrentUser { get; private set; }

    public IReadOnlyCollection<SocketGuild> Guilds
        => ConnectionState == ConnectionState.Connected && _bot != null ? _bot.Guilds : Array.Empty<SocketGuild>();

    public static DiscordSocketClient? FindConnected(string token) => BotRegistry.Find(token)?.ConnectedClient;

    public SocketGuild? GetGuild(ulong id) => Guilds.FirstOrDefault(g => g.Id == id);

    public SocketChannel? GetChannel(ulong id) => Guilds.Select(g => g.FindChannel(id)).FirstOrDefault(c => c != null);

    public Task LoginAsync(TokenType tokenType, string token)
    {
        ThrowIfDisposed();
        BotRegistry.CheckToken(token);
        _token = token;
        return Task.CompletedTask;
    }

    public async Task StartAsync()
    {
        ThrowIfDisposed();
        if (_token == null)
        {
            throw new InvalidOperationException("The client must be logged in before connecting.");
        }

        if (ConnectionState != ConnectionState.Disconnected)
        {
            return;
        }

        ConnectionState = ConnectionState.Connecting;
        await LogAsync(LogSeverity.Info, "Connecting").ConfigureAwait(false);
        var bot = BotRegistry.Find(_token);
        if (bot == null)
        {
            ConnectionState = ConnectionState.Disconnected;
            await LogAsync(LogSeverity.Error, "Connection lost", new Net.WebSocketClosedException(4004, "Authentication failed.")).ConfigureAwait(false);
            return;
        }

        _bot = bot;
        CurrentUser = new SocketSelfUser(bot.UserId, bot.Username);
        ConnectionState = ConnectionState.Connected;
        bot.SetConnected(this);
        await LogAsync(LogSeverity.Info, $"Connected as {bot.Username} ({bot.Guilds.Count} guilds)").ConfigureAwait(false);
        foreach (var handler in Handlers(Ready))
        {
            await CallAsync(() => handler(), nameof(Ready)).ConfigureAwait(false);
        }
    }

    public async Task StopAsync()
    {
        if (ConnectionState == ConnectionState.Disconnected)
        {
            return;
        }

        ConnectionState = ConnectionState.Disconnected;
        _bot?.ClearConnected(this);
        await LogAsync(LogSeverity.Info, "Disconnected").ConfigureAwait(false);
    }

    public async Task LogoutAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _token = null;
        _bot = null;
        CurrentUser = null;
    }

    /// <summary>Stand-in: the bot joins a guild (kept for its later connections too).</summary>
    public SocketGuild AddGuild(ulong id, string name)
    {
        var bot = _bot ?? BotRegistry.Find(_token)
            ?? throw new InvalidOperationException("Log in with a token registered through DiscordRestClient.RegisterBot first.");
        return bot.AddGuild(id, name);
    }

    /// <summary>Stand-in: a user runs a slash command; options by name.</summary>
    public Task<SocketSlashCommand> ReceiveSlashCommandAsync(SocketUser user, string name, IReadOnlyDictionary<string, object>? options = null)
        => DeliverAsync(new SocketSlashCommand(user, name, options ?? NoOptions), SlashCommandExecuted, nameof(SlashCommandExecuted));

    /// <summary>Stand-in: a user types into an autocomplete option of a command.</summary>
    public Task<SocketAutocompleteInteraction> ReceiveAutocompleteAsync(SocketUser user, string commandName, string focusedOption, string typed, IReadOnlyDictionary<string, object>? otherOptions = null)
        => DeliverAsync(new SocketAutocompleteInteraction(user, commandName, focusedOption, typed, otherOptions ?? NoOptions), AutocompleteExecuted, nameof(AutocompleteExecuted));

    /// <summary>Stand-in: a user presses a button with this custom ID.</summary>
    public Task<SocketMessageComponent> ReceiveButtonPressAsync(SocketUser user, string customId)
        => DeliverAsync(new SocketMessageComponent(user, customId), ButtonExecuted, nameof(ButtonExecuted));

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        LogoutAsync().GetAwaiter().GetResult();
        _disposed = true;
    }

    private async Task<T> DeliverAsync<T>(T interaction, Func<T, Task>? handlers, string eventName)
        where T : SocketInteraction
    {
        if (ConnectionState != ConnectionState.Connected)
        {
            throw new InvalidOperationException("The client is not connected.");
        }

        if (interaction.GuildId is { } guildId && GetGuild(guildId) == null)
        {
            throw new InvalidOperationException($"The bot is not in guild {guildId}.");
        }

        foreach (var handler in Handlers(handlers))
        {
            await CallAsync(() => handler(interaction), eventName).ConfigureAwait(false);
        }

        return interaction;
    }

    private static IEnumerable<TDelegate> Handlers<TDelegate>(TDelegate? handlers)
        where TDelegate : Delegate
        => handlers?.GetInvocationList().Cast<TDelegate>() ?? Enumerable.Empty<TDelegate>();

    private async Task CallAsync(Func<Task> call, string eventName)
    {
        try
        {
            await call().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await LogAsync(LogSeverity.Error, $"A {eventName} handler has thrown an unhandled exception.", ex).ConfigureAwait(false);
        }
    }

    private async Task LogAsync(LogSeverity severity, string message, Exception? exception = null)
    {
        if (severity > _config.LogLevel)
        {
            return;
        }

        foreach (var handler in Handlers(Log))
        {
            try
            {
                await handler(new LogMessage(severity, "Gateway", message, exception)).ConfigureAwait(false);
            }
            catch
            {
                // a failing log handler is not reported again
            }
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(DiscordSocketClient));
        }
    }
}
