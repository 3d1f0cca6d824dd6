using System;

namespace LumiSoft.Net.POP3.Server
{
    /// <summary>
    /// This class provides data for the <b>QUIT</b> event.
    /// </summary>
    public class POP3_e_ReceiveQUIT : EventArgs
    {   
        #region Members

        private bool status;

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor.
        /// </summary>
        internal POP3_e_ReceiveQUIT()
        {   
            // Defaults to failure. A QUIT handler must set ReturnStatus to true to report success.
            this.status = false;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets if operation setatus is succss or not.
        /// </summary>
        public bool ReturnStatus
        {
            get{ return this.status; }

            set{ this.status = value; }
        }

        #endregion
    }
}
