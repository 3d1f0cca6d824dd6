// Stand-in for Office 365's SMTP submission server (smtp.office365.com:587): STARTTLS, AUTH XOAUTH2 with the bearer token
// kept in the mailbox folder, MAIL FROM only as the authenticated mailbox, and each accepted message stored, un-dot-stuffed
// and headed by "Return-Path: <MAIL FROM address>" as a delivering server adds it, as <root>/<recipient>/received/*.eml
// for every recipient. Each line of a reply goes in a write of its own.
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ExchangeOnline;

/// <summary>
/// Office 365's SMTP submission server as the service's MicrosoftSmtpProxy uses it.
/// </summary>
public static class SmtpStandIn
{
    public static Task RunAsync(TcpListener listener, X509Certificate2 certificate, Mailboxes mailboxes)
    {
        return Connections.ServeAsync(listener, stream => new Session(stream, certificate, mailboxes).RunAsync());
    }

    private sealed class Session(Stream stream, X509Certificate2 certificate, Mailboxes mailboxes)
    {
        private StreamReader _reader = null!;

        public async Task RunAsync()
        {
            bool secure = false;
            string? address = null, mailFrom = null;
            var recipients = new List<string>();
            _reader = new StreamReader(stream, Encoding.Latin1);
            await WriteAsync("220 stand-in.outlook.office365.com Microsoft ESMTP MAIL Service ready");

            while (await _reader.ReadLineAsync() is string line)
            {
                string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                string command = words.Length > 0 ? words[0].ToUpperInvariant() : "";
                string argument = words.Length > 1 ? words[1] : "";

                if (command == "QUIT")
                {
                    await WriteAsync("221 2.0.0 Service closing transmission channel");
                    return;
                }
                else if (command == "EHLO")
                {
                    mailFrom = null;
                    recipients.Clear();
                    await WriteAsync("250-stand-in.outlook.office365.com Hello", "250-SIZE 37748736", secure ? "250 AUTH LOGIN XOAUTH2" : "250 STARTTLS");
                }
                else if (command == "STARTTLS" && !secure)
                {
                    await WriteAsync("220 2.0.0 SMTP server ready");
                    var ssl = new SslStream(stream, false);
                    await ssl.AuthenticateAsServerAsync(certificate);
                    stream = ssl;
                    _reader = new StreamReader(stream, Encoding.Latin1);
                    secure = true;
                }
                else if (!secure)
                {
                    await WriteAsync("530 5.7.0 Must issue a STARTTLS command first");
                }
                else if (command == "AUTH" && address == null && argument.StartsWith("XOAUTH2 ", StringComparison.OrdinalIgnoreCase))
                {
                    address = mailboxes.Authenticate(argument[8..].Trim());
                    await WriteAsync(address != null ? "235 2.7.0 Authentication successful" : "535 5.7.3 Authentication unsuccessful");
                }
                else if (address == null)
                {
                    await WriteAsync("530 5.7.57 Client not authenticated to send mail");
                }
                else if (command == "NOOP")
                {
                    await WriteAsync("250 2.0.0 OK");
                }
                else if (command == "RSET")
                {
                    mailFrom = null;
                    recipients.Clear();
                    await WriteAsync("250 2.0.0 Resetting");
                }
                else if (command == "MAIL" && mailFrom == null && Mailbox(argument, "FROM:") is string from)
                {
                    bool sendAs = from.Equals(address, StringComparison.OrdinalIgnoreCase);
                    mailFrom = sendAs ? from : null;
                    await WriteAsync(sendAs ? "250 2.1.0 Sender OK" : "550 5.7.60 Client does not have permissions to send as this sender");
                }
                else if (command == "RCPT" && mailFrom != null && Mailbox(argument, "TO:") is string to)
                {
                    bool valid = to.Contains('@') && !to.Contains('/') && !to.Contains('\\') && !to.Contains("..");
                    if (valid)
                    {
                        recipients.Add(to);
                    }
                    await WriteAsync(valid ? "250 2.1.5 Recipient OK" : "501 5.1.3 Invalid address");
                }
                else if (command == "DATA" && recipients.Count > 0)
                {
                    await WriteAsync("354 Start mail input; end with <CRLF>.<CRLF>");
                    var message = new StringBuilder($"Return-Path: <{mailFrom}>\r\n");
                    while (await _reader.ReadLineAsync() is string data && data != ".")
                    {
                        message.Append(data.StartsWith('.') ? data[1..] : data).Append("\r\n");
                    }
                    string name = $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}-{Guid.NewGuid():N}.eml";
                    foreach (string recipient in recipients.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        Directory.CreateDirectory(mailboxes.Received(recipient));
                        File.WriteAllText(Path.Combine(mailboxes.Received(recipient), name), message.ToString(), Encoding.Latin1);
                    }
                    mailFrom = null;
                    recipients.Clear();
                    await WriteAsync("250 2.0.0 OK Queued mail for delivery");
                }
                else
                {
                    await WriteAsync("503 5.5.1 Bad sequence of commands");
                }
            }
        }

        /// <summary>The address of "FROM:&lt;a&gt;" / "TO:&lt;a&gt;" (parameters after it ignored), or null.</summary>
        private static string? Mailbox(string argument, string prefix)
        {
            if (!argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string rest = argument[prefix.Length..].TrimStart();
            int end = rest.IndexOf('>');
            return rest.StartsWith('<') && end > 0 ? rest[1..end] : null;
        }

        /// <summary>Each line of a reply in a write of its own, as a multi-line reply may arrive in several packets.</summary>
        private async Task WriteAsync(params string[] lines)
        {
            foreach (string line in lines)
            {
                await stream.WriteAsync(Encoding.Latin1.GetBytes(line + "\r\n"));
                await stream.FlushAsync();
            }
        }
    }
}
