using System;
using System.IO;

namespace LumiSoft.Net.POP3.Server
{
    /// <summary>
    /// Provides data for the <b>OnRETR</b> event.
    /// </summary>
    public class POP3_e_ReceiveRETR : EventArgs,IDisposable
    {   
        #region Members

        private string userName;
        private int    id;
        private Stream messageStream;
        private bool   status;
        private long   messageSize;

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor.
        /// </summary>
        internal POP3_e_ReceiveRETR()
        {   
            // The size is held separately from the stream and is never read from its Length. It
            // stays 0 unless a handler sets it.
            this.messageSize   = 0;
            this.id            = 0;
            this.messageStream = null;
            // Every field starts empty or failed. A handler must supply the stream and set
            // ReturnStatus before the result is usable.
            this.status        = false;
        }
        
        #endregion

        #region Methods
        /// <summary>
        /// Cleans up any resources being used.
        /// </summary>
        public void Dispose()
        {
            // This only drops the reference and does not close or dispose the stream. The party
            // that opened the stream must close it, and MessageStream reads null afterwards.
            messageStream = null;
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
        /// Gets message size.
        /// </summary>
        public long MessageSize
        {
            get{ return messageSize; }

            set{ messageSize = value; }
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
