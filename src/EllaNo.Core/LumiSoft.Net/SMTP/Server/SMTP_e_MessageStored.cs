using System;
using System.IO;

namespace LumiSoft.Net.SMTP.Server
{
    /// <summary>
    /// Provides data for the <b>SMTP_Session.MessageStoringCompleted</b> event.
    /// </summary>
    public class SMTP_e_MessageStored : EventArgs
    {
        internal SMTP_e_MessageStored(SMTP_Session session, Stream stream, SMTP_Reply reply)
        {
            Session = session;
            Stream = stream;
            Reply = reply;
        }

        public SMTP_Session Session { get; }
        public Stream Stream { get; }
        public SMTP_Reply Reply { get; set; }
    }
}
