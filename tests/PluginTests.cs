using SIPDiscordSupport;
using StreamerIntegrationPlus;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests;

/// <summary>
/// The plug-in's jobs, each through RegisterPlatform&lt;DiscordIntegration&gt;() with a TcpClient
/// playing the engine.
/// </summary>
[Collection("Port 5000")]
public class PluginTests
{
    /// <summary>
    /// "Apple\nTree" carries a newline, which the V+ check expects as "Apple Tree", so a vote stays
    /// on one line.
    /// </summary>
    private static readonly VoteOption[] Options = [new("Apple\nTree", Kindness.Good), new("Pear", Kindness.Bad)];

    [Fact]
    public void Connect_StartsTheEngineFromExtensionsPath()
    {
        using PluginRun run = new(AppContext.BaseDirectory, connect: false);
        Process engine = DiscordIntegration.RunningBotEngineInstance;
        try
        {
            // Polls for up to 15 seconds until a SIPDiscordBotEngine process has the same Id as
            // the instance the plug-in keeps.
            Assert.True(SpinWait.SpinUntil(() => Process.GetProcessesByName("SIPDiscordBotEngine").Any(p => p.Id == engine.Id), 15000));
        }
        finally
        {
            // Killing in finally stops the engine from outliving a failed assertion.
            engine.Kill();
        }
    }

    [Fact]
    public void Connect_ServesPort5000AndLogsAFailedEngineStart()
    {
        using PluginRun run = new();
        run.WaitFor("Error: System.ComponentModel.Win32Exception");
    }

    [Fact]
    public void CR_IsAnsweredWithTheCredentials()
    {
        using PluginRun run = new();
        Assert.Equal("discord:tok;42;everyone;true", run.Handshake);

        // An engine that comes back after its connection closed is answered too.
        run.Engine.Close();
        // The pause gives the plug-in time to see the close before a new client connects.
        Thread.Sleep(500);
        using TcpClient engine = new("127.0.0.1", 5000) { ReceiveTimeout = 15000 };
        engine.Send("CR()");
        Assert.Equal("discord:tok;42;everyone;true", engine.Receive());
    }

    [Fact]
    public void CH_IsCountedByTheHost()
    {
        using PluginRun run = new();
        ChatVotingManager.StartVote(Options, false, TimeSpan.FromSeconds(30));
        // Consumes the V+ line so later reads see only what follows it.
        run.Engine.Receive();

        // Both calls go in one write, and each line is parsed as its own message. Option numbers
        // in CH count from 1, so 2 is Pear.
        run.Engine.Send("CH(7, 2)\nCH(8, 1)");
        run.WaitFor("Host: 7 voted for option 2 (Pear)");
        // Only the text up to "(Apple" is matched, because the logged name holds the newline.
        run.WaitFor("Host: 8 voted for option 1 (Apple");
    }

    [Fact]
    public void VoteStart_SendsTheOptionsWithQuestionMarksWhenObscure()
    {
        using PluginRun run = new();
        long ends = DateTimeOffset.Now.AddSeconds(30).ToUnixTimeSeconds();

        ChatVotingManager.StartVote(Options, false, TimeSpan.FromSeconds(30));
        Match vote = Regex.Match(run.Engine.Receive(), @"^V\+\(Tom, (\d+), Apple Tree, Good, Pear, Bad\)$");
        Assert.True(vote.Success);
        // If now is 1000, ends is 1030; the plug-in may compute a second later, giving 1031.
        Assert.InRange(long.Parse(vote.Groups[1].Value), ends, ends + 1);

        ChatVotingManager.StartVote(Options, true, TimeSpan.FromSeconds(30));
        Assert.Matches(@"^V\+\(Tom, \d+, \?, Good, \?, Bad\)$", run.Engine.Receive());
    }

    [Fact]
    public void VoteEnd_SendsTheWinningIndexAndEndTime()
    {
        using PluginRun run = new();
        ChatVotingManager.StartVote(Options, false, TimeSpan.FromSeconds(30));
        run.Engine.Receive();
        run.Engine.Send("CH(7, 2)");
        run.WaitFor("Host: 7 voted");

        long ended = DateTimeOffset.Now.ToUnixTimeSeconds();
        ChatVotingManager.EndVote();
        // Pear got the only vote and is sent as 1, its zero-based place in Options.
        Assert.Matches($@"^V-\(1, ({ended}|{ended + 1})\)$", run.Engine.Receive());
    }

    [Fact]
    public void UnknownAndUnparsedLines_AreWarnings()
    {
        using PluginRun run = new();
        run.Engine.Send("XY(1)");
        run.WaitFor("Warning: Unknown command: XY");
        run.Engine.Send("hello");
        run.WaitFor("Warning: Failed to parse message: hello");
    }

    [Fact]
    public void Disconnect_StopsTheServerAndClosesTheConnection()
    {
        using PluginRun run = new();
        StreamerIntegrationBasePlugin.Platforms[0].Disconnect();

        // An empty string is what Receive returns once the plug-in has closed the connection.
        Assert.Equal("", run.Engine.Receive());
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 5000));
    }
}

/// <summary>
/// The plug-in's parser of the engine's lines: only calls are read.
/// </summary>
public class PluginRuleTests
{
    [Theory]
    [InlineData("CH(7, 2)", "CH", "7|2")]
    [InlineData("CR( )", "CR", "")]
    [InlineData("(7)", null, "")]
    [InlineData("CH)7(", null, "")]
    [InlineData("discord:tok", null, "")]
    public void Parser_ReadsCallsOnly(string message, string command, string args)
    {
        // With "CR( )", blank arguments give an empty list. Lines without a name, with reversed
        // brackets or with no brackets fail with a null command and no arguments.
        Assert.Equal(command != null, SmallMessageParser.TryParse(message, out string parsedCommand, out var parsedArgs));
        Assert.Equal(command, parsedCommand);
        Assert.Equal(args, string.Join("|", parsedArgs));
    }
}
