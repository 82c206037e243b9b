using SIPDiscordSupport;
using StreamerIntegrationPlus;
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests;

/// <summary>
/// The plug-in registered with the host stand-in, as Extend does, with a TcpClient playing the
/// engine. The console, where the host and UnityEngine.Debug write, is read by the test.
/// </summary>
internal sealed class PluginRun : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter output = new();
    private readonly TextWriter synchronizedOutput;

    public TcpClient Engine { get; }
    public string Handshake { get; }

    public PluginRun(string extensionsPath = null, bool connect = true)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        StreamerIntegrationBasePlugin.ExtensionsPath = extensionsPath ?? folder;
        CredentialsFile.Path = Path.Combine(folder, "credentials.txt");
        File.WriteAllText(CredentialsFile.Path, "Discord.BotToken=tok\nDiscord.ChannelID=42\nDiscord.Whitelist=everyone\nDiscord.AllowPinging=true\n");
        Singleton<PlayerFileManager>.Instance.fileName = "Tom";
        synchronizedOutput = TextWriter.Synchronized(output);
        Console.SetOut(synchronizedOutput);

        StreamerIntegrationBasePlugin.RegisterPlatform<DiscordIntegration>();
        if (connect)
        {
            Engine = new TcpClient("127.0.0.1", 5000) { ReceiveTimeout = 15000 };
            // As the engine does, and the answer shows the plug-in has taken this client.
            Engine.Send("CR()");
            Handshake = Engine.Receive();
        }
    }

    /// <summary>
    /// Waits until the console holds the text, and returns all of it.
    /// </summary>
    public string WaitFor(string text)
    {
        for (DateTime end = DateTime.Now.AddSeconds(15); DateTime.Now < end; Thread.Sleep(50))
        {
            lock (synchronizedOutput)
            {
                if (output.ToString().Contains(text))
                    return output.ToString();
            }
        }
        Assert.Fail($"The console never held \"{text}\". It held:\n{output}");
        return null;
    }

    public void Dispose()
    {
        foreach (PlatformIntegration platform in StreamerIntegrationBasePlugin.Platforms)
            platform.Disconnect();
        StreamerIntegrationBasePlugin.Platforms.Clear();
        Engine?.Dispose();
        Console.SetOut(console);
    }
}
