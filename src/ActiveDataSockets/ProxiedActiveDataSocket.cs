/*
 * Sets up the data channel for active-mode FTP. The incoming data connection is accepted either
 * directly on the listening socket or through a proxy connector. AcceptConnection does its work
 * once: after acceptedSock is set, later calls return at once.
 */
using EnterpriseDT.Net;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Util.Debug;
using System.IO;

namespace ActiveDataSockets
{
	class ProxiedActiveDataSocket : FTPActiveDataSocket
	{
		private Logger log;
		private ProxyConnector proxyConnector;

		/// <summary>
		/// A null proxyConnector is allowed and selects the direct accept path in AcceptConnection.
		/// </summary>
		internal ProxiedActiveDataSocket (ProxyConnector proxyConnector, BaseSocket clientSocket) : base(clientSocket)
		{
			log = Logger.GetLogger("ExFTPActiveDataSocket");
			this.proxyConnector = proxyConnector; 
			if (log.DebugEnabled)
			{
				log.Debug (string.Format ("Created active data-socket: ProxyConnector={0}", proxyConnector));
			}
		}

		internal override void AcceptConnection()
		{
			// This guard makes repeated calls harmless once a connection has been accepted.
			if (this.acceptedSock == null)
			{
				if (proxyConnector == null)
				{
					log.Debug ("Awaiting a direct connection on active data-channel.");
					// The accept is bounded by the socket timeout, and a null result is turned
					// into an IOException.
					this.acceptedSock = sock.Accept (this.timeout);
					if (this.acceptedSock == null)
					{
						throw new IOException ("Failed to accept a connection on active data-channel");
					}
					log.Debug ("Direct connection on active data-channel established.");
					this.SetSocketTimeout (this.acceptedSock, this.timeout);
				}
				else
				{
					log.Debug ("Awaiting a connection via SOCKS server on active data-channel.");
					// On the proxy path the connector performs the accept on the listening socket.
					// That same socket object then serves as the accepted socket, and no timeout
					// is set on it here.
					proxyConnector.Accept (this.sock);
					log.Debug ("Connection via SOCKS server on active data-channel established.");
					this.acceptedSock = this.sock;
				}
			}
		}
	}
}
