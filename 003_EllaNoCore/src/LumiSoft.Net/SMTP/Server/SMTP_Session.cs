using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LumiSoft.Net.AUTH;
using LumiSoft.Net.TCP;

namespace LumiSoft.Net.SMTP.Server
{
    /// <summary>
    /// An SMTP session.
    /// </summary>
    public class SMTP_Session : TCP_ServerSession
    {
        public event EventHandler<SMTP_e_Started> Started;
        public event EventHandler<SMTP_e_Message> GetMessageStream;
        public event EventHandler MessageStoringCanceled;
        public event EventHandler<SMTP_e_MessageStored> MessageStoringCompleted;
        public event EventHandler<SMTP_e_MapLoginUserToMicrosoftEmail> MapLoginUsernameToEmailAddress;

        /// <summary>SASL mechanisms offered with AUTH, by name.</summary>
        public Dictionary<string, AUTH_SASL_ServerMechanism> Authentications { get; } = new Dictionary<string, AUTH_SASL_ServerMechanism>(StringComparer.OrdinalIgnoreCase);

        protected override async Task OnStartAsync()
        {
            var started = new SMTP_e_Started(null);
            Started?.Invoke(this, started);
            if (started.Reply != null)
            {
                await WriteLineAsync(started.Reply.ToString());
                return;
            }
            await WriteLineAsync("220 Service ready");
            while (await ReadLineAsync() is string line)
            {
                if (line.Trim().Equals("QUIT", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteLineAsync("221 Bye");
                    return;
                }
                await WriteLineAsync("502 Command not implemented");
            }
        }
    }
}
