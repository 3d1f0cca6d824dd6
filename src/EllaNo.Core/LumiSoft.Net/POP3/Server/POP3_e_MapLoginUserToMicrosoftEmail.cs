/*
 * Carries a login username to an event handler, which fills in Email; the constructor stores the
 * username as given and starts Email empty.
 */
using System;

namespace LumiSoft.Net.POP3.Server
{
    public class POP3_e_MapLoginUserToMicrosoftEmail : EventArgs
    {
        #region Members
        private string email = "";
        private string loginUsername = "";
        #endregion

        #region Constructor
        internal POP3_e_MapLoginUserToMicrosoftEmail(string username)
        {
            this.loginUsername = username;
            this.email = "";
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Starts as an empty string rather than null until a handler assigns it.
        /// </summary>
        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        public string LoginUsername
        {
            get { return loginUsername; }
            set { loginUsername = value; }
        }

        #endregion
    }
}
