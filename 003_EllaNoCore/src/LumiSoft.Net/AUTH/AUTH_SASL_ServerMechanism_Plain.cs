using System;

namespace LumiSoft.Net.AUTH
{
    /// <summary>
    /// The SASL PLAIN mechanism on the server side.
    /// </summary>
    public class AUTH_SASL_ServerMechanism_Plain : AUTH_SASL_ServerMechanism
    {
        private readonly bool _requireSSL;

        public event EventHandler<AUTH_e_Authenticate> Authenticate;

        public AUTH_SASL_ServerMechanism_Plain(bool requireSSL)
        {
            _requireSSL = requireSSL;
        }

        public override string Name => "PLAIN";
        public override bool RequireSSL => _requireSSL;
    }
}
