// Stand-in for Exchange Online: its POP3 server (TLS, SASL XOAUTH2) and Office 365's SMTP submission server
// (STARTTLS, AUTH XOAUTH2), both on 127.0.0.1, with the mailboxes kept in a folder (see Mailboxes).
// Usage: ExchangeOnline <mailRoot> <certificate.pfx> <pop3Port> <smtpPort>
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using ExchangeOnline;

if (args.Length != 4)
{
    Console.Error.WriteLine("Usage: ExchangeOnline <mailRoot> <certificate.pfx> <pop3Port> <smtpPort>");
    return 2;
}

var mailboxes = new Mailboxes(args[0]);
X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12FromFile(args[1], null);
var pop3 = new TcpListener(IPAddress.Loopback, int.Parse(args[2]));
var smtp = new TcpListener(IPAddress.Loopback, int.Parse(args[3]));
pop3.Start();
smtp.Start();
_ = Pop3StandIn.RunAsync(pop3, certificate, mailboxes);
_ = SmtpStandIn.RunAsync(smtp, certificate, mailboxes);
Console.WriteLine("READY");

// Runs until its standard input closes or the process is killed.
await Console.In.ReadToEndAsync();
return 0;
