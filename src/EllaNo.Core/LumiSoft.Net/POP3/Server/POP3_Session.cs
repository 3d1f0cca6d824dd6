using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using EllaNo.Core;
using LumiSoft.Net.TCP;

namespace LumiSoft.Net.POP3.Server
{
    /// <summary>
    /// A POP3 session. After USER/PASS the login is mapped to a Microsoft e-mail address and the mail commands are
    /// answered through one <see cref="MicrosoftPop3Proxy"/> for that address. Message numbers on the wire start at 1,
    /// the proxy's (MailKit's indices) at 0.
    /// </summary>
    public class POP3_Session : TCP_ServerSession
    {
        public event EventHandler<POP3_e_Started> Started;
        public event EventHandler<POP3_e_Authenticate> Authenticate;
        public event EventHandler<POP3_e_MapLoginUserToMicrosoftEmail> MapLoginUsernameToEmailAddress;

        private string _userName;
        private string _email;
        private MicrosoftPop3Proxy _proxy;

        /// <summary>Whether USER/PASS succeeded.</summary>
        private bool IsAuthenticated => _email != null;

        protected override async Task OnStartAsync()
        {
            var started = new POP3_e_Started(null);
            Started?.Invoke(this, started);
            if (started.Response != null)
            {
                await WriteLineAsync(started.Response);
                return;
            }
            await WriteLineAsync("+OK POP3 server ready");
            while (await ReadLineAsync() is string line)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string command = words.Length > 0 ? words[0].ToUpperInvariant() : "";
                switch (command)
                {
                    case "USER": await USER(words); break;
                    case "PASS": await PASS(line); break;
                    case "CAPA": await CAPA(); break;
                    case "STLS": await STLS(); break;
                    case "NOOP": await WriteLineAsync(IsAuthenticated ? "+OK" : "-ERR Authentication required"); break;
                    case "QUIT": await QUIT(); return;
                    case "STAT":
                    case "LIST":
                    case "UIDL":
                    case "RETR":
                    case "TOP":
                    case "DELE":
                        if (!IsAuthenticated)
                        {
                            await WriteLineAsync("-ERR Authentication required");
                            break;
                        }
                        _proxy ??= new MicrosoftPop3Proxy();
                        await MailCommand(command, words);
                        break;
                    default: await WriteLineAsync("-ERR Unknown command"); break;
                }
            }
        }

        private async Task USER(string[] words)
        {
            if (IsAuthenticated || words.Length != 2)
            {
                await WriteLineAsync("-ERR");
                return;
            }
            _userName = words[1];
            await WriteLineAsync("+OK Send PASS");
        }

        private async Task PASS(string line)
        {
            if (IsAuthenticated || _userName == null || line.Length < 6)
            {
                await WriteLineAsync("-ERR");
                return;
            }
            var login = new POP3_e_Authenticate(_userName, line.Substring(5));
            Authenticate?.Invoke(this, login);
            if (!login.IsAuthenticated)
            {
                _userName = null;
                await WriteLineAsync("-ERR Authentication failed");
                return;
            }
            var map = new POP3_e_MapLoginUserToMicrosoftEmail(_userName);
            MapLoginUsernameToEmailAddress?.Invoke(this, map);
            _email = map.Email;
            await WriteLineAsync("+OK Logged in");
        }

        private async Task CAPA()
        {
            bool offerStls = BindInfo.SslMode == SslMode.TLS && !IsSecureConnection && !IsAuthenticated;
            await WriteLineAsync("+OK\r\nUSER\r\nUIDL\r\nTOP\r\n" + (offerStls ? "STLS\r\n" : "") + ".");
        }

        private async Task STLS()
        {
            if (BindInfo.SslMode != SslMode.TLS || IsSecureConnection || IsAuthenticated)
            {
                await WriteLineAsync("-ERR STLS not available");
                return;
            }
            await WriteLineAsync("+OK Begin TLS negotiation");
            await SwitchToSecureAsync();
        }

        private async Task QUIT()
        {
            var quit = new POP3_e_ReceiveQUIT();
            // Messages marked with DELE are removed at Microsoft when the proxy's connection quits.
            quit.ReturnStatus = _proxy == null || _proxy.QUIT();
            await WriteLineAsync(quit.ReturnStatus ? "+OK Bye" : "-ERR Could not close the mailbox");
        }

