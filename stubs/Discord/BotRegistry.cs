// Stand-in for Discord.Net: talks to no Discord server. This is the stand-in's "Discord": the bots
// that a test or try registered (DiscordRestClient.RegisterBot), with their guilds. Both clients
// check tokens against it; guild objects (and so registered commands and channel messages) live
// here, shared by every client of that bot, as they live on Discord's side.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Discord.WebSocket;

namespace Discord;

internal sealed class RegisteredBot
{
    private readonly List<SocketGuild> _guilds = new();
    private DiscordSocketClient? _connected;

    internal RegisteredBot(ulong userId, string username)
    {
        UserId = userId;
        Username = username;
    }

    public ulong UserId { get; }
    public string Username { get; }
    public DiscordSocketClient? ConnectedClient => Volatile.Read(ref _connected);

    public IReadOnlyCollection<SocketGuild> Guilds
    {
        get { lock (_guilds) return _guilds.ToArray(); }
    }

    public SocketGuild? GetGuild(ulong id)
    {
        lock (_guilds) return _guilds.FirstOrDefault(g => g.Id == id);
    }

    public SocketGuild AddGuild(ulong id, string name)
    {
        lock (_guilds)
        {
            var guild = _guilds.FirstOrDefault(g => g.Id == id);
            if (guild == null)
            {
                guild = new SocketGuild(id, name);
                _guilds.Add(guild);
            }

            return guild;
        }
    }

    public void SetConnected(DiscordSocketClient client) => Volatile.Write(ref _connected, client);

    public void ClearConnected(DiscordSocketClient client) => Interlocked.CompareExchange(ref _connected, null, client);
}

internal static class BotRegistry
{
    private static readonly ConcurrentDictionary<string, RegisteredBot> Bots = new(StringComparer.Ordinal);
    private static long _nextUserId = 1_100_000_000_000_000_000;

    public static RegisteredBot Register(string token, string username, IReadOnlyDictionary<ulong, string> guilds)
    {
        CheckToken(token);
        var bot = new RegisteredBot((ulong)Interlocked.Increment(ref _nextUserId), username);
        foreach (var guild in guilds)
        {
            bot.AddGuild(guild.Key, guild.Value);
        }

        Bots[token] = bot;
        return bot;
    }

    public static void CheckToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new ArgumentNullException(nameof(token), "A token cannot be null, empty, or contain only whitespace.");
        }
    }

    public static RegisteredBot? Find(string? token)
        => token != null && Bots.TryGetValue(token, out var bot) ? bot : null;
}
