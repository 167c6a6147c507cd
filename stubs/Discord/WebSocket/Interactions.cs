// Stand-in for Discord.Net: talks to no Discord server. Interactions that a test or try hands to
// DiscordSocketClient.Receive*Async. Each one records what the bot answered: Deferred, Response
// (the original reply, or the deferred placeholder), OriginalResponseDeleted and Followups; an
// autocomplete its Suggestions, a button press its UpdatedMessage. Answers follow Discord's rules:
// one initial answer (reply, defer or update), followups only after it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Discord.Net;

namespace Discord
{
    public sealed class AutocompleteOption
    {
        internal AutocompleteOption(string name, object value, bool focused)
        {
            Name = name;
            Value = value;
            Focused = focused;
        }

        public string Name { get; }
        public object Value { get; }
        public bool Focused { get; }
    }
}

namespace Discord.WebSocket
{
    public abstract class SocketInteraction
    {
        private readonly object _sync = new();
        private readonly List<RecordedMessage> _followups = new();

        private protected SocketInteraction(SocketUser user)
        {
            User = user;
            // GuildId here comes only from the user being a guild member, while Discord.Net reads
            // it from the interaction payload.
            GuildId = (user as SocketGuildUser)?.Guild.Id;
        }

        public SocketUser User { get; }
        public ulong? GuildId { get; }
        public bool HasResponded { get; private set; }

        /// <summary>Stand-in: the bot deferred (Response is then the "thinking" placeholder).</summary>
        public bool Deferred { get; private set; }

        /// <summary>Stand-in: the initial reply, or the deferred placeholder.</summary>
        public RecordedMessage? Response { get; private set; }

        /// <summary>Stand-in: the bot deleted its initial reply.</summary>
        public bool OriginalResponseDeleted { get; private set; }

        /// <summary>Stand-in: followup messages, oldest first.</summary>
        public IReadOnlyList<RecordedMessage> Followups
        {
            get { lock (_sync) return _followups.ToArray(); }
        }

        public Task DeferAsync(bool ephemeral = false)
        {
            Answer(() =>
            {
                Deferred = true;
                Response = new RecordedMessage(null, ephemeral: ephemeral);
            });
            return Task.CompletedTask;
        }

        public Task RespondAsync(string? text = null, bool ephemeral = false, MessageComponent? components = null)
        {
            var message = RecordedMessage.Sent(text, components: components, ephemeral: ephemeral);
            Answer(() => Response = message);
            return Task.CompletedTask;
        }

        public Task FollowupAsync(string? text = null, bool ephemeral = false, Embed? embed = null)
        {
            var message = RecordedMessage.Sent(text, embed, ephemeral: ephemeral);
            lock (_sync)
            {
                if (!HasResponded)
                {
                    throw new HttpException(HttpStatusCode.NotFound, "Unknown Webhook");
                }

                _followups.Add(message);
            }

            return Task.CompletedTask;
        }

        public Task DeleteOriginalResponseAsync()
        {
            lock (_sync)
            {
                if (Response == null || OriginalResponseDeleted)
                {
                    throw new HttpException(HttpStatusCode.NotFound, "Unknown Message");
                }

                OriginalResponseDeleted = true;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// No clock is kept here. Discord.Net throws TimeoutException when an initial answer comes
        /// more than three seconds after the interaction was created.
        /// </summary>
        private protected void Answer(Action record)
        {
            lock (_sync)
            {
                if (HasResponded)
                {
                    throw new InvalidOperationException("Cannot respond, update, or defer twice to the same interaction.");
                }

                record();
                HasResponded = true;
            }
        }
    }

    public sealed class SocketSlashCommandDataOption
    {
        internal SocketSlashCommandDataOption(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public sealed class SocketSlashCommandData
    {
        internal SocketSlashCommandData(string name, IReadOnlyCollection<SocketSlashCommandDataOption> options)
        {
            Name = name;
            Options = options;
        }

        public string Name { get; }
        public IReadOnlyCollection<SocketSlashCommandDataOption> Options { get; }
    }

    public sealed class SocketSlashCommand : SocketInteraction
    {
        internal SocketSlashCommand(SocketUser user, string name, IReadOnlyDictionary<string, object> options)
            : base(user)
            => Data = new SocketSlashCommandData(name, options.Select(o => new SocketSlashCommandDataOption(o.Key, o.Value)).ToArray());

        public SocketSlashCommandData Data { get; }
    }

    public sealed class SocketAutocompleteInteractionData
    {
        internal SocketAutocompleteInteractionData(string commandName, AutocompleteOption current, IReadOnlyCollection<AutocompleteOption> options)
        {
            CommandName = commandName;
            Current = current;
            Options = options;
        }

        public string CommandName { get; }
        public AutocompleteOption Current { get; }
        public IReadOnlyCollection<AutocompleteOption> Options { get; }
    }

    public sealed class SocketAutocompleteInteraction : SocketInteraction
    {
        internal SocketAutocompleteInteraction(SocketUser user, string commandName, string focusedOption, string typed, IReadOnlyDictionary<string, object> otherOptions)
            : base(user)
        {
            var current = new AutocompleteOption(focusedOption, typed, true);
            var options = otherOptions.Where(o => o.Key != focusedOption)
                .Select(o => new AutocompleteOption(o.Key, o.Value, false))
                .Append(current)
                .ToArray();
            Data = new SocketAutocompleteInteractionData(commandName, current, options);
        }

        public SocketAutocompleteInteractionData Data { get; }

        /// <summary>Stand-in: the choices the bot offered.</summary>
        public IReadOnlyList<AutocompleteResult>? Suggestions { get; private set; }

        public Task RespondAsync(IEnumerable<AutocompleteResult> result)
        {
            var list = result.ToArray();
            if (list.Length > 25)
            {
                throw new ArgumentException("At most 25 autocomplete results can be sent.", nameof(result));
            }

            Answer(() => Suggestions = list);
            return Task.CompletedTask;
        }
    }

    public sealed class SocketMessageComponentData
    {
        internal SocketMessageComponentData(string customId) => CustomId = customId;

        public string CustomId { get; }
    }

    public sealed class SocketMessageComponent : SocketInteraction
    {
        internal SocketMessageComponent(SocketUser user, string customId)
            : base(user)
            => Data = new SocketMessageComponentData(customId);

        public SocketMessageComponentData Data { get; }

        /// <summary>Stand-in: the bot's edit of the message that held the button (null Content: unchanged).</summary>
        public RecordedMessage? UpdatedMessage { get; private set; }

        public Task UpdateAsync(Action<MessageProperties> func)
        {
            var properties = new MessageProperties();
            func(properties);
            var message = new RecordedMessage(properties.Content, components: properties.Components);
            Answer(() => UpdatedMessage = message);
            return Task.CompletedTask;
        }
    }
}
