using System;

namespace LumiSoft.Net.POP3.Server
{
    /// <summary>
    /// Provides data for the <b>POP3_Session.Started</b> event. A response set here is sent and the session closed.
    /// </summary>
    public class POP3_e_Started : EventArgs
    {
        internal POP3_e_Started(string response)
        {
            Response = response;
        }

        public string Response { get; set; }
    }
}
