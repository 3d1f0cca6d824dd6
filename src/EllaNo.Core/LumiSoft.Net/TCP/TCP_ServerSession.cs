using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LumiSoft.Net.TCP
{
    /// <summary>
    /// One connection of a <see cref="TCP_Server{T}"/>. The protocol is written by overriding <see cref="OnStartAsync"/>.
    /// Lines are read and written as Latin-1, so that every byte passes unchanged.
    /// </summary>
    public abstract class TCP_ServerSession : IDisposable
    {
        private static readonly Encoding LineEncoding = Encoding.Latin1;
        private const int MaxLineLength = 64 * 1024;

        private Socket _socket;
        private Stream _stream;
        private readonly byte[] _buffer = new byte[8192];
        private int _bufferOffset;
        private int _bufferCount;
        private int _idleTimeout;
        private int _disconnected;

        public event EventHandler Disconnected;

        public string ID { get; } = Guid.NewGuid().ToString();
        public DateTime ConnectTime { get; private set; }
        public IPBindInfo BindInfo { get; private set; }
        public IPEndPoint LocalEndPoint { get; private set; }
        public IPEndPoint RemoteEndPoint { get; private set; }
        public bool IsSecureConnection { get; private set; }
        public X509Certificate2 Certificate => BindInfo?.Certificate;
        public bool IsConnected => _disconnected == 0;

        /// <summary>User data kept for the session's life.</summary>
        public Dictionary<string, object> Tags { get; } = new Dictionary<string, object>();

        internal void Init(Socket socket, IPBindInfo bindInfo, int idleTimeoutSeconds)
        {
            _socket = socket;
            _stream = new NetworkStream(socket, true);
            _idleTimeout = idleTimeoutSeconds;
            BindInfo = bindInfo;
            ConnectTime = DateTime.Now;
            LocalEndPoint = (IPEndPoint)socket.LocalEndPoint;
            RemoteEndPoint = (IPEndPoint)socket.RemoteEndPoint;
        }

        internal async Task RunAsync()
        {
            try
            {
                if (BindInfo.SslMode == SslMode.SSL)
                {
                    await SwitchToSecureAsync();
                }
                await OnStartAsync();
            }
            catch (Exception error)
            {
                OnError(error);
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>Runs the session's protocol; the connection is closed when it returns.</summary>
        protected abstract Task OnStartAsync();

        /// <summary>Called with an error that ended the session.</summary>
        protected virtual void OnError(Exception error)
        {
        }

        /// <summary>Starts TLS on the connection with the binding's certificate.</summary>
        protected async Task SwitchToSecureAsync()
        {
            var sslStream = new SslStream(_stream, false);
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(_idleTimeout)))
            {
                await sslStream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = Certificate }, timeout.Token);
            }
            _stream = sslStream;
            _bufferOffset = 0;
            _bufferCount = 0;
            IsSecureConnection = true;
        }

        /// <summary>Reads one line without its CRLF; null when the client has closed the connection, was idle too long or
        /// sent more than <see cref="MaxLineLength"/> bytes without a line break.</summary>
        protected async Task<string> ReadLineAsync()
        {
            var line = new MemoryStream();
            while (true)
            {
                if (_bufferCount == 0)
                {
                    int read;
                    try
                    {
                        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(_idleTimeout)))
                        {
                            read = await _stream.ReadAsync(_buffer.AsMemory(), timeout.Token);
                        }
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                    if (read == 0)
                    {
                        return line.Length > 0 ? LineEncoding.GetString(line.ToArray()) : null;
                    }
                    _bufferOffset = 0;
                    _bufferCount = read;
                }

                int newLine = Array.IndexOf(_buffer, (byte)'\n', _bufferOffset, _bufferCount);
                int take = newLine < 0 ? _bufferCount : newLine - _bufferOffset + 1;
                line.Write(_buffer, _bufferOffset, take);
                _bufferOffset += take;
                _bufferCount -= take;
                if (newLine < 0 && line.Length > MaxLineLength)
                {
                    return null;
                }
                if (newLine >= 0)
                {
                    byte[] bytes = line.ToArray();
                    int length = bytes.Length - 1;
                    if (length > 0 && bytes[length - 1] == '\r')
                    {
                        length--;
                    }
                    return LineEncoding.GetString(bytes, 0, length);
                }
            }
        }

        /// <summary>Writes a line followed by CRLF.</summary>
        protected Task WriteLineAsync(string line)
        {
            return WriteAsync(LineEncoding.GetBytes(line + "\r\n"));
        }

        protected async Task WriteAsync(byte[] data)
        {
            await _stream.WriteAsync(data.AsMemory());
            await _stream.FlushAsync();
        }

        /// <summary>Writes a line's text as Latin-1 bytes.</summary>
        protected static byte[] GetLineBytes(string line)
        {
            return LineEncoding.GetBytes(line);
        }

        public void Disconnect()
        {
            if (Interlocked.Exchange(ref _disconnected, 1) != 0)
            {
                return;
            }
            try
            {
                _stream?.Dispose();
                _socket?.Dispose();
            }
            catch (Exception)
            {
            }
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
