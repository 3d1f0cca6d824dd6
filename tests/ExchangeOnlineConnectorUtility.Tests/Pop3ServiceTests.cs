using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using LiteDB;
using SolveLor.Entities.Models;

namespace ExchangeOnlineConnectorUtility.Tests;

/// <summary>
/// The service started and a printer's POP3 session answered from the Exchange Online stand-in's mailbox.
/// </summary>
[Collection("service")]
public class Pop3ServiceTests(ServiceHost host)
{
    private static readonly string[] Messages =
    [
        "From: a@contoso.com\r\nSubject: First\r\n\r\nHello.\r\n",
        "From: b@contoso.com\r\nSubject: Second\r\n\r\nLine one\r\n.line starting with a dot\r\n",
        "From: c@contoso.com\r\nSubject: Third\r\n\r\nBye.\r\n",
    ];

    private string Inbox => Path.Combine(host.MailRoot, ServiceHost.Email, "inbox");

    private void FillInbox()
    {
        if (Directory.Exists(Inbox))
        {
            Directory.Delete(Inbox, true);
        }
        Directory.CreateDirectory(Inbox);
        for (int i = 0; i < Messages.Length; i++)
        {
            File.WriteAllText(Path.Combine(Inbox, $"uid-{i + 1}.eml"), Messages[i], Encoding.Latin1);
        }
    }

