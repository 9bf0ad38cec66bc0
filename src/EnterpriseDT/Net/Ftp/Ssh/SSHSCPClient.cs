/*
 * Implements a single-file SCP client over an SSH connection behind the general file-transfer
 * client interface, and answers every operation SCP cannot express (listings, deletes, renames,
 * resume, batch transfers) with NotSupportedException. Most configuration properties write
 * straight into an SshAuthConfig and are locked by CheckConnection(false) once a connection
 * exists. Connect validates those settings and opens a TCP socket, directly or through a proxy. It
 * then runs the SSH handshake, during which ValidateHostKey decides whether the server key is
 * accepted. Get and Put each open a fresh SCP channel that runs a remote scp command on a path
 * built from the client-side working directory, then stream data in TransferBufferSize chunks with
 * throttling, cancellation and progress events. Quit or QuitImmediately clear Connection, after
 * which IsConnected is false again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.ComponentModel;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Socks;
using EnterpriseDT.Util;
using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ssh;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using EnterpriseDT.Net.Ssh.Routrek.PKI;
using Ssh.Receivers;
using SshChannels;
using ScpChannels;
using ScpReceiving;
using EnterpriseDT.Net.Ssh.Routrek.SSHCV2;
using SshTransport;
using Net.Callbacks.Filters;

namespace EnterpriseDT.Net.Ftp.Ssh 
{

	/// <summary>
	/// Client for transferring files to and from a server using SCP
	/// over an SSH connection.
	/// </summary>
	public class SSHSCPClient : IExFileTransferClient {

		/// <summary> 
		/// Default interval in bytes between transfer notifications
		/// </summary>
		protected const int DEFAULT_MONITOR_INTERVAL = 4096;

		/// <summary> 
		/// Default timeout (milliseconds) 
		/// </summary>
		protected const int DEFAULT_TIMEOUT = 120000; // 2 mins

		/// <summary>
		/// Default transfer buffer size.
		/// </summary>
		protected const int DEFAULT_BUFFER_SIZE = 32700;

		/// <summary> Debug logger for this class </summary>
		private static Logger log = Logger.GetLogger("SSHSCPClient");

		/// <summary> 
		/// Tag used to identify each log message. 
		/// Can be changed accessing the LoggerTag property 
		/// </summary>
		protected ILogTag logTag = new LogTag("SSHSCPClient");

		/// <summary>
		/// Flags to alter the client behaviour for specific servers
		/// </summary>
		protected SecureFTPCompatibilityFlags compatFlags;

		/// <summary> 
		/// The SSH connection 
		/// </summary>
		internal ChannelOpenArgs Connection;

		/// <summary> 
		/// Connection parameters 
		/// </summary>
		internal SshAuthConfig AuthConfig;

		/// <summary> 
		/// Holders of the KBI prompts 
		/// </summary>
		internal SshConnectionReceiver PromptSet;

		/// <summary>
		/// Prompts to use in keyboard-interactive authentication.
		/// </summary>
		protected SSHAuthPrompt[] prompts;

		/// <summary> 
		/// Time in milliseconds to use for blocking operations (0 = wait forever). 
		/// Default is 120000 (2 minutes) 
		/// </summary>
		protected int timeout = DEFAULT_TIMEOUT;

		/// <summary>
		/// Size in bytes of the TCP socket buffers (-1 for the default).
		/// </summary>
		protected int tcpBufferSize = -1;

		/// <summary>
		/// Shared starting value for controlPort; 22 is the standard SSH port. Both the field
		/// initializer and the constructor read it, so changing it affects only instances created
		/// afterwards.
		/// </summary>
		internal static int DefaultPort = 22;
	
		/// <summary> 
		/// Secure connection listen port on the server 
		/// </summary>
		protected int controlPort = DefaultPort;

		/// <summary> Hostname of remote host </summary>
		protected string remoteHost;

		/// <summary> IP address of remote host on which to connect </summary>
		protected string remoteIPAddress;

		/// <summary>
		/// Current remote working directory
		/// </summary>
		protected string cwd = "";

		/// <summary> If true, then any transfers will be cancelled </summary>
		protected bool cancelTransfer = false;

		/// <summary> 
		/// If true, the the next transfer will be a resume transfer 
		/// </summary>
		protected bool resume = false;

		/// <summary> 
		/// If true, a failed file is deleted when transfer fails 
		/// </summary>
		protected bool deleteOnFailure = true;

		/// <summary>  
		/// The interval in bytes at which BytesTransferred is triggered
		/// </summary>
		protected long monitorInterval = DEFAULT_MONITOR_INTERVAL;

		/// <summary>
		/// Controls if BytesTransferred is triggered during directory lisgings
		/// </summary>
		protected bool transferNotifyListings = true;

		/// <summary>
		/// The current type of the transfer (ASCII, Binary etc.)
		/// </summary>
		protected FTPTransferType transferType = FTPTransferType.BINARY;

		/// <summary>
		/// Algorithms to use for data compression.
		/// </summary>
		protected EnterpriseDT.Net.Ssh.SSHCompressionAlgorithm compressionAlg = EnterpriseDT.Net.Ssh.SSHCompressionAlgorithm.All;

		/// <summary>
		/// Transfer buffer size
		/// </summary>
		protected int transferBufferSize = DEFAULT_BUFFER_SIZE;

		/// <summary>
		/// Server verification type to carry out
		/// </summary>
		protected SecureFTPServerValidationType serverValidation = SecureFTPServerValidationType.None;
		
		/// <summary>
		/// Manager of the list of known hosts (used in automatic verification)
		/// </summary>
		protected KnownHostsManager knownHostsManager = new KnownHostsManager();
	   
		/// <summary>
		/// Controls whether or not streams are automatically closed after a put 
		/// or get if they are specified as parameters
		/// </summary>
		protected bool closeStreamsAfterTransfer = true;
		
		/// <summary> 
		/// Optional firewall/socks context 
		/// </summary>
		protected internal SocksContext socks;

		/// <summary> Proxy settings </summary>
		protected internal ProxySettings _proxySettings = new ProxySettings();

		/// <summary>
		/// True if transfer mode (e.g. AUTO) to be changed to a detected one
		/// </summary>
		protected bool detectTransferMode = false;

		/// <summary>
		/// Throttles the current transfer in cases where a transfer rate has been set.
		/// </summary>
		protected BandwidthThrottler throttler = null;

		/// <summary>
		/// Only stored and returned by DataEncoding; no transfer in this class reads it, since
		/// transfers here are binary only.
		/// </summary>
		private Encoding dataEncoding;

		/// <summary>
		/// Last number of bytes transferred
		/// </summary>
		protected long lastBytesTransferred = 0;

		/// <summary>
		/// Last path of file transferred
		/// </summary>
		protected string lastFileTransferred = null;

		/// <summary>
		/// Socket used for the connection
		/// </summary>
		protected StandardSocket socket;

		/// <summary>Event fired when the server's host key is validated</summary>
		public event ServerValidationHandler ValidatingServer = null;

		/// <summary> 
		/// Event fired when a transfer starts 
		/// </summary>
		public event TransferHandler TransferStartedEx  = null;

		/// <summary> 
		/// Event fired when a transfer completes 
		/// </summary>
		public event TransferHandler TransferCompleteEx  = null;

		/// <summary> 
		/// Event fired when a transfer has been cancelled 
		/// </summary>
		public event TransferHandler TransferCancelled  = null;

		/// <summary> 
		/// Event fired when bytes are transferred 
		/// </summary>
		public event BytesTransferredHandler BytesTransferred = null;	

		/// <summary> 
		/// Event fired when an FTP message is sent
		/// </summary>
		public event FTPMessageHandler CommandSent = null;

		/// <summary> 
		/// Event fired when an FTP reply is received 
		/// </summary>
		public event FTPMessageHandler ReplyReceived = null;

		/// <summary>
		/// Called when a transfer starts
		/// </summary>
		protected virtual void OnTransferStartedEx(TransferEventArgs e)
		{
			// Raisers follow the null-check-then-invoke pattern, but Get, Put and Connect invoke
			// the events directly, so overriding these methods does not intercept those raises.
			if (TransferStartedEx != null)
				TransferStartedEx(this, e);
		}

		/// <summary>
		/// Called when a transfer has completed
		/// </summary>
		protected virtual void OnTransferCompleteEx(TransferEventArgs e)
		{
			if (TransferCompleteEx != null)
				TransferCompleteEx(this, e);
		}
		
		/// <summary>
		/// Called when a transfer has been cancelled
		/// </summary>
		protected virtual void OnTransferCancelled(TransferEventArgs e)
		{
			if (TransferCancelled != null)
				TransferCancelled(this, e);
		}

		/// <summary>
		/// Called when an amount of bytes have been transferred 
		/// </summary>
		protected virtual void OnBytesTransferred(BytesTransferredEventArgs e)
		{
			// Get and Put raise BytesTransferred themselves, paced by monitorInterval, without
			// going through this method.
			if (BytesTransferred != null) 
				BytesTransferred(this, e);
		}

		/// <summary>
		/// Called when a command is sent 
		/// </summary>
		protected virtual void OnCommandSent(FTPMessageEventArgs e)
		{
			if (CommandSent != null) 
				CommandSent(this, e);
		}
		
		/// <summary>
		/// Called when an FTP reply is received
		/// </summary>
		protected virtual void OnReplyReceived(FTPMessageEventArgs e)
		{
			if (ReplyReceived != null) 
				ReplyReceived(this, e);
		}

		/// <summary>
		/// Set to true to control whether or not a failed transfer results in the
		/// deletion of the file created.
		/// </summary>
		[Description("Controls whether or not a file is deleted when a failure occurs while it is transferred.")]
		[Category("Transfer"), DefaultValue(true)]
		public bool DeleteOnFailure {
			get {
				return deleteOnFailure;
			} set {
				// Read by Get after a failed download: the partial local file is deleted only when
				// this is true and a local path is known.
				deleteOnFailure = value;
			}
		}

		/// <summary>
		/// Set to true to control whether or not streams specified for uploads and downloads
		/// are closed after the transfer completes.
		/// </summary>
		[Description("Controls whether or not streams are closed after a transfer has completed")]
		[DefaultValue(true), Category("Transfer")]
		public bool CloseStreamsAfterTransfer {
			get {
				return closeStreamsAfterTransfer;
			} set {
				// Streams this class opens from a file path are closed regardless of this flag; it
				// only governs caller-supplied streams. Get(string) clears it temporarily so its
				// MemoryStream stays readable.
				closeStreamsAfterTransfer = value;
			}
		}

		/// <summary>
		/// Sets the timeout in milliseconds used for blocking operations on the
		/// connection.  Zero is used to specify no timeout.
		/// </summary>
		public virtual int Timeout {
			get {
				return timeout;
			} set {
				timeout = value;
				// Mirrored into AuthConfig so the SSH layer uses the same limit as the socket
				// connect and CheckTimeout. Zero disables CheckTimeout because that check also
				// requires timeout > 0.
				AuthConfig.Timeout = value;
			}
		}

		/// <summary>
		/// The size in bytes of the TCP socket buffers (-1 for the default).
		/// </summary>
		[DefaultValue(-1)]
		public virtual int TCPBufferSize {
			get {
				return this.tcpBufferSize;
			}
			set {
				this.tcpBufferSize = value;
			}
		}

		/// <summary>
		/// Set to true to specify that the client should continue asking for
		/// partial authentication until authentication is complete.
		/// </summary>
		public bool RetryAuth {
			// Kept only in AuthConfig; this class holds no copy of the flag.
			get { return AuthConfig.GetRetryAuth(); } set { AuthConfig.SetRetryAuth(value); }
		}

		/// <summary>
		/// Controls whether or not hidden files should be shown.
		/// </summary>
		public bool ShowHiddenFiles 
		{
			// Always reports false, and any set throws; no SCP operation here lists directories.
			get { return false; }
			set { throw new NotSupportedException("This operation is not currently supported."); }
		}

		/// <summary>
		/// Get the welcome message
		/// </summary>
		public string[] WelcomeMessage {
			get {
				string msg = ((ISshConnectionInfo)Connection).GetWelcomeMessage();
				if (msg == null) return null;
				// Splits only on '\n', so a CRLF-terminated banner leaves a trailing '\r' on each
				// line. A null message yields null rather than an empty array, and the cast
				// requires Connection to be set, i.e. after Connect and before Quit.
				return msg.Split(new char[] { '\n' });
			}
		}

		/// <summary>
		/// Retrieves the number of bytes transferred after a file transfer has been
		/// interrupted (by a call to CancelTransfer()).
		/// </summary>
		public long LastBytesTransferred {
			get {
				// Bytes written during the most recent Get or Put. The data loop resets it to zero
				// at its start, and it keeps the partial count when a transfer is cancelled or
				// fails.
				return lastBytesTransferred;
			}
		}

		/// <summary>
		/// Last filename used for a transfer or used to retrieve the 
		/// details of the last transfer speed.
		/// </summary>
		public string LastFileTransferred {
			get {
				return lastFileTransferred;
			}
		}

		/// <summary>
		/// Returns true if the client is currently connected to the server.
		/// </summary>
		public virtual bool IsConnected {
			get {
				// Quit and QuitImmediately null Connection, so this turns false both after a local
				// close and when the connection itself reports closed.
				return Connection != null && !Connection.IsClosed();
			}
		}

		/// <summary>
		/// Tests the connection by checking the IsConnected flag.
		/// </summary>
		/// <returns>true if the connection is currently established, false otherwise</returns>
		public virtual bool TestConnection() {
			// Only inspects local state; no message is sent to the server.
			return this.IsConnected;
		}

		/// <summary>
		/// Type of transfer to perform.
		/// </summary>
		[Category("Transfer"), DefaultValue(FTPTransferType.BINARY), Description("The type of file transfer to use, i.e. BINARY or ASCII.")]
		public virtual FTPTransferType TransferType { 
			get {
				return transferType;
			} set {
				// SCP copies bytes unchanged, so only BINARY is accepted; since the field starts
				// as BINARY it can never hold another value.
				if(value != FTPTransferType.BINARY)
					throw new NotSupportedException("ASCII transfers are not supported in SCP.");
				transferType = value;
				log.Debug("Set transfer type = " + value);
			}
		}

		/// <summary>
		/// The buffer size used for transfers.  All file transfers are read and written in chunks of
		/// this size.  The default size is 32700 bytes.
		/// </summary>
		[Category("Transfer"), Description("The size of the transfer buffer used, i.e. the size of each chunk"), DefaultValue(DEFAULT_BUFFER_SIZE)]
		public int TransferBufferSize {
			get {
				return transferBufferSize;
			} set {
				// Get and Put allocate one byte array of this size per transfer and read at most
				// that much per step, so zero or a negative size is refused here.
				if(value <= 0)
					throw new ArgumentException("TransferBufferSize must be greater than 0.");
				transferBufferSize = value;
			}
		}

		/// <summary>
		/// Controls the frequency of publishing status about the transfer in bytes.  By 
		/// default the BytesTransferred event is triggered 4096 bytes.
		/// </summary>
		[Description("The frequency of transfer notifications in bytes"), Category("Transfer"), DefaultValue(DEFAULT_MONITOR_INTERVAL)]
		public long TransferNotifyInterval {
			get {
				return this.monitorInterval;
			} set {
				// Progress fires when the bytes since the last event exceed this value (strictly
				// greater). With the default 4096 and 32700-byte chunks, an event fires after
				// every full chunk.
				if(value <= 0)
					throw new ArgumentException("TransferNotifyInterval must be greater than 0.");
				this.monitorInterval = value;
			}
		}

		/// <summary>
		/// Controls whether or not the BytesTransferred event will be triggered during
		/// directory listings.
		/// </summary>
		[Description("Controls if BytesTransferred is triggered during directory listings."), DefaultValue(true), Category("Transfer")]
		public bool TransferNotifyListings {
			get {
				return this.transferNotifyListings;
			} set {
				this.transferNotifyListings = value;
			}
		}

		/// <summary>
		/// Controls the transfer rate of the client.  The rate must be greated than
		/// 0 bytes per second or no limit will be applied.  The default value is -1
		/// which results in no transfer limit.  The rate is approximate and is not guaranteed.  
		/// Important is that this value
		/// limits the maximum transfer rate.
		/// </summary>
		[Description("Controls maximum transfer rate in bytes/sec."), DefaultValue(-1), Category("Transfer")]
		public int MaxTransferRate {
			get {
				// Reports -1 whenever no throttler exists, which is also the state after setting
				// zero or below.
				if(throttler != null)
					return throttler.Threshold;
				return -1;
			} set {
				// Zero or negative drops the throttler entirely, and the null checks in Get and
				// Put then skip throttling.
				if(value <= 0) {
					this.throttler = null;
					log.Debug("No limit now set on transfers");
					return;
				} 
				log.Debug("Setting transfer limit of {0} bytes/sec", value);
				// An existing throttler is reused and only its threshold changed; the transfer
				// loops read the field on each chunk, so a new rate applies to a running transfer.
				if(throttler == null) {
					throttler = new BandwidthThrottler(value);
				} else {
					throttler.Threshold = value;
				}
			}
		}

		/// <summary>
		/// Information of the firewall this client should use.  If this value is
		/// null (it is by default) then no socket redirection will ocurr.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never), Obsolete("Use ProxySettings")]
		public SocksContext SocksContext {
			get {
				return socks;
			} set {
				// Like the other connection settings, this may only change while disconnected;
				// CheckConnection(false) throws otherwise.
				CheckConnection(false);
				this.socks = value;
			}
		}

		/// <summary>
		/// Information of the proxy this client should use.
		/// </summary>
		public ProxySettings ProxySettings {
			get {
				return _proxySettings;
			} set {
				// Used by Connect when not null and not NoProxy, but only if the obsolete
				// SocksContext is null, since that one takes precedence.
				CheckConnection(false);
				this._proxySettings = value;
			}
		}

		/// <summary>
		/// The compatibility setting for efficient functioning with a specific SSH server.
		/// The different values for this setting may affect the way in which the client behaves. 
		/// </summary>
		public SecureFTPCompatibilityFlags ServerCompatibility {
			get {
				return this.compatFlags;
			} set {
				CheckConnection(false);
				this.compatFlags = value;
			}
		}

		/// <summary>
		/// Allows you to choose the authentication mechanism used to
		/// verify identity to the Server.  The most common choice is 
		/// <B>
		/// Password
		/// </B>
		/// , used to verify identity using the UserName/Password combination.  Other possibilities include:
		/// <UL>
		/// <LI> 
		/// <B>
		/// AuthenticationMethod.PublicKey
		/// </B>
		/// - A public/private key is used - the public key stored on the server is used to sign challenges sent from the server back to the client.  A private key, stored on the client end, is set via the
		/// ClientPrivateKeyFile property.
		/// </LI>
		/// <LI> 
		/// <B>
		/// AuthenticationMethod.PublicKeyAndPassword
		/// </B>
		/// - A public/private key is used - the public key stored on the server is used to sign challenges sent from the server back to the client.  A private key, stored on the client end, is set via the
		/// ClientPrivateKeyFile property.  In addition to the public/private key, a password is 
		/// also sent.
		/// </LI>
		/// <LI>
		/// <B>
		/// AuthenticationMethod.KeyboardInteractive
		/// </B>
		/// - A method whereby any number of authentication mechanisms can be challenged and have the responses sent back to the server for verification.  See the KBIPrompts property for how to setup this authentication approach.
		/// </LI>
		/// </UL>  For more information on the possibilities, see RFC4252
		/// </summary>
		[Category("Authentication"), Description("Current authentication type being used")]
		public EnterpriseDT.Net.Ssh.AuthenticationType AuthenticationMethod {
			// The constructor installs Password; ValidateAuthConfig checks the settings each
			// method needs when Connect runs.
			get { return AuthConfig.GetAuthentication(); }
			set { AuthConfig.SetAuthentication(value); }
		}

		/// <summary>
		/// List of prompts to use in keyboard-interactive authentication.
		/// </summary>
		[Category("Authentication"), Description("List of prompts used for keyboard interactive authentication"), DefaultValue((string)null)]
		public virtual SSHAuthPrompt[] KBIPrompts {
			get { return this.prompts; }
			// Pushed into the current PromptSet at once and also kept in prompts, because Connect
			// rebuilds PromptSet from this field.
			set { this.prompts = value; this.PromptSet.SetPrompts(value); }
		}

		/// <summary>
		/// The preferred outgoing public keys. This can be set to an array containing any of the following values,
		/// or all can be OR'd together to support all SSH public key algorithms.
		/// </summary>
		/// <list type="bullet">
		/// <item><description>
		/// <B>SSHPublicKeyAlgorithm.SSH_DSS</B> - SSH preferred key algorithm uses DSA key for verification
		///</description></item>
		///<item><description>
		///<B>SSHPublicKeyAlgorithm.SSH_RSA</B> - SSH preferred key algorithm uses RSA key for verification
		///</description></item>
		///</list>
		[Category("Authentication"), Description("Preferred algorithms to use for server authentication via public key")]
		public EnterpriseDT.Net.Ssh.SSHPublicKeyAlgorithm PreferredHostKeyAlgorithms {
			// Stored as a string in AuthConfig; the mapper converts between that string and the
			// flags enum in both directions.
			get { return PublicKeyAlgorithmMapper.FromString(AuthConfig.GetPreferredPublicKeys()); }
			set {
				CheckConnection(false);
				AuthConfig.SetPreferredPublicKeys(PublicKeyAlgorithmMapper.ToString(value));
			}
		}

		/// <summary>
		/// The preferred outgoing compression methods.
		/// </summary>
		[Description("Preferred algorithms to use for data compression"), Category("Transfer")]
		public EnterpriseDT.Net.Ssh.SSHCompressionAlgorithm PreferredCompressionAlgorithms {
			get {
				return compressionAlg;
			}
			set {
				CheckConnection(false);
				this.compressionAlg = value;
				// compressionAlg keeps the enum so the getter returns exactly what was set, while
				// AuthConfig receives the string form.
				this.AuthConfig.SetPreferredCompression(CompressionAlgorithmMapper.ToString(value));
			}

		}

		/// <summary>
		/// The preferred digest algorithms to use.
		/// </summary>
		[Description("Preferred MAC algorithms to use"), Category("Transfer")]
		public EnterpriseDT.Net.Ssh.SSHMACAlgorithm PreferredMACAlgorithms {
			get {
				// Like the cipher and key-exchange properties below, the value is held only as a
				// string in AuthConfig and re-mapped on every read.
				return MacAlgorithmMapper.FromString(AuthConfig.GetPreferredDigest());
			}
			set {
				CheckConnection(false);
				AuthConfig.SetPreferredDigest(MacAlgorithmMapper.ToString(value));
			}
		}

		/// <summary>
		/// The preferred outgoing ciphers to use.
		/// </summary>
		[Description("Preferred algorithms to use for encryption"), Category("Authentication")]
		public EnterpriseDT.Net.Ssh.SSHCipherAlgorithm PreferredCipherAlgorithms {
			get {
				return CipherAlgorithmMapper.FromString(AuthConfig.GetPreferredCipher());
			}
			set {
				CheckConnection(false);
				AuthConfig.SetPreferredCipher(CipherAlgorithmMapper.ToString(value));
			}
		}

		/// <summary>
		/// The preferred key exchange methods.
		/// </summary>
		[Description("Preferred key exchange methods to use"), Category("Authentication")]
		public EnterpriseDT.Net.Ssh.SSHKeyExchangeMethod PreferredKeyExchangeMethods {
			get {
				return KeyExchangeMethodMapper.FromString(AuthConfig.GetPreferredKeyExchange());
			}
			set {
				CheckConnection(false);
				AuthConfig.SetPreferredKeyExchange(KeyExchangeMethodMapper.ToString(value));
			}
		}

		/// <summary>
		/// Local path and filename of client private key file
		/// </summary>
		[Description("Path of the private key file used to authenticate the client"), DefaultValue((string)null), Category("Authentication")]
		public string ClientPrivateKeyFile {
			// For both public-key methods, ValidateAuthConfig requires this or
			// ClientPrivateKeyBytes to be non-null.
			get { return AuthConfig.GetPrivateKeyFile(); }
			set {
				CheckConnection(false);
				AuthConfig.SetPrivateKeyFile(value);
			}
		}

		/// <summary>
		/// Specify the contents of the private key in PEM format if not using ClientPrivateKeyFile.
		/// </summary>
		[Description("Byte array containing the private key used to authenticate the client"), DefaultValue((string)null), Category("Authentication")]
		public byte[] ClientPrivateKeyBytes {
			get {
				return AuthConfig.GetPrivateKeyData();
			}
			set
			{
				CheckConnection(false);
				AuthConfig.SetPrivateKeyData(value);
			}
		}

		/// <summary>
		/// Controls how remote servers are verified at connection time.
		/// </summary>
		[DefaultValue(SecureFTPServerValidationType.None), Category("Authentication"), Description("Controls the way in which remote servers are validated.")]
		public SecureFTPServerValidationType ServerValidation {
			get { return serverValidation; }
			set {
				CheckConnection(false);
				// ValidateHostKey reads this during the handshake, so it must be chosen before
				// Connect.
				this.serverValidation = value;
			}
		}

		/// <summary>
		/// KnownHost manager.  This can be used to specify per-instance
		/// a list of known hosts for use with automatic server
		/// verification.
		/// </summary>
		[Description("Manager of the list of known hosts used to authenticate the server"), Category("Authentication")]
		public KnownHostsManager KnownHosts { 
			get { return knownHostsManager; }
			// Unlike most settings, replacing the manager is allowed while connected;
			// ValidateHostKey only consults it during a handshake.
			set { knownHostsManager = value; }
		}
	
		/// <summary>
		/// Set Username
		/// </summary>
		[Description("User-name of account on the server."), DefaultValue((string)null), Category("Authentication")]
		public string UserName {
			// ValidateAuthConfig requires a non-null user name for the Password and
			// KeyboardInteractive methods.
			get { return AuthConfig.UserName; }
			set { AuthConfig.UserName = value; }
		}

		/// <summary>
		/// Set Password
		/// </summary>
		[Description("Password of account on the server."), DefaultValue((string)null), Category("Authentication")]
		public string Password {
			// Besides password authentication, a non-null password becomes the fallback
			// keyboard-interactive prompt when KBIPrompts is null.
			get { return AuthConfig.Password; }
			set { AuthConfig.Password = value; }
		}

		/// <summary>
		/// Passphrase to verify/decrypt client private key
		/// </summary>
		[Description("Passphrase of private key file."), DefaultValue((string)null), Category("Authentication")]
		public string ClientPrivateKeyPassphrase {
			get { return AuthConfig.Passphrase; }
			set {
				CheckConnection(false);
				// ValidateAuthConfig requires this to be non-null for both public-key methods; it
				// does not inspect the key to decide.
				AuthConfig.Passphrase = value;
			}
		}

		/// <summary>
		/// Hostname of remote host
		/// </summary>
		public string RemoteHost {
			get {
				return remoteHost;
			} set {
				CheckConnection(false);
				// Used for DNS resolution on direct connects, sent as the target through a proxy,
				// and used as a known-hosts lookup name.
				this.remoteHost = value;
			}
		}

		/// <summary> 
		/// Get/set port on remote host on which the SSH server is listening 
		/// </summary>
		public int ControlPort {
			get {
				return controlPort;
			} set {
				CheckConnection(false);
				this.controlPort = value;
			}
		}

		/// <summary> 
		/// Get/set the size of the SSH connection window 
		/// </summary>
		public int WindowSize {
			get {
				return AuthConfig.GetWindowSize();
			} set {
				CheckConnection(false);
				// Passed straight to AuthConfig; like MaxPacketSize and SendInitialWindowAdjust it
				// is writable only before Connect.
				AuthConfig.SetWindowSize(value);
			}
		}

		/// <summary> 
		/// Get/set the maximum size of SSH packet we support 
		/// </summary>
		public int MaxPacketSize {
			get {
				return AuthConfig.GetMaxPacketSize();
			} set {
				CheckConnection(false);
				AuthConfig.SetMaxPacketSize(value);
			}
		}

		/// <summary> 
		/// Get/set whether to send the initial window adjust message 
		/// </summary>
		public bool SendInitialWindowAdjust {
			get {
				return AuthConfig.SendInitialWindowAdjust;
			} set {
				CheckConnection(false);
				AuthConfig.SendInitialWindowAdjust = value;
			}
		}

		/// <summary>
		/// If true, resuming is on 
		/// </summary>
		public bool IsResuming { get { return resume; } }

		/// <summary>
		/// Get and set the log tag used.
		/// </summary>
		public ILogTag LogTag {
			get { return logTag; }
			set { logTag = value; }
		}

		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public SSHSCPClient() {
			// These assignments restate the field initializers, so both paths give the same
			// defaults.
			tcpBufferSize = -1;
			controlPort = DefaultPort; cwd = "";
			deleteOnFailure = true;
			monitorInterval = DEFAULT_MONITOR_INTERVAL;
			transferType = FTPTransferType.BINARY;
			compressionAlg = EnterpriseDT.Net.Ssh.SSHCompressionAlgorithm.All;
			transferBufferSize = DEFAULT_BUFFER_SIZE;
			knownHostsManager = new KnownHostsManager();
			closeStreamsAfterTransfer = true;
			_proxySettings = new ProxySettings();

			// Builds the first PromptSet from prompts, which is still null here; Connect rebuilds
			// it on every call.
			InitUserVars();
			this.AuthConfig = new SshAuthConfig();
			this.AuthConfig.SetAuthentication(EnterpriseDT.Net.Ssh.AuthenticationType.Password);
			// The SSH layer hands the server's key to ValidateHostKey during the handshake, and
			// the bool it returns is the acceptance verdict.
			this.AuthConfig.SetHostKeyValidator(new HostKeyValidatorCallback(ValidateHostKey));
			// Keeps AuthConfig's timeout equal to the default; the Timeout setter is the only
			// other place that copies it.
			this.AuthConfig.Timeout = timeout;
		}

		private void InitUserVars() {
			PromptSet = new SshConnectionReceiver();
			// A new receiver per call discards any fallback password prompt installed by an
			// earlier ValidateAuthConfig, so prompts reflect only the current KBIPrompts.
			PromptSet.SetPrompts(prompts);
		}

		/// <summary>
		/// Connects to the server using the connection parameters established
		/// in the associated properties.
		/// </summary>
		public virtual void Connect() {
			// Must come before ValidateAuthConfig, which may install a fallback prompt into the
			// PromptSet created here.
			InitUserVars();
			// Throws if already connected, so a second Connect needs Quit or QuitImmediately in
			// between.
			CheckConnection(false);
			// Throws an SSHException listing every missing setting before any socket is opened.
			ValidateAuthConfig(AuthConfig);

			// Open socket and set basic stream options
			socket = new StandardSocket(AddressFamily.InterNetwork,
				SocketType.Stream, ProtocolType.Tcp, logTag);
			if (CommandSent != null)
				CommandSent(this, new FTPMessageEventArgs("CONNECT " + remoteIPAddress));
				
			// A null result means the socket connects straight to the server.
			ProxyConfiguration proxyContext = CreateProxyConnector(this.socks, this._proxySettings);

			// On the direct path this also fills remoteIPAddress, which host-key validation uses.
			ConnectSocket(socket, remoteHost, controlPort, proxyContext);			
			// Create and connect control channel
			try {
				// Authentication and host-key checks happen inside ChannelOpenArgs.Connect; its
				// SSH exceptions are rethrown as SFTPAuthenticationException or SFTPException with
				// the same message.
				try {
					// Create the channel
					Connection = ChannelOpenArgs.Connect(AuthConfig, PromptSet, 
						socket.Socket, logTag);
					Connection.EnableDebugging(false);
				} catch(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHAuthenticationException e) {
					throw new SFTPAuthenticationException(e.Message);
				} catch(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHException e) {
					throw new SFTPException(e.Message);
				}

				if(ReplyReceived != null) {
					ReplyReceived(this, new FTPMessageEventArgs("OK"));
				}

				log.Debug("Connected to SSH server");
			} catch(Exception ex) {
				log.Error("Failed to connect - closing connection", ex);
				CloseSocket();
				throw;
			}
		}

		/// <summary>
		/// Execute an arbitrary command on the remote server.
		/// </summary>
		/// <param name="command">the command to execute</param>
		/// <returns>a string containing the output</returns>
		public string ExecuteCommand(string command) {
			// Requires an open connection; each call opens its own exec channel and closes its
			// handle before returning.
			CheckConnection(true);

			log.Debug("ExecuteCommand(" + command + ")");
			ExecChannelReceiver channel = CreateExecChannel();
			SshCommandHandle commandHandle = Connection.ExecCommand(channel, command);

			// Polls every 10 ms; CheckTimeout measures from start, so with the default 120000 ms
			// the wait gives up after about two minutes.
			DateTime start = DateTime.Now;
			while(!channel.IsChannelStarted()) {
				log.Debug("Waiting for SSH exec channel to be opened");
				Thread.Sleep(10);
				CheckTimeout(start, "Timed out waiting for SSH exec channel to be opened");
			}
			start = DateTime.Now;
			// A second window starts here, so opening and completion each get the full timeout.
			while(!channel.IsFinished()) {
				log.Debug("Waiting for command to complete");
				Thread.Sleep(50);
				// Checked every 50 ms so a dropped connection ends the wait with an IOException
				// instead of waiting for the timeout.
				if(!TestConnection()) {
					string msg = "Connection failed";
					log.Error(msg);
					throw new System.IO.IOException(msg);
				}
				CheckTimeout(start, "Timed out waiting for command to complete");
			}
			
			commandHandle.Close();

			// Any error output turns the call into an SFTPException carrying GetOutputText(), even
			// when the command also wrote normal output.
			if(channel.HasNoErrorOutput()) {
				return channel.GetOutputText();
			} else {
				throw new SFTPException(channel.GetOutputText());
			}
		}

		/// <summary>
		/// Virtual factory, so a subclass can supply a different receiver for ExecuteCommand.
		/// </summary>
		internal virtual ExecChannelReceiver CreateExecChannel() {
			return new ExecChannelReceiver();
		}

		/// <summary>
		/// The sender passed on is always this client, whatever o was.
		/// </summary>
		internal void RaiseReplyReceived(object o, FTPMessageEventArgs e) {
			if(ReplyReceived != null) {
				ReplyReceived(this, e);
			}
		}
				
		internal void ValidateAuthConfig(SshAuthConfig h) {
			// Messages accumulate so one exception reports every missing setting; e.g. PublicKey
			// with neither passphrase nor key yields both sentences.
			System.Text.StringBuilder beforeBulk = new System.Text.StringBuilder("");
			if (h.GetAuthentication() == EnterpriseDT.Net.Ssh.AuthenticationType.PublicKey) {
				if (ClientPrivateKeyPassphrase == null)
					beforeBulk.Append("ClientPrivateKeyPassphrase property must be set to passphrase of the private key. ");
				if (ClientPrivateKeyFile == null && ClientPrivateKeyBytes == null)
					beforeBulk.Append("ClientPrivateKeyFile property must be set to the full path of the private key (or ClientPrivateKeyBytes must be set). ");
			} else if (h.GetAuthentication() == EnterpriseDT.Net.Ssh.AuthenticationType.PublicKeyAndPassword) {
				if (Password == null)
					beforeBulk.Append("Password property must be set. ");
				if (ClientPrivateKeyPassphrase == null)
					beforeBulk.Append("ClientPrivateKeyPassphrase property must be set to passphrase of the private key. ");
				if (ClientPrivateKeyFile == null && ClientPrivateKeyBytes == null)
					beforeBulk.Append("ClientPrivateKeyFile property must be set to the full path of the private key (or ClientPrivateKeyBytes must be set). ");
			} else if (h.GetAuthentication() == EnterpriseDT.Net.Ssh.AuthenticationType.Password) {
				if (Password == null)
					beforeBulk.Append("Password property must be set. ");
				if (UserName == null)
					beforeBulk.Append("UserName property must be set. ");

				// For password authentication with no KBIPrompts, a single password prompt is
				// placed in PromptSet as a keyboard-interactive fallback.
				if(Password != null && prompts == null) {
					log.Debug("Setting up fallback kbi prompt based on supplied password");
					SSHAuthPrompt[] pr = new SSHAuthPrompt[] {
						new SSHPasswordPrompt(Password)
					};
					PromptSet.SetPrompts(pr);
				} 
			} else if (h.GetAuthentication() == EnterpriseDT.Net.Ssh.AuthenticationType.KeyboardInteractive) {
				if (UserName == null)
					beforeBulk.Append("UserName property must be set. ");
				// Without KBIPrompts, a non-null Password becomes a single prompt; only when both
				// are null is it an error.
				if (prompts == null) {
					if(Password != null) {
						log.Warn("Setting up kbi prompt based on supplied password");
						SSHAuthPrompt[] pr = new SSHAuthPrompt[] {
							new SSHPasswordPrompt(Password)
						};
						PromptSet.SetPrompts(pr);
					} else {
						beforeBulk.Append("KBIPrompts property must be set for keyboard-interactive. ");
					}
				}
			}

			// Throwing here happens before Connect creates a socket, so nothing needs closing.
			if (beforeBulk.Length > 0) {
				log.Error(beforeBulk.ToString());
				throw new EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHException(beforeBulk.ToString());
			}
		}

		/// <summary>
		/// The obsolete SocksContext wins when set, and ProxySettings is consulted only otherwise.
		/// Null settings or NoProxy yield null, meaning a direct connection.
		/// </summary>
		internal ProxyConfiguration CreateProxyConnector(SocksContext socksContext, ProxySettings proxySettings) {
			ProxyConfiguration proxyContext = null;

			if (socksContext != null) {
				proxyContext = ProxyConnectorFactory.CreateFromSocks(socksContext);
				IPEndPoint ipAddr = new IPEndPoint(socksContext.ProxyAddress, socksContext.ProxyPort);
				proxyContext.SetIPEndPoint(ipAddr);
			} else if (proxySettings != null && proxySettings.ProxyType != ProxyType.NoProxy) {
				proxyContext = ProxyConnectorFactory.CreateFromSettings(proxySettings);
				// The proxy host name is resolved here, so a resolution failure surfaces from
				// Connect before any socket connect.
				IPEndPoint ipAddr = new IPEndPoint(AddressResolver.ResolveIpAddress(proxySettings.ProxyAddress),
					proxySettings.ProxyPort);
				proxyContext.SetIPEndPoint(ipAddr);
			}
	
			return proxyContext;
		}

		internal void ConnectSocket(StandardSocket socket, string host, int port, ProxyConfiguration proxyContext) {
			if (proxyContext == null) {
				// The direct path resolves the remoteHost field, not the host argument; Connect
				// passes that same field, so the two agree there.
				IPAddress ipAddress = AddressResolver.ResolveIpAddress(this.remoteHost);
				// remoteIPAddress is assigned only on this path. After a proxied connect it keeps
				// its earlier value, initially null, and the host-key lookups use that value.
				remoteIPAddress = ipAddress.ToString();
				if (log.DebugEnabled)
					log.Debug("Connecting directly to SFTP server " + remoteIPAddress + ":" + port);
				// Uses the same timeout as the blocking waits elsewhere in the class.
				socket.Connect(new IPEndPoint(ipAddress, port), timeout);
				if (log.DebugEnabled)
					log.Debug("Connected successfully to SFTP server " + remoteIPAddress 
						+ ":" + port);
			} else {
				if (log.DebugEnabled)
					log.Debug("Connecting to proxy " + proxyContext.GetIPEndPoint().Address + ":" +
						proxyContext.GetIPEndPoint().Port);
				// TCP goes to the proxy endpoint first; the proxy is then asked to reach host:port
				// over that socket before SSH starts.
				socket.Connect(proxyContext.GetIPEndPoint(), timeout);

				if (log.DebugEnabled)
					log.Debug("Sending proxy connect request " + host + ":" + port);
				proxyContext.Connect((BaseSocket)socket, host, port);
			}
		}
		
		/// <summary>
		/// Close the connection.
		/// </summary>
		public virtual void Quit() {
			// Throws when not connected, unlike QuitImmediately, which accepts any state.
			CheckConnection(true);
			log.Debug("Quit() called");
			if(CommandSent != null)
				CommandSent(this, new FTPMessageEventArgs("QUIT"));
			// Disconnect comes before Close so the peer is told of the shutdown; nulling
			// Connection afterwards makes IsConnected false.
			if(Connection != null) Connection.Disconnect("");
			if(ReplyReceived != null)
				ReplyReceived(this, new FTPMessageEventArgs("CLOSED OK"));
			if(Connection != null) Connection.Close();

			Connection = null;
		}

		/// <summary> 
		/// Quit immediately without performing the closure handshake.
		/// </summary>
		public virtual void QuitImmediately() {
			// Skips the disconnect message and works whatever the state, so it can serve failure
			// paths.
			log.Debug("QuitImmediately() called");
			if(Connection != null) Connection.Close();
			Connection = null;
			// Also force-closes the socket, swallowing any error, and leaves the field null.
			CloseSocket();
		}

		/// <summary>
		/// Get a file from the remote side of the connection, and write it
		/// to the local file system
		/// </summary>
		/// <param name="local">local path where the file has to be written</param>
		/// <param name="remote">path to the remote file</param>
		public virtual void Get(String local, String remote) {
			log.Debug("Get(" + local + "," + remote + ")");
			lastFileTransferred = remote;

			// Check for write permission to local
			if(Directory.Exists(local)) {
				// When local names an existing directory, the name PathUtil.GetFileName takes from
				// remote is appended, so the download lands inside that directory.
				local = Path.Combine(local, PathUtil.GetFileName(remote));
				log.Debug("Setting local path to " + local);
			}
			FileInfo localFile = new FileInfo(local);
			// An existing read-only file is rejected up front with an SFTPException before any
			// stream is opened.
			if(localFile.Exists && 
				((localFile.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)) {
				throw new SFTPException(localFile.FullName + " is readonly - cannot write");
			}

			// FileMode.Create truncates an existing file before the download starts.
			// FileShare.Read lets other readers open it meanwhile.
			FileStream fout = new FileStream(localFile.FullName, FileMode.Create,
				FileAccess.Write, FileShare.Read);

			// Passing the path as localFile makes the inner Get always close this stream, and
			// delete the file on failure when DeleteOnFailure is set.
			Get(fout, local, remote);
		}

		/// <summary>
		/// Get a file from the server as a stream.
		/// </summary>
		/// <param name="local">the object describing the destination on the local machine</param>
		/// <param name="remote">remote filename</param>
		public void Get(Stream local, string remote) {
			log.Debug("Get(stream," + remote + ")");
			// With no local path, the stream is closed only if CloseStreamsAfterTransfer is true,
			// and nothing is deleted on failure.
			Get(local, null /* unknown localFile */, remote);
		}

		/// <summary>
		/// Get a file from the server into an array of bytes, then returns the array of bytes.
		/// </summary>
		/// <param name="remoteFile">the file to retrieve</param>
		/// <returns>an array of bytes containing the file</returns>
		public byte [] Get(string remoteFile) {
			// Disabled temporarily so Get leaves the MemoryStream open for copying; the finally
			// restores the caller's setting even if Get throws.
			bool oldCloseStreamsAfterTransfer = this.closeStreamsAfterTransfer;
			this.closeStreamsAfterTransfer = false;
			using(MemoryStream ms = new MemoryStream()) {
				try {
					Get(ms, remoteFile);
				} finally {
					this.closeStreamsAfterTransfer = oldCloseStreamsAfterTransfer;
				}
				// GetBuffer may return an array larger than the data written, so only ms.Length
				// bytes are copied; e.g. 5000 bytes in a bigger buffer give a 5000-byte result.
				byte[] bytes = new Byte[ms.Length];
				Array.Copy(ms.GetBuffer(), 0, bytes, 0, ms.Length);
				ms.Close();
				return bytes;
			}
		}

		internal virtual void Get(Stream local, string localFile, string remote) {
			CheckConnection(true);
			lastFileTransferred = remote;
			if(CommandSent != null)
				CommandSent(this, new FTPMessageEventArgs("RETR " + remote));

			// Each transfer gets a new receiver and a channel buffer that times out after the
			// current Timeout.
			ScpChannelReceiver channel = new ScpChannelReceiver(PromptSet);
			channel.SetTransferBuffer(new ChannelBuffer(ChannelBuffer.Direction.Write, this.Timeout));

			// Put path in single quotes to stop shell from expanding path & causing errors
			String fullpath = Path.Combine(cwd, remote).Replace("\\", "/");
			// Path.Combine keeps remote as-is when it is rooted or cwd is empty, and backslashes
			// are turned into '/' for the server; e.g. cwd /home/u and remote a.txt give
			// /home/u/a.txt. scp -f makes the remote scp send that file, and quoting keeps the
			// shell from splitting or expanding the path.
			String scpCommand = "scp -f " + QuoteShellArgument(fullpath);
			// execute the command
			ScpChannel scp = Connection.OpenScpChannel(channel, scpCommand);
			// The ScpChannel reads from the same buffer the receiver fills.
			scp.TransferBuffer = channel.GetTransferBuffer();

			DateTime start = DateTime.Now;
			// Polls every 10 ms until the channel reports started, throwing SFTPException once
			// Timeout has elapsed.
			while(!channel.IsChannelStarted()) {
				log.Info("Waiting for SCP channel to be opened");
				Thread.Sleep(10);
				CheckTimeout(start, "Timed out waiting for SSH exec channel to be opened");
			}

			// Failures are captured in ex so the finally block can close the stream and delete the
			// partial file before rethrowing.
			Exception ex = null;
			try {
				if(TransferStartedEx != null) {
					// Only raised with a path when one is known; otherwise the event carries the
					// stream itself.
					if(localFile != null) {
						TransferEventArgs te = new TransferEventArgs(localFile, remote, TransferDirection.DOWNLOAD, transferType);
						TransferStartedEx(this, te);
						// A handler may change LocalFilePath, and later deletion and the
						// completion event use the new value.
						localFile = te.LocalFilePath;
					} else {
						TransferStartedEx(this, new TransferEventArgs(local, remote, TransferDirection.DOWNLOAD, transferType));
					}
				}

				// file size
				long filesize = scp.ReceiveFileHeader();

				// lastBytesTransferred is the running total for this download; remainder counts
				// bytes since the last progress event.
				lastBytesTransferred = 0;
				long remainder = 0;

				int count;
				byte[] buffer = new byte[transferBufferSize];
				// Clears any earlier cancel request, so CancelTransfer only takes effect once this
				// point is reached.
				cancelTransfer = false;
				// Throttling is measured against lastBytesTransferred, which restarts at zero, so
				// the throttler is reset for each transfer as well.
				if(throttler != null)
					throttler.Reset();
				// Never asks for more than remains. E.g. a 70000-byte file with a 32700-byte
				// buffer reads 32700, 32700, then 4600, and the cast to int stays in range because
				// the value is capped by buffer.Length.
				while(lastBytesTransferred < filesize) {
					count = scp.ReadData(buffer, 0, 
						(int)(filesize - lastBytesTransferred < buffer.Length ? 
						filesize - lastBytesTransferred : buffer.Length));

					// Checked after each read, so the chunk just received is discarded and
					// lastBytesTransferred counts only bytes already written.
					if(cancelTransfer) {
						log.Info("Transfer has been cancelled by client request");
						if(TransferCancelled != null)
							TransferCancelled(this, new TransferEventArgs(local, remote, TransferDirection.DOWNLOAD, transferType));
						throw new FTPTransferCancelledException("Transfer cancelled.", lastBytesTransferred);
					}

					// A -1 before filesize bytes have arrived means the stream ended early, and
					// the download fails.
					if(count == -1) { // EOF
						throw new IOException("SCP received an unexpected EOF");
					} else {
						local.Write(buffer, 0, count);
						lastBytesTransferred += count;
						remainder += count;
					}
					// The throttler receives the running total, not the chunk size.
					if(throttler != null) {
						throttler.ThrottleTransfer(lastBytesTransferred);
					}
					// Raised only when the bytes since the last event exceed monitorInterval, so a
					// short tail goes unreported; e.g. with 4096, a final 3000-byte chunk right
					// after an event raises nothing.
					if(BytesTransferred != null && remainder > monitorInterval) {
						remainder = 0;
						BytesTransferred(this, new BytesTransferredEventArgs(remote, lastBytesTransferred, 0));
					}
				}
				// Acknowledged and closed only after all filesize bytes were written; a cancel or
				// error skips both.
				scp.AcknowledgeFile();
				scp.Close();
			} catch(Exception e) {
				ex = e;
			} finally {
				// A failure to close is logged, not thrown, so it cannot replace the exception
				// held in ex.
				try {
					// Only close the stream if told to or if the stream
					// was opened on a local file
					if(local != null) {
						// Streams opened from a path are always closed; caller-supplied streams
						// only when CloseStreamsAfterTransfer is true.
						if(closeStreamsAfterTransfer || localFile != null) {
							local.Close();
						}
					}
				} catch(Exception e) {
					log.Error("Failed to close output stream in Get()", e);
				}

				// Deal with an exception or continue to transfer complete message
				if(ex != null) {
					log.Error("Caught exception", ex);
					// Deletion needs a known local path, so stream-based downloads never delete
					// anything.
					if(deleteOnFailure && localFile != null) {
						FileInfo localFNI = new FileInfo(localFile);
						localFNI.Delete();
					}
					// Rethrowing here skips the completion and reply events, so they fire only for
					// successful downloads.
					throw ex;
				}
				if(TransferCompleteEx != null) {
					if(localFile != null) {
						TransferCompleteEx(this, new TransferEventArgs(localFile,
							remote, TransferDirection.DOWNLOAD, transferType));
					} else {
						TransferCompleteEx(this, new TransferEventArgs(local, remote, 
							TransferDirection.DOWNLOAD, transferType));
					}
				}
				// Listeners receive a synthetic OK, in the shape of an FTP reply.
				if(ReplyReceived != null) {
					ReplyReceived(this, new FTPMessageEventArgs("OK"));
				}
			}
		}

		/// <summary>
		/// Put the given local file into the remote location.
		/// </summary>
		/// <param name="localPath">path to local file</param>
		/// <param name="remoteFile">remote path to file on server</param>
		public virtual void Put(string localPath, string remoteFile) {
			FileInfo localFNI = new FileInfo(localPath);
			log.Debug("Put(" + localFNI.FullName + "," + remoteFile + ")");
			lastFileTransferred = remoteFile;

			// Access the file
			Stream fis = null;
			// Open failures become an FTPException before any connection check, so a missing local
			// file is reported even while disconnected.
			try {
				fis = new FileStream(localFNI.FullName, FileMode.Open,
					FileAccess.Read, FileShare.Read);
			} catch(Exception e) {
				string msg = "Failed to open file '" + localFNI + "'";
				log.Error(msg, e);
				throw new FTPException(msg);
			}

			// The size comes from FileInfo at this moment, because the SCP header announces the
			// length before any data is sent.
			Put(fis, localPath, localFNI.Length, remoteFile);
		}

		/// <summary>
		/// Put the given local file into the remote location.  Appending is
		/// not supported in SCP.
		/// </summary>
		/// <param name="local">path to local file</param>
		/// <param name="remote">remote path to file on server</param>
		/// <param name="append">must be false</param>
		public virtual void Put(string local, string remote, bool append) {
			// Appending is refused up front; otherwise this matches Put(string, string).
			if(append)
				throw new NotSupportedException("Append is not supported in SCP.");

			FileInfo localFNI = new FileInfo(local);
			log.Debug("Put(" + localFNI.FullName + "," + remote + ")");
			lastFileTransferred = remote;

			// Access the file
			Stream fis = null;
			try {
				fis = new FileStream(localFNI.FullName, FileMode.Open,
					FileAccess.Read, FileShare.Read);
			} catch(Exception e) {
				string msg = "Failed to open file '" + local + "'";
				log.Error(msg, e);
				throw new FTPException(msg);
			}
			Put(fis, local, localFNI.Length, remote);
		}
	
		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual long Put(Stream input, string remote) {
			// Always throws, as does the overload with append; byte arrays and local paths are the
			// only upload inputs.
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual long Put(Stream input, string remote, bool append)
		{
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Write an array of bytes to a remote file
		/// </summary>
		/// <param name="bytes">array of bytes that will be written to the file</param>
		/// <param name="remote">remote path to file on server</param>
		public virtual void Put(byte[] bytes, string remote)
		{
			Put(bytes, remote, false);
		}

		/// <summary>
		/// Write an array of bytes to a remote file.  Appending is not supported in SCP.
		/// </summary>
		/// <param name="bytes">array of bytes that will be written to the file</param>
		/// <param name="remote">remote path to file on server</param>
		/// <param name="append">must be false</param>
		public virtual void Put(byte[] bytes, string remote, bool append)
		{
			if(append)
				throw new NotSupportedException("Append is not supported in SCP.");

			MemoryStream ms = new MemoryStream(bytes);
			// The array length is the announced size. With no local path, the MemoryStream is
			// closed only if CloseStreamsAfterTransfer is true.
			Put(ms, null, bytes.Length, remote);
		}

		/// <summary>
		/// Returns the bytes read and sent; the public overloads in this class discard the value.
		/// </summary>
		long Put(Stream local, string localPath, long localSize, string remote)
		{
			CheckConnection(true);
			lastFileTransferred = remote;
			log.Debug("Remote path=" + remote);
			// As in Get, each upload builds its own receiver and channel buffer bound to the
			// current Timeout.
			ScpChannelReceiver channel = new ScpChannelReceiver(PromptSet);
			channel.SetTransferBuffer(new ChannelBuffer(ChannelBuffer.Direction.Write, this.Timeout));

			// Put path in single quotes to stop shell from expanding path & causing errors
			String fullpath = Path.Combine(cwd, remote).Replace("\\", "/");
			// scp -t makes the remote scp receive into the quoted full path built from cwd.
			String scpCommand = "scp -t " + QuoteShellArgument(fullpath);
			// After the command is built, remote is reduced to a file name, which the header, the
			// events and progress for this upload then use.
			remote = PathUtil.GetFileName(remote);
			// execute the command
			ScpChannel scp = Connection.OpenScpChannel(channel, scpCommand);
			scp.TransferBuffer = channel.GetTransferBuffer();

			DateTime start = DateTime.Now;
			while(!channel.IsChannelStarted()) {
				log.Info("Waiting for SCP channel to be opened");
				Thread.Sleep(10);
				CheckTimeout(start, "Timed out waiting for SSH exec channel to be opened");
			}
			// STOR is reported only after the channel has opened, whereas Get reports RETR before
			// opening.
			if(CommandSent != null)
				CommandSent(this, new FTPMessageEventArgs("STOR " + remote));

			try {
				if(TransferStartedEx != null) {
					if(localPath != null) {
						TransferStartedEx(this, new TransferEventArgs(localPath, remote, TransferDirection.UPLOAD, transferType));
					} else {
						TransferStartedEx(this, new TransferEventArgs(local, remote, TransferDirection.UPLOAD, transferType));
					}
				}
				// The remote side's acknowledgement is read first; then the header carries the
				// file name and the size known in advance.
				scp.ReadAck();
				scp.SendFileHeader(remote, localSize);

				cancelTransfer = false;
				if(throttler != null)
					throttler.Reset();
				lastBytesTransferred = 0;
				// transfer the file
				byte[] buffer = new byte[transferBufferSize];
				int count;
				long remainder = 0;
				// Reads until the source returns 0, in chunks of at most TransferBufferSize.
				while((count = local.Read(buffer, 0, buffer.Length)) > 0) {
					// Checked after reading but before sending, so the chunk just read is neither
					// sent nor counted.
					if(cancelTransfer) {
						log.Info("Transfer has been cancelled by client request");
						if(TransferCancelled != null)
							TransferCancelled(this, new TransferEventArgs(local, remote, TransferDirection.UPLOAD, transferType));
						throw new FTPTransferCancelledException("Transfer cancelled.", lastBytesTransferred);
					}

					scp.WriteData(buffer, 0, count);
					lastBytesTransferred += count;
					remainder += count;
					if(throttler != null) {
						throttler.ThrottleTransfer(lastBytesTransferred);
					}
					if(BytesTransferred != null && remainder > monitorInterval) {
						remainder = 0;
						BytesTransferred(this, new BytesTransferredEventArgs(remote, lastBytesTransferred, 0));
					}
				}
				// indicate the end of the file transfer and then close the channel
				scp.SendFileEnd();
				// Close follows SendFileEnd so the end marker goes out before the channel shuts.
				scp.Close();
			} finally {
				// Only close the stream if told to or if the stream
				// was opened on a local file
				try {
					if(local != null) {
						// Streams opened from a path are always closed; caller streams only when
						// CloseStreamsAfterTransfer is true. Close errors are logged and
						// swallowed.
						if(closeStreamsAfterTransfer || localPath != null) {
							local.Close();
						}
					}
				} catch(Exception e) {
					log.Error("Failed to close input stream in put()", e);
				}
			}
			// Reached only when nothing escaped the try. Unlike Get, a failed upload has no catch
			// and no deletion step; the exception propagates after the stream is closed.
			if(TransferCompleteEx != null) {
				if(localPath != null) {
					TransferCompleteEx(this, new TransferEventArgs(localPath, remote, TransferDirection.UPLOAD, transferType));
				} else {
					TransferCompleteEx(this, new TransferEventArgs(local, remote, TransferDirection.UPLOAD, transferType));
				}							
			}
			if(ReplyReceived != null) {
				ReplyReceived(this, new FTPMessageEventArgs("OK"));
			}
			// The count covers the data sent, which normally equals localSize.
			return lastBytesTransferred;
		}

		private static string QuoteShellArgument(string arg) {
			// Wraps the argument in single quotes and replaces each embedded quote with '\''
			// (close, escaped quote, reopen), so a POSIX shell sees one literal word; e.g.
			// /tmp/it's becomes '/tmp/it'\''s'.
			return "'" + arg.Replace("'", "'\\''") + "'";
		}

		/// <summary>
		/// Changes the remote working directory to the parent of the current
		/// remote working directory.
		/// </summary>
		public virtual void CdUp() {
			// cwd is a client-side string and nothing is checked on the server; the root "/" stays
			// unchanged.
			if(cwd != "/") {
				// Trailing slashes go first; e.g. /a/b/ becomes /a/b, whose last slash at index 2
				// leaves /a.
				cwd = cwd.TrimEnd(new char[] { '/' });
				int index = cwd.LastIndexOf('/');
				// /a has its only slash at index 0 and becomes "/"; a relative value with no
				// slash, like docs, gives -1 and stays unchanged.
				if(index > 0) {
					cwd = cwd.Substring(0, index);
				} else if(index == 0) {
					cwd = "/";
				}
			}
		}

		/// <summary>
		/// Change the remote working directory
		/// </summary>
		/// <param name="dir">the directory to change to</param>
		public virtual void ChDir(string dir) {
			if(dir == null)
				throw new ArgumentNullException("dir");
			log.Debug("CurrentDir=" + cwd + "; ChangeDir=" + dir);
			// Only the exact string ".." is special; a path containing ".." segments is appended
			// literally.
			if(dir == "..") {
				CdUp();
				return;
			}
			// An absolute path replaces cwd as given, including any trailing slash.
			if(dir.StartsWith("/")) {
				this.cwd = dir;
				return;
			}
			// normal relative path change
			if(cwd.Length == 0 || cwd.EndsWith("/")) {
				// Joins with one slash: empty cwd plus docs gives docs, /home plus docs gives
				// /home/docs, and /home/ plus docs also gives /home/docs.
				cwd = cwd + dir;
			} else {
				cwd = cwd + "/" + dir;
			}
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual string[] Dir() {
			// Listing is refused along with the other directory operations; Pwd only reports the
			// client-side path.
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual string[] Dir(string dirname, bool full) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual string[] Dir(string dirname) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual FTPFile[] DirDetails(string dirname) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual FTPFile[] DirDetails() {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void MkDir(string dir) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Determine the current remote working directory
		/// </summary>
		/// <returns>the path of the current remote working directory</returns>
		public virtual string Pwd() {
			// Returns the path kept by ChDir and CdUp, initially empty, without asking the server.
			return cwd;
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void RmDir(string path) {
			throw new NotSupportedException("This operation is not currently supported.");
		}
	
		/// <summary>
		/// Retrieve the crc value for part or all of a local file.
		/// </summary>
		/// <param name="path">full path to the file whose crc is to be calculated</param>
		/// <param name="offset">offset into file to start crc calculation or 0 for no offset</param>
		/// <param name="length">specify -1 to calculate crc on entire file or positive value for
		/// length of file over which to calculate crc</param>
		/// <returns>32 bit CRC as an unsigned value</returns>
		public uint GetLocalCRC(string path, long offset = 0, int length = -1) {
			CRC32 crc = new CRC32();
			// Works on the local file only and needs no connection.
			return crc.CalculateCRC(path, offset, length);
		}
	
		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual uint GetRemoteCRC(string path, long offset = 0, int length = -1) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary> 
		/// Not supported for SCP transfers.
		/// </summary> 
		public virtual void Delete(string path) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual DateTime ModTime(string path) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void SetModTime(string path, DateTime modTime) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void Rename(string from, string to) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual bool Exists(string path) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual long Size(string path) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Cancel the resume command that will always be performed on the next transfer.
		/// </summary>
		public void CancelResume() {
			// Nothing in this class ever sets resume to true, so this leaves the default in place.
			this.resume = false;
		}

		/// <summary>
		/// Cancels any ongoing transfers at the next possible opportunity.
		/// </summary>
		public void CancelTransfer() {
			if(throttler != null)
				throttler.Cancel();
			// Sets the flag that Get and Put check after each chunk and also calls Cancel on the
			// throttler. The next transfer clears the flag when its data loop starts.
			cancelTransfer = true;
		}

		/// <summary>
		/// This method is not supported (interface).
		/// </summary>
		public virtual void Resume() {
			throw new NotSupportedException("Resume not supported for SCP transfers");
		}

		/// <summary>
		/// This method is not supported (interface).
		/// </summary>
		public virtual void ResumeDownload(long offset) {
			throw new NotSupportedException("Resume not supported for SCP transfers");
		}

		/// <summary>
		/// The character-encoding of ASCII transfers (SCP transfers are binary only).
		/// </summary>
		public Encoding DataEncoding {
			get { return dataEncoding; }
			set { dataEncoding = value; }
		}

		/// <summary>
		/// Whether transfer mode is detected; cannot be changed for SCP transfers.
		/// </summary>
		public virtual bool DetectTransferMode {
			get {
				// Always false, because nothing assigns detectTransferMode beyond its initializer.
				return detectTransferMode;
			} set {
				throw new NotSupportedException("Not supported in SCP transfers");
			}
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual FTPFile[] DirDetails(string directory, bool includeSubdirectories) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual FTPFile[] DirDetails(string dirname, FTPFileCallback dirListCallback) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void MultipleDelete(string wildcard) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void MultipleDelete(FileFilter filter) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void MultipleDelete(string remoteDir, string wildcard, bool recurse) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void MultipleDelete(string remoteDir, FileFilter filter, bool recurse) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void MultipleDeleteDirectories(string remoteDir) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void MultiplePut(string localDir, string wildcard) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void MultiplePut(string localDir, FileFilter filter) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void MultiplePut(string localDir, string remoteDir, string wildcard, bool recurse) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void MultiplePut(string localDir, string remoteDir, FileFilter filter, bool recurse) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void MultipleGet(string localDir, string wildcard) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void MultipleGet(string localDir, FileFilter filter) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void MultipleGet(string localDir, string remoteDir, string wildcard, bool recurse) {
			throw new NotSupportedException("This operation is not currently supported.");
		}

		/// <summary>
		/// Not supported for SCP transfers.
		/// </summary>
		public virtual void MultipleGet(string localDir, string remoteDir, FileFilter filter, bool recurse) {
			throw new NotSupportedException("This operation is not currently supported.");
		}


		/// <summary>
		/// Check if we are in a state - connected or not - so we know whether this client is
		/// in a state in which it can be connected (or  not) and an operation performed.
		/// If this client is not connected when it should be an exception is returned.  If
		/// it's connected and should not be the exception is also returned.  This method
		/// enforces the connection state of this client at important connection entry points.
		/// </summary>
		/// <param name="shouldBeConnected"> true or false to ensure the client is in the state
		/// expected</param>
		protected void CheckConnection(bool shouldBeConnected) {
			// Property setters pass false to lock settings once connected; operations pass true to
			// require a live connection.
			if (shouldBeConnected && !IsConnected) {
				throw new SFTPException("The SFTP client has not yet connected to the server.  The requested action cannot be performed until after a connection has been established.");
			} else if (!shouldBeConnected && IsConnected) {
				throw new SFTPException("The SFTP client has already been connected to the server.  The requested action must be performed before a connection is established.");
			}
		}

		/// <summary> Check to see if we have exceeded the timeout time
		/// </summary>
		protected void CheckTimeout(DateTime start, string msg) {
			// A timeout of 0 disables the check; otherwise, e.g. with 120000, SFTPException is
			// thrown once more than 120 seconds have passed since start.
			if (((DateTime.Now - start).TotalMilliseconds > timeout) && (timeout > 0)) {
				log.Error(msg);
				throw new SFTPException(msg);
			}
		}

		/// <summary> Force close the socket
		/// </summary>
		protected void CloseSocket() {
			try {
				// Close errors are swallowed so this can run inside failure handling; the field is
				// nulled either way.
				if (this.socket != null) {
					this.socket.Close();
				}
			}
			catch (Exception) {
			}
			this.socket = null;
		}

		/// <summary>
		/// Handles validatingserver requests. Checks the host key if 
		/// required, and calls server validation callback if present to gather external validation.
		/// </summary>
		internal bool ValidateHostKey(HostKeyInfo hostKeyInfo) {
			PublicKey hostkey = hostKeyInfo.GetPublicKey();
			// The algorithm name selects which stored keys the key is compared against.
			string algorithm = AlgorithmResolver.GetAlgorithmName(hostkey.Algorithm);

			switch(serverValidation) {
				// None accepts any key without checking it.
				case SecureFTPServerValidationType.None:
					return true;
				case SecureFTPServerValidationType.Automatic:
					return PerformAutomaticKeyVerification(hostkey, algorithm);
				case SecureFTPServerValidationType.AutomaticNoNameCheck:
					log.Debug("HostKeyChecker checking for " + algorithm + " public key matching supplied public key");
					// Accepts the key if it equals any stored key of the same algorithm, whatever
					// host it was stored for.
					foreach (PublicKey pk in this.knownHostsManager.GetHostKeys(algorithm)) {
						if (pk.Equals(hostkey))
							return true;
					}
					log.Error("No stored public key matches supplied public key");
					return false;
				case SecureFTPServerValidationType.Callback:
					log.Debug("HostKeyChecker checking public key via callback");
					// The args are pre-marked valid when the known-hosts manager holds the key for
					// the IP or the host name, and the handler may override IsValid. Without a
					// handler the key is rejected.
					if (ValidatingServer != null) {
						ServerValidationEventArgs args = new ServerValidationEventArgs();
						args.SSHPublicKey = hostkey;

						// check for matching keys with both IP and hostname
						if (knownHostsManager.IsKeyLoaded(this.remoteIPAddress, hostkey) ||
							knownHostsManager.IsKeyLoaded(this.remoteHost, hostkey)) {
							args.IsValid = true;
						}

						ValidatingServer(this, args);
						return args.IsValid;
					} else {
						log.Error("ValidatingServer event must be set for SecureFTPServerValidationType.Callback");
						return false;
					}
				default:
					log.Error("Invalid server validation type: " + serverValidation);
					return false;
			}
		}

		/// <summary>
		/// Used for SecureFTPServerValidationType.Automatic: the key must match the stored key for
		/// this host and algorithm.
		/// </summary>
		bool PerformAutomaticKeyVerification(PublicKey hostkey, string algorithm) {
			log.Debug("HostKeyChecker checking for " + algorithm 
				+ " public key of '" + remoteHost + "'");
			//
			// try to look-up by host name first
			//
			PublicKey knownkey = knownHostsManager.GetHostKey(remoteHost, 
				algorithm);
			// The IP is consulted only when no host-name entry exists, so a mismatching host-name
			// key fails even if the IP's key would match.
			if(knownkey == null) {
				knownkey = knownHostsManager.GetHostKey(remoteIPAddress, 
					algorithm);
			}
			if (knownkey == null) {
				log.Error("No " + algorithm + " public key found for host '" + remoteHost + "'");
				return false;
			} else {
				if (!knownkey.Equals(hostkey)) {
					log.Error("Stored public key for host '" + remoteHost + "' does not match supplied key");
					return false;
				}
				return true;
			}
		}

	}

}
