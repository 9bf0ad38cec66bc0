using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Sockets;

using EnterpriseDT.Net;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssl;
using EnterpriseDT.Util.Socks;
using EnterpriseDT.Net.Proxy;

using EnterpriseDT.Mentalis.Security.Ssl;
using EnterpriseDT.Mentalis.Security.Ssl.Shared;
using FtpConnections;
using SslFtpPassive;

namespace SslControl
{
	internal class SslControlSocket : FtpControlConnection
	{
		private Logger logger  = null;
		private bool isSecureConnection	= false;
		private bool connectWithSSL = false;
		private bool disableWaitOnShutdownSSL = true;
		private SslContext sslPolicy;
		private SecureFTPCompatibilityFlags compatibilityFlags;
		private bool dataChannelsSecured = false;

		/// <summary> Create a connection to the server. </summary>
		/// <param name="connectWithSSL">If true, the class uses an implicit SSL (PORT 990 default)
		/// instead of the normal port (21)
		/// </param>
		/// <param name="sslPolicy">The security protocol to use for the connection.
		/// </param>
		/// <param name="remoteHost">The ftp host to connect to
		/// </param>
		/// <param name="controlPort">The port to connect to
		/// </param>
		/// <param name="timeoutMillis">Specify the timeout in milliseconds before the 
		/// connection socket times out (if no data has been received). A
		/// value of 0 indicates an infinite timeout should be used.
		/// </param>
		/// <param name="compatFlags">The compatibility flags to use to generate compatible messages
		/// for server compliancy / bugs.
		/// </param>
		/// <param name="encoding">The character encoding used for control commands.
		/// </param>
		internal SslControlSocket(bool connectWithSSL, SocksContext socks, EnterpriseDT.Net.Proxy.ProxySettings proxySettings, SslContext sslPolicy, System.String remoteHost, int controlPort, int timeoutMillis, SecureFTPCompatibilityFlags compatFlags, System.Text.Encoding encoding, ILogTag tag)
            : base(tag)
		{
			this.logger  = Logger.GetLogger("SSLFTPControlSocket");
			this.connectWithSSL = connectWithSSL;
			this.sslPolicy = sslPolicy;
			this.compatibilityFlags = compatFlags;

			// The value is true when the compatibility bit is absent. It is passed unchanged to
			// Disconnect when CCC is issued.
			this.disableWaitOnShutdownSSL = (compatFlags & SecureFTPCompatibilityFlags.SSLDisableControlWaitOnShutdownSSL) == 0;
			
			logger.Debug("waitOnShutdownSSL="+this.disableWaitOnShutdownSSL);
			
			// The control socket starts with no protocol. The shared policy is applied only when
			// the handshake runs.
			base.Init(new SslBaseSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, new SslContext(SecureProtocol.None), tag), socks, proxySettings, remoteHost, controlPort, timeoutMillis, encoding);
		}
		
		/// <summary> Called once a socket has connected; secures the control connection
		/// right away when implicit SSL is used.</summary>
		internal override void  OnSocketConnected(BaseSocket socket, String remoteHost, int port)
		{
			base.OnSocketConnected(socket, remoteHost, port);
			// Only the control port triggers the implicit handshake. Data sockets connecting
			// through here stay plain at this point.
			if (port == controlPort && connectWithSSL)
			{
				PerformHandshake(socket);
				// Implicit connections secure the data channels as well.
				dataChannelsSecured = true;
			}
		}
	
		/// <summary> Upgrade the control connection to SSL</summary>
		public void  StartHandshake()
		{			
			PerformHandshake(this.controlSock);
		}
		
		/// <summary> Upgrade the socket to ssl from a plain text socket. 
		/// 
		/// </summary>
		/// <param name="socket">The socket to upgrade to SSL
		/// </param>
		/// <throws>  SSLFTPException If the handshake with the SSL server failed. </throws>
		public void  PerformHandshake(BaseSocket socket)
		{
			try			    
			{
			    if (this.logger.DebugEnabled)
			    {
			        this.logger.Debug("Beginning "+this.sslPolicy.Protocol+" handshake.");
			    }
				((SslBaseSocket) socket).SecureSocket.AuthenticateAsClient(this.sslPolicy);
			    if (this.logger.DebugEnabled)
			    {
			        this.logger.Debug(this.sslPolicy.Protocol + " handshake complete.");
			    }
				// This is set only after AuthenticateAsClient returns, so a failed handshake
				// leaves the connection marked insecure.
				isSecureConnection = true;
			}
			catch (EnterpriseDT.Mentalis.Security.Ssl.Shared.SslHandshakeException ex)
			{
                // The server chain from the failed handshake is copied into the exception so
                // callers can inspect the rejected certificates.
                EnterpriseDT.Mentalis.Security.Certificates.NativeCertificate[] list = ex.CertificateChain.ToArray();

                SSLFTPCertificate[] chain = new SSLFTPCertificate[list.Length];
                for (int i = 0; i < chain.Length; i++)
                {
                    chain[i] = new SSLFTPCertificate(list[i]);
                }
                
				throw new SSLFTPException(ex.Message, chain, ex);
			}			
		}
	
