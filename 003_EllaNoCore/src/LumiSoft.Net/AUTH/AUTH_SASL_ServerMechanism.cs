namespace LumiSoft.Net.AUTH
{
    /// <summary>
    /// A SASL mechanism on the server side.
    /// </summary>
    public abstract class AUTH_SASL_ServerMechanism
    {
        public abstract string Name { get; }
        public abstract bool RequireSSL { get; }
    }
}
