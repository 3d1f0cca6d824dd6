using System;

namespace LumiSoft.Net.AUTH
{
    /// <summary>
    /// Provides data for the <b>Authenticate</b> event of the PLAIN and LOGIN mechanisms.
    /// </summary>
    public class AUTH_e_Authenticate : EventArgs
    {
        internal AUTH_e_Authenticate(string authorizationID, string userName, string password)
        {
            AuthorizationID = authorizationID;
            UserName = userName;
            Password = password;
        }

        public string AuthorizationID { get; }
        public string UserName { get; }
        public string Password { get; }
        public bool IsAuthenticated { get; set; }
    }
}
