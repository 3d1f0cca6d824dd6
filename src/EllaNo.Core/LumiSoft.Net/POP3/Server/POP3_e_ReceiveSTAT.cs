using System;

namespace LumiSoft.Net.POP3.Server
{
    /// <summary>
    /// Provides data for the <b>OnSTAT</b> event.
    /// </summary>
    public class POP3_e_ReceiveSTAT : EventArgs
    {   
        #region Members
        private string userName;
        private int    totalMessages;
        /// <summary>
        /// The size is a long, so a mailbox above int.MaxValue bytes can still be reported.
        /// </summary>
        private long   totalSize;
        private bool   status;

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor.
        /// </summary>
        internal POP3_e_ReceiveSTAT()
        {   
            // Totals start at zero and status at failure. A handler reporting an empty mailbox
            // still has to set ReturnStatus to true.
            this.totalMessages = 0;
            this.totalSize     = 0;
            this.status        = false;
            this.userName      = null;
        }

        #endregion

        #region Properties
        
        /// <summary>
        /// Gets or sets mailbox message count.
        /// </summary>
        public int TotalMessages
        {
            get{ return totalMessages; }

            set{ totalMessages = value; }
        }

        /// <summary>
        /// Gets or sets mailbox size.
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
