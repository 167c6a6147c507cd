// Stand-in for Discord.Net: talks to no Discord server. The REST client checks its token against
// the bots that a test or try registered, and answers from their guilds.
//
// Test/try entry point:
//   DiscordRestClient.RegisterBot(token, username, guilds)   a bot exists on "Discord" with this
//   token and these guilds (id -> name); both clients accept the token from then on.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Discord.Net;

namespace Discord.Rest;

public sealed class RestSelfUser
{
    internal RestSelfUser(ulong id, string username)
    {
        Id = id;
        Username = username;
    }

    public ulong Id { get; }
    public string Username { get; }
}

public sealed class RestGuild
{
    internal RestGuild(ulong id, string name)
    {
        Id = id;
        Name = name;
    }

    public ulong Id { get; }
    public string Name { get; }
}

public sealed class DiscordRestClient : IDisposable
{
    private RegisteredBot? _bot;

    public RestSelfUser? CurrentUser { get; private set; }

    /// <summary>Stand-in: registers (or replaces) a bot with its token and guilds.</summary>
    public static void RegisterBot(string token, string username, IReadOnlyDictionary<ulong, string> guilds)
        => BotRegistry.Register(token, username, guilds);

    public Task LoginAsync(TokenType tokenType, string token)
    {
        BotRegistry.CheckToken(token);
        var bot = BotRegistry.Find(token) ?? throw new HttpException(HttpStatusCode.Unauthorized, "401: Unauthorized");
        _bot = bot;
        CurrentUser = new RestSelfUser(bot.UserId, bot.Username);
        return Task.CompletedTask;
    }

    public Task<RestGuild?> GetGuildAsync(ulong id)
    {
        var bot = _bot ?? throw new HttpException(HttpStatusCode.Unauthorized, "401: Unauthorized");
        var guild = bot.GetGuild(id);
        return Task.FromResult(guild == null ? null : new RestGuild(guild.Id, guild.Name));
    }

    public Task LogoutAsync()
    {
        _bot = null;
        CurrentUser = null;
        return Task.CompletedTask;
    }

    public void Dispose() => LogoutAsync();
}
