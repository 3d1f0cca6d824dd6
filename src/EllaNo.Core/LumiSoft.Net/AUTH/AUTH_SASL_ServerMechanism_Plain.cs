using System;
using System.Text;

namespace LumiSoft.Net.AUTH
{
    /// <summary>
    /// The SASL PLAIN mechanism on the server side (RFC 4616): one response "authzid NUL authcid NUL passwd",
    /// given with AUTH or after an empty challenge.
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

        public override byte[] Continue(byte[] clientResponse)
        {
            if (clientResponse.Length == 0)
            {
                return new byte[0];
            }

            string[] authzidAuthcidPasswd = Encoding.UTF8.GetString(clientResponse).Split('\0');
            if (authzidAuthcidPasswd.Length == 3 && authzidAuthcidPasswd[1].Length > 0)
            {
                var e = new AUTH_e_Authenticate(authzidAuthcidPasswd[0], authzidAuthcidPasswd[1], authzidAuthcidPasswd[2]);
                Authenticate?.Invoke(this, e);
                UserName = e.UserName;
                IsAuthenticated = e.IsAuthenticated;
            }
            IsCompleted = true;
            return new byte[0];
        }
    }
}
