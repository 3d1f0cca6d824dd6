using System;

namespace LumiSoft.Net.POP3.Server
{
    /// <summary>
    /// Provides data for the <b>POP3_Session.Authenticate</b> event.
    /// </summary>
    public class POP3_e_Authenticate : EventArgs
    {
        internal POP3_e_Authenticate(string user, string password)
        {
            User = user;
            Password = password;
        }

        public string User { get; }
        public string Password { get; }
        public bool IsAuthenticated { get; set; }
    }
}
