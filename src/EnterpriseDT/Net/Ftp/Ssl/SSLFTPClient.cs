using System;
using System.Linq;
using System.Net.Sockets;

using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net;
using EnterpriseDT.Util.Socks;
using EnterpriseDT.Mentalis.Security.Ssl;
using EnterpriseDT.Mentalis.Security.Certificates;
using SslControl;
using Net.Callbacks.Certificates;

namespace EnterpriseDT.Net.Ftp.Ssl
{
	/// <summary> 
	/// Implements the client side FTPS protocol as defined by RFC-2228 (FTP SECURITY EXTENSIONS), 
	/// RFC-3659 (FILE TRANSFER PROTOCOL (FTP) EXTENSIONS, MLST and MLSD), IETF-draft-ietf-ftpext-mlst-13.txt 
	/// (Extensions to FTP) and IETF-draft-murray-auth-ftp-ssl-14.txt (SECURITY EXTENSIONS FOR THE FILE TRANSFER PROTOCOL).
	/// </summary>
	public class SSLFTPClient : ExFTPClient
	{
		private static char CHAR_CLEAR_PROT	= 'C';
		private static char CHAR_PRIVATE_PROT = 'P';
		
		private static String PROT_TLS = "TLS";
        private static String PROT_SSL = "SSL";
		
		private Logger logger  = null;
		
		private bool isImplicitFTPS = false;
		private bool useSessionResumption = true;
        private bool allowExtendedMasterSecretNegotiation = true;
        private bool allowClientHelloExtensions = true;
		private SecureFTPCompatibilityFlags serverCompatibilityFlags = SecureFTPCompatibilityFlags.Standard;
		
        private SslContext sslPolicy;
		
        private SSLFTPCertificate clientCertificate = null;
        private SSLFTPCertificate serverValidationCertificate = null;

        private String protocol = SSLFTPClient.PROT_TLS;

        private SSLFTPSSLVersion minSSLVersion = SSLFTPSSLVersion.DETECT;
        private SSLFTPSSLVersion maxSSLVersion = SSLFTPSSLVersion.DETECT;

		/// <summary> 
		/// Creates a new SSLFTPClient instance which is not connected to any host. </summary>
		public SSLFTPClient()
		{
			this.logger	 = Logger.GetLogger("SSLFTPClient");
			
	
			// Set the security policy
			this.sslPolicy = new SslContext(EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol.None);
			sslPolicy.ConnectionEnd = EnterpriseDT.Mentalis.Security.Ssl.ConnectionEnd.Client;			
			sslPolicy.CommonName = null;
			sslPolicy.AllowChainValidation = true;
			sslPolicy.AllowedAlgorithms =				
				EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.RSA_AES_128_SHA 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.RSA_AES_256_SHA 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.RSA_AES_128_SHA256 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.RSA_AES_256_SHA256 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.ECDHE_RSA_3DES_SHA 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.DHE_RSA_AES_128_SHA 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.DHE_RSA_AES_256_SHA 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.DHE_RSA_AES_128_SHA256 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.DHE_RSA_AES_256_SHA256 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.ECDHE_RSA_AES_128_SHA 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.ECDHE_RSA_AES_256_SHA 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.RSA_AES_128_GCM_SHA256 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.RSA_AES_256_GCM_SHA384 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.DHE_RSA_AES_128_GCM_SHA256 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.DHE_RSA_AES_256_GCM_SHA384 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.ECDHE_RSA_AES_128_GCM_SHA256 
				| EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.ECDHE_RSA_AES_256_GCM_SHA384;
			sslPolicy.ValidateCertificate += new ServerValidationCallback(HandleValidateCertificate);

		}
		
		
		 /// <summary> 
		 /// Passes the server certificate chain to the ValidatingServer listeners and
		 /// reports their decision back to the validation responder.
		 /// </summary>
		private void HandleValidateCertificate(SslCertificateSource source, NativeCertificate certificate, CertificateChain chain, ValidationResponder responder, CertificateStatus status)
		{
		    // With no listener the responder is left untouched, and the library's own verification
		    // result stands.
		    if (ValidatingServer != null)
		    {
    		    ServerValidationEventArgs args = new ServerValidationEventArgs();
    	        // This cast assumes the two status enums share the same numeric values.
    	        args.SSLValidationStatus = (SSLFTPValidationStatus) status;
    	        args.SSLServerCertificateChain = new SSLFTPCertificate[chain.ToArray().Length];
    	        
    	        for (int i = 0; i < chain.ToArray().Length; i++)
    	        {
                    args.SSLServerCertificateChain[i] = new SSLFTPCertificate(chain.ToArray()[i]);
    	        }
	            
	            ValidatingServer(this, args);
	            
	            // The listeners' IsValid decision replaces the library's verdict for this chain.
	            responder.Valid = args.IsValid;
		    }
		}

