using System;
using System.IO;

namespace LumiSoft.Net.SMTP.Server
{
    /// <summary>
    /// Provides data for the <b>SMTP_Session.GetMessageStream</b> event.
    /// </summary>
    public class SMTP_e_Message : EventArgs
    {
        internal SMTP_e_Message(SMTP_Session session, Stream stream)
        {
            Session = session;
            Stream = stream;
        }

        public SMTP_Session Session { get; }
        public Stream Stream { get; set; }
    }
}
