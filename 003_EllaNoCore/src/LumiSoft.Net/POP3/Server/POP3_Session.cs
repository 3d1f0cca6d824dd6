using System;
using System.Threading.Tasks;
using LumiSoft.Net.TCP;

namespace LumiSoft.Net.POP3.Server
{
    /// <summary>
    /// A POP3 session.
    /// </summary>
    public class POP3_Session : TCP_ServerSession
    {
        public event EventHandler<POP3_e_Started> Started;
        public event EventHandler<POP3_e_Authenticate> Authenticate;
        public event EventHandler<POP3_e_MapLoginUserToMicrosoftEmail> MapLoginUsernameToEmailAddress;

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
                if (line.Trim().Equals("QUIT", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteLineAsync("+OK");
                    return;
                }
                await WriteLineAsync("-ERR");
            }
        }
    }
}
