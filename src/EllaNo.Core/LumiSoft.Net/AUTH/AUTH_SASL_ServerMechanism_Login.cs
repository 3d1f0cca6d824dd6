using System;
using System.Text;

namespace LumiSoft.Net.AUTH
{
    /// <summary>
    /// The SASL LOGIN mechanism on the server side: the challenges "Username:" and "Password:", each answered by the client.
    /// </summary>
    public class AUTH_SASL_ServerMechanism_Login : AUTH_SASL_ServerMechanism
    {
        private readonly bool _requireSSL;
        private int _state;

        public event EventHandler<AUTH_e_Authenticate> Authenticate;

        public AUTH_SASL_ServerMechanism_Login(bool requireSSL)
        {
            _requireSSL = requireSSL;
        }

        public override string Name => "LOGIN";
        public override bool RequireSSL => _requireSSL;

        public override void Reset()
        {
            base.Reset();
            _state = 0;
        }

        public override byte[] Continue(byte[] clientResponse)
        {
            switch (_state++)
            {
                case 0:
                    return Encoding.ASCII.GetBytes("Username:");
                case 1:
                    UserName = Encoding.UTF8.GetString(clientResponse);
                    return Encoding.ASCII.GetBytes("Password:");
                default:
                    var e = new AUTH_e_Authenticate("", UserName, Encoding.UTF8.GetString(clientResponse));
                    Authenticate?.Invoke(this, e);
                    IsAuthenticated = e.IsAuthenticated;
                    IsCompleted = true;
                    return new byte[0];
            }
        }
    }
}