		/// <summary> Disconnect from an SSL connection and drop back to a regular socket connection.</summary>
		internal void  SetShutdownWait()
		{			
			((SslBaseSocket) this.controlSock).SecureSocket.Disconnect(this.disableWaitOnShutdownSSL);
		}
	
		internal void  ClearSecureSession()
		{
			((SslBaseSocket) this.controlSock).SecureSocket.SetupSecurity(EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol.None);
			// This flag is reset so that PBSZ, PROT and ServerCertificate require a new AUTH
			// afterwards.
			isSecureConnection = false;
		}
		
		/// <summary> Generates a new listening data socket for active mode transfers. </summary>
		/// <param name="port">the port to listen on
		/// </param>
		/// <returns> an FTPDataSocket
		/// </returns>
		internal override FTPDataSocket CreateActiveDataSocket(int port)
		{
			if (logger.DebugEnabled)
			{
				logger.Debug("Creating active data socket on port "+port);
			}
			
			// The data socket gets a copy of the policy with no protocol, so it connects plain.
			// Whether it is secured is decided by the protocol passed to the data socket below.
			SslContext sslPolicy = (SslContext) this.sslPolicy.Clone();
			sslPolicy.Protocol = EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol.None;
			
			BaseSocket aSocket = new SslBaseSocket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp, sslPolicy
		    , logTag);
			
			InitListeningSocket(port, aSocket);
			
			// The control connection's negotiated protocol is reused for the data channel only
			// when PROT P, or implicit FTPS, has been applied.
			return new ActiveSslDataSocket((this.IsDataChannelSecured()) ? this.sslPolicy.Protocol : SecureProtocol.None, dataEncoding, aSocket, this.compatibilityFlags);		
		}
	
		/// <summary> Generates a new connecting data socket for passive mode transfers. </summary>
		/// <param name="host">The ip to connect to.
		/// </param>
		/// <param name="port">The port to connect to.
		/// </param>
		/// <returns> An FTPDataSocket
		/// </returns>
		internal override FTPDataSocket CreatePassiveDataSocket(System.String host, int port)
		{
			// This follows the same rule as active mode: connect plain first, and secure only when
			// data channels are marked secured.
			SslContext sslPolicy = (SslContext) this.sslPolicy.Clone();
			sslPolicy.Protocol = EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol.None;
			
			BaseSocket aSocket = new SslBaseSocket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp, sslPolicy
		    , logTag);

		    InitConnectingSocket(host, port, aSocket);
			
			return new PassiveSslDataSocket((this.IsDataChannelSecured()) ? this.sslPolicy.Protocol : SecureProtocol.None, null, aSocket, this.compatibilityFlags);
		}		
	
		/// <returns> True if this control connection is secured (via AUTH) or uses implicit SSL. False otherwise.
		/// </returns>
		public  bool IsHandshakeComplete()
		{
			return isSecureConnection;
		}
		/// <param name="value">True if this control connection is secured (via AUTH) or uses implicit SSL.
		/// </param>
		public  void  SetHandshakeComplete(bool value)
		{
			isSecureConnection = value;
		}
	
		/// <returns> True if the data channels are to be secured (Protection Level "PROT P").
		/// </returns>
		public  bool IsDataChannelSecured()
		{
			return this.dataChannelsSecured;
		}
		/// <param name="value">True if the data channels are to be secured.
		/// </param>
		public  void  SetDataChannelSecured(bool value)
		{
			this.dataChannelsSecured = value;
		}

		private SslBaseSocket SecureControlSock
		{
			get
			{
				return (SslBaseSocket) this.controlSock;
			}
		}
		
		public SSLFTPCertificate GetServerCertificate()
		{
			// The certificate is read from the live secure socket, so this is only meaningful
			// after a handshake.
			return new SSLFTPCertificate(SecureControlSock.SecureSocket.RemoteCertificate);
		}
	}
}
