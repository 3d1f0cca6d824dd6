using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using SolveLor.Entities.Models;

namespace ExchangeOnlineConnectorUtility.Tests;

/// <summary>
/// A printer's SMTP session relayed to the Exchange Online stand-in as the mapped account.
/// </summary>
[Collection("service")]
public class SmtpServiceTests(ServiceHost host)
{
    private static readonly string[] Recipients = ["bob@fabrikam.com", "carol@contoso.com"];

    private string Received(string address) => Path.Combine(host.MailRoot, address, "received");

    private static string Plain(string login, string pin) => Convert.ToBase64String(Encoding.UTF8.GetBytes($"\0{login}\0{pin}"));

    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void Printer_sends_with_PLAIN_and_the_message_reaches_every_recipient_from_the_mapped_account()
    {
        foreach (string recipient in Recipients.Where(r => Directory.Exists(Received(r))))
        {
            Directory.Delete(Received(recipient), true);
        }
        const string message = "From: scanner1@printer.local\r\nSubject: Scan\r\n\r\nPage 1\r\n.line starting with a dot\r\n";
        Server record = ServiceHost.Record();
        using ServiceProcess service = host.StartService(record);
        using var smtp = new SmtpClient(record.SmtpPortNumber!.Value);

        Assert.StartsWith("220 Jalrovik Exchange Online Connector Utility", smtp.Greeting);
        Assert.Contains("250 AUTH PLAIN LOGIN", smtp.Send("EHLO printer"));
        Assert.StartsWith("235", smtp.Send("AUTH PLAIN " + Plain(ServiceHost.Login, ServiceHost.Pin)));
        Assert.StartsWith("250", smtp.Send("MAIL FROM:<scanner1@printer.local>"));
        foreach (string recipient in Recipients)
        {
            Assert.StartsWith("250", smtp.Send($"RCPT TO:<{recipient}>"));
        }
        Assert.StartsWith("354", smtp.Send("DATA"));
        Assert.StartsWith("250", smtp.Send(message.Replace("\r\n.", "\r\n..") + "."));
        Assert.StartsWith("221", smtp.Send("QUIT"));

        foreach (string recipient in Recipients)
        {
            string delivered = Assert.Single(Directory.GetFiles(Received(recipient)));
            Assert.Equal($"Return-Path: <{ServiceHost.Email}>\r\n" + message, File.ReadAllText(delivered, Encoding.Latin1));
        }
    }

    [Fact]
    public void LOGIN_and_PLAIN_without_initial_response_authenticate_after_STARTTLS()
    {
        Server record = ServiceHost.Record(smtpMode: MailServerSecurityMode.STARTTLS);
        using ServiceProcess service = host.StartService(record);
        using var smtp = new SmtpClient(record.SmtpPortNumber!.Value);

        Assert.Contains("250-STARTTLS", smtp.Send("EHLO printer"));
        Assert.StartsWith("220", smtp.Send("STARTTLS"));
        smtp.StartTls();
        Assert.DoesNotContain("STARTTLS", smtp.Send("EHLO printer"));
        Assert.Equal("334 " + Base64("Username:"), smtp.Send("AUTH LOGIN"));
        Assert.Equal("334 " + Base64("Password:"), smtp.Send(Base64(ServiceHost.Login)));
        Assert.StartsWith("235", smtp.Send(Base64(ServiceHost.Pin)));
        Assert.StartsWith("250", smtp.Send("MAIL FROM:<scanner1@printer.local>"));
        Assert.StartsWith("221", smtp.Send("QUIT"));

        using var plain = new SmtpClient(record.SmtpPortNumber!.Value);
        Assert.Equal("334 ", plain.Send("AUTH PLAIN"));
        Assert.StartsWith("235", plain.Send(Plain(ServiceHost.Login, ServiceHost.Pin)));
    }

