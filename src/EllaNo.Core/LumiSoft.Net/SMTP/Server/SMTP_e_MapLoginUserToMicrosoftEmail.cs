using System;

namespace LumiSoft.Net.SMTP.Server
{
    public class SMTP_e_MapLoginUserToMicrosoftEmail : EventArgs
    {
        internal SMTP_e_MapLoginUserToMicrosoftEmail(string username)
        {
            LoginUsername = username;
            Email = "";
        }

        public string Email { get; set; }
        public string LoginUsername { get; set; }
    }
}
