using System;
using System.Collections.Generic;

namespace LumiSoft.Net.POP3.Server
{
    /// <summary>
    /// Provides data for the <b>POP3_Session.GetMessagesInfo</b> event.
    /// </summary>
    public class POP3_e_GetMessagesInfo : EventArgs
    {   
        #region Members

        private List<POP3_ServerMessage> m_pMessages;

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor.
        /// </summary>
        internal POP3_e_GetMessagesInfo()
        {   
            // The list is created here and has no setter. Handlers add to this one instance, so
            // Messages is never null and starts empty.
            m_pMessages = new List<POP3_ServerMessage>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets server messages collection.
        /// </summary>
        public List<POP3_ServerMessage> Messages
        {
            get{ return m_pMessages; }
        }

        #endregion
    }
}
