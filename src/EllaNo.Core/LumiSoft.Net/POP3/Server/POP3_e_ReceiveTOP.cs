using System;
using System.IO;

namespace LumiSoft.Net.POP3.Server
{
    /// <summary>
    /// Provides data for the <b>TOP</b> event.
    /// </summary>
    public class POP3_e_ReceiveTOP : EventArgs
    {   
        #region Members

        private string userName;
        private int    id;
        /// <summary>
        /// This holds whatever stream the handler assigns. This class never opens, reads or closes
        /// it.
        /// </summary>
        private Stream messageStream;
        private bool   status;

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor.
        /// </summary>
        internal POP3_e_ReceiveTOP()
        {   
            // Id 0, a null stream and a false status are the defaults. A handler must provide the
            // stream and set ReturnStatus for TOP to succeed.
            this.id            = 0;
            this.messageStream = null;
            this.status        = false;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets message ID.		
        /// </summary>
        public int Id
        {
            get{ return id; }

            set{ id = value; }
        }

        /// <summary>
        /// Gets or sets message stream where to read or store its data.
        /// </summary>
        public Stream MessageStream
        {
            get{ return messageStream; }

            set{ messageStream = value; }
        }

        /// <summary>
        /// Gets or sets if operation setatus is succss or not.
        /// </summary>
        public bool ReturnStatus
        {
            get{ return this.status; }

            set{ this.status = value; }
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
