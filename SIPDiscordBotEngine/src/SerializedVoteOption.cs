/*
 * Holds two strings, Name and Kindness, as an immutable record with value equality.
 */
namespace SIPDiscordBotEngine
{
    internal record SerializedVoteOption(string Name, string Kindness);
}