		public event ServerValidationHandler ValidatingServer;

		/// <summary>
		/// The remote host to connect to. If no server common name has been set yet,
		/// the host name is used as the expected common name.
		/// </summary>
		public override string RemoteHost
		{
			get
			{
				return base.RemoteHost;
			}
			set
			{
				// Only the first host assigned seeds the common name. After RemoteHost =
				// "a.example" and then "b.example", the expected name stays "a.example" unless
				// ServerCommonName is set explicitly.
				if (this.sslPolicy.CommonName == null)
				{
					this.sslPolicy.CommonName = value;
				}
				base.RemoteHost = value;
			}
		}
		
		/// <summary>  Connects to the remote host, securing the control connection
		/// immediately when implicit FTPS is used.
		/// </summary>
		public override void Connect()
		{
			CheckConnectionProperties(false);
			
			if (this.RemoteHost == null)
			{
				throw new SSLFTPException("RemoteHost not set.", null, null);
			}
			
			if (controlPort < 0)
			{
				// A negative port means none was chosen. Implicit FTPS then uses 990 and explicit
				// uses 21.
				controlPort = isImplicitFTPS ? 990 : FTPClient.CONTROL_PORT;
			}
			
			if (this.logger.DebugEnabled)
			{
				this.logger.Debug("Connecting to "+RemoteHost+":"+ControlPort);
			}
			
			if (isImplicitFTPS)
			{
				// Implicit FTPS performs the handshake as soon as the socket connects, so the
				// protocol mask has to be set before the control socket is created.
				SetSSLProtocol(this.sslPolicy, MinSSLVersion, MaxSSLVersion);
			}
			else
			{
				// An explicit connection must begin in plain text. The protocol mask is only
				// filled in later by Auth, just before the handshake.
				this.sslPolicy.Protocol = EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol.None;
			}
			
			control = new SslControlSocket(this.isImplicitFTPS, socks, this.ProxySettings, sslPolicy, RemoteHost, ControlPort, defaultTimeout, serverCompatibilityFlags, ControlEncoding, this.logTag);
			((SslControlSocket) control).ForceConnectModeExtensions = ForceConnectModeExtensions;
			Initialise();
		}

        /// <summary> 
        /// Logs the user off the remote system by issuing the QUIT command.
        /// </summary>
        public override void Quit()
        {
            try
            {
                base.Quit();
            }
            finally
            {
                // This runs even when QUIT fails, so the shared policy never carries a negotiated
                // protocol into the next explicit connection.
                this.sslPolicy.Protocol = EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol.None;
            }
        }
		
		/// <summary>  Secures the data channels of an implicit FTPS connection by sending
		/// PBSZ 0 followed by PROT P.
		/// 
		/// Throws an SSLFTPException if the SSLFTPClient is using explicit security, where the
		/// appropriate call is one of the other Auth overloads.
		/// </summary>
		public void  Auth()
		{
			CheckConnectionProperties(true);
			
			if (!isImplicitFTPS)
			{
				throw new SSLFTPException("This version of Auth() can be used with implicit FTPS only.", null, null);
			}
			
			Pbsz(0);
			Prot(SSLFTPDataProtectionType.Private);
		}
		
		public void Auth(SSLFTPSSLVersion sslVersion)
		{
		    Auth(sslVersion, true);
		}
		
		public void Auth(SSLFTPSSLVersion sslVersion, bool secureDataChannels)
		{
		    Auth(sslVersion, maxSSLVersion, secureDataChannels);
		}
		
