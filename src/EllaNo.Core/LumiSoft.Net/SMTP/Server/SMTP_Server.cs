using LumiSoft.Net.TCP;

namespace LumiSoft.Net.SMTP.Server
{
    /// <summary>
    /// SMTP server: a TCP server whose sessions speak SMTP.
    /// </summary>
    public class SMTP_Server : TCP_Server<SMTP_Session>
    {
        public SMTP_Server()
        {
            SessionCreated += (s, e) => e.Session.Server = this;
        }

        public string GreetingText { get; set; } = "";
    }
}
