using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LumiSoft.Net.TCP
{
    /// <summary>
    /// The outcome of the last <see cref="TCP_Server{T}.Start"/>.
    /// </summary>
    public enum TCP_Server_Status
    {
        OK,
        /// <summary>An address of the bindings cannot be bound on this machine.</summary>
        ERROR_HOSTNAME,
        /// <summary>A port of the bindings is already in use.</summary>
        ERROR_PORT,
        ERROR_OTHER,
    }

    /// <summary>
    /// Provides data for <see cref="TCP_Server{T}.SessionCreated"/>.
    /// </summary>
    public class TCP_ServerSessionEventArgs<T> : EventArgs where T : TCP_ServerSession, new()
    {
        internal TCP_ServerSessionEventArgs(TCP_Server<T> server, T session)
        {
            Server = server;
            Session = session;
        }

        public TCP_Server<T> Server { get; }
        public T Session { get; }
    }

    /// <summary>
    /// A TCP server: listens on each binding and runs a session of type T for each connection.
    /// </summary>
    public class TCP_Server<T> : IDisposable where T : TCP_ServerSession, new()
    {
        private readonly object _lock = new object();
        private readonly List<Socket> _listeners = new List<Socket>();
        private readonly List<T> _sessions = new List<T>();
        private TCP_Server_Status _startStatus = TCP_Server_Status.OK;

        public event EventHandler<TCP_ServerSessionEventArgs<T>> SessionCreated;

        public IPBindInfo[] Bindings { get; set; } = new IPBindInfo[0];

        /// <summary>Connections served at once; 0 means no limit.</summary>
        public int MaxConnections { get; set; }

        /// <summary>Idle time in seconds after which a session is closed.</summary>
        public int SessionIdleTimeout { get; set; } = 300;

        public bool IsRunning { get; private set; }

        /// <summary>The sessions open now.</summary>
        public List<T> Sessions
        {
            get
            {
                lock (_lock)
                {
                    return new List<T>(_sessions);
                }
            }
        }

        public TCP_Server_Status GetStartStatus()
        {
            return _startStatus;
        }

        public void Start()
        {
            if (IsRunning)
            {
                return;
            }

            _startStatus = TCP_Server_Status.OK;
            foreach (IPBindInfo binding in Bindings)
            {
                var listener = new Socket(binding.IP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    listener.Bind(binding.EndPoint);
                    listener.Listen(100);
                }
                catch (SocketException error)
                {
                    listener.Dispose();
                    CloseListeners();
                    _startStatus = error.SocketErrorCode switch
                    {
                        SocketError.AddressAlreadyInUse => TCP_Server_Status.ERROR_PORT,
                        SocketError.AddressNotAvailable => TCP_Server_Status.ERROR_HOSTNAME,
                        _ => TCP_Server_Status.ERROR_OTHER,
                    };
                    return;
                }
                _listeners.Add(listener);
            }

            IsRunning = true;
            foreach (Socket listener in _listeners.ToArray())
            {
                IPBindInfo binding = Bindings[_listeners.IndexOf(listener)];
                _ = AcceptLoopAsync(listener, binding);
            }
        }

        public void Stop()
        {
            IsRunning = false;
            CloseListeners();
        }

        public void Dispose()
        {
            Stop();
            foreach (T session in Sessions)
            {
                session.Disconnect();
            }
        }

        private void CloseListeners()
        {
            foreach (Socket listener in _listeners)
            {
                listener.Dispose();
            }
            _listeners.Clear();
        }

        private async Task AcceptLoopAsync(Socket listener, IPBindInfo binding)
        {
            while (IsRunning)
            {
                Socket client;
                try
                {
                    client = await listener.AcceptAsync();
                }
                catch (SocketException error) when (IsRunning && error.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionAborted)
                {
                    // The client gave up before it was accepted; the listener goes on.
                    continue;
                }
                catch (Exception)
                {
                    // The listener was closed by Stop().
                    return;
                }

                var session = new T();
                session.Init(client, binding, SessionIdleTimeout);
                lock (_lock)
                {
                    if (MaxConnections > 0 && _sessions.Count >= MaxConnections)
                    {
                        client.Dispose();
                        continue;
                    }
                    _sessions.Add(session);
                }
                session.Disconnected += (s, e) =>
                {
                    lock (_lock)
                    {
                        _sessions.Remove(session);
                    }
                };
                SessionCreated?.Invoke(this, new TCP_ServerSessionEventArgs<T>(this, session));
                _ = session.RunAsync();
            }
        }
    }
}
