/*
 * Unit checks of the engine's plain helpers, called in the test process: the parser of the game's
 * calls, the ping line, the possessive of the player's name and the dropdown options. One test
 * turns the shared Program.pingingEnabled flag off and sets it back in finally, so later tests see
 * pings on.
 */
using SIPDiscordBotEngine;
using System.Collections.Generic;
using Xunit;

namespace Tests;

/// <summary>
/// The rules that the engine's jobs rest on: the parser of the game's lines and the poll's texts.
/// </summary>
public class EngineRuleTests
{
    /// <summary>
    /// Each row gives a line, the command expected (null when parsing must fail) and the arguments
    /// joined by |; an empty argument stays an empty slot, and a "discord:" prefix in any case
    /// reads as CRR with its ;-separated parts, blanks dropped.
    /// </summary>
    [Theory]
    [InlineData("V+(Tom, 1767225600, Apple, Good)", "V+", "Tom|1767225600|Apple|Good")]
    [InlineData("F(a,,b) trailing", "F", "a||b")]
    [InlineData("CR()", "CR", "")]
    [InlineData("discord: tok ; ;42;everyone", "CRR", "tok|42|everyone")]
    [InlineData("DISCORD:tok", "CRR", "tok")]
    [InlineData("(x)", null, "")]
    [InlineData("   ", null, "")]
    public void Parser_ReadsCallsAndTheDiscordPrefix(string message, string command, string args)
    {
        Assert.Equal(command != null, SmallMessageParser.TryParse(message, out string parsedCommand, out List<string> parsedArgs));
        Assert.Equal(command, parsedCommand);
        Assert.Equal(args, string.Join("|", parsedArgs));
    }

    [Fact]
    public void Pings_FollowTheAllowListAndThePingSetting()
    {
        HashSet<ulong> everyone = null;
        HashSet<ulong> allowed = [1, 2];

        Assert.Equal("@here\n\n", InternalHelper.GetAllowedPings(ref everyone));
        Assert.Equal("<@!1> <@!2>\n\n", InternalHelper.GetAllowedPings(ref allowed));
        Program.pingingEnabled = false;
        try
        {
            Assert.Equal("", InternalHelper.GetAllowedPings(ref everyone));
        }
        finally
        {
            Program.pingingEnabled = true;
        }
    }

    /// <summary>
    /// The rows expect 's, or only ' after a final s once the name is trimmed; Иван becomes Ивана,
    /// Маша stays as it is, and a blank name comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("Tom", "Tom's")]
    [InlineData(" James ", "James'")]
    [InlineData("Иван", "Ивана")]
    [InlineData("Маша", "Маша")]
    [InlineData(" ", " ")]
    public void Possessive_FollowsTheNamesLastLetterAndScript(string name, string possessive)
    {
        Assert.Equal(possessive, InternalHelper.FormatPossessive(name));
    }

    [Fact]
    public void VoteOptions_AreNumberedFromOneWithKeycapsAndKindness()
    {
        // Odd is no known kindness, so the cached label for option 2 expects a ? in front of it.
        var options = InternalHelper.CreateDiscordVoteOptions(new SerializedVoteOption("Apple", "Good"), new SerializedVoteOption("Pear", "Odd"));

        Assert.Equal(["1", "2"], options.ConvertAll(o => o.Value));
        Assert.Equal("1\uFE0F\u20E3", options[0].Emoji.Name);
        Assert.Equal("🟢 Good", options[0].Description);
        Assert.Equal("2\uFE0F\u20E3 ``Pear (? Odd)``", Program.voteDropdownsCache["2"]);
        Assert.Equal(":two:", InternalHelper.IndexToDiscordEmote(2));
        Assert.Equal(":blue_square:", InternalHelper.IndexToDiscordEmote(6));
        Assert.Equal("🟦", InternalHelper.IndexToDiscordEmoteUnicode(6));
    }
}
