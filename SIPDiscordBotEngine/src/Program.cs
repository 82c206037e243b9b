/*
 * Runs beside the game as a helper process. It ends any other running copy of itself, connects to
 * the game on local port 5000, and reads newline-terminated text messages on a background thread.
 * The CRR reply carries the bot token, channel, whitelist and ping flag, and it starts the Discord
 * client. V+ posts a vote message with a dropdown, and V- deletes that message and posts a results
 * embed. Each dropdown choice goes back to the game as a CH message and is kept in
 * userChoicesCache for the summary. When the connection closes, the engine cleans up and exits.
 */
using DSharpPlus;
using DSharpPlus.Entities;
using DSharpPlus.EventArgs;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SIPDiscordBotEngine
{
    internal class Program
    {
        /// <summary>
        /// Null means every user may vote; otherwise it holds the ids taken from the whitelist
        /// string.
        /// </summary>
        private static HashSet<ulong> WhitelistedUserIds = [];
        /// <summary>
        /// The vote message that is currently open. Null when no vote is running, which lets V- and
        /// both cleanup paths skip deleting it.
        /// </summary>
        private static DiscordMessage pollMessage;
        private static DiscordClient discordClient = null;
        private static DiscordChannel channel;

        private static string botToken = "";
        private static ulong channelID = 0;
        private static string baldiName = null;
        private static string whitelistString = "";
        internal static bool pingingEnabled = true;

        private static TcpClient client;
        private static NetworkStream stream;

        private static Thread _tcpListenerThread;
        private static CancellationTokenSource _cts;
        private static Task processing = Task.CompletedTask;

        public static string BotEngineName { get { return "SIPDiscordBotEngine"; } }
        public static string AppInformation { get { return "Streamer Integration Plus (Discord Bot Engine) v1.1 | Made by Telvevik"; } }

        /// <summary>
        /// Maps a dropdown value ("1", "2", ...) to its display text. InternalHelper fills it for
        /// each vote, and it is read when a user chooses and when the winner is shown.
        /// </summary>
        public static Dictionary<string, string> voteDropdownsCache = [];
        /// <summary>
        /// Maps a Discord user id to the display text of that user's latest choice, so a second
        /// pick replaces the first. The Discord event handler writes it and message processing
        /// reads it, so every access takes a lock on it.
        /// </summary>
        public static Dictionary<ulong, string> userChoicesCache = [];

        public static async Task Main(string[] args)
        {
            try
            {
                // Ends other running copies first, so only one engine talks to the game and owns
                // the bot.
                foreach (Process bot in GetRunningBotEnginesExceptItself())
                    bot.Kill();
                AppDomain.CurrentDomain.ProcessExit += (s, e) => CleanupBeforeExit();

                client = new TcpClient();
                client.Connect("127.0.0.1", 5000);

                _cts = new CancellationTokenSource();
                _tcpListenerThread = new Thread(() => ListenThread(_cts.Token))
                {
                    IsBackground = true,
                    Priority = ThreadPriority.AboveNormal
                };
                _tcpListenerThread.Start();

                // Waits with no timeout, so the process stays alive while the background reader
                // thread does the work.
                await Task.Delay(-1, _cts.Token);
            }
            catch (SocketException ex)
            {
                WriteLineBetter("BALDI.exe with StreamerIntegrationPlus was not detected.\nThe app will now close...", ConsoleColor.Red);
                WriteLineBetter($"\n{ex}", ConsoleColor.Red);
                Console.ReadKey();
                return;
            }
        }

        /// <summary>
        /// The given colour becomes the background and the old background becomes the text colour.
        /// Both are restored afterwards, so later output is unaffected.
        /// </summary>
        private static void WriteLineBetter(object obj, ConsoleColor color = ConsoleColor.Red)
        {
            var oldBackground = Console.BackgroundColor;
            var oldForeground = Console.ForegroundColor;

            Console.BackgroundColor = color;
            Console.ForegroundColor = oldBackground;
            Console.WriteLine(obj);
            Console.BackgroundColor = oldBackground;
            Console.ForegroundColor = oldForeground;
        }

        private static Process[] GetRunningBotEnginesExceptItself()
        {
            int currentProcessId = Process.GetCurrentProcess().Id;

            return Process.GetProcessesByName(BotEngineName)
                          .Where(p => p.Id != currentProcessId)
                          .ToArray();
        }

        /// <summary>
        /// Runs on ProcessExit, including the exit that CleanupBeforeExitAsync triggers. By then
        /// pollMessage is already null, so the vote message is not deleted a second time.
        /// </summary>
        private static void CleanupBeforeExit()
        {
            if (pollMessage != null)
            {
                channel?.DeleteMessageAsync(pollMessage, "Vote ended").ConfigureAwait(false); pollMessage = null;
            }
            discordClient?.DisconnectAsync();
            client?.Close();
        }

        /// <summary>
        /// Awaits the vote deletion and the Discord disconnect before closing the socket and ending
        /// the process with code 0.
        /// </summary>
        private static async void CleanupBeforeExitAsync()
        {
            if (pollMessage != null)
            {
                await channel.DeleteMessageAsync(pollMessage, "Vote ended").ConfigureAwait(false);
                pollMessage = null;
            }
            await (discordClient?.DisconnectAsync() ?? Task.CompletedTask);
            client?.Close();
            Environment.Exit(0);
        }

        private static void ListenThread(CancellationToken ct)
        {
            byte[] buffer = new byte[4096];
            // Sized for the largest decoded text that 4096 bytes can give, so GetChars never runs
            // out of room.
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            // A single Decoder keeps any partial UTF-8 sequence that is split across two reads, so
            // characters cut at a buffer edge still decode correctly.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            string pending = "";
            stream = client?.GetStream();

            // Announces the engine to the game, which answers with CRR and the bot settings.
            SendMessageAsync("CR()");
            WriteLineBetter(AppInformation, ConsoleColor.DarkCyan);

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Poll waits up to 1000 microseconds. It also reports readable when the peer
                    // has closed, and the read below then returns zero.
                    if (stream.DataAvailable || client.Client.Poll(1000, SelectMode.SelectRead))
                    {
                        int bytesRead = stream.Read(buffer, 0, buffer.Length);
                        // A zero-byte read means the game closed its end, so the engine cleans
                        // up and exits as it does when the connection is reset.
                        if (bytesRead == 0)
                        {
                            WriteLineBetter("Connection closed by remote host", ConsoleColor.Red);
                            CleanupBeforeExitAsync();
                            break;
                        }

                        // Each message ends with a line break. A read can hold several messages or
                        // part of one, so the text after the last line break waits for the next read.
                        pending += new string(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));
                        int end;
                        while ((end = pending.IndexOf('\n')) >= 0)
                        {
                            string message = pending[..end];
                            pending = pending[(end + 1)..];
                            // Parsing and Discord calls run on the thread pool so slow network calls
                            // never stall the read loop. Each message waits for the one before it, so
                            // a vote's end never overtakes its start. Its own catch is the only thing
                            // that sees its exceptions.
                            processing = processing.ContinueWith(async _ =>
                            {
                                try
                                {
                                    if (SmallMessageParser.TryParse(message, out var command, out var args))
                                    {
                                        await ProcessMessage(command, args);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    WriteLineBetter($"Process error: {ex}", ConsoleColor.Red);
                                }
                            }).Unwrap();
                        }
                    }
                }
                catch (IOException ex) when (IsConnectionClosedException(ex))
                {
                    WriteLineBetter("Connection was closed. Most likely due to BALDI.exe being closed!", ConsoleColor.Red);
                    CleanupBeforeExitAsync();
                    break;
                }
                catch (Exception ex)
                {
                    WriteLineBetter($"TCP Thread Error: {ex}", ConsoleColor.Red);
                    // Any other error is logged, and the loop pauses a second before retrying, so
                    // a repeating failure does not spin the thread.
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Only reset, aborted and shutdown socket errors count as the game going away; other IO
        /// errors are logged and retried by the loop.
        /// </summary>
        private static bool IsConnectionClosedException(IOException ex) =>
            ex.InnerException is SocketException socketEx &&
            (socketEx.SocketErrorCode == SocketError.ConnectionReset ||
             socketEx.SocketErrorCode == SocketError.ConnectionAborted ||
             socketEx.SocketErrorCode == SocketError.Shutdown);

        /// <summary>
        /// Any other exception propagates to the caller in ListenThread, which logs it as a process
        /// error. A KeyNotFoundException is caught at the end of this method and ends handling of
        /// the message without a log line.
        /// </summary>
        private static async Task ProcessMessage(string command, List<string> args)
        {
            try
            {
                switch (command)
                {
                    // Expects four arguments in order: token, channel id, whitelist text and a
                    // ping flag that bool.Parse accepts, such as "True". Because messages are
                    // handled in order, the bot is connected and the channel is set before any
                    // later V+ runs.
                    case "CRR":
                        botToken = args[0];
                        channelID = ulong.Parse(args[1]);
                        whitelistString = args[2];
                        pingingEnabled = bool.Parse(args[3]);
                        await LaunchBot().ConfigureAwait(false);
                        break;
                    case "V+":
                        string baldiUsername = args[0];
                        long timestamp = long.Parse(args[1]);

                        // After the player name and timestamp, the arguments come in name and
                        // kindness pairs, and integer division drops an unpaired extra. For
                        // example, seven arguments give (7 - 2) / 2 = 2 options.
                        int pairsCount = (args.Count - 2) / 2;
                        var voteOptions = new SerializedVoteOption[pairsCount];

                        for (int i = 0; i < pairsCount; i++)
                        {
                            int nameIndex = 2 + (i * 2);
                            voteOptions[i] = new SerializedVoteOption(args[nameIndex], args[nameIndex + 1]);
                        }

                        await CreateVotingMessage(voteOptions, baldiUsername, timestamp);
                        break;
                    // Ignored when no vote message is open. The second argument is a Unix time
                    // that Discord shows as a full date.
                    case "V-":
                        if (pollMessage != null)
                        {
                            string winningIndex = args[0];
                            string discordTimestamp = "<t:" + args[1] + ":F>";

                            await channel.DeleteMessageAsync(pollMessage, "Vote ended").ConfigureAwait(false);
                            pollMessage = null;

                            // The game sends a zero-based index, so "0" becomes "1". A value that
                            // is not a number is used as the key unchanged.
                            string winnerIndex = int.TryParse(winningIndex, out int index) ? $"{index + 1}" : winningIndex;

                            string summaryStr = "";
                            // Locked because the dropdown handler may record a late choice while
                            // the summary is being built.
                            lock (userChoicesCache)
                                foreach (KeyValuePair<ulong, string> usrPair in userChoicesCache)
                                    summaryStr += $"<@{usrPair.Key}> voted for {usrPair.Value}\n";

                            // An error building or sending the results, including an unknown
                            // winner key, is logged here after the vote message has already been
                            // deleted.
                            try
                            {
                                DiscordEmbedBuilder embed = new DiscordEmbedBuilder()
                                    .WithTitle("🗳\uFE0F Vote Results")
                                    .WithDescription(QuoteProvider.Get())
                                    .WithColor(DiscordColor.Green)
                                    .AddField("⏲\uFE0F Ended at", discordTimestamp)
                                    .AddField("📊 Summary", summaryStr == "" ? "Nobody voted" : summaryStr)
                                    .AddField("🏆 Elected", voteDropdownsCache[winnerIndex])
                                    .WithFooter($"{baldiName} has to deal with your choice now", "https://files.example/cardswing.gif")
                                    .WithTimestamp(DateTimeOffset.Now)
                                    .WithAuthor("About Telvevik", "https://author.example/about-me/", "https://files.example/author_full.png");
                                await channel.SendMessageAsync(embed.Build());
                            }
                            catch (Exception ex)
                            {
                                WriteLineBetter($"Process error: {ex}", ConsoleColor.Red);
                            }
                        }
                        break;
                    default:
                        WriteLineBetter("Unknown command: " + command, ConsoleColor.Red);
                        break;
                }
                await Task.Yield();
            }
            catch (KeyNotFoundException)
            {
                await Task.Yield();
            }
        }

        private static async Task LaunchBot()
        {
            WriteLineBetter("Starting Bot...", ConsoleColor.DarkCyan);

            // The word "everyone", in any letter case, turns off the whitelist. Otherwise every
            // separate run of digits becomes an id, so "123, abc 456" gives 123 and 456.
            if (whitelistString.Equals("everyone", StringComparison.CurrentCultureIgnoreCase))
            {
                WhitelistedUserIds = null;
            }
            else
            {
                WhitelistedUserIds = Regex.Matches(whitelistString, @"\b\d+\b").Select(m => ulong.Parse(m.Value)).ToHashSet();
            }

            discordClient = new DiscordClient(new DiscordConfiguration
            {
                Token = botToken,
                TokenType = TokenType.Bot,
                Intents = DiscordIntents.GuildMessages |
                          DiscordIntents.GuildMessageReactions |
                          DiscordIntents.MessageContents,
                MinimumLogLevel = LogLevel.None
            });

            discordClient.Ready += async (_, _) =>
            {
                WriteLineBetter("Bot has been launched successfully!", ConsoleColor.Green);
                await Task.Yield();
            };

            discordClient.ClientErrored += async (_, args) =>
            {
                WriteLineBetter(args.Exception, ConsoleColor.Red);
                await Task.Yield();
            };

            discordClient.SocketClosed += async (_, args) =>
            {
                WriteLineBetter(args.CloseCode, ConsoleColor.Red);
                await Task.Yield();
            };

            discordClient.ComponentInteractionCreated += async (s, e) =>
            {
                // Only the vote dropdown is handled; other component interactions get no response
                // here.
                if (e.Id == "public_vote_dropdown")
                {
                    if (WhitelistedUserIds == null || WhitelistedUserIds.Contains(e.User.Id))
                    {
                        // The choice reaches the game before the interaction is acknowledged. The
                        // deferred update leaves the message unchanged and stops Discord from
                        // reporting a failed interaction.
                        await SendMessageAsync($"CH({e.User.Id}, {e.Values[0]})");
                        await e.Interaction.CreateResponseAsync(InteractionResponseType.DeferredMessageUpdate);
                        lock (userChoicesCache)
                            userChoicesCache[e.User.Id] = voteDropdownsCache[e.Values[0]];
                    }
                    else
                    {
                        await e.Interaction.CreateResponseAsync(InteractionResponseType.DeferredMessageUpdate);
                        // Users who are not whitelisted get a private follow-up message that only
                        // they can see, and nothing is sent to the game.
                        await e.Interaction.CreateFollowupMessageAsync(new DiscordFollowupMessageBuilder().WithContent($"**Your vote was not counted**\n\n❌ <@{e.User.Id}> was not whitelisted by the bot host!")
                            .AsEphemeral(true));
                    }
                }
            };

            await discordClient.ConnectAsync();
            // The channel is fetched only after the connection is made, and every vote message and
            // result is posted there.
            channel = await discordClient.GetChannelAsync(channelID);
        }

        private static async Task CreateVotingMessage(SerializedVoteOption[] serializedVoteOptions, string baldiUsername, long timestamp)
        {
            // Each vote starts with no recorded choices, so the results summary lists only picks
            // made in this round.
            lock (userChoicesCache)
                userChoicesCache.Clear();

            List<DiscordSelectComponentOption> options = InternalHelper.CreateDiscordVoteOptions(serializedVoteOptions);
            baldiName = baldiUsername;

            // A required single choice: the minimum and maximum selections are both one.
            DiscordSelectComponent dropdown = new DiscordSelectComponent("public_vote_dropdown", $"Vote to influence {InternalHelper.FormatPossessive(baldiUsername)} game...", options, false, 1, 1);
            // Discord shows this timestamp format as a relative time, such as "in 30 seconds",
            // counting down to the vote's end.
            string unixTimestamp = $"<t:{timestamp}:R>";

            DiscordMessageBuilder builder = new DiscordMessageBuilder()
                .WithContent($"{InternalHelper.GetAllowedPings(ref WhitelistedUserIds)}" +
                             $"**Voting** with {InternalHelper.IndexToDiscordEmote(serializedVoteOptions.Length)} candidates!\n" +
                             $"⏲\uFE0F Time left: {unixTimestamp}" +
                             $"\n\n")
                .WithAllowedMentions(new IMention[] { new UserMention() })
                .AddComponents(dropdown);

            pollMessage = await channel.SendMessageAsync(builder);
        }

        /// <summary>
        /// Adds the newline that ends each message on this connection. Nothing is sent before the
        /// stream exists or when it cannot be written.
        /// </summary>
        private static async Task SendMessageAsync(string message)
        {
            if (stream != null && stream.CanWrite)
            {
                byte[] data = Encoding.UTF8.GetBytes(message + "\n");
                await stream.WriteAsync(data, 0, data.Length);
            }
        }
    }
}
