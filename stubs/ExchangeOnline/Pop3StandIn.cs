// Stand-in for Exchange Online's POP3 server (outlook.office365.com): TLS (on connect on port 995, otherwise STLS),
// SASL XOAUTH2 with the bearer token kept in the mailbox folder, and the mailbox's inbox/*.eml as its messages.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ExchangeOnline;

/// <summary>
/// Exchange Online's POP3 server as the service's MicrosoftPop3Proxy (MailKit) uses it.
/// </summary>
public static class Pop3StandIn
{
    public static Task RunAsync(TcpListener listener, X509Certificate2 certificate, Mailboxes mailboxes)
    {
        bool sslOnConnect = ((IPEndPoint)listener.LocalEndpoint).Port == 995;
        return Connections.ServeAsync(listener, stream => new Session(stream, certificate, mailboxes).RunAsync(sslOnConnect));
    }

    private sealed class Session(Stream stream, X509Certificate2 certificate, Mailboxes mailboxes)
    {
        private StreamReader _reader = null!;
        private List<(string File, byte[] Data)>? _messages;
        private readonly HashSet<int> _deleted = new();

        public async Task RunAsync(bool sslOnConnect)
        {
            bool secure = sslOnConnect;
            if (secure)
            {
                await StartTlsAsync();
            }
            _reader = new StreamReader(stream, Encoding.Latin1);
            await WriteAsync("+OK The Microsoft Exchange POP3 service is ready.");

            while (await _reader.ReadLineAsync() is string line)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string command = words.Length > 0 ? words[0].ToUpperInvariant() : "";
                int? number = words.Length > 1 && int.TryParse(words[1], out int n) && n >= 1 && _messages != null && n <= _messages.Count && !_deleted.Contains(n) ? n : null;

                if (command == "QUIT")
                {
                    foreach (int deleted in _deleted)
                    {
                        File.Delete(_messages![deleted - 1].File);
                    }
                    await WriteAsync("+OK Microsoft Exchange Server POP3 server signing off.");
                    return;
                }
                else if (command == "CAPA")
                {
                    await WriteAsync("+OK", "TOP", "UIDL", secure ? "SASL XOAUTH2" : "STLS", ".");
                }
                else if (command == "STLS" && !secure)
                {
                    await WriteAsync("+OK Begin TLS negotiation.");
                    await StartTlsAsync();
                    _reader = new StreamReader(stream, Encoding.Latin1);
                    secure = true;
                }
                else if (command == "AUTH" && secure && _messages == null && words.Length > 1 && words[1].ToUpperInvariant() == "XOAUTH2")
                {
                    string? response = words.Length > 2 ? words[2] : null;
                    if (response == null)
                    {
                        await WriteAsync("+ ");
                        response = await _reader.ReadLineAsync() ?? "";
                    }
                    string? address = mailboxes.Authenticate(response);
                    if (address == null)
                    {
                        await WriteAsync("-ERR Authentication failure: unknown user name or bad password.");
                        continue;
                    }
                    string inbox = mailboxes.Inbox(address);
                    _messages = (Directory.Exists(inbox) ? Directory.GetFiles(inbox, "*.eml") : [])
                        .OrderBy(f => f, StringComparer.Ordinal).Select(f => (f, File.ReadAllBytes(f))).ToList();
                    await WriteAsync("+OK User successfully authenticated.");
                }
                else if (_messages == null)
                {
                    await WriteAsync("-ERR Command is not valid in this state.");
                }
                else if (command == "NOOP")
                {
                    await WriteAsync("+OK");
                }
                else if (command == "RSET")
                {
                    _deleted.Clear();
                    await WriteAsync("+OK");
                }
                else if (command == "STAT")
                {
                    var kept = Kept().ToList();
                    await WriteAsync($"+OK {kept.Count} {kept.Sum(k => (long)_messages[k - 1].Data.Length)}");
                }
                else if ((command == "LIST" || command == "UIDL") && words.Length == 1)
                {
                    var lines = Kept().Select(k => $"{k} {(command == "LIST" ? _messages[k - 1].Data.Length : Uid(k))}");
                    await WriteAsync(["+OK", .. lines, "."]);
                }
                else if (number is not int message)
                {
                    await WriteAsync("-ERR No such message.");
                }
                else if (command == "LIST" || command == "UIDL")
                {
                    await WriteAsync($"+OK {message} {(command == "LIST" ? _messages[message - 1].Data.Length : Uid(message))}");
                }
                else if (command == "DELE")
                {
                    _deleted.Add(message);
                    await WriteAsync("+OK");
                }
                else if (command == "RETR" || (command == "TOP" && words.Length == 3 && int.TryParse(words[2], out _)))
                {
                    string text = Encoding.Latin1.GetString(_messages[message - 1].Data);
                    string[] lines = text.Split("\r\n");
                    if (lines[^1].Length == 0)
                    {
                        lines = lines[..^1];
                    }
                    if (command == "TOP")
                    {
                        int headerEnd = Array.IndexOf(lines, "");
                        int take = headerEnd < 0 ? lines.Length : Math.Min(lines.Length, headerEnd + 1 + int.Parse(words[2]));
                        lines = lines[..take];
                    }
                    await WriteAsync(["+OK", .. lines.Select(l => l.StartsWith('.') ? "." + l : l), "."]);
                }
                else
                {
                    await WriteAsync("-ERR Protocol error.");
                }
            }
        }

        private IEnumerable<int> Kept() => Enumerable.Range(1, _messages!.Count).Where(n => !_deleted.Contains(n));

        private string Uid(int message) => Path.GetFileNameWithoutExtension(_messages![message - 1].File);

        private async Task StartTlsAsync()
        {
            var ssl = new SslStream(stream, false);
            await ssl.AuthenticateAsServerAsync(certificate);
            stream = ssl;
        }

        private async Task WriteAsync(params string[] lines)
        {
            await stream.WriteAsync(Encoding.Latin1.GetBytes(string.Concat(lines.Select(l => l + "\r\n"))));
            await stream.FlushAsync();
        }
    }
}
