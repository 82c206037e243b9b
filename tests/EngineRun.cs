using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Tests;

/// <summary>
/// The built engine as a child process. A TcpListener on 127.0.0.1:5000 plays the game, the
/// engine's standard input takes the typed picks and its standard output is the channel.
/// </summary>
internal sealed class EngineRun : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private readonly TcpListener listener;
    private readonly BlockingCollection<string> lines = [];
    private readonly StringBuilder output = new();

    public Process Engine { get; }
    public TcpClient Game { get; }
    public string Output => output.ToString();

    public EngineRun(bool listen = true)
    {
        if (listen)
        {
            listener = new TcpListener(IPAddress.Loopback, 5000);
            listener.Start();
        }
        Engine = StartEngine();
        Engine.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
        Engine.BeginOutputReadLine();
        if (listen)
        {
            Game = listener.AcceptTcpClient();
            Game.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
        }
    }

    /// <summary>
    /// Connected, given the settings and showing a poll of Apple (Good) and Pear (Bad) for Tom.
    /// </summary>
    public static EngineRun WithPoll(string whitelist)
    {
        EngineRun run = new();
        Assert.Equal("CR()", run.Game.Receive());
        run.Game.Send($"discord:tok;42;{whitelist};true");
        run.WaitFor("Bot has been launched successfully!");
        run.Game.Send("V+(Tom, 1767225600, Apple, Good, Pear, Bad)");
        run.WaitFor("2: 2\uFE0F\u20E3 Pear");
        return run;
    }

    public static Process StartEngine() => Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SIPDiscordBotEngine"))
    {
        RedirectStandardInput = true,
        RedirectStandardOutput = true
    });

    public bool SendsNothing() => !Game.Client.Poll(500_000, SelectMode.SelectRead);

    public void Type(string line) => Engine.StandardInput.WriteLine(line);

    /// <summary>
    /// Reads the engine's output until a line holds the text, and returns all read so far.
    /// </summary>
    public string WaitFor(string text)
    {
        DateTime end = DateTime.Now + Timeout;
        while (lines.TryTake(out string line, TimeSpan.FromTicks(Math.Max(0, (end - DateTime.Now).Ticks))))
        {
            output.AppendLine(line);
            if (line.Contains(text))
                return output.ToString();
        }
        Assert.Fail($"The engine never printed \"{text}\". It printed:\n{output}");
        return null;
    }

    public void Dispose()
    {
        if (!Engine.HasExited)
            Engine.Kill();
        Engine.WaitForExit();
        Engine.Dispose();
        Game?.Dispose();
        listener?.Stop();
    }
}
