using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>The data connection of one transfer or listing.</summary>
    public abstract class FTPDataSocket
    {
        /// <summary>Timeout in milliseconds for accepting and reading (0 means none).</summary>
        protected internal int timeout;

        internal virtual int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        /// <summary>The local port (active mode) or the connected port.</summary>
        internal abstract int LocalPort { get; }

        /// <summary>The stream to read or write the data through.</summary>
        internal abstract Stream GetDataStream();

        internal abstract bool Poll(int microSeconds, SelectMode mode);

        internal abstract int Available { get; }

        internal abstract void Close();

        protected internal void SetSocketTimeout(BaseSocket sock, int timeoutMillis)
        {
            StandardSocket s = sock as StandardSocket;
            if (s != null && timeoutMillis > 0)
                s.Timeout = timeoutMillis;
        }
    }

    /// <summary>Active mode: we listen and the server connects to us.</summary>
    public class FTPActiveDataSocket : FTPDataSocket
    {
        /// <summary>The listening socket.</summary>
        protected internal BaseSocket sock;

        /// <summary>The socket the server's connection was accepted on.</summary>
        protected internal BaseSocket acceptedSock;

        internal FTPActiveDataSocket(BaseSocket sock)
        {
            this.sock = sock;
        }

        internal override int LocalPort { get { return ((IPEndPoint)sock.LocalEndPoint).Port; } }

        /// <summary>Waits for the server to connect.</summary>
        internal virtual void AcceptConnection()
        {
            if (acceptedSock == null)
            {
                acceptedSock = sock.Accept(timeout);
                if (acceptedSock == null)
                    throw new IOException("Failed to accept a connection on active data-channel");
                SetSocketTimeout(acceptedSock, timeout);
            }
        }

        internal override Stream GetDataStream()
        {
            AcceptConnection();
            return acceptedSock.GetStream();
        }

        internal override bool Poll(int microSeconds, SelectMode mode)
        {
            AcceptConnection();
            return acceptedSock.Poll(microSeconds, mode);
        }

        internal override int Available
        {
            get { return acceptedSock == null ? 0 : acceptedSock.Available; }
        }

        internal override void Close()
        {
            if (acceptedSock != null)
            {
                acceptedSock.Close();
                acceptedSock = null;
            }
            sock.Close();
        }
    }

    /// <summary>A data socket that connects out (passive mode), directly or through a proxy.</summary>
    public class DataSocketBase : FTPDataSocket
    {
        /// <summary>The connected socket.</summary>
        protected internal BaseSocket socket;

        internal ProxyConfiguration proxyConfiguration;

        internal DataSocketBase(ProxyConfiguration proxyConfiguration, BaseSocket socket)
        {
            this.proxyConfiguration = proxyConfiguration;
            this.socket = socket;
        }

        internal override int LocalPort { get { return ((IPEndPoint)socket.LocalEndPoint).Port; } }

        internal override Stream GetDataStream()
        {
            return socket.GetStream();
        }

        internal override bool Poll(int microSeconds, SelectMode mode)
        {
            return socket.Poll(microSeconds, mode);
        }

        internal override int Available { get { return socket.Available; } }

        internal override void Close()
        {
            socket.Close();
        }
    }
}
