// Stand-in for the DSharpPlus library's event arguments, which the NuGet registry here does not serve.
using DSharpPlus.Entities;
using System;

namespace DSharpPlus.EventArgs
{
    public class ReadyEventArgs
    {
    }

    public class ClientErrorEventArgs(Exception exception)
    {
        public Exception Exception { get; } = exception;
    }

    public class SocketCloseEventArgs(int closeCode)
    {
        public int CloseCode { get; } = closeCode;
    }

    public class ComponentInteractionCreateEventArgs(string id, DiscordUser user, string[] values, DiscordInteraction interaction)
    {
        public string Id { get; } = id;
        public DiscordUser User { get; } = user;
        public string[] Values { get; } = values;
        public DiscordInteraction Interaction { get; } = interaction;
    }
}
