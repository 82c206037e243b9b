// Stand-in for the host program's API, which can't be had here: the platforms that extensions
// register, their credentials, and the host's side of a chat vote.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace StreamerIntegrationPlus;

public enum Kindness
{
    Good,
    Neutral,
    Bad
}

public class VoteOption(string nameKey, Kindness kindness)
{
    public string NameKey { get; } = nameKey;
    public Kindness Kindness { get; } = kindness;
}

public class ChatVote(int[] options, bool isObscure)
{
    public int[] options = options;
    public int optionsCount => options.Length;
    public bool IsObscure { get; } = isObscure;

    /// <summary>
    /// Each user's vote, as a 0-based option index.
    /// </summary>
    internal readonly Dictionary<string, int> votes = [];
}

public static class ChatVotingManager
{
    private static readonly List<VoteOption> voteOptions = [];

    public static ChatVote CurrentVote { get; private set; }

    public static VoteOption GetVoteOption(int id) => voteOptions[id];

    public static void StartVote(VoteOption[] options, bool isObscure, TimeSpan length)
    {
        int[] ids = [.. Enumerable.Range(voteOptions.Count, options.Length)];
        voteOptions.AddRange(options);
        CurrentVote = new ChatVote(ids, isObscure);
        DateTime startedAt = DateTime.Now;
        foreach (PlatformIntegration platform in StreamerIntegrationBasePlugin.Platforms)
            platform.OnNewChatVoteStart(startedAt, startedAt + length);
    }

    /// <summary>
    /// A message "k" is a vote for option k, counted from 1. A later vote by the same user
    /// replaces the earlier one, and any other message is no vote.
    /// </summary>
    internal static void CountVote(string user, string message)
    {
        ChatVote vote = CurrentVote;
        if (vote == null || !int.TryParse(message, out int k) || k < 1 || k > vote.optionsCount)
            return;
        lock (vote.votes)
            vote.votes[user] = k - 1;
        Console.WriteLine($"Host: {user} voted for option {k} ({GetVoteOption(vote.options[k - 1]).NameKey})");
    }

    /// <summary>
    /// The option with the most votes wins; a tie goes to the first of them.
    /// </summary>
    public static void EndVote()
    {
        ChatVote vote = CurrentVote;
        CurrentVote = null;
        int winningIndex;
        lock (vote.votes)
            winningIndex = Enumerable.Range(0, vote.optionsCount).MaxBy(i => vote.votes.Values.Count(v => v == i));
        Console.WriteLine($"Host: the vote ended and option {winningIndex + 1} won");
        DateTime endedAt = DateTime.Now;
        foreach (PlatformIntegration platform in StreamerIntegrationBasePlugin.Platforms)
            platform.OnChatVoteEnd(winningIndex, endedAt);
    }
}

public abstract class PlatformIntegration
{
    public string PlatformName => GetType().Name.Replace("Integration", "");

    protected internal abstract void Connect();

    public abstract void Disconnect();

    public abstract void OnNewChatVoteStart(DateTime startedAt, DateTime endsAt);

    public abstract void OnChatVoteEnd(int winningIndex, DateTime endedAt);

    protected void ProcessChatMessage(string user, string message) => ChatVotingManager.CountVote(user, message);
}

public static class StreamerIntegrationBasePlugin
{
    public static string ExtensionsPath { get; set; }

    public static List<PlatformIntegration> Platforms { get; } = [];

    /// <summary>
    /// The platform connects under the host's context, so an exception that escapes one of its
    /// async void methods is logged, as the game engine logs it, and the host goes on.
    /// </summary>
    public static void RegisterPlatform<T>() where T : PlatformIntegration, new()
    {
        T platform = new();
        Platforms.Add(platform);
        SynchronizationContext previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new HostSynchronizationContext());
        try
        {
            platform.Connect();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    public static long DateTimeToUnixTimestamp(DateTime dateTime) => new DateTimeOffset(dateTime).ToUnixTimeSeconds();
}

internal class HostSynchronizationContext : SynchronizationContext
{
    public override void Post(SendOrPostCallback callback, object state) => ThreadPool.QueueUserWorkItem(_ =>
    {
        SetSynchronizationContext(this);
        try
        {
            callback(state);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError(e);
        }
    });
}

/// <summary>
/// A plain text file of "&lt;platform&gt;.&lt;key&gt;=&lt;value&gt;" lines.
/// </summary>
public static class CredentialsFile
{
    public static string Path { get; set; }

    public static string Request(string platform, string key)
    {
        string prefix = $"{platform}.{key}=";
        return File.ReadLines(Path).FirstOrDefault(line => line.StartsWith(prefix))?[prefix.Length..];
    }
}
