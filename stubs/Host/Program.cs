// Stand-in for the host program: it loads the extensions, runs one chat vote and disconnects.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace StreamerIntegrationPlus;

internal static class Program
{
    /// <summary>
    /// Arguments: the extensions folder, the credentials file, the player's name, the vote's
    /// length in seconds, then the options as name and kindness pairs.
    /// </summary>
    private static void Main(string[] args)
    {
        StreamerIntegrationBasePlugin.ExtensionsPath = Path.GetFullPath(args[0]);
        CredentialsFile.Path = args[1];
        Singleton<PlayerFileManager>.Instance.fileName = args[2];
        TimeSpan length = TimeSpan.FromSeconds(double.Parse(args[3]));
        VoteOption[] options = [.. args[4..].Chunk(2).Select(pair => new VoteOption(pair[0], Enum.Parse<Kindness>(pair[1])))];

        // Extend is private, so the host finds and calls it by reflection.
        foreach (string file in Directory.GetFiles(StreamerIntegrationBasePlugin.ExtensionsPath, "*.dll"))
            foreach (Type type in Assembly.LoadFrom(file).GetTypes().Where(t => t.Name == "SIPExtensionEntryPoint"))
                type.GetMethod("Extend", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

        // The engine that the plug-in started gets a few seconds to connect.
        Thread.Sleep(5000);
        ChatVotingManager.StartVote(options, false, length);
        Thread.Sleep(length);
        ChatVotingManager.EndVote();
        // The engine gets the results posted before the connection closes.
        Thread.Sleep(2000);
        foreach (PlatformIntegration platform in StreamerIntegrationBasePlugin.Platforms)
            platform.Disconnect();
    }
}
