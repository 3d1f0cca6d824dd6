using System;
using System.Collections.Generic;

namespace LumiSoft.Net.POP3.Server
{
    /// <summary>
    /// Provides data for the <b>POP3_Session.LIST</b> event.
    /// </summary>
    public class POP3_e_ReceiveLIST : EventArgs
    {   
        #region Members

        private string userName;
        private int    totalMessages;
        private long   totalSize;
        private bool   status;
        private Dictionary<int,long> messageSizes;

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor.
        /// </summary>
        internal POP3_e_ReceiveLIST()
        {   
            // Starts as an empty dictionary. The setter lets a handler replace it, and nothing
            // stops that value being null.
            this.messageSizes = new Dictionary<int,long>();
            // The totals are set independently and are not computed from Messages. For example,
            // two messages of 100 and 250 bytes need TotalMessages 2 and TotalSize 350 to agree.
            this.totalMessages = 0;
            this.totalSize     = 0;
            // Stays false unless a handler reports success. UserName is left null until it is set.
            this.status        = false;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets number of messages in mailbox.
        /// </summary>
        public int TotalMessages
        {
            get{ return totalMessages; }

            set{ totalMessages = value; }
        }

        /// <summary>
        /// Gets mailbox size in bytes.
        /// </summary>
        public long TotalSize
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
        /// Gets message sizes. Key is message number, Value is message size.
        /// </summary>
        public Dictionary<int,long> Messages
        {
            get{ return messageSizes; }

            set{ messageSizes = value; }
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
