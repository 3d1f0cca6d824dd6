using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EllaNo.Core;
using EllaNo.Core.Libraries.Lumisoft.IO;
using LumiSoft.Net.AUTH;
using LumiSoft.Net.TCP;

namespace LumiSoft.Net.SMTP.Server
{
    /// <summary>
    /// An SMTP session. After AUTH (a mechanism of <see cref="Authentications"/>) the login is mapped to a Microsoft e-mail
    /// address; MAIL FROM and RCPT TO give the envelope, and DATA is relayed while it arrives through a
    /// <see cref="MicrosoftSmtpProxy"/> that sends it from that address. The message is accepted only when Microsoft accepts it.
    /// </summary>
    public class SMTP_Session : TCP_ServerSession
    {
        public event EventHandler<SMTP_e_Started> Started;
        public event EventHandler<SMTP_e_Message> GetMessageStream;
        public event EventHandler MessageStoringCanceled;
        public event EventHandler<SMTP_e_MessageStored> MessageStoringCompleted;
        public event EventHandler<SMTP_e_MapLoginUserToMicrosoftEmail> MapLoginUsernameToEmailAddress;

        private static readonly Regex MailFromPath = new Regex(@"^FROM:\s*<([^>]*)>", RegexOptions.IgnoreCase);
        private static readonly Regex RcptToPath = new Regex(@"^TO:\s*<([^>]+)>", RegexOptions.IgnoreCase);

        private string _email;
        private string _mailFrom;
        private readonly Dictionary<string, SMTP_RcptTo> _rcptTos = new Dictionary<string, SMTP_RcptTo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>SASL mechanisms offered with AUTH, by name.</summary>
        public Dictionary<string, AUTH_SASL_ServerMechanism> Authentications { get; } = new Dictionary<string, AUTH_SASL_ServerMechanism>(StringComparer.OrdinalIgnoreCase);

        internal SMTP_Server Server { get; set; }

        /// <summary>Whether AUTH succeeded.</summary>
        private bool IsAuthenticated => _email != null;

        protected override async Task OnStartAsync()
        {
            var started = new SMTP_e_Started(null);
            Started?.Invoke(this, started);
            if (started.Reply != null)
            {
                await WriteLineAsync(started.Reply.ToString());
                return;
            }
            await WriteLineAsync("220 " + (string.IsNullOrEmpty(Server?.GreetingText) ? BindInfo.HostName + " Service ready" : Server.GreetingText));
            while (await ReadLineAsync() is string line)
            {
                string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                string command = words.Length > 0 ? words[0].ToUpperInvariant() : "";
                string argument = words.Length > 1 ? words[1] : "";
                switch (command)
                {
                    case "EHLO": await EHLO(argument, true); break;
                    case "HELO": await EHLO(argument, false); break;
                    case "STARTTLS": await STARTTLS(); break;
                    case "AUTH":
                        if (!await AUTH(argument))
                        {
                            return;
                        }
                        break;
                    case "MAIL": await MAIL(argument); break;
                    case "RCPT": await RCPT(argument); break;
                    case "DATA":
                        if (!await DATA())
                        {
                            return;
                        }
                        break;
                    case "RSET":
                        ResetTransaction();
                        await WriteLineAsync("250 OK");
                        break;
                    case "NOOP": await WriteLineAsync("250 OK"); break;
                    case "QUIT": await WriteLineAsync("221 Bye"); return;
                    default: await WriteLineAsync("500 Command not recognized"); break;
                }
            }
        }

        private async Task EHLO(string host, bool extended)
        {
            ResetTransaction();
            string hello = BindInfo.HostName + " Hello " + host;
            if (!extended)
            {
                await WriteLineAsync("250 " + hello);
                return;
            }
            var lines = new List<string> { hello };
            if (BindInfo.SslMode == SslMode.TLS && !IsSecureConnection)
            {
                lines.Add("STARTTLS");
            }
            var mechanisms = new List<string>();
            foreach (AUTH_SASL_ServerMechanism mechanism in Authentications.Values)
            {
                if (!mechanism.RequireSSL || IsSecureConnection)
                {
                    mechanisms.Add(mechanism.Name);
                }
            }
            if (mechanisms.Count > 0)
            {
                lines.Add("AUTH " + string.Join(" ", mechanisms));
            }
            for (int i = 0; i < lines.Count; i++)
            {
                lines[i] = (i < lines.Count - 1 ? "250-" : "250 ") + lines[i];
            }
            await WriteLineAsync(string.Join("\r\n", lines));
        }

        private async Task STARTTLS()
        {
            if (BindInfo.SslMode != SslMode.TLS || IsSecureConnection || IsAuthenticated)
            {
                await WriteLineAsync("454 TLS not available");
                return;
            }
            await WriteLineAsync("220 Ready to start TLS");
            await SwitchToSecureAsync();
            ResetTransaction();
        }

