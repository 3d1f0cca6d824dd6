namespace LumiSoft.Net.AUTH
{
    /// <summary>
    /// A SASL mechanism on the server side. The session hands each client response to <see cref="Continue"/> and sends
    /// back the challenge it returns until <see cref="IsCompleted"/>.
    /// </summary>
    public abstract class AUTH_SASL_ServerMechanism
    {
        public abstract string Name { get; }
        public abstract bool RequireSSL { get; }

        public bool IsCompleted { get; protected set; }
        public bool IsAuthenticated { get; protected set; }
        public string UserName { get; protected set; }

        /// <summary>Starts a new exchange.</summary>
        public virtual void Reset()
        {
            IsCompleted = false;
            IsAuthenticated = false;
            UserName = null;
        }

        /// <summary>Takes the client's response (empty for none) and gives the server's next challenge.</summary>
        public abstract byte[] Continue(byte[] clientResponse);
    }
}
