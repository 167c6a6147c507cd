// Stand-in for Discord.Net: talks to no Discord server. Guilds, users, roles and text channels held
// in memory. A test or try makes users with the public constructors (a SocketGuildUser is a guild
// member, a plain SocketUser a DM user), adds channels with SocketGuild.AddTextChannel, and reads
// what the bot did through RegisteredCommands and SocketTextChannel.Messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Discord.Net;

namespace Discord
{
    public readonly struct GuildPermissions
    {
        internal GuildPermissions(bool administrator) => Administrator = administrator;

        public bool Administrator { get; }
    }
}

namespace Discord.WebSocket
{
    public sealed class SocketGuild
    {
        private readonly object _sync = new();
        private readonly List<SocketTextChannel> _channels = new();
        private ApplicationCommandProperties[] _commands = Array.Empty<ApplicationCommandProperties>();

        internal SocketGuild(ulong id, string name)
        {
            Id = id;
            Name = name;
            EveryoneRole = new SocketRole(id);
        }

        public ulong Id { get; }
        public string Name { get; }
        internal SocketRole EveryoneRole { get; }

        /// <summary>Stand-in: the guild's slash commands as last written by the bot.</summary>
        public IReadOnlyList<ApplicationCommandProperties> RegisteredCommands
        {
            get { lock (_sync) return _commands; }
        }

        /// <summary>
        /// Returns a plain Task in this stub and only stores the array, unlike Discord.Net, whose
        /// method returns the created commands.
        /// </summary>
        public Task BulkOverwriteApplicationCommandAsync(ApplicationCommandProperties[] properties)
        {
            if (properties.GroupBy(p => p.Name).Any(g => g.Count() > 1))
            {
                throw new HttpException(HttpStatusCode.BadRequest, "Application command names must be unique");
            }

            lock (_sync) _commands = properties.ToArray();
            return Task.CompletedTask;
        }

        public Task DeleteApplicationCommandsAsync()
        {
            lock (_sync) _commands = Array.Empty<ApplicationCommandProperties>();
            return Task.CompletedTask;
        }

        /// <summary>Stand-in: a text channel appears in this guild.</summary>
        public SocketTextChannel AddTextChannel(ulong id, string name)
        {
            var channel = new SocketTextChannel(this, id, name);
            lock (_sync) _channels.Add(channel);
            return channel;
        }

        internal SocketTextChannel? FindChannel(ulong id)
        {
            lock (_sync) return _channels.FirstOrDefault(c => c.Id == id);
        }
    }

    public class SocketUser
    {
        /// <summary>Stand-in: a user outside any guild (as in a DM).</summary>
        public SocketUser(ulong id, string username)
        {
            Id = id;
            Username = username;
        }

        public ulong Id { get; }
        public string Username { get; }
    }

    public sealed class SocketSelfUser : SocketUser
    {
        internal SocketSelfUser(ulong id, string username)
            : base(id, username)
        {
        }
    }

    public sealed class SocketRole
    {
        internal SocketRole(ulong id) => Id = id;

        public ulong Id { get; }
    }

    public sealed class SocketGuildUser : SocketUser
    {
        /// <summary>Stand-in: a member of the guild; Roles also holds @everyone, as on Discord.</summary>
        public SocketGuildUser(SocketGuild guild, ulong id, string username, bool administrator = false, params ulong[] roleIds)
            : base(id, username)
        {
            Guild = guild;
            GuildPermissions = new GuildPermissions(administrator);
            Roles = new[] { guild.EveryoneRole }.Concat(roleIds.Distinct().Select(r => new SocketRole(r))).ToArray();
        }

        public SocketGuild Guild { get; }
        public GuildPermissions GuildPermissions { get; }
        public IReadOnlyCollection<SocketRole> Roles { get; }
    }

    public abstract class SocketChannel
    {
        private protected SocketChannel(ulong id) => Id = id;

        public ulong Id { get; }
    }

    public sealed class SocketTextChannel : SocketChannel
    {
        private readonly List<RecordedMessage> _messages = new();

        internal SocketTextChannel(SocketGuild guild, ulong id, string name)
            : base(id)
        {
            Guild = guild;
            Name = name;
        }

        public SocketGuild Guild { get; }
        public string Name { get; }

        /// <summary>Stand-in: every message sent to this channel, oldest first.</summary>
        public IReadOnlyList<RecordedMessage> Messages
        {
            get { lock (_messages) return _messages.ToArray(); }
        }

        /// <summary>
        /// Returns a plain Task and only records the message on this channel, unlike Discord.Net,
        /// which sends it and returns the posted message.
        /// </summary>
        public Task SendMessageAsync(string? text = null, AllowedMentions? allowedMentions = null)
        {
            var message = RecordedMessage.Sent(text, allowedMentions: allowedMentions);
            lock (_messages) _messages.Add(message);
            return Task.CompletedTask;
        }
    }

    /// <summary>Stand-in: one message the bot sent, as the stand-in recorded it.</summary>
    public sealed class RecordedMessage
    {
        internal RecordedMessage(string? content, Embed? embed = null, MessageComponent? components = null, bool ephemeral = false, AllowedMentions? allowedMentions = null)
        {
            if (content?.Length > 2000)
            {
                throw new ArgumentException("Message content is too long, length must be at most 2000.", nameof(content));
            }

            Content = content;
            Embed = embed;
            Components = components;
            Ephemeral = ephemeral;
            AllowedMentions = allowedMentions;
        }

        public string? Content { get; }
        public Embed? Embed { get; }
        public MessageComponent? Components { get; }
        public bool Ephemeral { get; }
        public AllowedMentions? AllowedMentions { get; }

        internal static RecordedMessage Sent(string? content, Embed? embed = null, MessageComponent? components = null, bool ephemeral = false, AllowedMentions? allowedMentions = null)
            => string.IsNullOrEmpty(content) && embed == null && (components == null || components.Buttons.Count == 0)
                ? throw new HttpException(HttpStatusCode.BadRequest, "Cannot send an empty message")
                : new RecordedMessage(content, embed, components, ephemeral, allowedMentions);
    }
}
