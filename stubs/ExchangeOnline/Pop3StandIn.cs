using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace ExchangeOnline;

/// <summary>
/// Exchange Online's POP3 server as the service's MicrosoftPop3Proxy (MailKit) uses it.
/// </summary>
public static class Pop3StandIn
{
    public static Task RunAsync(TcpListener listener, X509Certificate2 certificate, Mailboxes mailboxes)
    {
        return Task.CompletedTask;
    }
}
