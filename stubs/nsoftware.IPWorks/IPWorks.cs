// Stand-in for the IP*Works! library (nsoftware.IPWorks), written for ScaleServerService.
// Only what it uses: Ipport (TCP client) and Ipdaemon (TCP server). Text is sent as Latin-1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace nsoftware.IPWorks
{
    internal static class Wire
    {
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public static void Start(string name, ThreadStart work)
        {
            new Thread(work) { IsBackground = true, Name = name }.Start();
        }

        // A throwing event handler must not kill a background thread.
        public static void Raise(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        public static void Send(Socket socket, string text)
        {
            var bytes = Latin1.GetBytes(text ?? string.Empty);

            lock (socket)
            {
                socket.Send(bytes);
            }
        }

        public static void Close(Socket socket)
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }

            socket.Close();
        }
    }

    /// <summary>
    /// These args carry no status code or description, unlike IPWorks, because a failed connect
    /// here throws from Connect instead of raising this event with an error status.
    /// </summary>
    public class IpportConnectedEventArgs : EventArgs
    {
    }

    public class IpportDataInEventArgs : EventArgs
    {
        public string Text { get; set; }
    }

    public class IpportDisconnectedEventArgs : EventArgs
    {
    }

    public class IpportReadyToSendEventArgs : EventArgs
    {
    }

    public class Ipport : Component
    {
        private Socket socket;

        public Ipport(IContainer container)
        {
            container.Add(this);
        }

        public delegate void OnConnectedHandler(object sender, IpportConnectedEventArgs e);

        public delegate void OnDataInHandler(object sender, IpportDataInEventArgs e);

        public delegate void OnDisconnectedHandler(object sender, IpportDisconnectedEventArgs e);

        public delegate void OnReadyToSendHandler(object sender, IpportReadyToSendEventArgs e);

        public event OnConnectedHandler OnConnected;

        public event OnDataInHandler OnDataIn;

        public event OnDisconnectedHandler OnDisconnected;

        public event OnReadyToSendHandler OnReadyToSend;

        public string About { get; set; }

        public bool Connected
        {
            get { return Volatile.Read(ref this.socket) != null; }
        }

        public string DataToSend
        {
            set { Wire.Send(Volatile.Read(ref this.socket) ?? throw new InvalidOperationException("Not connected."), value); }
        }

        /// <summary>
        /// Connecting waits at most five seconds and throws on failure or timeout, whereas IPWorks
        /// takes the wait from its Timeout property.
        /// </summary>
        public void Connect(string host, int port)
        {
            this.Disconnect();

            var client = new TcpClient();

            try
            {
                if (!client.ConnectAsync(host, port).Wait(5000))
                {
                    throw new TimeoutException($"Timed out connecting to {host}:{port}.");
                }
            }
            catch (Exception e)
            {
                client.Close();
                throw (e as AggregateException)?.InnerException ?? e;
            }

            var s = client.Client;

            Volatile.Write(ref this.socket, s);

            try
            {
                this.OnConnected?.Invoke(this, new IpportConnectedEventArgs());
                // ReadyToSend is raised only this once here, because sends block until done.
                // IPWorks raises it again whenever a blocked send can resume.
                this.OnReadyToSend?.Invoke(this, new IpportReadyToSendEventArgs());
            }
            finally
            {
                Wire.Start("Ipport reader", () => this.ReadLoop(s));
            }
        }

        public void Disconnect()
        {
            this.Drop(Volatile.Read(ref this.socket));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Disconnect();
            }

            base.Dispose(disposing);
        }

        private void ReadLoop(Socket s)
        {
            var buffer = new byte[4096];

            try
            {
                int n;

                while ((n = s.Receive(buffer)) > 0)
                {
                    Wire.Raise(() => this.OnDataIn?.Invoke(this, new IpportDataInEventArgs { Text = Wire.Latin1.GetString(buffer, 0, n) }));
                }
            }
            catch (Exception)
            {
                // Closed here or reset by the peer.
            }

            this.Drop(s);
        }

        // Closes s if it is still the current connection, so OnDisconnected is raised once.
        private void Drop(Socket s)
        {
            if ((s == null) || (Interlocked.CompareExchange(ref this.socket, null, s) != s))
            {
                return;
            }

            Wire.Close(s);
            Wire.Raise(() => this.OnDisconnected?.Invoke(this, new IpportDisconnectedEventArgs()));
        }
    }

    public class IpdaemonConnectionRequestEventArgs : EventArgs
    {
        public bool Accept { get; set; }
    }

    public class Connection
    {
        internal readonly Socket Socket;

        internal Connection(string connectionId, Socket socket)
        {
            this.ConnectionId = connectionId;
            this.Socket = socket;
        }

        public string ConnectionId { get; private set; }

        public string DataToSend
        {
            set
            {
                try
                {
                    Wire.Send(this.Socket, value);
                }
                catch (Exception)
                {
                    // A dead client: closing it lets its reader remove it.
                    Wire.Close(this.Socket);
                    throw;
                }
            }
        }
    }

    public class Ipdaemon : Component
    {
        private readonly object sync = new object();

        private readonly ConcurrentDictionary<string, Connection> connections = new ConcurrentDictionary<string, Connection>();

        private TcpListener listener;

        private int lastId;

        public Ipdaemon(IContainer container)
        {
            container.Add(this);
        }

        public delegate void OnConnectionRequestHandler(object sender, IpdaemonConnectionRequestEventArgs e);

        /// <summary>
        /// Only the connection request is raised here. IPWorks' Ipdaemon also raises Connected,
        /// DataIn and Disconnected events, none of which exist here.
        /// </summary>
        public event OnConnectionRequestHandler OnConnectionRequest;

        public string About { get; set; }

        public int LocalPort { get; set; }

        // .Values hands out a snapshot, so other threads may add and remove meanwhile.
        public IReadOnlyDictionary<string, Connection> Connections
        {
            get { return this.connections; }
        }

        public bool Listening
        {
            get { return Volatile.Read(ref this.listener) != null; }
            set
            {
                lock (this.sync)
                {
                    if (value && (this.listener == null))
                    {
                        var l = new TcpListener(IPAddress.Any, this.LocalPort);

                        // Lets a restart listen again while closed connections sit in TIME_WAIT.
                        l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, Environment.OSVersion.Platform == PlatformID.Unix);
                        l.Start();
                        this.listener = l;
                        Wire.Start("Ipdaemon accept", () => this.AcceptLoop(l));
                    }
                    else if (!value && (this.listener != null))
                    {
                        var l = this.listener;

                        this.listener = null;
                        l.Stop();
                    }
                }
            }
        }

        public void Shutdown()
        {
            this.Listening = false;

            foreach (var c in this.connections.Values)
            {
                this.Remove(c);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Shutdown();
            }

            base.Dispose(disposing);
        }

        private void AcceptLoop(TcpListener l)
        {
            while (true)
            {
                Socket s;

                try
                {
                    s = l.AcceptSocket();
                }
                catch (Exception)
                {
                    if (Volatile.Read(ref this.listener) != l)
                    {
                        return;
                    }

                    Thread.Sleep(100);
                    continue;
                }

                var e = new IpdaemonConnectionRequestEventArgs();

                Wire.Raise(() => this.OnConnectionRequest?.Invoke(this, e));

                if (!e.Accept)
                {
                    Wire.Close(s);
                    continue;
                }

                var c = new Connection(Interlocked.Increment(ref this.lastId).ToString(), s);

                this.connections[c.ConnectionId] = c;
                Wire.Start("Ipdaemon reader " + c.ConnectionId, () => this.ReadLoop(c));
            }
        }

        private void ReadLoop(Connection c)
        {
            var buffer = new byte[1024];

            try
            {
                // Clients only listen; whatever they send is dropped.
                while (c.Socket.Receive(buffer) > 0)
                {
                }
            }
            catch (Exception)
            {
            }

            this.Remove(c);
        }

        private void Remove(Connection c)
        {
            if (this.connections.TryRemove(c.ConnectionId, out _))
            {
                Wire.Close(c.Socket);
            }
        }
    }
}