		public void Auth(SSLFTPSSLVersion minSsl, SSLFTPSSLVersion maxSsl, bool secureDataChannels)
		{
			// The implicit check runs before CheckConnectionProperties, so misuse is reported
			// regardless of connection state.
			if (isImplicitFTPS)
			{
				throw new SSLFTPException("This version of Auth() can be used with explicit FTPS only.", null, null);
			}
			
			CheckConnectionProperties(true);
			
		    SetSSLProtocol(this.sslPolicy, minSsl, maxSsl);
		    
			FTPReply reply = control.SendCommand("AUTH " + this.protocol);
			
		    try
	        {
	            lastValidReply = control.ValidateReply(reply, "234", "334", "200");
			}
			catch (FTPException te)
			{
			    // If AUTH TLS is rejected, AUTH SSL is tried once. The protocol field keeps "SSL"
			    // for later Auth calls on this instance. A second rejection propagates out of this
			    // method.
			    this.logger.Debug("AUTH " + this.protocol + " failed. Trying SSL ("+te.Message+")");
				this.protocol = SSLFTPClient.PROT_SSL;
			    reply = control.SendCommand("AUTH " + this.protocol);
			    lastValidReply = control.ValidateReply(reply, "234", "334", "200");
			}		    
		    
		    ((SslControlSocket) control).StartHandshake();
		    
			// Configure the encryption state of the directory-listing and upload/download sockets.
			if (secureDataChannels)
			{
				// PBSZ must come before PROT. Both require a completed handshake, so they can only
				// be sent after StartHandshake.
				Pbsz(0);
				Prot(SSLFTPDataProtectionType.Private);
			}
		}

        private void SetSSLProtocol(SslContext sslPolicy, SSLFTPSSLVersion minSslVersion, SSLFTPSSLVersion maxSslVersion)
        {
            this.logger.Debug("SetSSLProtocol: min="+minSslVersion+", max="+maxSslVersion);
		    if (minSslVersion == SSLFTPSSLVersion.DETECT)
		    {
		        // A DETECT minimum becomes TLS1 when the maximum's numeric value is at least 1.
		        // Otherwise it takes the maximum's value, so a low maximum is never exceeded by
		        // the derived minimum.
		        minSslVersion = ((int) maxSslVersion >= 1) ? SSLFTPSSLVersion.TLS1 : maxSslVersion;
		    }
		    
		    if (maxSslVersion == SSLFTPSSLVersion.DETECT)
		    {
		        // A DETECT maximum means the highest version this method maps, TLS12.
		        maxSslVersion = SSLFTPSSLVersion.TLS12;
		    }  
		    
		    // This check runs after both DETECT values are resolved, so it compares concrete
		    // versions only.
		    if (minSslVersion > maxSslVersion) 
		    {
		        throw new SSLFTPException(String.Format("Minimum SSL version {0} cannot be greater than maximum version {1}.", minSslVersion, maxSslVersion), null, null);
		    }
		    
		    SecureProtocol secureProtocol = SecureProtocol.None;
		    
		    Array versions = Enum.GetValues(typeof(SSLFTPSSLVersion));
		    
		    // This relies on Enum.GetValues returning members in ascending numeric order. The
		    // continue and break then bound the loop to the range min..max, and every version in
		    // that range is OR-ed into one protocol mask.
		    foreach (SSLFTPSSLVersion i in versions)
		    {
		        if (i < minSslVersion) continue;
		        if (i > maxSslVersion) break;
		        
		        if (i != SSLFTPSSLVersion.DETECT && i >= minSslVersion && i <= maxSslVersion)
		        {
		    	    switch (i)
		    	    {
		            case SSLFTPSSLVersion.SSL3:
		                secureProtocol |= SecureProtocol.Ssl3;
		                break;
		            case SSLFTPSSLVersion.TLS1:
		                secureProtocol |= SecureProtocol.Tls1;
		                break;
		    		case SSLFTPSSLVersion.TLS11:
		    		    secureProtocol |= SecureProtocol.Tls11;
		    		    break;
		    		case SSLFTPSSLVersion.TLS12:
		    		    secureProtocol |= SecureProtocol.Tls12;
		                break;
		            // Any member in range that has no case here aborts the whole negotiation
		            // instead of being silently dropped from the mask.
		            default:
    	                throw new SSLFTPException(String.Format("Unrecognized SSL version, {0}.", i), null, null);
		    	    }
		        }
		    }

            this.logger.Debug("SetSSLProtocol={0}", secureProtocol);
		    sslPolicy.Protocol = secureProtocol;
        }
		
