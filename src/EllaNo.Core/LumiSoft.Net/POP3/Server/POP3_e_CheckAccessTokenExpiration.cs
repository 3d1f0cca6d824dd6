/*
 * Carries a username and access token to an event handler, which reports back through ReturnStatus
 * and Expired. Only code in the same assembly can create it, and each value is read and written
 * through a plain property.
 */
using System;

namespace LumiSoft.Net.POP3.Server
{
    public class POP3_e_CheckAccessTokenExpiration : EventArgs
    {
        #region Members
        private string username;
        private string accessToken;
        private bool    status;
        private bool    expired;
        #endregion

        #region Constructor
        internal POP3_e_CheckAccessTokenExpiration()
        {
            username = null;
            accessToken = null;
            // With these defaults, a handler that sets nothing leaves the token reported as
            // expired with a false status.
            expired = true;
            status = false;
        }

        #endregion

        #region Public Properties

        public string Username
        {
            get { return username; }
            set {  username = value; }
        }

        public string AccessToken
        {
            get { return accessToken; }
            set { accessToken = value; }
        }

        public bool ReturnStatus
        {
            get { return status; }
            set { status = value; }
        }

        public bool Expired
        {
            get { return expired; }
            set { expired = value; }
        }
        #endregion
    }
}
