using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace ExchangeOnline;

/// <summary>
/// Office 365's SMTP submission server as the service's MicrosoftSmtpProxy uses it.
/// </summary>
public static class SmtpStandIn
{
    public static Task RunAsync(TcpListener listener, X509Certificate2 certificate, Mailboxes mailboxes)
    {
        return Task.CompletedTask;
    }
}
