/*
 * Wraps a passive-mode FTP data connection whose socket carries SSL/TLS, running the handshake
 * lazily and handling SSL closure on shutdown. The constructor turns the compatibility flags into
 * two switches that govern Close. GetDataStream performs the handshake on its first call, before
 * handing out the socket's stream. Available and Close both go through the underlying
 * SslBaseSocket's secure socket.
 */
using System;
using System.Net.Sockets;
using System.IO;

using EnterpriseDT.Util.Debug;

using EnterpriseDT.Net;
using EnterpriseDT.Net.Ftp;

using EnterpriseDT.Mentalis.Security.Ssl;

namespace SslFtpPassive
{
	internal class PassiveSslDataSocket : DataSocketBase {
		
		private Logger logger;
		private SecureProtocol secureProtocol;
		private SecureFTPCompatibilityFlags compatFlags;
		private bool useSSLClosure;
		private bool waitForSSLClosure;
		private bool handshakeCompleted;
		
		internal PassiveSslDataSocket(
			SecureProtocol secureProtocol, 
			ProxyConfiguration proxyConfiguration,
			BaseSocket socket,
			SecureFTPCompatibilityFlags compatFlags
		) : base(proxyConfiguration, socket) {
			
			this.logger = Logger.GetLogger("SSLFTPPassiveDataSocket");
			this.secureProtocol = secureProtocol;
			this.compatFlags = compatFlags;

			// The closure exchange is on unless the SSLDisableDataClosure bit is set; waiting for
			// it to finish is likewise on unless SSLDisableDataWaitOnClose is set.
			this.useSSLClosure = ((compatFlags & 
				SecureFTPCompatibilityFlags.SSLDisableDataClosure) == 0);
			
			this.waitForSSLClosure = ((compatFlags & 
				SecureFTPCompatibilityFlags.SSLDisableDataWaitOnClose) == 0);

			this.handshakeCompleted = false;
			
			if (logger.DebugEnabled) {
				logger.Debug(
					"Created passive data-socket: Protocol={0}, CompatibilityFlags={1}, UseSSLClosure={2}, WaitOnClose={3}",
					secureProtocol, compatFlags, useSSLClosure, waitForSSLClosure
				);
			}
		}
		
		private SslCertificateSource SecureSocket {
			get {
				// Assumes the socket given to the constructor is an SslBaseSocket; any other
				// BaseSocket makes this cast throw InvalidCastException.
				return ((SslBaseSocket)this.socket).SecureSocket;
			}
		}
	
		internal override Stream GetDataStream() {				
			// With SecureProtocol.None no handshake happens and the plain stream is returned;
			// otherwise the flag makes the handshake run only on the first call.
			if (secureProtocol != SecureProtocol.None && !handshakeCompleted) {
				logger.Debug("Beginning "+secureProtocol+" handshake on passive data-channel");
				
				this.SecureSocket.Handshake(secureProtocol);
				// Set only after Handshake returns, so if it throws, the next call tries again.
				this.handshakeCompleted = true;
				logger.Debug("Handshake complete");
			}
			
			return this.socket.GetStream();
		}
		internal override bool Poll(int microSeconds, SelectMode mode) {
			return true;				
		}


		internal override int Available {
			get {	
				return this.SecureSocket.Available;
			}
		}
		
		internal override void Close() {
			
			if (this.SecureSocket.Connected) {				
				logger.Debug("Closing passive data-channel.");	
								
				if (this.useSSLClosure) {
									
					logger.Debug("Beginning SSL closure exchange on passive data-channel.");
										
					IAsyncResult closeResult = this.SecureSocket.BeginClose(null, null);
					
					// Without waiting, the exchange may still be in progress when Connected is
					// checked below.
					if (this.waitForSSLClosure) {
						this.SecureSocket.EndClose(closeResult);					
						logger.Debug("SSL closure exchange");						
					} else {
						logger.Debug("Not waiting for completion of SSL closure exchange.");	
					}
				}
												
				// Covers the cases where closure was skipped, not awaited, or left the socket
				// connected.
				if (this.SecureSocket.Connected) {
					logger.Debug("Closing passive data-channel explicitly");
					this.SecureSocket.Close();						
				}
				
				logger.Debug("Passive data-channel closed");				
				
			} else {
				logger.Debug("Attempt to close unconnected passive data-channel.");	
			}
		}
	}
}