    [Fact]
    public void Mail_before_AUTH_a_wrong_PIN_and_a_message_Microsoft_refuses_are_refused()
    {
        Server record = ServiceHost.Record();
        using ServiceProcess service = host.StartService(record);
        using var smtp = new SmtpClient(record.SmtpPortNumber!.Value);

        smtp.Send("EHLO printer");
        Assert.StartsWith("530", smtp.Send("MAIL FROM:<scanner1@printer.local>"));
        Assert.StartsWith("530", smtp.Send("RCPT TO:<bob@fabrikam.com>"));
        Assert.StartsWith("530", smtp.Send("DATA"));
        Assert.StartsWith("535", smtp.Send("AUTH PLAIN " + Plain(ServiceHost.Login, "0000000000000000")));
        Assert.StartsWith("334", smtp.Send("AUTH LOGIN"));
        smtp.Send(Base64(ServiceHost.Login));
        Assert.StartsWith("535", smtp.Send(Base64("0000000000000000")));
        Assert.StartsWith("530", smtp.Send("MAIL FROM:<scanner1@printer.local>"));

        // The stand-in refuses this recipient, so the relay fails before the data and nothing is accepted.
        Assert.StartsWith("235", smtp.Send("AUTH PLAIN " + Plain(ServiceHost.Login, ServiceHost.Pin)));
        Assert.StartsWith("250", smtp.Send("MAIL FROM:<scanner1@printer.local>"));
        Assert.StartsWith("250", smtp.Send("RCPT TO:<no/such@fabrikam.com>"));
        Assert.StartsWith("451", smtp.Send("DATA"));
        Assert.StartsWith("221", smtp.Send("QUIT"));
    }

    [Fact]
    public void Device_of_a_maker_the_service_does_not_accept_is_refused_at_connect()
    {
        int printer = host.StartPrinter("Brother Industries");
        Server record = ServiceHost.Record();
        using ServiceProcess service = host.StartService(record, printer);
        using var smtp = new SmtpClient(record.SmtpPortNumber!.Value);

        Assert.Equal("550 Access denied: Unauthorized client application.", smtp.Greeting);
        Assert.Null(smtp.ReadReply());
    }

    /// <summary>A printer's side of an SMTP connection, reading with a time limit.</summary>
    private sealed class SmtpClient : IDisposable
    {
        private readonly TcpClient _tcp = new();
        private Stream _stream;
        private StreamReader _reader;

        public SmtpClient(int port)
        {
            _tcp.Connect(IPAddress.Loopback, port);
            _tcp.ReceiveTimeout = _tcp.SendTimeout = 30000;
            _stream = _tcp.GetStream();
            _reader = new StreamReader(_stream, Encoding.Latin1);
            Greeting = ReadReply();
        }

        public string? Greeting { get; }

        /// <summary>TLS that accepts the service's self-signed certificate (for this host, untrusted root) and nothing else.</summary>
        public void StartTls()
        {
            var ssl = new SslStream(_stream, false, (s, certificate, chain, errors) =>
                errors == SslPolicyErrors.RemoteCertificateChainErrors && certificate!.Subject == $"CN={Dns.GetHostName()}" && certificate.Issuer == certificate.Subject);
            ssl.AuthenticateAsClient("localhost");
            _stream = ssl;
            _reader = new StreamReader(_stream, Encoding.Latin1);
        }

        /// <summary>A reply, its lines joined by CRLF; null when the connection is closed.</summary>
        public string? ReadReply()
        {
            string? line = _reader.ReadLine();
            string reply = line ?? "";
            while (line != null && line.Length > 3 && line[3] == '-')
            {
                line = _reader.ReadLine();
                reply += "\r\n" + line;
            }
            return line == null ? null : reply;
        }

        public string? Send(string command)
        {
            _stream.Write(Encoding.Latin1.GetBytes(command + "\r\n"));
            return ReadReply();
        }

        public void Dispose() => _tcp.Dispose();
    }
}
