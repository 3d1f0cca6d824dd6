using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace LumiSoft.Net
{
    /// <summary>
    /// Protocol of a server binding.
    /// </summary>
    public enum BindInfoProtocol
    {
        TCP,
        UDP,
    }

    /// <summary>
    /// How a binding is secured. The numbers line up with EllaNo.Core.Enums.MailServerSecurityMode.
    /// </summary>
    public enum SslMode
    {
        /// <summary>Plain connection.</summary>
        None = 0,
        /// <summary>SSL on connect.</summary>
        SSL = 1,
        /// <summary>Plain connection that the client may switch to TLS (STLS / STARTTLS).</summary>
        TLS = 2,
    }

    /// <summary>
    /// An address and port a server listens on, with its security.
    /// </summary>
    public class IPBindInfo
    {
        public IPBindInfo(string hostName, BindInfoProtocol protocol, IPAddress ip, int port)
            : this(hostName, protocol, ip, port, SslMode.None, null)
        {
        }

        public IPBindInfo(string hostName, BindInfoProtocol protocol, IPAddress ip, int port, SslMode sslMode, X509Certificate2 certificate)
        {
            if (ip == null)
            {
                throw new ArgumentNullException(nameof(ip));
            }
            if (sslMode != SslMode.None && certificate == null)
            {
                throw new ArgumentException("A certificate is required for SSL and TLS bindings.", nameof(certificate));
            }

            HostName = hostName;
            Protocol = protocol;
            IP = ip;
            Port = port;
            SslMode = sslMode;
            Certificate = certificate;
        }

        public string HostName { get; }
        public BindInfoProtocol Protocol { get; }
        public IPAddress IP { get; }
        public int Port { get; }
        public SslMode SslMode { get; }
        public X509Certificate2 Certificate { get; }
        public IPEndPoint EndPoint => new IPEndPoint(IP, Port);
    }
}
