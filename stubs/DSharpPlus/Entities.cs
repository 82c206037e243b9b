// Stand-in for the DSharpPlus library's entities, which the NuGet registry here does not serve.
// The channel plays Discord on the console: it prints what a person in the channel would see.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DSharpPlus.Entities
{
    /// <summary>
    /// Imitates DSharpPlus entities on the console: a channel prints what a person would see, and
    /// each message posted with a dropdown is kept in the client's standing polls, so typed picks
    /// reach the newest one until the channel deletes it.
    /// </summary>
    public interface IMention
    {
    }

    public class UserMention : IMention
    {
    }

    public class DiscordUser(ulong id)
    {
        public ulong Id { get; } = id;
    }

    public readonly struct DiscordColor(int value)
    {
        public int Value { get; } = value;

        public static DiscordColor Green => new(0x2ECC71);
    }

    public class DiscordComponentEmoji(string name)
    {
        public string Name { get; } = name;
    }

    public class DiscordSelectComponentOption(string label, string value, string description, DiscordComponentEmoji emoji)
    {
        public string Label { get; } = label;
        public string Value { get; } = value;
        public string Description { get; } = description;
        public DiscordComponentEmoji Emoji { get; } = emoji;
    }

    public class DiscordSelectComponent(string customId, string placeholder, IEnumerable<DiscordSelectComponentOption> options, bool disabled, int minOptions, int maxOptions)
    {
        public string CustomId { get; } = customId;
        public string Placeholder { get; } = placeholder;
        public IReadOnlyList<DiscordSelectComponentOption> Options { get; } = options.ToList();
        public bool Disabled { get; } = disabled;
        public int MinimumSelectedValues { get; } = minOptions;
        public int MaximumSelectedValues { get; } = maxOptions;
    }

    public class DiscordMessageBuilder
    {
        internal string Content;
        internal List<IMention> Mentions = [];
        internal DiscordSelectComponent Dropdown;

        public DiscordMessageBuilder WithContent(string content)
        {
            Content = content;
            return this;
        }

        public DiscordMessageBuilder WithAllowedMentions(IEnumerable<IMention> mentions)
        {
            Mentions.AddRange(mentions);
            return this;
        }

        /// <summary>
        /// A second call replaces the one dropdown here, where DSharpPlus adds another row of
        /// components each call.
        /// </summary>
        public DiscordMessageBuilder AddComponents(DiscordSelectComponent dropdown)
        {
            Dropdown = dropdown;
            return this;
        }
    }

    public class DiscordFollowupMessageBuilder
    {
        internal string Content;
        internal bool Ephemeral;

        public DiscordFollowupMessageBuilder WithContent(string content)
        {
            Content = content;
            return this;
        }

        public DiscordFollowupMessageBuilder AsEphemeral(bool ephemeral)
        {
            Ephemeral = ephemeral;
            return this;
        }
    }

    public class DiscordEmbedBuilder
    {
        internal string Title;
        internal string Description;
        internal DiscordColor Color;
        internal List<(string Name, string Value)> Fields = [];
        internal string FooterText;
        internal string FooterIconUrl;
        internal DateTimeOffset? Timestamp;
        internal string AuthorName;
        internal string AuthorUrl;
        internal string AuthorIconUrl;

        public DiscordEmbedBuilder WithTitle(string title)
        {
            Title = title;
            return this;
        }

        public DiscordEmbedBuilder WithDescription(string description)
        {
            Description = description;
            return this;
        }

        public DiscordEmbedBuilder WithColor(DiscordColor color)
        {
            Color = color;
            return this;
        }

        public DiscordEmbedBuilder AddField(string name, string value)
        {
            // Discord refuses an embed field without text.
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("An embed field's value can't be blank.", nameof(value));
            Fields.Add((name, value));
            return this;
        }

        public DiscordEmbedBuilder WithFooter(string text, string iconUrl)
        {
            FooterText = text;
            FooterIconUrl = iconUrl;
            return this;
        }

        public DiscordEmbedBuilder WithTimestamp(DateTimeOffset timestamp)
        {
            Timestamp = timestamp;
            return this;
        }

        public DiscordEmbedBuilder WithAuthor(string name, string url, string iconUrl)
        {
            AuthorName = name;
            AuthorUrl = url;
            AuthorIconUrl = iconUrl;
            return this;
        }

        public DiscordEmbed Build() => new(this);
    }

    public class DiscordEmbed(DiscordEmbedBuilder builder)
    {
        internal DiscordEmbedBuilder Builder { get; } = builder;
    }

    public class DiscordMessage(DiscordChannel channel, DiscordSelectComponent dropdown)
    {
        private static long lastId;

        /// <summary>
        /// Ids count up from 1 across the process, unlike Discord's snowflake ids, so the first
        /// message posted is always Message 1.
        /// </summary>
        public ulong Id { get; } = (ulong)Interlocked.Increment(ref lastId);
        internal DiscordChannel Channel { get; } = channel;
        internal DiscordSelectComponent Dropdown { get; } = dropdown;
    }

    public class DiscordInteraction(DiscordChannel channel, ulong userId)
    {
        public Task CreateResponseAsync(InteractionResponseType type)
        {
            Console.WriteLine($"[Discord #{channel.Id}] The pick of <@{userId}> was acknowledged ({type}).");
            return Task.CompletedTask;
        }

        public Task<DiscordMessage> CreateFollowupMessageAsync(DiscordFollowupMessageBuilder builder)
        {
            return Task.FromResult(channel.Post(builder.Ephemeral ? $"only <@{userId}> can see this" : "follow-up", builder.Content, null));
        }
    }

    public class DiscordChannel(DiscordClient client, ulong id)
    {
        public ulong Id { get; } = id;

        public Task<DiscordMessage> SendMessageAsync(DiscordMessageBuilder builder)
        {
            StringBuilder text = new(builder.Content);
            DiscordSelectComponent dropdown = builder.Dropdown;
            if (dropdown != null)
            {
                text.AppendLine($"[{dropdown.Placeholder}]");
                foreach (DiscordSelectComponentOption option in dropdown.Options)
                    text.AppendLine($"  {option.Value}: {option.Emoji?.Name} {option.Label} - {option.Description}");
            }
            return Task.FromResult(Post("message", text.ToString(), dropdown));
        }

        public Task<DiscordMessage> SendMessageAsync(DiscordEmbed embed)
        {
            // Only the author name, title, description, fields, footer text and timestamp are
            // printed; the colour, links and icons set on the builder are dropped here, where
            // Discord shows them.
            DiscordEmbedBuilder e = embed.Builder;
            StringBuilder text = new();
            if (e.AuthorName != null)
                text.AppendLine(e.AuthorName);
            text.AppendLine($"**{e.Title}**");
            text.AppendLine(e.Description);
            foreach ((string name, string value) in e.Fields)
                text.AppendLine($"{name}:\n{value.TrimEnd('\n')}");
            text.AppendLine($"{e.FooterText}{(e.Timestamp is { } time ? $" • {time:g}" : "")}");
            return Task.FromResult(Post("embed", text.ToString(), null));
        }

        public Task DeleteMessageAsync(DiscordMessage message, string reason)
        {
            lock (client.StandingPolls)
                client.StandingPolls.Remove(message);
            Console.WriteLine($"[Discord #{Id}] Message {message.Id} was deleted: {reason}");
            return Task.CompletedTask;
        }

        internal DiscordMessage Post(string kind, string text, DiscordSelectComponent dropdown)
        {
            DiscordMessage message = new(this, dropdown);
            if (dropdown != null)
                lock (client.StandingPolls)
                    client.StandingPolls.Add(message);
            Console.Write($"[Discord #{Id}] Message {message.Id} ({kind}):\n{text.TrimEnd('\n')}\n");
            return message;
        }
    }
}