        /// <summary>Runs the SASL exchange; false when the client closed the connection during it.</summary>
        private async Task<bool> AUTH(string argument)
        {
            string[] words = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (IsAuthenticated || _mailFrom != null)
            {
                await WriteLineAsync("503 Bad sequence of commands");
                return true;
            }
            if (words.Length == 0 || words.Length > 2 || !Authentications.TryGetValue(words[0], out AUTH_SASL_ServerMechanism mechanism) || mechanism.RequireSSL && !IsSecureConnection)
            {
                await WriteLineAsync("504 Unrecognized authentication type");
                return true;
            }

            mechanism.Reset();
            string response = words.Length == 2 ? words[1] : "";
            while (true)
            {
                byte[] challenge;
                try
                {
                    challenge = mechanism.Continue(Convert.FromBase64String(response));
                }
                catch (FormatException)
                {
                    await WriteLineAsync("501 Syntax error in parameters or arguments");
                    return true;
                }
                if (mechanism.IsCompleted)
                {
                    break;
                }
                await WriteLineAsync("334 " + Convert.ToBase64String(challenge));
                response = await ReadLineAsync();
                if (response == null)
                {
                    return false;
                }
                if (response == "*")
                {
                    await WriteLineAsync("501 Authentication canceled");
                    return true;
                }
            }

            if (!mechanism.IsAuthenticated)
            {
                await WriteLineAsync("535 Authentication credentials invalid");
                return true;
            }
            var map = new SMTP_e_MapLoginUserToMicrosoftEmail(mechanism.UserName);
            MapLoginUsernameToEmailAddress?.Invoke(this, map);
            _email = map.Email;
            await WriteLineAsync("235 Authentication succeeded");
            return true;
        }

        private async Task MAIL(string argument)
        {
            Match path = MailFromPath.Match(argument);
            if (!IsAuthenticated)
            {
                await WriteLineAsync("530 Authentication required");
            }
            else if (_mailFrom != null)
            {
                await WriteLineAsync("503 Bad sequence of commands");
            }
            else if (!path.Success)
            {
                await WriteLineAsync("501 Syntax error in parameters or arguments");
            }
            else
            {
                _mailFrom = path.Groups[1].Value;
                await WriteLineAsync("250 OK");
            }
        }

        private async Task RCPT(string argument)
        {
            Match path = RcptToPath.Match(argument);
            if (!IsAuthenticated)
            {
                await WriteLineAsync("530 Authentication required");
            }
            else if (_mailFrom == null)
            {
                await WriteLineAsync("503 Bad sequence of commands");
            }
            else if (!path.Success)
            {
                await WriteLineAsync("501 Syntax error in parameters or arguments");
            }
            else
            {
                _rcptTos[path.Groups[1].Value] = new SMTP_RcptTo(path.Groups[1].Value);
                await WriteLineAsync("250 OK");
            }
        }

        /// <summary>
        /// Relays the message to Microsoft as its lines arrive: the data goes on dot-stuffed as received, its lines joined by
        /// CRLF, and the proxy's CloseData ends it with CRLF "." CRLF. False when the client closed the connection during it.
        /// </summary>
        private async Task<bool> DATA()
        {
            if (!IsAuthenticated)
            {
                await WriteLineAsync("530 Authentication required");
                return true;
            }
            if (_rcptTos.Count == 0)
            {
                await WriteLineAsync("503 Bad sequence of commands");
                return true;
            }

            var proxy = new MicrosoftSmtpProxy();
            var stream = new NotifyingMemoryStream();
            try
            {
                proxy.SetMicrosoftUsername(_email);
                if (!await proxy.SetAccessToken() || !proxy.Connect() || !proxy.Authenticate() || !proxy.BeginDataRelay(_rcptTos))
                {
                    ResetTransaction();
                    await WriteLineAsync("451 Requested action aborted: the mail server could not be reached");
                    return true;
                }

                stream.DataWritten += (buffer, offset, count) => proxy.SendBufferedData(buffer.AsSpan(offset, count).ToArray(), count);
                var message = new SMTP_e_Message(this, stream);
                GetMessageStream?.Invoke(this, message);
                Tags["MessageStream"] = message.Stream;
                await WriteLineAsync("354 Start mail input; end with <CRLF>.<CRLF>");

                string lineBreak = "";
                while (await ReadLineAsync() is string line)
                {
                    if (line == ".")
                    {
                        bool accepted = proxy.CloseData();
                        proxy.CloseConnection();
                        ResetTransaction();
                        if (!accepted)
                        {
                            MessageStoringCanceled?.Invoke(this, EventArgs.Empty);
                            await WriteLineAsync("554 Transaction failed");
                            return true;
                        }
                        var stored = new SMTP_e_MessageStored(this, message.Stream, new SMTP_Reply(250, "OK"));
                        MessageStoringCompleted?.Invoke(this, stored);
                        await WriteLineAsync(stored.Reply.ToString());
                        return true;
                    }
                    byte[] data = GetLineBytes(lineBreak + line);
                    message.Stream.Write(data, 0, data.Length);
                    lineBreak = "\r\n";
                }
                MessageStoringCanceled?.Invoke(this, EventArgs.Empty);
                return false;
            }
            finally
            {
                proxy.Close();
                if (Tags.Remove("MessageStream", out object messageStream))
                {
                    ((Stream)messageStream).Dispose();
                }
                stream.Dispose();
            }
        }

        private void ResetTransaction()
        {
            _mailFrom = null;
            _rcptTos.Clear();
        }
    }
}
