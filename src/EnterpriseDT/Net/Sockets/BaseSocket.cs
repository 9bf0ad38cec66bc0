using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net
{
    /// <summary>A TCP socket as the control and data connections use it; subclasses may add a security layer.</summary>
    public abstract class BaseSocket
    {
        /// <summary>Connects, waiting at most <paramref name="timeoutMillis"/> (0 means no limit).</summary>
        public abstract void Connect(EndPoint remoteEP, int timeoutMillis);

        public virtual void Connect(EndPoint remoteEP) { Connect(remoteEP, 0); }

        public abstract void Bind(EndPoint localEP);

        public abstract void Listen(int backlog);

        /// <summary>Waits at most <paramref name="timeoutMillis"/> for an incoming connection; null if none came.</summary>
        public abstract BaseSocket Accept(int timeoutMillis);

        public abstract int Send(byte[] buffer, int offset, int size);

        public int Send(byte[] buffer) { return Send(buffer, 0, buffer.Length); }

        public abstract int Receive(byte[] buffer, int offset, int size);

        public int Receive(byte[] buffer) { return Receive(buffer, 0, buffer.Length); }

        public abstract bool Poll(int microSeconds, SelectMode mode);

        public abstract void SetSocketOption(SocketOptionLevel level, SocketOptionName name, int value);

        /// <summary>A stream over the connected socket.</summary>
        public abstract Stream GetStream();

        public abstract void Close();

        public abstract EndPoint LocalEndPoint { get; }

        public abstract EndPoint RemoteEndPoint { get; }

        public abstract bool Connected { get; }

        public abstract int Available { get; }
    }

    /// <summary>A plain TCP socket.</summary>
    public class StandardSocket : BaseSocket
    {
        private Logger log = Logger.GetLogger("StandardSocket");
        private Socket socket;
        private NetworkStream stream;
        protected ILogTag logTag;

        public StandardSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, ILogTag logTag)
            : this(new Socket(addressFamily, socketType, protocolType), logTag)
        {
        }

        protected internal StandardSocket(Socket socket, ILogTag logTag)
        {
            this.socket = socket;
            this.logTag = logTag;
        }

        /// <summary>The underlying socket.</summary>
        public Socket Socket { get { return socket; } }

        /// <summary>Send and receive timeout in milliseconds (0 means none).</summary>
        public int Timeout
        {
            get { return socket.ReceiveTimeout; }
            set { socket.ReceiveTimeout = value; socket.SendTimeout = value; }
        }

        /// <summary>Size of the TCP send and receive buffers (0 or less: the system's).</summary>
        public int TCPBufferSize
        {
            get { return socket.ReceiveBufferSize; }
            set { if (value > 0) { socket.ReceiveBufferSize = value; socket.SendBufferSize = value; } }
        }

        public bool NoDelay { get { return socket.NoDelay; } set { socket.NoDelay = value; } }

        public override void Connect(EndPoint remoteEP, int timeoutMillis)
        {
            if (timeoutMillis <= 0)
            {
                socket.Connect(remoteEP);
                return;
            }
            IAsyncResult ar = socket.BeginConnect(remoteEP, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMillis))
            {
                socket.Close();
                throw new IOException("Timed out connecting to " + remoteEP);
            }
            socket.EndConnect(ar);
        }

        public override void Bind(EndPoint localEP) { socket.Bind(localEP); }

        public override void Listen(int backlog) { socket.Listen(backlog); }

        public override BaseSocket Accept(int timeoutMillis)
        {
            if (timeoutMillis > 0 && !socket.Poll(timeoutMillis * 1000, SelectMode.SelectRead))
                return null;
            return NewAcceptedSocket(socket.Accept());
        }

        /// <summary>Wraps an accepted socket; subclasses return their own type.</summary>
        protected virtual BaseSocket NewAcceptedSocket(Socket accepted)
        {
            return new StandardSocket(accepted, logTag);
        }

        public override int Send(byte[] buffer, int offset, int size) { return socket.Send(buffer, offset, size, SocketFlags.None); }

        public override int Receive(byte[] buffer, int offset, int size) { return socket.Receive(buffer, offset, size, SocketFlags.None); }

        public override bool Poll(int microSeconds, SelectMode mode) { return socket.Poll(microSeconds, mode); }

        public override void SetSocketOption(SocketOptionLevel level, SocketOptionName name, int value) { socket.SetSocketOption(level, name, value); }

        public override Stream GetStream()
        {
            if (stream == null)
                stream = new NetworkStream(socket, false);
            return stream;
        }

        public override void Close()
        {
            try
            {
                if (socket.Connected)
                    socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            socket.Close();
        }

        public override EndPoint LocalEndPoint { get { return socket.LocalEndPoint; } }

        public override EndPoint RemoteEndPoint { get { return socket.RemoteEndPoint; } }

        public override bool Connected { get { return socket.Connected; } }

        public override int Available { get { return socket.Available; } }
    }

    /// <summary>A way through a proxy: where to connect and how to ask for the real destination.</summary>
    internal abstract class ProxyConfiguration
    {
        /// <summary>The proxy's own address.</summary>
        internal abstract IPEndPoint GetIPEndPoint();

        /// <summary>Sets the proxy's own address.</summary>
        internal abstract void SetIPEndPoint(IPEndPoint endPoint);

        /// <summary>Asks the proxy, over the connected socket, for a connection to host:port.</summary>
        internal abstract void Connect(BaseSocket socket, string host, int port);
    }
}
