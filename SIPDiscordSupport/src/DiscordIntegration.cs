/*
 * Runs a loopback TCP server for a separately launched bot engine process and exchanges
 * newline-terminated text messages with it. Connect starts the listener and then relaunches the
 * engine after killing every process with the engine's name. Only the first accepted client is
 * served until its read loop ends, and later clients are closed at once. Incoming lines are parsed
 * by SmallMessageParser and dispatched by ProcessMessage. Vote start and end events are pushed to
 * the engine through the shared stream field.
 */
using StreamerIntegrationPlus;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SIPDiscordSupport;

internal class DiscordIntegration : PlatformIntegration
{
    private TcpListener listener;
    /// <summary>
    /// Guards both the accept loop and the read loop, and is cleared by Disconnect before anything
    /// is stopped.
    /// </summary>
    private bool running;
    /// <summary>
    /// Non-null means an engine is being served and new clients get rejected; HandleClientAsync
    /// sets it back to null when its loop exits.
    /// </summary>
    private TcpClient connectedClient;
    /// <summary>
    /// Shared by the reader in HandleClientAsync and by every SendMessageAsync call.
    /// </summary>
    private NetworkStream stream;

    public static Process RunningBotEngineInstance { get; private set; }
    /// <summary>
    /// Used for lookup by process name and, with ".exe" appended, as the file launched from
    /// ExtensionsPath.
    /// </summary>
    public static string BotEngineName => "SIPDiscordBotEngine";

    protected override void Connect() {
        StartServer();
    }

    public override void Disconnect() {
        // Cleared first, so the accept exception caused by stopping the listener is caught as a
        // shutdown.
        running = false;
        RunningBotEngineInstance?.Close();
        listener?.Stop();
        stream?.Dispose();
        connectedClient?.Close();
    }

    private async void StartServer()
    {
        // The listener starts before the engine is launched, so the engine can connect as soon as
        // it runs.
        listener = new TcpListener(IPAddress.Loopback, 5000);

        listener.Start();

        running = true;

        TryStartingBotEngine();

        while (running)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (System.Exception) when (!running)
            {
                // Disconnect stopped the listener under the pending accept.
                break;
            }

            // Only one engine connection is served at a time.
            if (connectedClient == null)
            {
                connectedClient = client;
                stream = client.GetStream();
                // Not awaited, so the loop keeps accepting and closing extra clients while this
                // connection is read.
                _ = HandleClientAsync(client);
            }
            else
                client.Close();
        }
    }

    public static bool IsBotEngineProcessRunning()
    {
        // Any process with this name counts, not only the one started here.
        Process[] processes = Process.GetProcessesByName(BotEngineName);
        return processes.Length > 0;
    }

    public static Process[] GetRunningBotEngines()
    {
        return Process.GetProcessesByName(BotEngineName);
    }

    /// <summary>
    /// On any exception, the error is logged and false is returned, for example when the executable
    /// cannot be started.
    /// </summary>
    public static bool TryStartingBotEngine()
    {
        try
        {
            Process[] instances = GetRunningBotEngines();

            foreach (var instance in instances)
                instance.Kill();

            RunningBotEngineInstance = Process.Start(Path.Combine(StreamerIntegrationBasePlugin.ExtensionsPath, BotEngineName + ".exe"));

            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogError(e);
            return false;
        }
    }

    public override void OnNewChatVoteStart(DateTime startedAt, DateTime endsAt)
    {
        // Sends a line such as V+(fileName, endUnixSeconds, name1, kindness1, name2, kindness2).
        _ = SendMessageAsync($"V+({Singleton<PlayerFileManager>.Instance.fileName}, {new DateTimeOffset(endsAt).ToUnixTimeSeconds()}, {SerializeVoteOptions(ChatVotingManager.CurrentVote)})");
    }

    public override void OnChatVoteEnd(int winningIndex, DateTime endedAt)
    {
        _ = SendMessageAsync($"V-({winningIndex}, {StreamerIntegrationBasePlugin.DateTimeToUnixTimestamp(endedAt)})");
    }

    /// <summary>
    /// For options A with kindness 1 and B with kindness -2, returns "A, 1, B, -2", with no
    /// trailing separator.
    /// </summary>
    private string SerializeVoteOptions(ChatVote chatVote)
    {
        string serializedOptions = "";

        // When chatVote is null, the lifted comparison is false, so the result is "".
        for (int i = 0; i < chatVote?.optionsCount; i++)
        {
            VoteOption option = ChatVotingManager.GetVoteOption(chatVote.options[i]);

            // Newlines are replaced because a newline would end the message line early, and
            // obscure votes hide every name as "?".
            serializedOptions += $"{(chatVote.IsObscure ? "?" : option.NameKey.Replace("\n", " "))}, {option.Kindness}{(i == chatVote?.optionsCount - 1 ? "" : ", ")}";
        }

        return serializedOptions;
    }

    private async Task HandleClientAsync(TcpClient client)
    {
        using (client)
        {
            // Each message is one line: a read can hold several of them or part of one.
            StreamReader reader = new(stream, Encoding.UTF8);

            // Exits on end of stream, on any exception, or after the current read once running is
            // false.
            while (running)
            {
                try
                {
                    string message = (await reader.ReadLineAsync())?.Trim();

                    if (message == null)
                        break;

                    // A malformed line is logged and skipped; it does not end the connection.
                    if (SmallMessageParser.TryParse(message, out string command, out var args))
                    {
                        await ProcessMessage(command, args);
                    }
                    else
                    {
                        Debug.LogWarning("Failed to parse message: " + message);
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.LogError(ex);
                    break;
                }
            }
        }
        // The engine is gone, so the next one that connects is taken.
        connectedClient = null;
    }


    private async Task ProcessMessage(string command, List<string> args)
    {
        switch (command)
        {
            case "CR":
                // Replies with "discord:" followed by four credential values separated by ';'.
                await SendMessageAsync($"discord:" +
                    $"{CredentialsFile.Request(PlatformName, "BotToken")};" +
                    $"{CredentialsFile.Request(PlatformName, "ChannelID")};" +
                    $"{CredentialsFile.Request(PlatformName, "Whitelist")};" +
                    $"{CredentialsFile.Request(PlatformName, "AllowPinging")}");
                break;
            case "CH":
                // With fewer than two args this throws, which HandleClientAsync logs before ending
                // the connection.
                ProcessChatMessage(args[0], args[1]);
                break;
            default:
                Debug.LogWarning("Unknown command: " + command);
                break;
        }
    }


    public async Task SendMessageAsync(string message)
    {
        // Nothing is sent while no engine is connected.
        if (stream != null && stream.CanWrite)
        {
            byte[] data = Encoding.UTF8.GetBytes(message + "\n");
            await stream.WriteAsync(data, 0, data.Length);
        }
    }
}