		/// <summary> Clears the control connection back to a plain text connection.
		/// 
		/// Calling this method is disallowed if the SSLFTPClient is using an implicit SSL connection
		/// and will throw an exception. 
		/// 
		/// </summary>
		/// <throws>  FTPException If the secure connection was not already configured. </throws>
		public void  ClearControlChannel()
		{
			CheckConnectionProperties(true);
			
			// CCC is only meaningful on an already secured control channel, so the handshake state
			// is checked first.
			if (!((SslControlSocket) control).IsHandshakeComplete())
			{
				throw new FTPException("Must issue \"AUTH\" command before issuing \"CCC\" command.");
			}
			
			if (isImplicitFTPS)
			{
				throw new SSLFTPException("The \"CCC\" command can be used with explicit FTPS only.", null, null);
			}
			
			((SslControlSocket) control).SetShutdownWait();
			
			// The secure layer is disconnected before CCC is sent, and the session is cleared only
			// after the reply validates.
			FTPReply reply = base.control.SendCommand("CCC");

		    String[] requiredCodes = new String[]{"234", "200"};
			lastValidReply	= control.ValidateReply(reply, requiredCodes);
			
			((SslControlSocket) control).ClearSecureSession();
		}
		
		/// <summary> Configures the protection level of the data channels (RFC-2228)
		/// by sending the PROT command.
		/// </summary>
		/// <param name="protectionType">Clear for a "clear" data channel, or Private for a "private" data channel 
		/// </param>
		public void  Prot(SSLFTPDataProtectionType protectionType)
		{
			CheckConnectionProperties(true);
			
			if (!((SslControlSocket) control).IsHandshakeComplete())
			{
				throw new FTPException("Must issue \"AUTH\" command or use implicit SSL before issuing \"PBSZ\" command.");
			}
			
			// Only Private maps to 'P'. Every other protection type sends 'C'.
			char protChar = (protectionType == SSLFTPDataProtectionType.Private) ? CHAR_PRIVATE_PROT : CHAR_CLEAR_PROT; 
			FTPReply reply = control.SendCommand("PROT " + protChar);
			lastValidReply	= control.ValidateReply(reply, "200");
			
			((SslControlSocket) control).SetDataChannelSecured(protectionType == SSLFTPDataProtectionType.Private);
		}

		/// <summary> Sends the PBSZ (Protection Buffer Size) command.
		///	
		/// Generally called before the PROT command as in:
		/// 
		/// AUTH TLS         (negotiate secure sockets)
		/// PBSZ 0           (0 is the only valid value for TLS/SSL connections)
		/// PROT P           (private data channels)
		/// </summary>
		/// <throws>  FTPException If a buffer size other than 0 was specified. </throws>
		public void  Pbsz(int bufferSize)
		{
			CheckConnectionProperties(true);
			
			if (!((SslControlSocket) control).IsHandshakeComplete())
			{
				throw new FTPException("Must issue \"AUTH\" command or use implicit SSL before issuing \"PBSZ\" command.");
			}
			
			// Only 0 is sent to the server. Any other size throws without sending a command.
			if (bufferSize == 0)
			{
				FTPReply reply = base.control.SendCommand("PBSZ " + bufferSize);
				lastValidReply = control.ValidateReply(reply, "200", "235");
			}
			else
			{
				throw new FTPException("The buffer-size defined by the PBSZ command must be 0.");
			}
		}
		
		/// <summary> Declares the in-use server compatibility flags.
		/// 
		/// The server compatibility flags force non-standard DataSocket behaviour
		/// to allow conversation with older implementations of various SSL FTP server
		/// specifications or server bugs. </summary>
		public SecureFTPCompatibilityFlags ServerCompatibility
        {
			set
			{
				CheckConnectionProperties(false);
				this.serverCompatibilityFlags = value;
			}
			get
			{
				return this.serverCompatibilityFlags;
			}			
		}

		/// <summary>
		/// If the server requires mutual-authentication, the client can send it's credientials to the
		/// server using this property.
		/// </summary>
		public SSLFTPCertificate ClientCertificate
		{
			get
			{
                return this.clientCertificate;
			}
		    set
		    {
				CheckConnectionProperties(false);
		        this.clientCertificate = value;
		        
		        // Assigning null removes the client certificate from the policy as well as from
		        // the field.
		        this.sslPolicy.Certificate = (value != null) ? value.GetNativeCertificate() : null;
		    }
		}
		
		/// <summary>
		/// Specifies the X509 server certificate to validate the server certificates with.  This is required
		/// in order to properly validate a self-signed server certificate.
		/// </summary>		
		public SSLFTPCertificate ServerValidationCertificate
		{
			get
			{
                return this.serverValidationCertificate;
			}
		    set
		    {
				CheckConnectionProperties(false);
		        this.serverValidationCertificate = value;
		        
		        // A null value clears the certificate used to validate the server.
		        this.sslPolicy.ServerCertificate = (value != null) ? value.GetNativeCertificate() : null;
		    }
		}
		
