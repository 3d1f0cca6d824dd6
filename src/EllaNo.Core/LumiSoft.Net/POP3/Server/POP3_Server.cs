using LumiSoft.Net.TCP;

namespace LumiSoft.Net.POP3.Server
{
    /// <summary>
    /// POP3 server: a TCP server whose sessions speak POP3.
    /// </summary>
    public class POP3_Server : TCP_Server<POP3_Session>
    {
    }
}
