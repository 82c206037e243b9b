// Stand-in for the DSharpPlus library's client, which the NuGet registry here does not serve.
// Discord can't be reached from here either, so this client plays Discord on the console: what
// the bot posts is printed, and each line "<user id> <value>" on standard input is that user's
// pick in the dropdown of the newest poll still standing.
using DSharpPlus.Entities;
using DSharpPlus.EventArgs;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DSharpPlus
{
    public enum TokenType
    {
        Bot
    }

    [Flags]
    public enum DiscordIntents
    {
        GuildMessages = 1 << 9,
        GuildMessageReactions = 1 << 10,
        MessageContents = 1 << 15
    }

    public enum InteractionResponseType
    {
        DeferredMessageUpdate = 6
    }

    public class DiscordConfiguration
    {
        public string Token { get; set; }
        public TokenType TokenType { get; set; }
        public DiscordIntents Intents { get; set; }
        public LogLevel MinimumLogLevel { get; set; }
    }

    public class DiscordClient
    {
        private readonly DiscordConfiguration configuration;
        private bool connected;

        internal readonly List<DiscordMessage> StandingPolls = [];

        public event Func<DiscordClient, ReadyEventArgs, Task> Ready;
        public event Func<DiscordClient, ClientErrorEventArgs, Task> ClientErrored;
        public event Func<DiscordClient, SocketCloseEventArgs, Task> SocketClosed;
        public event Func<DiscordClient, ComponentInteractionCreateEventArgs, Task> ComponentInteractionCreated;

        public DiscordClient(DiscordConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public async Task ConnectAsync()
        {
            if (string.IsNullOrWhiteSpace(configuration.Token))
                throw new InvalidOperationException("Discord refused the connection: the bot token is blank.");

            connected = true;
            new Thread(ReadPicks) { IsBackground = true }.Start();
            await Raise(() => Ready?.Invoke(this, new ReadyEventArgs()));
        }

        public Task<DiscordChannel> GetChannelAsync(ulong id)
        {
            return Task.FromResult(new DiscordChannel(this, id));
        }

        public async Task DisconnectAsync()
        {
            if (!connected)
                return;
            connected = false;
            await Raise(() => SocketClosed?.Invoke(this, new SocketCloseEventArgs(1000)));
        }

        /// <summary>
        /// Each line is one person's pick, "<user id> <value>", in the newest poll still standing.
        /// A value that is not one of the dropdown's options is refused, as Discord allows none.
        /// </summary>
        private void ReadPicks()
        {
            string line;
            while (connected && (line = Console.ReadLine()) != null)
            {
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                DiscordMessage poll;
                lock (StandingPolls)
                    poll = StandingPolls.LastOrDefault();

                if (parts.Length != 2 || !ulong.TryParse(parts[0], out ulong userId))
                    Console.WriteLine("[Discord] A pick is typed as: <user id> <value>");
                else if (poll == null)
                    Console.WriteLine("[Discord] There is no poll to pick in.");
                else if (!poll.Dropdown.Options.Any(o => o.Value == parts[1]))
                    Console.WriteLine($"[Discord] The dropdown has no option \"{parts[1]}\".");
                else
                {
                    var args = new ComponentInteractionCreateEventArgs(poll.Dropdown.CustomId, new DiscordUser(userId), [parts[1]], new DiscordInteraction(poll.Channel, userId));
                    Raise(() => ComponentInteractionCreated?.Invoke(this, args)).Wait();
                }
            }
        }

        /// <summary>
        /// An exception thrown by an event handler goes to ClientErrored.
        /// </summary>
        private async Task Raise(Func<Task> handler)
        {
            try
            {
                await (handler() ?? Task.CompletedTask);
            }
            catch (Exception ex)
            {
                await (ClientErrored?.Invoke(this, new ClientErrorEventArgs(ex)) ?? Task.CompletedTask);
            }
        }
    }
}
