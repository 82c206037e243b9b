using System.Net.Sockets;
using System.Text;

namespace Tests;

internal static class TcpText
{
    /// <summary>
    /// One read, which both parts take as one message.
    /// </summary>
    public static string Receive(this TcpClient client)
    {
        byte[] buffer = new byte[4096];
        int count = client.GetStream().Read(buffer, 0, buffer.Length);
        return Encoding.UTF8.GetString(buffer, 0, count);
    }

    public static void Send(this TcpClient client, string message) => client.GetStream().Write(Encoding.UTF8.GetBytes(message));
}