        /// <summary> Returns the server certificate of the server after the control
        /// connection has been secured.
        /// </summary>
        public SSLFTPCertificate ServerCertificate
        {
            get
            {
                CheckConnectionProperties(true);

                if (!((SslControlSocket)control).IsHandshakeComplete())
                {
                    throw new FTPException("Must issue \"AUTH\" command or use implicit SSL before the server certificate may be accessed.");
                }

                return ((SslControlSocket) control).GetServerCertificate();
            }
        }

		/// <summary>
		/// Indicates if the control connection has been secured via AUTH TLS or AUTH SSL (or if
		/// we are using an implicit ftps connection).
		/// </summary>
		public bool IsControlChannelSecure
		{
			get
			{
				// Both conditions must hold: connected, and the handshake flag set.
				return ((base.IsConnected && ((SslControlSocket) control).IsHandshakeComplete()));
			}
		}
	
		/// <summary>
		/// Indicates whether the connection uses implicit or explicit SSL (whether you should
		/// send the FTPClient "AUTH" command or rely on the server to initiate with a secure connection).
		/// </summary>
		public bool IsImplicitFTPS
		{
			get
			{
				return isImplicitFTPS;
			}
			set
			{
				CheckConnectionProperties(false);
				this.isImplicitFTPS = value;
			}
		}

        /// <summary>
        /// The client by default will attempt to resume SSL sessions. Session resumption provides 
        /// an abbreviated handshake for secure communication. If the server does not support session 
        /// resumption, then a full handshake is performed in its place.
        /// </summary>
        public bool UseSessionResumption
        {
            get
            {
                return useSessionResumption;
            }
            set
            {
                CheckConnectionProperties(false);

                this.useSessionResumption = value;
                // Resumption is controlled by clearing or setting the disable bit. Other
                // SecurityFlags bits are left unchanged.
                if (value)
                {
                    this.sslPolicy.SecurityFlags &= ~SecurityFlags.DisableSessionResumption;
                }
                else
                {
                    this.sslPolicy.SecurityFlags |= SecurityFlags.DisableSessionResumption;
                }
            }
        }

        /// <summary>
        /// Specifies that the client is required to successfully negotiate and complete
        /// the "Extended Master Secret" extension in order to to resume a session with
        /// the server. This is a RFC 7627 extension and prevents man-in-the-middle
        /// attacks from successfully impersonating sessions.
        /// </summary>
        public bool SessionResumptionRequiresExtendedMasterSecret
        {
            get
            {
                return allowExtendedMasterSecretNegotiation;
            }
            set
            {
                CheckConnectionProperties(false);

                this.allowExtendedMasterSecretNegotiation = value;
                // The disable bit is set when this property is false, and cleared when it is true.
                if (value)
                {
                    this.sslPolicy.SecurityFlags &= ~SecurityFlags.DisableExtendedMasterSecretSessionResumption;
                }
                else
                {
                    this.sslPolicy.SecurityFlags |= SecurityFlags.DisableExtendedMasterSecretSessionResumption;
                }
            }
        }

        /// <summary>
        /// The client allows TLS extensions to be used during the SSL handshake with the server.
        /// 
        /// This extension is required in order to negotiate the "Extended Master Secret" extension
        /// to TLS and a session can only be resumed when extensions are enabled in the client hello.
        /// </summary>
        public bool UseClientHelloExtension
        {
            get
            {
                return allowClientHelloExtensions;
            }
            set
            {
                CheckConnectionProperties(false);

                this.allowClientHelloExtensions = value;
                // Turning hello extensions off also rules out extended master secret negotiation,
                // which depends on them.
                if (value)
                {
                    this.sslPolicy.SecurityFlags &= ~SecurityFlags.DisableClientHelloExtension;
                }
                else
                {
                    this.sslPolicy.SecurityFlags |= SecurityFlags.DisableClientHelloExtension;
                }
            }
        }

