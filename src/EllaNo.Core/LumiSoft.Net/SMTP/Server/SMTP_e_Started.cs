using System;

namespace LumiSoft.Net.SMTP.Server
{
    /// <summary>
    /// Provides data for the <b>SMTP_Session.Started</b> event. A reply set here is sent and the session closed.
    /// </summary>
    public class SMTP_e_Started : EventArgs
    {
        internal SMTP_e_Started(SMTP_Reply reply)
        {
            Reply = reply;
        }

        public SMTP_Reply Reply { get; set; }
    }
}
