using System;

namespace LumiSoft.Net.POP3.Server
{
    /// <summary>
    /// Provides data for the <b>POP3_Session.MessageDeleting</b> event.
    /// </summary>
    public class POP3_e_DeleteMessage : EventArgs
    {   
        #region Members
        private POP3_ServerMessage m_pMessage;
        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="message">Message which is being deleted.</param>
        /// <exception cref="ArgumentNullException">Is raised when <b>message</b> is null reference.</exception>
        internal POP3_e_DeleteMessage(POP3_ServerMessage message)
        {
            // Because of this check, Message is never null.
            if(message == null){
                throw new ArgumentNullException("message");
            }

            // The message is fixed at construction and has no setter, so handlers can inspect it
            // but not swap it.
            m_pMessage = message;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets message which is being deleted.
        /// </summary>
        public POP3_ServerMessage Message
        {
            get{ return m_pMessage; }
        }

        #endregion
    }
}