        /// <summary>
        /// Specifies how to verify the server certificate.  To use a callback, register an
        /// event to ValidatingServer.
        /// </summary>
        public SecureFTPServerValidationType ServerValidation
        {
            get
            {
				switch (this.sslPolicy.Verification)
				{
				case  EnterpriseDT.Mentalis.Security.Ssl.CredentialVerification.None: 
					return SecureFTPServerValidationType.None;
				case EnterpriseDT.Mentalis.Security.Ssl.CredentialVerification.Manual: 
					return SecureFTPServerValidationType.Callback;
				case EnterpriseDT.Mentalis.Security.Ssl.CredentialVerification.AutoWithoutCName: 
					return SecureFTPServerValidationType.AutomaticNoNameCheck;
				case EnterpriseDT.Mentalis.Security.Ssl.CredentialVerification.Auto: 
					return SecureFTPServerValidationType.Automatic;
				// Any Verification value not listed reads back as None.
				default:
					return SecureFTPServerValidationType.None;					
				}
            }
            set
            {
				switch (value)
				{
				case SecureFTPServerValidationType.None: 
					this.sslPolicy.Verification = EnterpriseDT.Mentalis.Security.Ssl.CredentialVerification.None; 
					break;
				case SecureFTPServerValidationType.Callback: 
					this.sslPolicy.Verification = EnterpriseDT.Mentalis.Security.Ssl.CredentialVerification.Manual; 
					break;
				case SecureFTPServerValidationType.AutomaticNoNameCheck: 
					this.sslPolicy.Verification = EnterpriseDT.Mentalis.Security.Ssl.CredentialVerification.AutoWithoutCName; 
					break;
				case SecureFTPServerValidationType.Automatic: 
					this.sslPolicy.Verification = EnterpriseDT.Mentalis.Security.Ssl.CredentialVerification.Auto; 
					break;
				// An unlisted validation type disables verification.
				default:
					this.sslPolicy.Verification = EnterpriseDT.Mentalis.Security.Ssl.CredentialVerification.None; 
					break;
				}
            }
        }

        public SSLFTPCipherSuite CipherSuites
        {
            get
            {
                return (SSLFTPCipherSuite) this.sslPolicy.AllowedAlgorithms;
            }
            set
            {
                // Cipher suites can change before connecting or while the channel is still plain.
                // They are refused only once a handshake has completed.
                if (this.SecureControlConnection != null && this.SecureControlConnection.IsHandshakeComplete())
                {
                    throw new FTPException("The allowed cipher-suite(s) cannot be changed after a secure connection has been established.");
                }
                
                // This cast assumes SSLFTPCipherSuite uses the same bit values as SslAlgorithms.
                this.sslPolicy.AllowedAlgorithms = (SslAlgorithms) value;
            }
        }
		
		/// <summary> The minimum SSL version to negotiate; replaced by MinSSLVersion.
		/// </summary>
        [Obsolete("Use MinSSLVersion")]
		public SSLFTPSSLVersion SSLVersion
		{
			// This setter writes the same field as MinSSLVersion.
			set
			{
				this.minSSLVersion = value;
			}
			get
			{
				return this.minSSLVersion;
			}
		}
         
        public SSLFTPSSLVersion MinSSLVersion 
        {
            // Version limits are applied when Connect or Auth runs, not when they are assigned.
            set
            {
                this.minSSLVersion = value;
            }
            get
            {
                return this.minSSLVersion;
            }
        }
        
        public SSLFTPSSLVersion MaxSSLVersion 
        {
            set
            {
                this.maxSSLVersion = value;
            }
            get
            {
                return this.maxSSLVersion;
            }
        }
		
		/// <summary>
		/// Gets or sets the common name expected in the server's certificate.  
		/// </summary>
		/// <remarks>
		/// If this property is null when the RemoteHost property is set, the
		/// remote host name is used as the expected common name.
		/// </remarks>
		public String ServerCommonName 
		{
			// Setting a value here before RemoteHost stops the host name from replacing it.
			set
			{
				this.sslPolicy.CommonName = value;
			}
			get
			{
				return this.sslPolicy.CommonName;
			}
		}		
  
	    /// <summary>
	    /// Returns the list of root certificates trusted by the local system.
	    /// </summary>
	    public SSLFTPCertificate[] RootCertificates
	    {
	        get
	        {
	            // The system ROOT store is read fresh on every get, so each call returns new
	            // wrappers.
	            CertificateStore store = new CertificateStore("ROOT");
	            NativeCertificate[] roots = store.Certificates;
	            
	            SSLFTPCertificate[] list = new SSLFTPCertificate[roots.Length];
	            for (int i = 0; i < list.Length; i++)
	            {
	                list[i] = new SSLFTPCertificate(roots[i]);
	            }
	            
	            return list;
	        }
	    }

		private SslControlSocket SecureControlConnection
		{
			get
			{
				return (SslControlSocket) control;
			}
		}
	}
}
