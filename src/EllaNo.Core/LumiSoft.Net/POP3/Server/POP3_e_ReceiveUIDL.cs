using System;
using System.Collections.Generic;

namespace LumiSoft.Net.POP3.Server
{
    /// <summary>
    /// Provides data for the <b>OnUIDL</b> event.
    /// </summary>
    public class POP3_e_ReceiveUIDL : EventArgs
    {   
        #region Members

        private string userName;
        private Dictionary<int, string> uidls;
        /// <summary>
        /// These are not set in the constructor, so they start at the language default of 0.
        /// </summary>
        private int totalMessages;
        /// <summary>
        /// This is an int, unlike the long totals used by LIST and STAT, so it cannot hold a size
        /// above 2,147,483,647 bytes.
        /// </summary>
        private int totalSize;
        private bool status;

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor.
        /// </summary>
        internal POP3_e_ReceiveUIDL()
        {   
            // The dictionary maps message number to UID string and starts empty. The setter allows
            // it to be replaced, including with null.
            this.uidls  = new Dictionary<int, string>();
            this.status = false;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets messages UID.
        /// </summary>
        public Dictionary<int, string> UIDLS
        {
            get{ return uidls; }

            set{ uidls = value; }
        }

        /// <summary>
        /// Gets number of messages in mailbox.
        /// </summary>
        public int TotalMessages
        {
            get{ return totalMessages; }

            set{ totalMessages = value; }
        }

         /// <summary>
        /// Gets number of mailbox size in bytes.
        /// </summary>
        public int TotalSize
        {
            get{ return totalSize; }

            set{ totalSize = value; }
        }

        /// <summary>
        /// Gets or sets if operation setatus is succss or not.
        /// </summary>
        public bool ReturnStatus
        {
            get{ return status; }

            set{ status = value; }
        }

        /// <summary>
        /// Gets user who is being authenticated.
        /// </summary>
        public string UserName
        {
            get{ return userName; }

            set{ userName = value; }
        }

        #endregion
    }
}