        private async Task MailCommand(string command, string[] words)
        {
            bool syntaxOk = command switch
            {
                "STAT" => words.Length == 1,
                "LIST" or "UIDL" => words.Length <= 2,
                "TOP" => words.Length == 3 && int.TryParse(words[2], out int lines) && lines >= 0,
                _ => words.Length == 2,
            };
            // The message number (1-based) as the proxy's index (0-based); -1 when none is given.
            int index = -1;
            if (!syntaxOk || words.Length > 1 && (!int.TryParse(words[1], out index) || --index < 0))
            {
                await WriteLineAsync("-ERR Syntax error");
                return;
            }

            switch (command)
            {
                case "STAT":
                    var stat = new POP3_e_ReceiveSTAT { UserName = _email };
                    (stat.ReturnStatus, stat.TotalMessages, stat.TotalSize) = await _proxy.STAT(_email);
                    await WriteLineAsync(stat.ReturnStatus ? $"+OK {stat.TotalMessages} {stat.TotalSize}" : "-ERR");
                    break;

                case "LIST":
                    var list = new POP3_e_ReceiveLIST { UserName = _email };
                    if (index < 0)
                    {
                        (list.ReturnStatus, list.TotalMessages, list.TotalSize, list.Messages) = await _proxy.LIST(_email);
                        await WriteMultiLineAsync(list.ReturnStatus, $"+OK {list.TotalMessages} messages ({list.TotalSize} octets)", list.Messages, size => size.ToString());
                    }
                    else
                    {
                        (list.ReturnStatus, long size) = await _proxy.LISTSingleMail(index, _email);
                        await WriteLineAsync(list.ReturnStatus ? $"+OK {index + 1} {size}" : "-ERR No such message");
                    }
                    break;

                case "UIDL":
                    var uidl = new POP3_e_ReceiveUIDL { UserName = _email };
                    if (index < 0)
                    {
                        (uidl.ReturnStatus, uidl.TotalMessages, uidl.TotalSize, uidl.UIDLS) = await _proxy.UIDL(_email);
                        await WriteMultiLineAsync(uidl.ReturnStatus, "+OK", uidl.UIDLS, uid => uid);
                    }
                    else
                    {
                        (uidl.ReturnStatus, string uid) = await _proxy.UIDLSingleMail(index, _email);
                        await WriteLineAsync(uidl.ReturnStatus ? $"+OK {index + 1} {uid}" : "-ERR No such message");
                    }
                    break;

                case "RETR":
                    using (var retr = new POP3_e_ReceiveRETR { Id = index, UserName = _email })
                    {
                        (retr.ReturnStatus, retr.MessageStream, retr.MessageSize) = await _proxy.RETR(retr.Id, _email);
                        await WriteMessageAsync(retr.ReturnStatus, $"+OK {retr.MessageSize} octets", retr.MessageStream, false);
                    }
                    break;

                case "TOP":
                    // The proxy gives the message's header, whatever the number of body lines asked for.
                    var top = new POP3_e_ReceiveTOP { Id = index, UserName = _email };
                    (top.ReturnStatus, top.MessageStream) = await _proxy.TOP(top.Id, _email);
                    await WriteMessageAsync(top.ReturnStatus, "+OK", top.MessageStream, true);
                    break;

                case "DELE":
                    bool deleted = await _proxy.DELE(index, _email);
                    await WriteLineAsync(deleted ? $"+OK Message {index + 1} deleted" : "-ERR No such message");
                    break;
            }
        }

        private async Task WriteMultiLineAsync<T>(bool ok, string first, Dictionary<int, T> items, Func<T, string> text)
        {
            if (!ok)
            {
                await WriteLineAsync("-ERR");
                return;
            }
            var response = new StringBuilder(first).Append("\r\n");
            foreach (var item in items)
            {
                response.Append(item.Key + 1).Append(' ').Append(text(item.Value)).Append("\r\n");
            }
            await WriteLineAsync(response.Append('.').ToString());
        }

        /// <summary>Sends a message (or its header, followed by the empty line that ends it) dot-stuffed and ended by a lone dot.</summary>
        private async Task WriteMessageAsync(bool ok, string first, Stream message, bool headerOnly)
        {
            if (!ok || message == null)
            {
                await WriteLineAsync("-ERR No such message");
                return;
            }
            var response = new StringBuilder(first).Append("\r\n");
            using (var reader = new StreamReader(message, Encoding.Latin1))
            {
                while (reader.ReadLine() is string line)
                {
                    response.Append(line.StartsWith('.') ? "." : "").Append(line).Append("\r\n");
                }
            }
            if (headerOnly)
            {
                response.Append("\r\n");
            }
            await WriteAsync(GetLineBytes(response.Append(".\r\n").ToString()));
        }
    }
}
