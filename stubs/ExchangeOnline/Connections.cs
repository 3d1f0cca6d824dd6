using System.Net.Sockets;
using System.Security.Authentication;

namespace ExchangeOnline;

/// <summary>
/// The stand-in's accept loop, shared by its POP3 and SMTP parts.
/// </summary>
public static class Connections
{
    /// <summary>Accepts connections for ever and runs each session in its own task; a connection that breaks off just ends.</summary>
    public static async Task ServeAsync(TcpListener listener, Func<Stream, Task> session)
    {
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try
                    {
                        await session(client.GetStream());
                    }
                    catch (Exception error) when (error is IOException or AuthenticationException or ObjectDisposedException)
                    {
                    }
                }
            });
        }
    }
}