    [Fact]
    public void Printer_reads_and_deletes_mail_of_the_mapped_account()
    {
        FillInbox();
        Server record = ServiceHost.Record();
        using ServiceProcess service = host.StartService(record);
        using var pop3 = new Pop3Client(record.PopPortNumber!.Value);

        Assert.StartsWith("+OK", pop3.Greeting);
        Assert.StartsWith("+OK", pop3.Send("USER " + ServiceHost.Login));
        Assert.StartsWith("+OK", pop3.Send("PASS " + ServiceHost.Pin));
        int total = Messages.Sum(m => m.Length);
        Assert.Equal($"+OK 3 {total}", pop3.Send("STAT"));
        Assert.StartsWith("+OK", pop3.Send("LIST"));
        Assert.Equal(Messages.Select((m, i) => $"{i + 1} {m.Length}"), pop3.ReadBody());
        Assert.Equal($"+OK 2 {Messages[1].Length}", pop3.Send("LIST 2"));
        Assert.StartsWith("+OK", pop3.Send("UIDL"));
        Assert.Equal(["1 uid-1", "2 uid-2", "3 uid-3"], pop3.ReadBody());
        Assert.Equal("+OK 3 uid-3", pop3.Send("UIDL 3"));
        Assert.StartsWith("+OK", pop3.Send("RETR 2"));
        Assert.Equal(Messages[1].Replace("\r\n.", "\r\n..").TrimEnd().Split("\r\n"), pop3.ReadBody());
        Assert.StartsWith("+OK", pop3.Send("TOP 3 0"));
        Assert.Equal(["From: c@contoso.com", "Subject: Third", ""], pop3.ReadBody());
        Assert.StartsWith("+OK", pop3.Send("NOOP"));
        Assert.StartsWith("+OK", pop3.Send("DELE 1"));
        Assert.Equal(3, Directory.GetFiles(Inbox).Length);
        Assert.StartsWith("+OK", pop3.Send("QUIT"));

        Assert.Equal(["uid-2.eml", "uid-3.eml"], Directory.GetFiles(Inbox).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Commands_before_login_a_wrong_PIN_and_a_missing_message_are_refused()
    {
        FillInbox();
        Server record = ServiceHost.Record();
        using ServiceProcess service = host.StartService(record);
        using var pop3 = new Pop3Client(record.PopPortNumber!.Value);

        Assert.StartsWith("-ERR", pop3.Send("STAT"));
        Assert.StartsWith("-ERR", pop3.Send("PASS " + ServiceHost.Pin));
        pop3.Send("USER " + ServiceHost.Login);
        Assert.StartsWith("-ERR", pop3.Send("PASS 0000000000000000"));
        Assert.StartsWith("-ERR", pop3.Send("RETR 1"));
        pop3.Send("USER " + ServiceHost.Login);
        Assert.StartsWith("+OK", pop3.Send("PASS " + ServiceHost.Pin));
        Assert.StartsWith("-ERR", pop3.Send("RETR 4"));
        Assert.StartsWith("-ERR", pop3.Send("DELE 0"));
        Assert.StartsWith("-ERR", pop3.Send("TOP 1"));
        Assert.StartsWith("+OK", pop3.Send("QUIT"));
        Assert.Equal(3, Directory.GetFiles(Inbox).Length);
    }

    [Fact]
    public void Device_of_a_maker_the_service_does_not_accept_is_refused_at_connect()
    {
        int printer = host.StartPrinter("Brother Industries");
        Server record = ServiceHost.Record();
        using ServiceProcess service = host.StartService(record, printer);
        using var pop3 = new Pop3Client(record.PopPortNumber!.Value);

        Assert.Equal("-ERR Session rejected", pop3.Greeting);
        Assert.Null(pop3.ReadLine());
    }

    [Theory]
    [InlineData(MailServerSecurityMode.SSLonConnect)]
    [InlineData(MailServerSecurityMode.STARTTLS)]
    public void Secure_session_uses_the_self_signed_certificate(MailServerSecurityMode mode)
    {
        FillInbox();
        Server record = ServiceHost.Record(mode);
        using ServiceProcess service = host.StartService(record);
        using var pop3 = new Pop3Client(record.PopPortNumber!.Value, mode == MailServerSecurityMode.SSLonConnect);

        if (mode == MailServerSecurityMode.STARTTLS)
        {
            Assert.StartsWith("+OK", pop3.Send("CAPA"));
            Assert.Contains("STLS", pop3.ReadBody());
            Assert.StartsWith("+OK", pop3.Send("STLS"));
            pop3.StartTls();
        }
        Assert.Equal($"CN={Dns.GetHostName()}", pop3.Certificate!.Subject);
        pop3.Send("USER " + ServiceHost.Login);
        Assert.StartsWith("+OK", pop3.Send("PASS " + ServiceHost.Pin));
        Assert.StartsWith("+OK 3 ", pop3.Send("STAT"));
        Assert.StartsWith("+OK", pop3.Send("QUIT"));
    }

    [Fact]
    public void Without_a_server_record_the_service_writes_the_default_one()
    {
        string database;
        using (ServiceProcess service = host.StartService(null))
        {
            service.WaitForOutput("Added servery settings entry in database.");
            database = service.Database;
        }

        using var db = new LiteDatabase($"Filename={database}; Connection=Shared;");
        BsonDocument server = db.GetCollection("Server").FindById(1);
        Assert.Equal(Dns.GetHostName(), server["HostName"].AsString);
        Assert.Contains(IPAddress.Parse(server["IPV4Address"].AsString), Dns.GetHostAddresses(Dns.GetHostName()));
        Assert.Equal((995, 587), (server["PopPortNumber"].AsInt32, server["SmtpPortNumber"].AsInt32));
        Assert.Equal(("SSLonConnect", "SSLonConnect"), (server["POP_SSL_TLS"].AsString, server["SMTP_SSL_TLS"].AsString));
    }

    [Fact]
    public void A_POP3_port_in_use_is_reported()
    {
        Server record = ServiceHost.Record();
        var holder = new TcpListener(IPAddress.Loopback, record.PopPortNumber!.Value);
        holder.Start();
        try
        {
            using ServiceProcess service = host.StartService(record, waitListening: false);
            service.WaitForOutput($"Server did not start since POP3 port {record.PopPortNumber} already in use.");
        }
        finally
        {
            holder.Stop();
        }
    }

    [Fact]
    public void A_certificate_that_fails_to_load_for_SMTP_leaves_no_server_running()
    {
        Server record = ServiceHost.Record(smtpMode: MailServerSecurityMode.STARTTLS);
        record.CertificatePath = Path.Combine(host.Root, "moved-away.pfx");
        using ServiceProcess service = host.StartService(record, waitListening: false);
        service.WaitForOutput("Server did not start since TLS certificate issue occurred.");

        using var client = new TcpClient();
        Assert.Throws<SocketException>(() => client.Connect(IPAddress.Loopback, record.PopPortNumber!.Value));
    }

    [Fact]
    public void A_token_Microsoft_refuses_is_refreshed_before_the_command_is_refused()
    {
        FillInbox();
        string token = Path.Combine(host.MailRoot, ServiceHost.Email, "token");
        File.WriteAllText(token, "a-newer-token");
        try
        {
            Server record = ServiceHost.Record();
            using ServiceProcess service = host.StartService(record);
            using var pop3 = new Pop3Client(record.PopPortNumber!.Value);
            pop3.Send("USER " + ServiceHost.Login);
            Assert.StartsWith("+OK", pop3.Send("PASS " + ServiceHost.Pin));

            // Microsoft's sign-in host cannot be reached here, so the refresh gets no token and STAT is refused.
            Assert.StartsWith("-ERR", pop3.Send("STAT"));
            service.WaitForOutput("Refreshing access token for user " + ServiceHost.Email);
        }
        finally
        {
            File.WriteAllText(token, ServiceHost.AccessToken);
        }
    }

    /// <summary>A printer's side of a POP3 connection, reading with a time limit.</summary>
    private sealed class Pop3Client : IDisposable
    {
        private readonly TcpClient _tcp = new();
        private Stream _stream;
        private StreamReader _reader;

        public Pop3Client(int port, bool sslOnConnect = false)
        {
            _tcp.Connect(IPAddress.Loopback, port);
            _tcp.ReceiveTimeout = _tcp.SendTimeout = 30000;
            _stream = _tcp.GetStream();
            if (sslOnConnect)
            {
                StartTls();
            }
            _reader = new StreamReader(_stream, Encoding.Latin1);
            Greeting = ReadLine();
        }

        public string? Greeting { get; }
        public X509Certificate? Certificate => (_stream as SslStream)?.RemoteCertificate;

        /// <summary>TLS that accepts the service's self-signed certificate (for this host, untrusted root) and nothing else.</summary>
        public void StartTls()
        {
            var ssl = new SslStream(_stream, false, (s, certificate, chain, errors) =>
                errors == SslPolicyErrors.RemoteCertificateChainErrors && certificate!.Subject == $"CN={Dns.GetHostName()}" && certificate.Issuer == certificate.Subject);
            ssl.AuthenticateAsClient("localhost");
            _stream = ssl;
            _reader = new StreamReader(_stream, Encoding.Latin1);
        }

        public string? ReadLine() => _reader.ReadLine();

        public string? Send(string command)
        {
            _stream.Write(Encoding.Latin1.GetBytes(command + "\r\n"));
            return ReadLine();
        }

        public List<string> ReadBody()
        {
            var lines = new List<string>();
            while (ReadLine() is string line && line != ".")
            {
                lines.Add(line);
            }
            return lines;
        }

        public void Dispose() => _tcp.Dispose();
    }
}
