/*
 * Runs the built engine end to end through EngineRun: each test plays the game on port 5000 and
 * reads the channel from the engine's console. The tests share that port, so the collection keeps
 * them from running at once. Most begin by taking the CR() the engine sends first; V+ lines start
 * a poll and V- lines end it.
 */
using System.Diagnostics;
using Xunit;

namespace Tests;

/// <summary>
/// The engine's jobs, each through the built engine as it runs.
/// </summary>
[Collection("Port 5000")]
public class EngineTests
{
    [Fact]
    public void Start_SendsCrPrintsAppInformationAndKillsOtherEngines()
    {
        using EngineRun run = new();
        Assert.Equal("CR()", run.Game.Receive());
        run.WaitFor("Streamer Integration Plus (Discord Bot Engine) v1.1");

        using Process second = EngineRun.StartEngine();
        // A second engine must make the first one exit within 15 seconds; the second is killed by
        // hand, since Dispose only handles the first.
        Assert.True(run.Engine.WaitForExit(15000));
        second.Kill();
    }

    [Fact]
    public void Start_WithNothingOnPort5000_PrintsNotDetected()
    {
        using EngineRun run = new(listen: false);
        run.WaitFor("BALDI.exe with StreamerIntegrationPlus was not detected.");
    }

    [Fact]
    public void Settings_LaunchTheBot_AndABadNumberIsAProcessError()
    {
        using EngineRun run = new();
        run.Game.Receive();
        run.Game.Send("discord:tok;notanumber;everyone;true");
        // A channel id that isn't a number is printed as a process error, and the engine still
        // takes the good settings sent after it.
        run.WaitFor("Process error: System.FormatException");

        run.Game.Send("discord:tok;42;everyone;true");
        run.WaitFor("Bot has been launched successfully!");
    }

    [Fact]
    public void Poll_ShowsPingsCountTimeAndDropdown()
    {
        using EngineRun run = EngineRun.WithPoll("everyone");
        string poll = run.Output;

        Assert.Contains("[Discord #42] Message 1 (message):\n@here\n\n**Voting** with :two: candidates!\n⏲\uFE0F Time left: <t:1767225600:R>\n", poll);
        Assert.Contains("[Vote to influence Tom's game...]\n  1: 1\uFE0F\u20E3 Apple - 🟢 Good\n  2: 2\uFE0F\u20E3 Pear - 🔴 Bad\n", poll);
    }

    [Fact]
    public void Pick_GoesToTheGameOnlyFromAllowedUsers()
    {
        using EngineRun run = EngineRun.WithPoll("555");

        run.Type("111 2");
        Assert.Contains("(only <@111> can see this):\n**Your vote was not counted**", run.WaitFor("was not whitelisted"));
        // Only 555 is on the allow list, so 111's pick gets just a private notice, and
        // SendsNothing checks that nothing reaches the game within half a second.
        Assert.True(run.SendsNothing());

        run.Type("555 1");
        Assert.Equal("CH(555, 1)", run.Game.Receive());
    }

    [Fact]
    public void Results_DeleteThePollAndSummariseTheLastPicks()
    {
        using EngineRun run = EngineRun.WithPoll("everyone");
        run.Type("111 1");
        Assert.Equal("CH(111, 1)", run.Game.Receive());
        run.Type("111 2");
        Assert.Equal("CH(111, 2)", run.Game.Receive());

        // V- gives the winning option counted from 0 and the end time; the summary expects only
        // 111's last pick, Pear, and not the earlier Apple.
        run.Game.Send("V-(1, 1767225700)");
        string results = run.WaitFor("Tom has to deal with your choice now");

        Assert.Contains("Message 1 was deleted: Vote ended\n[Discord #42] Message 2 (embed):\nAbout Telvevik\n**🗳\uFE0F Vote Results**\n", results);
        Assert.Contains("Ended at:\n<t:1767225700:F>\n📊 Summary:\n<@111> voted for 2\uFE0F\u20E3 ``Pear (🔴 Bad)``\n🏆 Elected:\n2\uFE0F\u20E3 ``Pear (🔴 Bad)``\n", results);

        // A vote that nobody picked in gets its results too.
        run.Game.Send("V+(Tom, 1767225800, Apple, Good, Pear, Bad)");
        run.WaitFor("Message 3 (message)");
        run.Game.Send("V-(0, 1767225900)");
        Assert.Contains("📊 Summary:\nNobody voted\n🏆 Elected:\n1\uFE0F\u20E3 ``Apple (🟢 Good)``\n", run.WaitFor("Tom has to deal with your choice now"));
    }

    [Fact]
    public void GameGone_ClosedConnectionIsPrintedAndTheEngineExits()
    {
        using EngineRun run = new();
        run.Game.Receive();
        run.Game.Close();
        run.WaitFor("Connection closed by remote host");
        Assert.True(run.Engine.WaitForExit(15000));
        Assert.Equal(0, run.Engine.ExitCode);
    }

    [Fact]
    public void GameGone_ResetDeletesThePollDisconnectsAndExits()
    {
        using EngineRun run = EngineRun.WithPoll("everyone");
        // Close(0) resets the connection instead of closing it gracefully; the engine must still
        // delete the standing poll and show close code 1000 before exiting with 0.
        run.Game.Client.Close(0);

        run.WaitFor("Most likely due to BALDI.exe being closed!");
        run.WaitFor("Message 1 was deleted: Vote ended");
        run.WaitFor("1000");
        Assert.True(run.Engine.WaitForExit(15000));
        Assert.Equal(0, run.Engine.ExitCode);
    }

    [Fact]
    public void UnknownCommand_IsPrinted()
    {
        using EngineRun run = new();
        run.Game.Receive();
        // Two commands in one send, split by a newline, are each read and reported.
        run.Game.Send("XY(1)\nZW(2)");
        run.WaitFor("Unknown command: XY");
        run.WaitFor("Unknown command: ZW");
    }
}
