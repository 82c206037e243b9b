using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace Tests;

internal static class TcpText
{
    /// <summary>
    /// One line, which both parts take as one message; "" when the other end has closed.
    /// </summary>
    public static string Receive(this TcpClient client)
    {
        List<byte> line = [];
        for (int b; (b = client.GetStream().ReadByte()) is not (-1 or '\n');)
            line.Add((byte)b);
        return Encoding.UTF8.GetString([.. line]);
    }

    public static void Send(this TcpClient client, string message) => client.GetStream().Write(Encoding.UTF8.GetBytes(message + "\n"));
}
