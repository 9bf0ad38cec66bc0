using EnterpriseDT.Net.Ftp.Http;
using EnterpriseDT.Util.Debug;
using ConnectionSettingsCapture;
using FtpConnectionPooling;
using FtpSync;
using FtpTaskProcessing;
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace EnterpriseDT.Net.Ftp {
	/// <summary>Component that implements the basic FTP commands as well as many popular extensions.</summary>
	/// <remarks>
	/// Usage is straightforward - construct an instance, set the <see cref="ServerAddress"/>
	/// and call <see cref="Connect()"/>. <see cref="Login()"/> will be called automatically by default.
	/// After logging in, use the upload and download methods to transfer files.
	/// When you are finished, call the <see cref="Close(bool)"/> method.
	/// <para>
	/// For most users just create one of these and execute the transfer-methods - connection and
	/// login is handled automatically by default.
	/// </para>
	/// <para>
	/// This component also implements <see cref="ICloneable"/> and <see cref="IXmlSerializable"/>.  Transfer properties
	/// can be cloned or serialized to XML for storage, for example, in a deployment environment.
	/// Only non-sensitive, settable properties are serialized.  
	/// </para>
	/// </remarks>
	[Serializable]
	[Designer(typeof(ComponentDesignerBase), typeof(IDesigner))]
	[DesignerSerializer(typeof(ComponentCodeSerializer), typeof(CodeDomSerializer))]
	[ToolboxBitmap(typeof(ExFTPConnection))]
	public class ExFTPConnection : FTPConnection, ICloneable, IXmlSerializable, ISerializable {

		/// <summary>
		/// Registers the simple properties that are mapped to XML fields
		/// </summary>
		static ExFTPConnection() {
			// Every name registered here is written by WriteXml and read back by ParseXml in list
			// order, and must match a public property exactly, because SerializeProperty throws a
			// SerializationException for any name it cannot find by reflection.
			simpleXmlProperties.Add("Name");
			simpleXmlProperties.Add("Protocol");
			simpleXmlProperties.Add("AutoLogin");
			simpleXmlProperties.Add("AutoFeatures");
			simpleXmlProperties.Add("AutoPassiveIPSubstitution");
			simpleXmlProperties.Add("CloseStreamsAfterTransfer");
			simpleXmlProperties.Add("CompressionPreferred");
			simpleXmlProperties.Add("ConnectMode");
			simpleXmlProperties.Add("DeleteOnFailure");
			simpleXmlProperties.Add("DetectTransferMode");
			simpleXmlProperties.Add("ForceConnectModeExtensions");
			simpleXmlProperties.Add("IntegrityCheckTransfers");
			simpleXmlProperties.Add("KeepAliveIdle");
			simpleXmlProperties.Add("KeepAlivePeriodSecs");
			simpleXmlProperties.Add("KeepAliveTransfer");
			simpleXmlProperties.Add("LocalDirectory");
			simpleXmlProperties.Add("MaxTransferRate");
			simpleXmlProperties.Add("MultiTransferCountBeforeSleep");
			simpleXmlProperties.Add("MultiTransferSleepEnabled");
			simpleXmlProperties.Add("MultiTransferSleepTime");
			// Password is in this list, so it is written to the XML in plain text whenever it
			// differs from its default of null.
			simpleXmlProperties.Add("Password");
			simpleXmlProperties.Add("AccountInfo");
			simpleXmlProperties.Add("SynchronizePassiveConnections");
			simpleXmlProperties.Add("PublicIPAddress");
			simpleXmlProperties.Add("ServerAddress");
			simpleXmlProperties.Add("ServerDirectory");
			simpleXmlProperties.Add("ServerPort");
			simpleXmlProperties.Add("ShowHiddenFiles");
			simpleXmlProperties.Add("StrictReturnCodes");
			simpleXmlProperties.Add("TCPBufferSize");
			simpleXmlProperties.Add("TimeDifference");
			simpleXmlProperties.Add("Timeout");
			simpleXmlProperties.Add("TransferBufferSize");
			simpleXmlProperties.Add("TransferNotifyInterval");
			simpleXmlProperties.Add("TransferNotifyListings");
			simpleXmlProperties.Add("TransferType");
			simpleXmlProperties.Add("UseGuiThreadIfAvailable");
			simpleXmlProperties.Add("UserName");
			simpleXmlProperties.Add("Version");
		}

		/// <summary>
		/// Designer-induced constructor
		/// </summary>
		/// <param name="container">Container</param>
		public ExFTPConnection(IContainer container) : this() {

			///
			/// Required for Windows.Forms Class Composition Designer support
			///
			container.Add(this);
		}

		public ExFTPConnection() : this(new ExFTPClient()) {
		}

		/// <summary>
		/// Creates a new connection based on this one
		/// </summary>
		/// <param name="ftpClient"></param>
		protected ExFTPConnection(ExFTPClient ftpClient) : base(ftpClient) { 
			// logger
			log =  Logger.GetLogger("ExFTPConnection");

			// The deserialization constructor runs this one first, so its defaults hold there too.
			currentTaskLock = new object();
			httpClient = new HttpClient();

			// set default protocol fields
			detectTransferMode = true;
			// Both constructors set 30 again even though the field initializer already gives 30,
			// and this matches the DefaultValue(30) on KeepAlivePeriodSecs, which the XML writer
			// uses to decide whether to emit the value.
			keepAliveTime = 30;
			lastReplyTime = DateTime.MinValue;

			defaultSyncRules = new FTPSyncRules();

			// defaults for retry on transfer
			retryCount = 3;
			// RetryDelay is in milliseconds, so 5000 gives a five-second pause between transfer
			// attempts.
			retryDelay = 5000;
			crcSupported = true;

			// Pool and settings
			pool = new ConnectionPool(this);
			// The pool settings wrap the pool created just above, so this line has to come after
			// the pool is built.
			poolSettings = new ConcurrentTransferSettings(pool);
			// Changes inside the pool settings are re-raised as
			// "ConcurrentTransferSettings.<name>", so listeners see one nested property name.
			poolSettings.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(poolSettings_PropertyChanged);

			// Task processor and op channel
			taskProcessor = new TaskProcessor(this, pool);

			// The recursive-operations helper holds the sleep settings behind the MultiTransfer
			// properties, and those getters throw until it exists.
			rops = new ConnRecursiveOperations(this);
			synchronizer = new FtpSynchronizer(this, logTag);

            // Proxy settings
            ExActiveClient.ProxySettings.SetPropertyChangedHandler(new System.ComponentModel.PropertyChangedEventHandler(OnProxySettingsChanged));

            // register to receive the BytesTransferred event
            httpClient.BytesTransferred += new BytesTransferredHandler(ftpClient_BytesTransferred);
		}

		
#region DESERIALIZATION CONSTRUCTOR

		/// <summary>
		/// Deserialisation constructor, used when the object is loaded form file.
		/// Same as the parameterless constructor, but passes in the serialization info
		/// which we need to find out which type should be loaded.
		/// </summary>
		/// <param name="information">Serialisation info</param>
		/// <param name="context">Serialization context</param>
		public ExFTPConnection(SerializationInfo information, StreamingContext context) : this(new ExFTPClient()) {
			// The other constructor sets the defaults and builds the pool, its settings and the
			// helpers, so that the ReadXml call below can fill them.
			// The "XML" entry is the string that GetObjectData stores, so both sides must agree on
			// the key.
			ReadXml((string)information.GetString("XML"));
		}

		#endregion

		/// <summary>
		/// Clones this instance, returning the same values.
		/// This will clone everything *but* the delegates  
		/// </summary>
		public virtual object Clone() {
			// create a new copy of the derived type and copy over the transfer properties
			ExFTPConnection t = (ExFTPConnection) Activator.CreateInstance(this.GetType());
			// The copy is made through XML, so only properties that WriteXml writes and ParseXml
			// reads are carried over, and event handlers are never copied.
			t.CopyProperties((ExFTPConnection)this);
			return t;
		}

		/// <summary>
		/// We use XML as an intermediate
		/// </summary>
		public virtual void CopyProperties(ExFTPConnection source) {
			// The document is written and then read back from the same memory stream; without the
			// Seek back to the start the reader would begin at the end and find nothing.
			using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
				XmlTextWriter writer = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
				writer.WriteStartDocument();
				// The root element takes the source type's name, but ParseXml reads only its
				// children, so the name itself is never checked.
				writer.WriteStartElement(source.GetType().Name);
				source.WriteXml(writer);
				writer.WriteEndElement();
				writer.WriteEndDocument();
				writer.Flush();
				ms.Seek(0, System.IO.SeekOrigin.Begin);
				XmlTextReader reader = new XmlTextReader(ms);
				ReadXml(reader);
				writer.Close();
				reader.Close();
			}
		}

		/// <summary>
		/// Clean up
		/// </summary>
		/// <param name="disposing">If disposing and not already disposed</param>
		protected override void Dispose(bool disposing) {
			// An open connection is closed abruptly before disposal, so queued tasks and pool
			// transfers are cancelled rather than left to finish.
			if (disposing) {
				// if still connected, close first.
				if(IsConnected) {
					Close(true, null);
				}

				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// File transfer protocol to use. Only FTP and HTTP are supported.
		/// </summary>
		/// <exception cref="FTPException">
		/// If an attempt is made to set any other protocol
		/// </exception>
		[DefaultValue(FileTransferProtocol.FTP),
		Category("Connection"),
		PropertyOrder(0),
		Description("File transfer protocol to use.")]
		public override FileTransferProtocol Protocol {
			get {return ftpType;}
			set {
				// The protocol can be changed only while disconnected, because the active client
				// is swapped below.
				CheckConnection(false);

				switch(value) {
					case FileTransferProtocol.FTP:
					case FileTransferProtocol.HTTP:
						// The comparison is taken before ftpType is updated, because the port swap
						// and the change event both depend on the old value.
						bool valueIsDifferent = (ftpType != value);
						if(value == FileTransferProtocol.HTTP) {
							ActiveClient = httpClient;
						}
                        else {
							ActiveClient = ftpClient;
						}
						// change port if the default is used
                        if(valueIsDifferent && ftpType.Equals(FileTransferProtocol.FTP) &&
                            ServerPort == FTPClient.CONTROL_PORT) {
							// The port is moved only when it is still at the old protocol's
							// default; for example 21 becomes 80 when switching to HTTP, but a
							// custom 2121 is kept.
							ServerPort = 80;							
						}
                        else if(valueIsDifferent && ftpType.Equals(FileTransferProtocol.HTTP) &&
                            ServerPort == 80) {
							ServerPort = FTPClient.CONTROL_PORT;
						}

						// ftpType is assigned after the port checks, because those checks read the
						// protocol being left behind.
						ftpType = value;
						
						// fire event only if changed value
						if (valueIsDifferent) OnPropertyChanged("Protocol");
						break;
#pragma warning disable 0618
					// Any protocol other than FTP and HTTP ends up here and is rejected, and the
					// current protocol is left unchanged.
					default:
						throw new FTPException("ExFTPConnection only supports standard FTP and HTTP.  " + 
							value + " is supported in SecureFTPConnection.\n" +
							"SecureFTPConnection is available in edtFTPnet/PRO (vendor.example/products/ftppro)."); 
#pragma warning restore 0618
				}
			}
		}

		/// <summary>
		/// TCP timeout (in milliseconds) on the underlying sockets (0 means none)
		/// </summary>
		[Category("Transfer"), DefaultValue(120000),
		Description("TCP timeout (in milliseconds) on the underlying sockets (0 means none).")]
		public override int Timeout {
			get {
				return base.Timeout;
			}
			set {
				// The change is measured against the current value before either client is
				// updated, so the event fires once even though two clients are written.
				bool timeoutChanged = (Timeout != value) ? true : false;
				// Both the FTP and the HTTP client get the value, so switching Protocol later
				// keeps the same setting; the same pattern is used by the setters that follow.
				ftpClient.Timeout = value;
				httpClient.Timeout = value;
				if (timeoutChanged)
					OnPropertyChanged("Timeout");
			} 
		}

		/// <summary>
		/// The size of the application buffers used in reading and writing data.
		/// </summary>
		[Description("The size of the application buffers used in reading and writing data."),
		Category("Transfer"), DefaultValue(32700)]
		public override int TransferBufferSize {
			get {
				return base.TransferBufferSize;
			}
			set {
				bool transferBufferSizeChanged = (TransferBufferSize != value) ? true : false;
				ftpClient.TransferBufferSize = value;
				httpClient.TransferBufferSize = value;
				if (transferBufferSizeChanged)
					OnPropertyChanged("TransferBufferSize");
			} 
		}

		/// <summary>
		/// Determines if stream-based transfer-methods should close the stream once the transfer is completed.
		/// </summary>
		[Description("Determines if stream-based transfer-methods should close the stream once the transfer is completed."),
		Category("Transfer"), DefaultValue(true)]
		public override bool CloseStreamsAfterTransfer {
			get {
				return base.CloseStreamsAfterTransfer;
			}
			set {
				bool closeStreamsChanged = (CloseStreamsAfterTransfer != value) ? true : false;
				ftpClient.CloseStreamsAfterTransfer = value;
				httpClient.CloseStreamsAfterTransfer = value;
				if (closeStreamsChanged)
					OnPropertyChanged("CloseStreamsAfterTransfer");
			} 
		}

		/// <summary>
		/// The number of bytes transferred between each notification of the BytesTransferred
		/// event.
		/// </summary>
		[Category("Transfer"), DefaultValue(4096L), Description("The number of bytes transferred between each notification of the BytesTransferred event.")]
		public override long TransferNotifyInterval {
			get {
				return base.TransferNotifyInterval;
			}
			set {
				bool transferNotifyChanged = (TransferNotifyInterval != value) ? true : false;
				ftpClient.TransferNotifyInterval = value;
				httpClient.TransferNotifyInterval = value;
				if (transferNotifyChanged)
					OnPropertyChanged("TransferNotifyInterval");
			}
		}

		/// <summary>
		/// Controls if BytesTransferred event is triggered during directory listings.
		/// </summary>
		[Category("Transfer"), DefaultValue(false),
		Description("Controls if BytesTransferred event is triggered during directory listings.")]
		public override bool TransferNotifyListings {
			get {
				return base.TransferNotifyListings;
			}
			set {
				bool transferNotifyChanged = (TransferNotifyListings != value) ? true : false;
				ftpClient.TransferNotifyListings = value;
				httpClient.TransferNotifyListings = value;
				if (transferNotifyChanged)
					OnPropertyChanged("TransferNotifyListings");
			}
		}

		/// <summary>
		/// Enable integrity checking for transfers in binary mode
		/// </summary>
		[Category("FTP/FTPS"), DefaultValue(false),
		Description("Enable integrity checking for transfers in binary mode.")]
		public bool IntegrityCheckTransfers {
			get { return integrityCheckTransfers; }
			set { 
				bool changed = (integrityCheckTransfers != value);
				this.integrityCheckTransfers = value;
				if (changed)
					OnPropertyChanged("IntegrityCheckTransfers");
			}
		}

		/// <summary>
		/// Force the use of EPRT and EPSV extensions even for IPv4
		/// </summary>
		[Description("Force the use of EPRT and EPSV extensions even for IPv4."), 
		Category("FTP/FTPS"), DefaultValue(false)]
		public bool ForceConnectModeExtensions {
			get { return forceConnectModeExtensions; }
			set { 
				bool changed = (forceConnectModeExtensions != value);
				forceConnectModeExtensions = value;
				((ExFTPClient)ftpClient).ForceConnectModeExtensions = value;
				if (changed)
					OnPropertyChanged("ForceConnectModeExtensions");
			}
		}

		/// <summary>
		/// Enable/disable MODE Z compression for transfers
		/// </summary>
		[Description("Enable/disable MODE Z compression for transfers."),
		DefaultValue(false),
		Category("Transfer")]
		public virtual bool CompressionPreferred {
			get { return compressionPreferred_; }
			set { 
				bool changed = (compressionPreferred_ != value);
				compressionPreferred_ = value;
				// MODE Z is sent right away only when it is newly turned on while connected;
				// otherwise PostLogin sends it after the next login, and turning it off sends
				// nothing to the server.
				if (compressionPreferred_)	{
					if(changed && IsConnected) {
						try {
							((ExFTPClient)ftpClient).EnableModeZCompression();
						}
						catch(Exception e) {
							// If the server refuses compression, a warning is logged and the
							// property stays true instead of throwing.
							log.Warn("Failed to enable MODE Z compression: " + e.Message);
						}
					}
				}
				if (changed)
					OnPropertyChanged("CompressionPreferred");
			}
		}

		/// <summary>
		/// The character-encoding to use for data transfers in ASCII mode only.
		/// </summary>
		[Category("FTP/FTPS/HTTP"), DefaultValue(null),
		Description("The character-encoding to use for data transfers in ASCII mode only.")]
		public override System.Text.Encoding DataEncoding {
			get { return base.DataEncoding; }
			set { 
				bool changed = (DataEncoding != value);
				ftpClient.DataEncoding = value;
				httpClient.DataEncoding = value;
				if (changed)
					OnPropertyChanged("DataEncoding");
			}
		}

		/// <summary>
		/// The domain-name or IP address of the FTP server.
		/// </summary>
		[Category("Connection"), DefaultValue(null),
		Description("The domain-name or IP address of the FTP server.")]
		public override string ServerAddress {
			get { return base.ServerAddress; }
			set { 
				bool changed = (ServerAddress != value);
				ftpClient.RemoteHost = value;
				httpClient.RemoteHost = value;
				if (changed)
					OnPropertyChanged("ServerAddress");
			}
		}

		/// <summary>
		/// Port on the server to which to connect.
		/// </summary>
		[DefaultValue(FTPClient.CONTROL_PORT), Category("Connection"),
		Description("Port on the server to which to connect.")]
		public override int ServerPort {
			get { return base.ServerPort; }
			set { 
				bool changed = (ServerPort != value);
				ftpClient.ControlPort = value;
				httpClient.ControlPort = value;
				if (changed)
					OnPropertyChanged("ServerPort");
			}
		}

		/// <summary>
		/// Controls whether or not a file is deleted when a failure occurs while it is transferred.
		/// </summary>
		[DefaultValue(true), Category("Transfer"), Description("Controls whether or not a file is deleted when a failure occurs while it is transferred.")]
		public override bool DeleteOnFailure {
			get { return base.DeleteOnFailure; }
			set { 
				bool changed = (DeleteOnFailure != value);
				ftpClient.DeleteOnFailure = value;
				httpClient.DeleteOnFailure = value;
				if (changed)
					OnPropertyChanged("DeleteOnFailure");
			}
		}

		/// <summary>
		/// User-name of account on the server.
		/// </summary>
		[DefaultValue(null), Category("Connection"),
		Description("User-name of account on the server."), PropertyOrder(3)]
		public override string UserName {
			get { return base.UserName; }
			set { 
				bool changed = (UserName != value);
				// The base UserName covers the FTP side, so the HTTP client is set separately to
				// keep the two in step.
				httpClient.UserName = value;  // httpClient has its own set of authentication parameters that need to be synchronized
				base.UserName = value;
				if (changed)
					OnPropertyChanged("UserName");
			}
		}

		/// <summary>
		/// Password of account on the server.
		/// </summary>
		[DefaultValue(null), Category("Connection"), 
		Editor(typeof(PasswordEditor), typeof(System.Drawing.Design.UITypeEditor)),
		TypeConverter(typeof(PasswordConverter)), PasswordPropertyText(true),
		Description("Password of account on the server."), PropertyOrder(4)]
		public override string Password {
			get { return base.Password; }
			set { 
				bool changed = (Password != value);
				httpClient.Password = value;
				base.Password = value;
				if (changed)
					OnPropertyChanged("Password");
			}
		} 

		/// <summary>
		/// Whether there is a transfer to or from the server in progress on this connection or threads
		/// that it owns.
		/// </summary>
		[Browsable(false)]
		public override bool IsTransferring {
			get {
				// The connection counts as transferring while any pooled connection is busy, which
				// also stops the keep-alive thread from sending tests during pool transfers.
				return (base.IsTransferring || pool.IsTransferring());
			}
		}

		/// <summary>
		/// The character-encoding to use for FTP control commands (defaults to platform default)
		/// </summary>
		[DefaultValue(null), Category("FTP/FTPS"), 
		TypeConverter(typeof(EncodingEditing.EncodingConverter)),
		Description("The character-encoding to use for FTP control commands."),
		Editor(typeof(EncodingEditing.EncodingPickerEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public override System.Text.Encoding CommandEncoding {
			get { return base.CommandEncoding; }
			set { base.CommandEncoding = value; }
		}

		/// <summary>
		/// Determines whether or not "sleeping" is enabled during multiple FTP/FTPS data transfers
		/// </summary>
		[DefaultValue(false), Category("FTP/FTPS"),
		Description("Determines whether or not \"sleeping\" is enabled during multiple FTP/FTPS data transfers.")]
		public virtual bool MultiTransferSleepEnabled {
			get { return rops.SleepEnabled; }
			set { 
				bool changed = (MultiTransferSleepEnabled != value);
				rops.SleepEnabled = value;
				if (changed)
					OnPropertyChanged("MultiTransferSleepEnabled");
			}
		}

		/// <summary>
		/// Number of transfers before "sleeping" during multiple FTP/FTPS data transfers
		/// </summary>
		[DefaultValue(100), Category("FTP/FTPS"),
		Description("Number of transfers before \"sleeping\" during multiple FTP/FTPS data transfers.")]
		public virtual int MultiTransferCountBeforeSleep {
			get { return rops.CountBeforeSleep; }
			set { 
				bool changed = (MultiTransferCountBeforeSleep != value);
				rops.CountBeforeSleep = value; 
				if (changed)
					OnPropertyChanged("MultiTransferCountBeforeSleep");
			}
		}

		/// <summary>
		/// Number of seconds spent "sleeping" during multiple FTP/FTPS data transfers
		/// </summary>
		[DefaultValue(60), Category("FTP/FTPS"),
		Description("Number of seconds spent \"sleeping\" during multiple FTP/FTPS data transfers.")]
		public virtual int MultiTransferSleepTime {
			get { return rops.SleepTime; }
			set { 
				bool changed = (MultiTransferSleepTime != value);
				rops.SleepTime = value; 
				if (changed)
					OnPropertyChanged("MultiTransferSleepTime");
			}			
		}

		/// <summary>
		/// Determines whether the transfer mode in operations involving multiple
		/// files is automatically changed between ASCII and binary as appropriate.
		/// </summary>
		/// <remarks>Default is TRUE.</remarks>
		[Category("Transfer"), DefaultValue(true),
		Description("Determines whether the transfer mode in operations involving multiple files is automatically changed between ASCII and binary as appropriate.")]
		public bool DetectTransferMode {
			get { return detectTransferMode; }
			set { 
				bool changed = (DetectTransferMode != value);
				detectTransferMode = value;
				if (changed)
					OnPropertyChanged("DetectTransferMode");
			}
		}

		/// <summary>
		/// Get/set Socks proxy configuration.  This can be set to null.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		EditorBrowsable(EditorBrowsableState.Never), Obsolete("Use ProxySettings")]
		public virtual EnterpriseDT.Util.Socks.SocksContext SocksProxySettings {
			get { return ExActiveClient.SocksContext; }
			set { ExActiveClient.SocksContext = value; }
		}

		/// <summary>
		/// Get/set proxy configuration.
		/// </summary>
		[Description("Settings for HTTP and SOCKS proxies."), Category("Connection"), DefaultValue(null),
		TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter)), PropertyOrder(9),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public virtual EnterpriseDT.Net.Proxy.ProxySettings ProxySettings {
			get { return ExActiveClient.ProxySettings; }
			set { 
				bool changed = (ProxySettings != value);
				ExActiveClient.ProxySettings = value;
				// The handler is attached to the new value without a null check, even though the
				// getter documentation allows null.
				value.SetPropertyChangedHandler(new System.ComponentModel.PropertyChangedEventHandler(OnProxySettingsChanged));
				if (changed)
					OnPropertyChanged("ProxySettings");
			}
		}

		/// <summary>
		/// If KeepAliveTransfer is set then the client will periodically contact
		/// the server during large transfers so that the connection doesn't time
		/// out.
		/// </summary>
		[DefaultValue(false), Category("Connection"),
		Description("If KeepAliveTransfer is set then the client will periodically contact the server during large transfers so that the connection doesn't time out."),
		PropertyOrder(11)]
		public bool KeepAliveTransfer {
			get { return keepConnectionAliveTransfer; }
			set { 
				bool changed = (KeepAliveTransfer != value);
				keepConnectionAliveTransfer = value;
				// A wakeup interval of 0 turns the in-transfer keep-alive off; otherwise it
				// follows KeepAlivePeriodSecs as that value stands right now.
				if (!keepConnectionAliveTransfer)
					ftpClient.ServerWakeupInterval = 0;
				else
					ftpClient.ServerWakeupInterval = KeepAlivePeriodSecs;
				if (changed)
					OnPropertyChanged("KeepAliveTransfer");
			}
		}
		
		/// <summary>
		/// If KeepAliveIdle is set then the client will periodically contact
		/// the server in idle time so that the connection doesn't time
		/// out.
		/// </summary>
		[DefaultValue(true), Category("Connection"),
		Description("If KeepAliveIdle is set then the client will periodically contact the server in idle time so that the connection doesn't time out."),
		PropertyOrder(10)]
		public bool KeepAliveIdle {
			get { return keepConnectionAliveIdle; }
			set { 
				// Turning this on while disconnected does not start the thread; OnConnected starts
				// it later. Turning it off only clears a flag, so the running thread stops within
				// its next 500 ms check.
				bool changed = (KeepAliveIdle != value);
				// start/stop KeepAlive thread
				if (value && IsConnected) 
					this.StartKeepAliveThread();
				else 
					StopKeepAliveThread();
				keepConnectionAliveIdle = value;
				if (changed)
					OnPropertyChanged("KeepAliveIdle");
			}
		}
		
		/// <summary>
		/// KeepAlivePeriodSecs is the period (in seconds) at which the client
		/// contacts the server so that the connection doesn't time out.
		/// </summary>
		[DefaultValue(30), Category("Connection"), PropertyOrder(12),
		Description("KeepAlivePeriodSecs is the period (in seconds) at which the client contacts the server so that the connection doesn't time out.")]
		public int KeepAlivePeriodSecs {
			get { return keepAliveTime; }
			set {
				// Zero and negative values are rejected because the keep-alive loop compares
				// elapsed seconds against this period; values from 1 to 9 are allowed but logged
				// as not advised.
				if (value <= 0) {
					throw new ArgumentException("KeepAlivePeriodSecs must be greater than zero.");
				}
				else if (value < 10) {
					log.Warn("Values of KeepAlivePeriodSecs less than " + 10 + " seconds are not advised.");
				}
				bool changed = (KeepAlivePeriodSecs != value);
				keepAliveTime = value;
				if (changed)
					OnPropertyChanged("KeepAlivePeriodSecs");
			}
		}

		/// <summary>
		/// Rules that are used during synchronization operations when no other rules
		/// are specified.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
		Category("Transfer"), 
		TypeConverter(typeof(ExpandableObjectConverter)),
		Description("Rules that are used during synchronization operations when no other rules are specified.")]
		public FTPSyncRules DefaultSyncRules {
			get { return defaultSyncRules; }
		}

		/// <summary>
		/// Number of times to retry a failing file-transfer before giving up
		/// </summary>
		[Category("Transfer"), DefaultValue(3), 
		Description("Number of times to retry a failing file-transfer before giving up.")]
		public int RetryCount {
			get { return retryCount; }
			// Negative values are stored as 0, which turns off the retry loops in SyncUploadFile
			// and SyncDownloadFile.
			set { retryCount = Math.Max(0, value); }
		}

		/// <summary>
		/// Milliseconds to wait for before retrying a failing file-transfer (if RetryCount>0)
		/// </summary>
		[Category("Transfer"), DefaultValue(5000),
		Description("Milliseconds to wait for before retrying a failing file-transfer (if RetryCount>0).")]
		public int RetryDelay {
			get { return retryDelay; }
			set { retryDelay = Math.Max(0, value); }
		}

		/// <summary>
		/// Controls maximum transfer rate in bytes/sec
		/// </summary>
		[Category("Transfer"), DefaultValue(-1), 
		Description("Controls maximum transfer rate in bytes/sec.")]
		public virtual int MaxTransferRate {
			get { return ExActiveClient.MaxTransferRate; }
			set {
				log.Debug("Setting transfer limit of {0} bytes/sec", value);
				bool changed = (ExActiveClient.MaxTransferRate != value);
				ExActiveClient.MaxTransferRate = value;
				if (changed)
					OnPropertyChanged("MaxTransferRate");
			}
		}

		/// <summary>
		/// Whether the control channel is secure - always false for ExFTPConnection
		/// </summary>
		internal virtual bool IsControlChannelSecure {
			get { return false; }
		}

		#region INTERNAL PROPERTIES


		/// <summary>
		/// The active client as an extended file transfer client
		/// </summary>
		protected internal IExFileTransferClient ExActiveClient {
			get {
				// This cast assumes that the active client is always one of the two extended
				// clients that Protocol assigns.
				return (IExFileTransferClient)ActiveClient;
			}
		}

		/// <summary>
		/// The task that is currently executing (should only be null immediately after construction)
		/// </summary>
		internal FTPTask CurrentTask {
			get { lock (currentTaskLock) { return currentTask; } }
			set { lock (currentTaskLock) { currentTask = value; } }
		}

		internal TaskProcessor TaskProcessor {
			get {
				return taskProcessor;
			}
		}

		/// <summary>
		/// Object from which recursive operations can be executed.
		/// </summary>
		internal AbstractRecursiveOperations RecursiveOperations {
			get { 
				return rops; 
			}
		}

		#endregion // INTERNAL PROPERTIES

		/// <summary>
		/// Gets the settings for concurrent transfers.
		/// </summary>
		[Category("Connection"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
		TypeConverter(typeof(ExpandableObjectConverter)), PropertyOrder(13),
		Description("Settings for concurrent transfers.")]
		public ConcurrentTransferSettings ConcurrentTransferSettings {
			get { return poolSettings; }
		}

        /// <summary>
        /// Determines whether directory listings are cached and used unless there has
        /// been a write operation in the meantime, when the cache is cleared.
        /// </summary>
        [DefaultValue(false), Category("Transfer"),
            Description("Cache directory listings")]
        public bool CacheListings {
            get {
                return isDirCached;
            }
            set {
                // The old value is kept so that a cache is created or dropped only when the
                // setting actually changes; setting the same value again leaves the existing cache
                // as it is.
                bool originalVal = isDirCached;
                isDirCached = value;

                // if we're turning off the dir cacheing, deactivate the cache
                if ((originalVal == true) && (isDirCached == false)
                    && (dirCache != null)) {
                    dirCache.Deactivate();
                    dirCache=null;
                }

                //if we're turning on the dir cacheing...
                else if ((originalVal == false) && (isDirCached == true)) {
                    dirCache = new DirectoryCache(this);
                }
            }
        }

        /// <summary>
        /// Occurs when the component encounters an error.
        /// </summary>
        [Category("Connection"), Description("Occurs when the component encounters an error.")]
        public virtual event FTPErrorEventHandler Error {
            add {
                FTPErrorEventHandler currentHandler;
                FTPErrorEventHandler newHandler;
                FTPErrorEventHandler comparedHandler;
                // This is a lock-free add: the exchange is retried until no other thread has
                // changed the delegate between the read and the write. Every event accessor below
                // uses the same loop.
                do {
                    currentHandler = errorEvent;
                    newHandler = (FTPErrorEventHandler)Delegate.Combine(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPErrorEventHandler>(ref errorEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
            remove {
                FTPErrorEventHandler currentHandler;
                FTPErrorEventHandler newHandler;
                FTPErrorEventHandler comparedHandler;
                do {
                    currentHandler = errorEvent;
                    newHandler = (FTPErrorEventHandler)Delegate.Remove(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPErrorEventHandler>(ref errorEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
        }
        /// <summary>
        /// Triggered before synchronization actions are begun.
        /// </summary>
        /// <remarks>
        /// By cancelling this event (by using the FTPSyncEventArgs.Cancel member), the
        /// whole synchronization operation can be called off before any synchronization
        /// action is carried out.
        /// </remarks>
        [Category("Transfer"), Description("Triggered before synchronization actions are begun.")]
        public event FTPSyncEventHandler Synchronizing {
            add {
                FTPSyncEventHandler currentHandler;
                FTPSyncEventHandler newHandler;
                FTPSyncEventHandler comparedHandler;
                do {
                    currentHandler = synchronizingEvent;
                    newHandler = (FTPSyncEventHandler)Delegate.Combine(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPSyncEventHandler>(ref synchronizingEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
            remove {
                FTPSyncEventHandler currentHandler;
                FTPSyncEventHandler newHandler;
                FTPSyncEventHandler comparedHandler;
                do {
                    currentHandler = synchronizingEvent;
                    newHandler = (FTPSyncEventHandler)Delegate.Remove(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPSyncEventHandler>(ref synchronizingEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
        }
        /// <summary>
        /// Triggered when synchronization actions have been completed.
        /// </summary>
        [Category("Transfer"), Description("Triggered when synchronization actions have been completed.")]
        public event FTPSyncEventHandler Synchronized {
            add {
                FTPSyncEventHandler currentHandler;
                FTPSyncEventHandler newHandler;
                FTPSyncEventHandler comparedHandler;
                do {
                    currentHandler = synchronizedEvent;
                    newHandler = (FTPSyncEventHandler)Delegate.Combine(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPSyncEventHandler>(ref synchronizedEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
            remove {
                FTPSyncEventHandler currentHandler;
                FTPSyncEventHandler newHandler;
                FTPSyncEventHandler comparedHandler;
                do {
                    currentHandler = synchronizedEvent;
                    newHandler = (FTPSyncEventHandler)Delegate.Remove(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPSyncEventHandler>(ref synchronizedEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
        }
        /// <summary>
        /// Triggered when a decision is being made on how to synchronize a particular
        /// file (i.e. transfer, delete or skip).
        /// </summary>
        [Category("Transfer"), Description("Triggered when a decision is being made on how to synchronize a particular file (i.e. transfer, delete or skip).")]
        public event FTPSyncFileEventHandler SynchronizingFile {
            add {
                FTPSyncFileEventHandler currentHandler;
                FTPSyncFileEventHandler newHandler;
                FTPSyncFileEventHandler comparedHandler;
                do {
                    currentHandler = synchronizingFileEvent;
                    newHandler = (FTPSyncFileEventHandler)Delegate.Combine(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPSyncFileEventHandler>(ref synchronizingFileEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
            remove {
                FTPSyncFileEventHandler currentHandler;
                FTPSyncFileEventHandler newHandler;
                FTPSyncFileEventHandler comparedHandler;
                do {
                    currentHandler = synchronizingFileEvent;
                    newHandler = (FTPSyncFileEventHandler)Delegate.Remove(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPSyncFileEventHandler>(ref synchronizingFileEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
        }

        /// <summary>
        /// Occurs when properties are loaded from a file.
        /// </summary>
        [Category("Property Changed"), Description("Occurs when properties are loaded from a file.")]
        public virtual event FTPLoadSaveEventHandler PropertiesLoaded {
            add {
                FTPLoadSaveEventHandler currentHandler;
                FTPLoadSaveEventHandler newHandler;
                FTPLoadSaveEventHandler comparedHandler;
                do {
                    currentHandler = propertiesLoadedEvent;
                    newHandler = (FTPLoadSaveEventHandler)Delegate.Combine(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPLoadSaveEventHandler>(ref propertiesLoadedEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
            remove {
                FTPLoadSaveEventHandler currentHandler;
                FTPLoadSaveEventHandler newHandler;
                FTPLoadSaveEventHandler comparedHandler;
                do {
                    currentHandler = propertiesLoadedEvent;
                    newHandler = (FTPLoadSaveEventHandler)Delegate.Remove(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPLoadSaveEventHandler>(ref propertiesLoadedEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
        }
        /// <summary>
        /// Occurs when properties are cleared.
        /// </summary>
		[Category("Property Changed"), Description("Occurs when properties are cleared.")]
        public virtual event FTPLoadSaveEventHandler PropertiesCleared {
            add {
                FTPLoadSaveEventHandler currentHandler;
                FTPLoadSaveEventHandler newHandler;
                FTPLoadSaveEventHandler comparedHandler;
                do {
                    currentHandler = propertiesClearedEvent;
                    newHandler = (FTPLoadSaveEventHandler)Delegate.Combine(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPLoadSaveEventHandler>(ref propertiesClearedEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
            remove {
                FTPLoadSaveEventHandler currentHandler;
                FTPLoadSaveEventHandler newHandler;
                FTPLoadSaveEventHandler comparedHandler;
                do {
                    currentHandler = propertiesClearedEvent;
                    newHandler = (FTPLoadSaveEventHandler)Delegate.Remove(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPLoadSaveEventHandler>(ref propertiesClearedEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
        }
        /// <summary>
        /// Occurs when properties are saved to a file.
        /// </summary>
		[Category("Property Changed"), Description("Occurs when properties are saved to a file.")]
        public virtual event FTPLoadSaveEventHandler PropertiesSaved {
            add {
                FTPLoadSaveEventHandler currentHandler;
                FTPLoadSaveEventHandler newHandler;
                FTPLoadSaveEventHandler comparedHandler;
                do {
                    currentHandler = propertiesSavedEvent;
                    newHandler = (FTPLoadSaveEventHandler)Delegate.Combine(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPLoadSaveEventHandler>(ref propertiesSavedEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
            remove {
                FTPLoadSaveEventHandler currentHandler;
                FTPLoadSaveEventHandler newHandler;
                FTPLoadSaveEventHandler comparedHandler;
                do {
                    currentHandler = propertiesSavedEvent;
                    newHandler = (FTPLoadSaveEventHandler)Delegate.Remove(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPLoadSaveEventHandler>(ref propertiesSavedEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
        }

        /// <summary>
        /// Occurs when an asynchronous task is queued.
        /// </summary>
        [Category("Async Tasks"), Description("Occurs when an asynchronous task is queued.")]
        public event FTPTaskEventHandler TaskQueued {
            add {
                FTPTaskEventHandler currentHandler;
                FTPTaskEventHandler newHandler;
                FTPTaskEventHandler comparedHandler;
                do {
                    currentHandler = taskQueuedEvent;
                    newHandler = (FTPTaskEventHandler)Delegate.Combine(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPTaskEventHandler>(ref taskQueuedEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
            remove {
                FTPTaskEventHandler currentHandler;
                FTPTaskEventHandler newHandler;
                FTPTaskEventHandler comparedHandler;
                do {
                    currentHandler = taskQueuedEvent;
                    newHandler = (FTPTaskEventHandler)Delegate.Remove(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPTaskEventHandler>(ref taskQueuedEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
        }
        /// <summary>
        /// Occurs just before an asynchronous task is about to run.
        /// </summary>
        [Category("Async Tasks"), Description("Occurs just before an asynchronous task is about to run.")]
        public event FTPTaskEventHandler TaskRunning {
            add {
                FTPTaskEventHandler currentHandler;
                FTPTaskEventHandler newHandler;
                FTPTaskEventHandler comparedHandler;
                do {
                    currentHandler = taskRunningEvent;
                    newHandler = (FTPTaskEventHandler)Delegate.Combine(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPTaskEventHandler>(ref taskRunningEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
            remove {
                FTPTaskEventHandler currentHandler;
                FTPTaskEventHandler newHandler;
                FTPTaskEventHandler comparedHandler;
                do {
                    currentHandler = taskRunningEvent;
                    newHandler = (FTPTaskEventHandler)Delegate.Remove(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPTaskEventHandler>(ref taskRunningEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
        }
        /// <summary>
        /// Occurs after an asynchronous task has completed.
        /// </summary>
        [Category("Async Tasks"), Description("Occurs after an asynchronous task has completed.")]
        public event FTPTaskEventHandler TaskCompleted {
            add {
                FTPTaskEventHandler currentHandler;
                FTPTaskEventHandler newHandler;
                FTPTaskEventHandler comparedHandler;
                do {
                    currentHandler = taskCompletedEvent;
                    newHandler = (FTPTaskEventHandler)Delegate.Combine(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPTaskEventHandler>(ref taskCompletedEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
            remove {
                FTPTaskEventHandler currentHandler;
                FTPTaskEventHandler newHandler;
                FTPTaskEventHandler comparedHandler;
                do {
                    currentHandler = taskCompletedEvent;
                    newHandler = (FTPTaskEventHandler)Delegate.Remove(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPTaskEventHandler>(ref taskCompletedEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
        }
        /// <summary>
        /// Occurs after an asynchronous task has been cancelled
        /// </summary>
        [Category("Async Tasks"), Description("Occurs after an asynchronous task has been cancelled")]
        public event FTPTaskEventHandler TaskCancelled {
            add {
                FTPTaskEventHandler currentHandler;
                FTPTaskEventHandler newHandler;
                FTPTaskEventHandler comparedHandler;
                do {
                    currentHandler = taskCancelledEvent;
                    newHandler = (FTPTaskEventHandler)Delegate.Combine(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPTaskEventHandler>(ref taskCancelledEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
            remove {
                FTPTaskEventHandler currentHandler;
                FTPTaskEventHandler newHandler;
                FTPTaskEventHandler comparedHandler;
                do {
                    currentHandler = taskCancelledEvent;
                    newHandler = (FTPTaskEventHandler)Delegate.Remove(currentHandler, value);
                    comparedHandler = Interlocked.CompareExchange<FTPTaskEventHandler>(ref taskCancelledEvent, newHandler, currentHandler);
                } while (comparedHandler != currentHandler);
            }
        }

        #region Connect

        /// <summary>
        /// Connects to the FTP site or host specified in the ServerAddress property
        /// </summary>
        [MethodIdentifier(MethodIdentifier.Connect)]
		public override void Connect() {
			// The pool is prepared before the main connection opens, so tasks queued right after
			// connecting can use pooled connections.
			this.pool.Initialize();
			base.Connect();
		}

		/// <summary>
        /// Called after login is authenticated. Checks if the MODE Z compression is needed.
		/// </summary>
		public override void PostLogin() {
			base.PostLogin();
            // CRC support is assumed again after every login, because a server reached by a new
            // session may accept XCRC even though an earlier one did not.
            this.crcSupported = true;
			
			// turn on MODE Z compression if user wants it
            if ((ftpType == FileTransferProtocol.FTP) || (ftpType == FileTransferProtocol.FTPSExplicit) ||
                (ftpType == FileTransferProtocol.FTPSImplicit)) {
				if(compressionPreferred_) {
					try {
						((ExFTPClient)ftpClient).EnableModeZCompression();
					}
					catch(Exception e) {
						log.Warn("Failed to enable MODE Z compression: " + e.Message);
					}
				}
			}
		}

        /// <summary>
        /// Logs into the server using the supplied username and password properties. If HTTP is not used, the base method is called.
        /// </summary>
        protected override bool PerformAutoLogin()
        {
            // HTTP has no login exchange, so the credentials are only stored on the client and the
            // logged-in event is raised as successful straight away.
            if(Protocol.Equals(FileTransferProtocol.HTTP))
            {
                OnLoggingIn(UserName, Password, false);
                ((HttpClient)ActiveClient).UserName = UserName;
                ((HttpClient)ActiveClient).Password = Password;
                OnLoggedIn(UserName, Password, true);
                return true;
            }

            return base.PerformAutoLogin();
        }  
		#endregion // Connect

		#region UPLOAD

		#region LOGIN

		/// <summary>
		/// Clears the task queue and cancels any pool operations of this connection. 
		/// </summary>
		/// <param name="interruptCurrentTransfer">Whether to stop and interrupt current transfers.</param>
		public void AbortAsynchronous(bool interruptCurrentTransfer) {
			// cancel the current task if a transfer is in progress if requested
			if (interruptCurrentTransfer && base.IsTransferring) {
				// Only this connection's own transfer is interrupted here; pool transfers are
				// cancelled further down whether or not an interrupt was asked for.
				CancelTransfer();
			}

			// clear the task queue and cancel any current pool transfers
			taskProcessor.CancelQueuedTasks(null);
			pool.CancelTransfers();						
		}


		/// <summary>
		/// Closes down the current connection.
		/// </summary>
		[MethodIdentifier(MethodIdentifier.Close, typeof(bool))]
		public override void Close(bool abruptClose) {
			Close(abruptClose, null);
		}

		/// <summary>
		/// Closes down the current connection.
		/// </summary>
		internal override void Close(bool abruptClose, Exception ex) {			
			// The listing cache is cleared first, so a later session does not see listings from
			// this one.
			ClearDirectoryCache();
			this.AbortAsynchronous(abruptClose);
			// The pool is closed before the base close, so pooled connections are shut down while
			// the main connection is still being torn down.
			if (pool.Enabled) {
				pool.Close(abruptClose, ex);
			}
			base.Close(abruptClose, ex);
		}

		/// <summary>
		/// Begins an asynchronous connect.
		/// </summary>
		/// <param name="callback">Callback to notify when connection complete</param>
		/// <param name="state">Client state to be passed to callback delegate</param>
		/// <returns></returns>
		public virtual IAsyncResult BeginConnect(AsyncCallback callback, Object state) {
			try {
                // The log tag is set only for the duration of queueing the task; the task itself
                // runs on the processor's thread.
                Logger.SetTag(logTag);
				return BeginTask(MethodIdentifier.Connect, false, callback, state);
			}
			finally {
                Logger.ClearTag();
			}
		}

		/// <summary>
		/// Indicate end of the connection operation
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual void EndConnect(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.Connect);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begins an asynchronous close task.
		/// </summary>
		/// <param name="callback">Callback to notify when close operation complete</param>
		/// <param name="state">Client state to be passed with the callback</param>
		/// <returns></returns>
		public virtual IAsyncResult BeginClose(AsyncCallback callback, Object state) {
			// This overload always asks for an abrupt close.
			return BeginTask(MethodIdentifier.Close, false, callback, state, true);
		}

		/// <summary>
		/// Begins an asynchronous close task.
		/// </summary>
		/// <param name="abruptClose">Whether to close the connection abruptly</param>
		/// <param name="callback">Callback to notify when close operation complete</param>
		/// <param name="state">Client state to be passed with the callback</param>
		/// <returns></returns>
		public virtual IAsyncResult BeginClose(bool abruptClose, AsyncCallback callback, Object state) {
			return BeginTask(MethodIdentifier.Close, false, callback, state, abruptClose);

		}

		/// <summary>
		/// Indicates completion of the close operation
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual void EndClose(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.Close);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begin login task
		/// </summary>
		public virtual IAsyncResult BeginLogin(AsyncCallback callback, Object state) {
			CheckFTPType(true);
			return BeginTask(MethodIdentifier.Login, false, callback, state);
		}

		/// <summary>
		/// End asynchronous login
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual void EndLogin(IAsyncResult asyncResult) {
			CheckFTPType(true);
			CheckAsyncResult(asyncResult, MethodIdentifier.Login);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begin asynchronous username send
		/// </summary>
		/// <param name="user">Username</param>
		/// <param name="callback">Callback to post back to</param>
		/// <param name="state">State</param>
		/// <returns></returns>
		public virtual IAsyncResult BeginSendUserName(String user, AsyncCallback callback, Object state) {
			CheckFTPType(true);
			return BeginTask(MethodIdentifier.SendUserName, false, callback, state, user);
		}

		/// <summary>
		/// End asynchronous username send
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual void EndSendUserName(IAsyncResult asyncResult) {
			CheckFTPType(true);
			CheckAsyncResult(asyncResult, MethodIdentifier.SendUserName);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begins an asynchronous password send to an FTP server.  Prior to this operation a connection must have 
		/// been established and the login disabled, or an exception will be raised.
		/// </summary>
		/// <param name="password">The login password.</param>
		/// <param name="callback">Callback to post back to when complete</param>
		/// <param name="state">State to pass through along with callback</param>
		public virtual IAsyncResult BeginSendPassword(String password, AsyncCallback callback, Object state) {
			CheckFTPType(true);
			return BeginTask(MethodIdentifier.SendPassword, false, callback, state, password);
		}

		/// <summary>
		/// End asynchronous password send
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual void EndSendPassword(IAsyncResult asyncResult) {
			CheckFTPType(true);
			CheckAsyncResult(asyncResult, MethodIdentifier.SendPassword);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Logs in to an FTP server.  Prior to this operation a connection must have been 
		/// established and the login disabled, or an exception will be raised.
		/// </summary>
		[MethodIdentifier(MethodIdentifier.Login)]
		public override void Login() {
			base.Login();
		}

		/// <summary>
		/// Sends a username to the connection. This is only required when not sending login
		/// info directly.
		/// </summary>
		/// <param name="user">The login user name.</param>		
		[MethodIdentifier(MethodIdentifier.SendUserName, typeof(string))]
		public override void SendUserName(String user) {
			base.SendUserName(user);
		}

		/// <summary>
		/// Sends a password to the FTP server as part of the login process.
		/// </summary>
		/// <param name="loginPassword">The login password.</param>		
		[MethodIdentifier(MethodIdentifier.SendPassword, typeof(string))]
		public override void SendPassword(String loginPassword) {
			base.SendPassword(loginPassword);
		}


		#endregion // LOGIN

		#region RESUME
		/// <summary>
		/// Resumes a transfer previously interrupted by a call to Cancel.
		/// The assumption is that this is an upload.
		/// </summary>
		[MethodIdentifier(MethodIdentifier.ResumeTransfer), Obsolete("Use ResumeNextTransfer")]
		public override void ResumeTransfer() {
			base.ResumeTransfer();
		}

		/// <summary>
		/// Resumes the next transfer (upload or download), which was interrupted by a call 
		/// to Cancel.
		/// </summary>
		[MethodIdentifier(MethodIdentifier.ResumeNextTransfer)]
		public override void ResumeNextTransfer() {
			base.ResumeNextTransfer();
		}

		/// <summary>
		/// Resumes the next download from the given offset.
		/// </summary>
		/// <param name="offset">Download offset in bytes</param>
		[MethodIdentifier(MethodIdentifier.ResumeNextDownload, typeof(Int64))]
		public override void ResumeNextDownload(long offset) {
			base.ResumeNextDownload(offset);
		}

        #endregion // RESUME

        #region CancelTransfer
        /// <summary>
        /// Interrupts the current transfer (if any) and cancels any pool transfers (if any). This can be resumed
        /// using the ResumeNextTransfer methods.
        /// </summary>
        public override void CancelTransfer() {
            // Firstly, stop the synchronizer
            synchronizer.Cancel();
            // Secondly cancel anything in progress
            base.CancelTransfer();
            pool.CancelTransfers();
        }

        /// <summary>
        /// Cancels the specified task, either aborting in-progress or removing a queued task.
        /// </summary>
        /// <param name="task">The asynchronous task to cancel</param>
        /// <returns>true if the task was canceled, false otherwise.</returns>
        public bool CancelTask(IAsyncResult task) {
            try {
                Logger.SetTag(logTag);
                if (!(task is EnterpriseDT.Net.Ftp.FTPTask)) {
                    throw new ArgumentException("Only an object returned by a connection's BeginXYZ() method may be passed to CancelTask.");
                }
                FTPTask ftpTask = (FTPTask)task;
                return this.CancelTask(ftpTask.TaskID);
            }
            finally {
                Logger.ClearTag();
            }
        }

        /// <summary>
        /// Cancels the task with the specified ID
        /// </summary>
        /// <param name="taskID">The task ID of the task to cancel</param>
        /// <returns>true if the task was canceled</returns>
        public bool CancelTask(int taskID) {
            return taskProcessor.CancelTask(taskID);
        }

        #endregion // CancelTransfer

        #region ResumeTransfer
        /// <summary>
        /// Begins an asynchronous resume task.
        /// </summary>
		/// <param name="callback">Callback to notify when resume operation is complete</param>
		/// <param name="state">Client state to be passed with the callback</param>
        /// <returns></returns>
        public virtual IAsyncResult BeginResumeTransfer(AsyncCallback callback, Object state) {
            return BeginTask(MethodIdentifier.ResumeTransfer, false, callback, state);
        }

        /// <summary>
        /// Indicates completion of the resume operation
        /// </summary>
        /// <param name="asyncResult"></param>
        public virtual void EndResumeTransfer(IAsyncResult asyncResult) {
            CheckAsyncResult(asyncResult, MethodIdentifier.ResumeTransfer);
            ((FTPTask)asyncResult).WaitForCompletion();
        }

        #endregion // RESUME TRANSFER

		#region TransferFileFXP

		/// <summary>
		///  Transfers a file from one server to another using FXP.
		/// </summary>
		/// <param name="destination">FTP connection to destination server</param>
		/// <param name="sourceFile">Source file name</param>
		/// <param name="destinationFile">Destination file name</param>
		/// <exception cref="FTPException">If either connection is not a standard FTP connection or the server replies unexpectedly</exception>        
        [MethodIdentifier(MethodIdentifier.TransferFileFXP, typeof(ExFTPConnection), typeof(string), typeof(string))]
        public void TransferFileFXP(ExFTPConnection destination, string sourceFile, string destinationFile) {
            // FXP needs both ends to be plain FTP, because the PASV, PORT, STOR and RETR commands
            // are sent straight down each control channel.
            if (this.Protocol != FileTransferProtocol.FTP || destination.Protocol != FileTransferProtocol.FTP) {
                throw new FTPException("FXP is only supported for standard FTP");
            }
            FTPClient sourceFtpClient = ftpClient;
            FTPClient destinationFtpClient = (FTPClient)destination.ActiveClient;
            
            // Both connections are marked as transferring, which keeps their keep-alive threads
            // from sending test commands in the middle of the FXP exchange.
            this.isTransferringData = true;
            destination.SetTransferringData(true);

            try {
                // The source server is put into passive mode, and the address it returns is passed
                // to the destination in a PORT command, so the destination connects directly to
                // the source.
                FTPReply reply = sourceFtpClient.InvokeFTPCommand("PASV"); 
                sourceFtpClient.ValidateReply(reply, "227");

                // Get the active coordinates
                string activeCoordinates = reply.ReplyText;
                string activeIPAddressWithPort = sourceFtpClient.ParseForActiveCoordinates(activeCoordinates);
                if (activeIPAddressWithPort == null) {
                    throw new MalformedReplyException("Malformed PASV reply: " + activeCoordinates);
                }

                // Send the port
                System.Text.StringBuilder sbPort = new System.Text.StringBuilder("PORT ");
                sbPort.Append(activeIPAddressWithPort);
                reply = destinationFtpClient.InvokeFTPCommand(sbPort.ToString());
                String[] validPortCodes = { "200", "250" };
                destinationFtpClient.ValidateReply(reply, validPortCodes);

                // STOR command
                reply = destinationFtpClient.InvokeFTPCommand("STOR " + destinationFile);
                // STOR is sent to the destination before RETR is sent to the source, so the
                // destination is already waiting when the source begins sending data.
                String[] storValidCodes = { "125", "150", "151", "350" };
                destinationFtpClient.ValidateReply(reply, storValidCodes);

                // RETR command
                reply = sourceFtpClient.InvokeFTPCommand("RETR " + sourceFile);
                String[] retrValidCodes = { "125", "150" };
                sourceFtpClient.ValidateReply(reply, retrValidCodes);

                // Receive the transfer validation from the destination
                destinationFtpClient.ValidateTransfer();

                // Receive transfer validation from the source
                sourceFtpClient.ValidateTransfer();
            }
            finally {
                // The transferring flags are cleared even when a command fails, otherwise
                // keep-alive on both connections would stay paused.
                this.isTransferringData = false;
                destination.SetTransferringData(false);
            }
        }

        #endregion // TransferFileFXP

        #region upload streams / strings
        /// <summary>
        /// Upload from a stream. The stream must contain the data of the file to be uploaded.
        /// This will close the stream when the method returns unless the CloseStreamAfterTransfer
        /// property is set to false.
        /// </summary>
        /// <param name="srcStream">Stream containing the data of the source file</param>
        /// <param name="remoteFile">The name of the remote file to be created</param>
        [MethodIdentifier(MethodIdentifier.UploadStream, typeof(Stream), typeof(string))]
        public override void UploadStream(Stream srcStream, string remoteFile) {
            base.UploadStream(srcStream, remoteFile);
        }

        /// <summary>
        /// Upload a file to the remote host from a byte array.
        /// </summary>
        /// <param name="bytes">Bytes to upload</param>
        /// <param name="remoteFile">The name of the remote file to be created</param>
        [MethodIdentifier(MethodIdentifier.UploadByteArray, typeof(Byte[]), typeof(string))]
        public override void UploadByteArray(byte[] bytes, string remoteFile) {
            base.UploadByteArray(bytes, remoteFile);
        }

        /// <summary>
        /// Upload from a stream, optionally appending to the remote file.
        /// </summary>
        /// <param name="srcStream">Stream containing the data of the source file</param>
        /// <param name="remoteFile">The name of the remote file</param>
        /// <param name="append">If TRUE appending is enabled</param>
        [MethodIdentifier(MethodIdentifier.UploadStream, typeof(Stream), typeof(string), typeof(bool))]
        public override void UploadStream(Stream srcStream, string remoteFile, bool append) {
            base.UploadStream(srcStream, remoteFile, append);
        }

        /// <summary>
        /// Upload a file to the remote host from a byte array, optionally appending to the remote file.
        /// </summary>
        /// <param name="bytes">Bytes to upload</param>
        /// <param name="remoteFile">The name of the remote file</param>
        /// <param name="append">If TRUE appending is enabled</param>
        [MethodIdentifier(MethodIdentifier.UploadByteArray, typeof(Byte[]), typeof(string), typeof(bool))]
        public override void UploadByteArray(byte[] bytes, string remoteFile, bool append) {
            base.UploadByteArray(bytes, remoteFile, append);
        }

        /// <summary>
        /// Begin asynchronous upload of a stream.
        /// </summary>
        /// <param name="srcStream">Stream to upload</param>
        /// <param name="remoteFile">Destination file name on server</param>
        /// <param name="callback">Notified on completion of the upload</param>
        /// <param name="state">State to pass through to callback</param>
        /// <returns>Async result object</returns>
        public virtual IAsyncResult BeginUploadStream(Stream srcStream, String remoteFile, AsyncCallback callback, Object state) {
            return BeginTask(MethodIdentifier.UploadStream, true, callback, state, srcStream, remoteFile);
        }

        /// <summary>
        /// Begin asynchronous upload of a stream, optionally appending to the remote file.
        /// </summary>
        /// <param name="srcStream">Stream to upload</param>
        /// <param name="remoteFile">Destination file name on server</param>
        /// <param name="append">If TRUE appending is enabled</param>
        /// <param name="callback">Notified on completion of the upload</param>
        /// <param name="state">State to pass through to callback</param>
        /// <returns>Async result object</returns>
        public virtual IAsyncResult BeginUploadStream(Stream srcStream, String remoteFile, bool append, AsyncCallback callback, Object state) {
            return BeginTask(MethodIdentifier.UploadStream, true, callback, state, srcStream, remoteFile, append);
        }

        /// <summary>
        /// Complete asynchronous upload of a stream.
        /// </summary>
        /// <param name="asyncResult"></param>
        public virtual void EndUploadStream(IAsyncResult asyncResult) {
            CheckAsyncResult(asyncResult, MethodIdentifier.UploadStream);
            ((FTPTask)asyncResult).WaitForCompletion();
        }

        /// <summary>
        /// Begin asynchronous upload
        /// </summary>
        /// <param name="bytes">Bytes to upload to server</param>
        /// <param name="remoteFile">Remote file name</param>
        /// <param name="callback">To notify on completion of upload</param>
        /// <param name="state">State</param>
        public virtual IAsyncResult BeginUploadByteArray(byte[] bytes, String remoteFile, AsyncCallback callback, Object state) {
            return BeginTask(MethodIdentifier.UploadByteArray, true, callback, state, bytes, remoteFile);
        }

        /// <summary>
        /// Begin asynchronous upload, optionally appending to the remote file.
        /// </summary>
        /// <param name="bytes">Bytes to upload to server</param>
        /// <param name="remoteFile">Remote file name</param>
        /// <param name="append">If TRUE appending is enabled</param>
        /// <param name="callback">To notify on completion of upload</param>
        /// <param name="state">State</param>
        public virtual IAsyncResult BeginUploadByteArray(byte[] bytes, String remoteFile, bool append, AsyncCallback callback, Object state) {
            return BeginTask(MethodIdentifier.UploadByteArray, true, callback, state, bytes, remoteFile, append);
        }

        /// <summary>
        /// End asynchronous upload of byte array.
        /// </summary>
        /// <param name="asyncResult"></param>
        public virtual void EndUploadByteArray(IAsyncResult asyncResult) {
            CheckAsyncResult(asyncResult, MethodIdentifier.UploadByteArray);
            ((FTPTask)asyncResult).WaitForCompletion();
        }
        #endregion // upload streams / strings upload
        #region upload file

        /// <summary>
        /// Upload file to the remote site. 
        /// If the remote path is omitted the file will be placed in the user's default home directory. 
        /// If the filename is omitted the original name will be retained. 
        /// </summary>
        /// <param name="localPath">The local path of the file to be uploaded.</param>
        /// <param name="remoteFile">The name of the remote file to be created. If null, the name of
        /// the file is used.</param>
        /// <param name="append">If TRUE appending is enabled</param>
        [Obsolete("Use UploadFile(string, string, WriteMode)")]
        public override void UploadFile(string localPath, string remoteFile, bool append) {
            WriteMode writeMode = append ? WriteMode.Append : WriteMode.Overwrite;

            // With the pool on, this synchronous call queues a task and then blocks on it, so the
            // upload still goes through the task processor and its retry handling.
            if (!this.poolSettings.Enabled) { // if no pool, we block till complete then execute callback
                SyncUploadFile(localPath, remoteFile, writeMode);
            }
            else { // if pool enabled, then use a connection from the pool
                ((FTPTask)BeginUploadFile(localPath, remoteFile, writeMode, null, null)).WaitForCompletion();
            }
        }

        /// <summary>
        /// Synchronous upload of a file which supports retry if
        /// connection lost
        /// </summary>
        /// <param name="localPath">Path of local file to upload</param>
        /// <param name="remoteFile">Path of remote file</param>
        /// <param name="writeMode">Indicates if overwrite, append or resume mode</param>
        [MethodIdentifier(MethodIdentifier.UploadFile, typeof(string), typeof(string), typeof(WriteMode))]
        protected void SyncUploadFile(String localPath, String remoteFile, WriteMode writeMode) {
            // A resume wouldn't have worked in ASCII mode anyway, but to save any trouble we'll
            // just scrap it now
            if (writeMode == WriteMode.Resume && (this.TransferType != FTPTransferType.BINARY)) {
                // Resume works by byte offset, and ASCII line-ending conversion makes such offsets
                // unreliable, so resume is only used for binary transfers.
                log.Debug("Can't resume if not binary mode - overwriting");
                writeMode = WriteMode.Overwrite;
            }

            // lock client while we execute sync transfers
            bool lockTaken = false;
            try {
                // The client lock stops any other synchronous operation from sending commands on
                // this connection while the upload and its retries are running.
                Monitor.Enter(clientLock, ref lockTaken);
                // Append uploads are never retried, because resending after a partial append would
                // add the same data to the remote file a second time.
                if (retryCount == 0 || writeMode == WriteMode.Append) {
                    // no attempt at recovery
                    base.UploadFile(localPath, remoteFile, writeMode);
                }
                else {
                    // attempt 1 to 1+retryCount
                    int attempt = 1;
                    while (true) {
                        try {
                            // After the first attempt a binary upload switches to resume mode, so
                            // a retry carries on from what the server already holds instead of
                            // sending the whole file again.
                            if (attempt > 1 && this.TransferType == FTPTransferType.BINARY) {
                                // Only BINARY supports a resume
                                writeMode = WriteMode.Resume;
                            }
                            log.Debug("Attempt {0}: {1} {2}", attempt, remoteFile, writeMode);
                            if (IsConnected) {
                                base.UploadFile(localPath, remoteFile, writeMode);
                                break;
                            }
                            else {
                                log.Warn("Connection broken - attempt failed");
                                // An IOException is thrown on purpose when disconnected, because
                                // ProcessTransferException treats it as recoverable and reconnects
                                // before the next attempt.
                                throw new System.IO.IOException("Connection broken");
                            }
                        }
                        catch (Exception e) {
                            // A false result means the error cannot be recovered or the retries
                            // have run out, so the original exception is rethrown.
                            if (!ProcessTransferException(e, attempt)) throw;
                        }
                        
                        attempt++;
                    } // while
                }

                // if we reach here, transfer was successful, so check it
                IntegrityCheckTransfer(localPath, remoteFile, writeMode == WriteMode.Append);
            } // outer try
            finally {
                if (lockTaken) Monitor.Exit(clientLock);
            }
        } // SyncUploadFile

		private void IntegrityCheckTransfer(string localPath, string remoteFile, bool append) {
            if (integrityCheckTransfers) {
                // Only binary, non-append transfers are checked, because ASCII conversion and
                // appending both make the local and remote contents differ legitimately.
                if (ftpType != FileTransferProtocol.HTTP && ftpType != FileTransferProtocol.SCP && !append && TransferType == FTPTransferType.BINARY) {
					if (crcSupported) {
						try {
							this.IntegrityCheckTransferCRC(localPath, remoteFile);
						} 
						catch (FTPIntegrityCheckException) {
							// rethrow problems with integrity
							throw;
						}
						catch(FileTransferException e) {
							// problem with XCRC command - likely not supported
							crcSupported = false;
							log.Debug("CRC checking not supported. Using size (" + e.Message + ")");
							this.IntegrityCheckTransferSize(localPath, remoteFile);
						}
						catch(NotSupportedException e) {
							// problem with XCRC command - unsupported
							crcSupported = false;
							log.Debug("CRC checking not supported. Using size (" + e.Message + ")");
							this.IntegrityCheckTransferSize(localPath, remoteFile);
						}
					}
					else {
						log.Debug("CRC checking not supported. Using size");
						this.IntegrityCheckTransferSize(localPath, remoteFile);
					}
				}
				else {
					log.Warn("Could not integrity check transfer - must be binary, FTP/FTPS and not append mode");
				}
			}
		}

		private void IntegrityCheckTransferCRC(string localPath, string remoteFile) {
			// A length of -1 checks the whole file; the remote CRC starts at offset 0, while the
			// local CRC is given -1 for its offset.
			uint remoteCrc = ((IExFileTransferClient)ActiveClient).GetRemoteCRC(remoteFile, 0, -1);
            String path = localPath;
            if (localDir != null) {
                // A relative local path is resolved against LocalDirectory, so the file that was
                // checked is the file that was transferred.
                path = RelativePathToAbsolute(localDir, localPath);
            }
			uint localCrc = ((IExFileTransferClient)ActiveClient).GetLocalCRC(path, -1, -1);

			if (remoteCrc == localCrc) {
				log.Debug("CRCs match - files identical");
			}
			else {
				string msg = string.Format("Integrity check failure - CRCs do not match ({0} != {1})", 
					localCrc, 
					remoteCrc);
				log.Error(msg);
				throw new FTPIntegrityCheckException(msg);
			}
		}

		private void IntegrityCheckTransferSize(string localPath, string remoteFile) {
			FTPTransferType originalTransferType = this.TransferType;
			// In ASCII mode the reported size may not be the byte count, so the size is read in
			// binary mode and ASCII is then restored.
			if (originalTransferType == FTPTransferType.ASCII) {
				this.TransferType = FTPTransferType.BINARY;
			}
			long remoteFileLength = ((IExFileTransferClient)ActiveClient).Size(remoteFile);
			if (originalTransferType == FTPTransferType.ASCII) {
				this.TransferType = FTPTransferType.ASCII;
			}
            String path = localPath;
            if (localDir != null) {
                path = RelativePathToAbsolute(localDir, localPath);
            }
			System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);

			// Equal sizes count as a pass, so content that differs but has the same length is not
			// detected.
			if (fileInfo.Length == remoteFileLength) {
				log.Debug("Sizes match - files assumed identical");
			}
			else {
				string msg = "Integrity check failure - sizes do not match (" + fileInfo.Length + " != " + remoteFileLength + ")";
				log.Error(msg);
				throw new FTPIntegrityCheckException(msg);
			}
		}

		/// <summary>
		/// Upload the contents of the specified directory, including subdirectories (to
		/// arbitrary depth) from the specified path.  If the remote directory does not exist it
		/// will created, otherwise (if the remote directory exists already) then files of
		/// the same name in the remote directory will be overwritten and other files
		/// in the remote directory will remain untouched.
		/// </summary>
		/// <param name="localDirectory">The local Path of the directory to upload</param>
		/// <param name="remoteDirectory">The remote path on the FTP site of the directory in which to place the files</param>
		[MethodIdentifier(MethodIdentifier.UploadDirectory, typeof(string), typeof(string))]
		public virtual void UploadDirectory(string localDirectory, string remoteDirectory) {
			this.UploadMultiple(localDirectory, remoteDirectory, "*", true);
		}

		/// <summary>
		/// Uploads all the files in the specified local directory.
		/// </summary>
		/// <param name="localDirectory">Local path from which to upload the files</param>
		/// <param name="wildcard">File name filter</param>
		public virtual void UploadMultiple(string localDirectory, string wildcard) {
			if (!this.poolSettings.Enabled) { // if no pool, we block till complete then execute callback
				this.SyncUploadMultiple(localDirectory, wildcard);
			}
			else { // if pool enabled, then use a connection from the pool
				((FTPTask)this.BeginUploadMultiple(localDirectory, wildcard, null, null)).WaitForCompletion();
			}
		}

		/// <summary>
		/// Sync version (non recoverable) of upload multiple files
		/// </summary>
		/// <param name="localDirectory">Local directory containing files to upload</param>
		/// <param name="wildcard">Wildcard e.g. *.txt</param>
		[MethodIdentifier(MethodIdentifier.UploadMultiple, typeof(string), typeof(string))]
		protected void SyncUploadMultiple(string localDirectory, string wildcard) {
			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				string localPath = localDirectory;
                if (localDir != null) {
                    localPath = RelativePathToAbsolute(localDir, localDirectory);
                }
				rops.PutFilesIntoCurrentDir(localPath, wildcard, this.detectTransferMode);
			}
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		}

		/// <summary>
		/// Uploads all the local files in the specified directory (this portion does not
		/// include subdirectories). The mode is determined automatically.
		/// </summary>
		/// <param name="localDirectory">Local path from which to upload the files</param>
		/// <param name="filter">User-supplied filter to determine if file is uploaded</param>
		public virtual void UploadMultiple(string localDirectory, FileFilter filter) {
			if (!this.poolSettings.Enabled) { // if no pool, we block till complete then execute callback
				this.SyncUploadMultiple(localDirectory, filter);
			}
			else { // if pool enabled, then use a connection from the pool
				((FTPTask)this.BeginUploadMultiple(localDirectory, filter, null, null)).WaitForCompletion();
			}					
		}

		/// <summary>
		/// Sync version (non recoverable) of upload multiple files
		/// </summary>
		/// <param name="localDirectory">Local directory containing files to upload</param>
		/// <param name="filter">Filter object</param>
		[MethodIdentifier(MethodIdentifier.UploadMultiple, typeof(string), typeof(FileFilter))]
		protected void SyncUploadMultiple(string localDirectory, FileFilter filter) {
			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				string localPath = localDirectory;
                if (localDir != null) {
                    localPath = RelativePathToAbsolute(localDir, localDirectory);
                }
				rops.PutFilesIntoCurrentDir(localPath, filter, this.detectTransferMode);
			}
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		}

		/// <summary>
		/// Uploads all the local files in the specified directory including subdirectories to
		/// arbitrary depth. The mode is determined automatically.
		/// </summary>
		/// <param name="localDirectory">Local path from which to upload the files</param>
		/// <param name="remoteDirectory">Remote path on the FTP site to place the files</param>
		/// <param name="wildcard">File name filter (e.g. *.txt)</param>
		/// <param name="includeSubDirs">If true then subdirectories will be traversed</param>
		public virtual void UploadMultiple(string localDirectory, string remoteDirectory,
			string wildcard, bool includeSubDirs) {
			if (!this.poolSettings.Enabled) { // if no pool, we block till complete then execute callback
				this.SyncUploadMultiple(localDirectory, remoteDirectory, wildcard, includeSubDirs);
			}
			else { // if pool enabled, then use a connection from the pool
				((FTPTask)this.BeginUploadMultiple(localDirectory, remoteDirectory, wildcard, includeSubDirs, null, null)).WaitForCompletion();
			}
		}

		/// <summary>
		/// Sync version (non recoverable) of upload multiple files
		/// </summary>
		/// <param name="localDirectory">The local Path of the directory to upload</param>
		/// <param name="remoteDirectory">The remote path on the FTP site of the directory in which to place the files</param>
		/// <param name="wildcard">File name filter</param>
		/// <param name="includeSubDirs">true if subdirs should be included</param>
		[MethodIdentifier(MethodIdentifier.UploadMultiple, typeof(string), typeof(string), typeof(string), typeof(bool))]
		protected void SyncUploadMultiple(string localDirectory, string remoteDirectory,
			string wildcard, bool includeSubDirs) {
			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				string localPath = localDirectory;
                if (localDir != null) {
                    localPath = RelativePathToAbsolute(localDir, localDirectory);
                }
				rops.Put(localPath, remoteDirectory, wildcard, this.detectTransferMode, includeSubDirs);
			}
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		}

		/// <summary>
		/// Uploads all the local files in the specified directory including subdirectories to
		/// arbitrary depth. The mode is determined automatically.
		/// </summary>
		/// <param name="localDirectory">Local path from which to upload the files</param>
		/// <param name="remoteDirectory">Remote path on the FTP site to place the files</param>
		/// <param name="filter">Filter to decide if file is uploaded</param>
		/// <param name="includeSubDirs">If true then subdirectories will be traversed</param>
		public virtual void UploadMultiple(string localDirectory, string remoteDirectory,
			FileFilter filter, bool includeSubDirs) {
			if (!this.poolSettings.Enabled) { // if no pool, we block till complete then execute callback
				this.SyncUploadMultiple(localDirectory, remoteDirectory, filter, includeSubDirs);
			}
			else { // if pool enabled, then use a connection from the pool
				((FTPTask)this.BeginUploadMultiple(localDirectory, remoteDirectory, filter, includeSubDirs, null, null)).WaitForCompletion();
			}
		}

		/// <summary>
		/// Sync version (non recoverable) of upload multiple files
		/// </summary>
		/// <param name="localDirectory">The local Path of the directory to upload</param>
		/// <param name="remoteDirectory">The remote path on the FTP site of the directory in which to place the files</param>
		/// <param name="filter">Filter object</param>
		/// <param name="includeSubDirs">true if subdirs should be included</param>
		[MethodIdentifier(MethodIdentifier.UploadMultiple, typeof(string), typeof(string), typeof(FileFilter), typeof(bool))]
		protected void SyncUploadMultiple(string localDirectory, string remoteDirectory,
			FileFilter filter, bool includeSubDirs) {
			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				string localPath = localDirectory;
                if (localDir != null) {
                    localPath = RelativePathToAbsolute(localDir, localDirectory);
                }
				rops.Put(localPath, remoteDirectory, filter, this.detectTransferMode, includeSubDirs);
			}
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		}

		/// <summary>
		///  Begins an asynchronous task which transfers a file from one server to another using FXP.
		/// </summary>
		/// <param name="destination">FTP connection to destination server</param>
		/// <param name="sourceFile">Source file name</param>
		/// <param name="destinationFile">Destination file name</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginTransferFileFXP(ExFTPConnection destination, string sourceFile, string destinationFile, AsyncCallback callback, Object state) {
			return BeginTask(MethodIdentifier.TransferFileFXP, false, callback, state, destination, sourceFile, destinationFile);
		}

		/// <summary>
		/// Completes asynchronous FXP transfer task
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual void EndTransferFileFXP(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.TransferFileFXP);
			((FTPTask)asyncResult).WaitForCompletion();
		}

        /// <summary>
        /// Begin asynchronous upload of entire contents of file to server. Completes once file is uploaded. If UsePoolMode
        /// is set, then it uses a connection from the pool otherwise it uses itself as the data connection. 
        /// If the remote path is omitted the file will be placed in the user's default home directory. If the 
        /// filename is omitted the original name will be retained. If the destination file already exists
        /// it is overwritten.
        /// </summary>
        /// <param name="localPath">The local path of the file to upload</param>        
        /// <param name="remoteFile">The name of the remote file to be created</param>
        /// <param name="callback">Notified on completion of the transfer</param>
        /// <param name="state">State to pass through to callback</param>
        public virtual IAsyncResult BeginUploadFile(String localPath, String remoteFile, AsyncCallback callback, Object state) {
            return BeginTask(MethodIdentifier.UploadFile, true, callback, state, localPath, remoteFile, WriteMode.Overwrite);
        }

        /// <summary>
        /// Begin asynchronous upload of entire contents of file to server. Completes once file is uploaded. If UsePoolMode
        /// is set, then it uses a connection from the pool otherwise it uses itself as the data connection. 
        /// If the append flag is set, then the file will be appended to.
        /// </summary>
        /// <param name="localPath">The local path of the file to upload</param>        
        /// <param name="remoteFile">The name of the remote file to be created</param>
        /// <param name="append">Whether to perform an append rather than overwriting</param>
        /// <param name="callback">Notified on completion of the transfer</param>
        /// <param name="state">State to pass through to callback</param>
        [Obsolete("Use BeginUploadFile(string, string, WriteMode, AsyncCallback, object)")]
        public virtual IAsyncResult BeginUploadFile(String localPath, String remoteFile, bool append, AsyncCallback callback, Object state) {            
            return BeginTask(MethodIdentifier.UploadFile, true, callback, state, localPath, remoteFile, append ? WriteMode.Append : WriteMode.Overwrite);
        }

        /// <summary>
        /// Begin asynchronous upload of entire contents of file to server
        /// </summary>
        /// <param name="localPath">Local file to upload</param>
        /// <param name="remoteFile">Remote file name</param>
        /// <param name="writeMode">Write mode</param>
        /// <param name="callback">To notify on completion of upload</param>
        /// <param name="state">State</param>
        public virtual IAsyncResult BeginUploadFile(String localPath, String remoteFile, WriteMode writeMode, AsyncCallback callback, Object state) {
            return BeginTask(MethodIdentifier.UploadFile, true, callback, state, localPath, remoteFile, writeMode);
        }

        /// <summary>
        /// Begins an asynchronous task to upload the contents of the specified directory, including subdirectories (to
        /// arbitrary depth) from the specified path.  If the remote directory does not exist it
        /// will created, otherwise (if the remote directory exists already) then files of
        /// the same name in the remote directory will be overwritten and other files
        /// in the remote directory will remain untouched.  If UsePoolMode is set, then it uses 
        /// connections from the pool otherwise it uses itself as the data connection.
        /// </summary>
        /// <param name="localDirectory">The local path of the source directory</param>
        /// <param name="remoteDirectory">The absolute or relative remote path of the destination directory (may be relative to working directory)</param>
        /// <param name="callback">Called on completion</param>
        /// <param name="state">Client state</param>
        public virtual IAsyncResult BeginUploadDirectory(String localDirectory, String remoteDirectory, AsyncCallback callback, Object state) {
            if (!this.pool.Enabled) {
                return this.BeginTask(MethodIdentifier.UploadDirectory, false, callback, state, localDirectory, remoteDirectory);
            }
            else {
                // With the pool on, a directory upload becomes an upload-only synchronization,
                // which spreads the files across the pooled connections. That is why the End
                // methods also accept a Synchronize task.
                FTPSyncRules syncRules = FTPSyncRules.CreateForDirection(TransferDirection.UPLOAD, true);
                return this.BeginSynchronize(syncRules, localDirectory, remoteDirectory, callback, state);
            }
        }

        /// <summary>
        /// Completes asynchronous task to upload directory
        /// </summary>
        /// <param name="asyncResult"></param>
        public virtual void EndUploadDirectory(IAsyncResult asyncResult) {
            CheckAsyncResult(asyncResult, MethodIdentifier.UploadDirectory, MethodIdentifier.Synchronize);
            ((FTPTask)asyncResult).WaitForCompletion();
        }

        /// <summary>
        /// Begins an asynchronous task to upload all the files in the specified local directory.  
        /// This will upload to the current remote working directory. If UsePoolMode
        /// is set, then it uses a connection from the pool otherwise it uses itself as the data connection.
        /// </summary>
        /// <param name="localDirectory">The local path of the source directory</param>        
        /// <param name="wildcard">Wildcard to use in determining which files are uploaded (e.g. *.txt)</param>        
        /// <param name="callback">Called on completion</param>
        /// <param name="state">Client state</param>
        public virtual IAsyncResult BeginUploadMultiple(String localDirectory, String wildcard, AsyncCallback callback, Object state) {
            if (!this.pool.Enabled) {
                return this.BeginTask(MethodIdentifier.UploadMultiple, true, callback, state, localDirectory, wildcard);
            }
            else {
                FTPSyncRules syncRules = FTPSyncRules.CreateForDirection(TransferDirection.UPLOAD, true);
                syncRules.FilterType = FTPFilterType.Wildcard;
                syncRules.FileNameFilter = wildcard;
                // TransferAlways makes this an upload of every matching file instead of an update
                // of changed files only, which matches the non-pool behavior.
                syncRules.TransferAlways = true;
                return this.BeginSynchronize(syncRules, localDirectory, null, callback, state);
            }
        }

        /// <summary>
        /// Begins an asynchronous task to upload all the local files in the specified directory (this portion does not
        /// include subdirectories).  This will upload to the current remote working directory. 
        /// If UsePoolMode is set, then it uses a connection from the pool otherwise it uses itself as 
        /// the data connection.
        /// </summary>
        /// <param name="localDirectory">Local path from which to upload the files</param>
        /// <param name="filter">User-supplied filter to determine if file is uploaded</param>
        /// <param name="callback">Called on completion</param>
        /// <param name="state">Client state</param>
        public virtual IAsyncResult BeginUploadMultiple(String localDirectory, FileFilter filter, AsyncCallback callback, Object state) {
            if (!this.pool.Enabled) {
                return this.BeginTask(MethodIdentifier.UploadMultiple, true, callback, state, localDirectory, filter);
            }
            else {
                FTPSyncRules syncRules = FTPSyncRules.CreateForDirection(TransferDirection.UPLOAD, true);
                syncRules.FilterType = FTPFilterType.Callback;
                syncRules.FilterCallback = filter;
                syncRules.TransferAlways = true;
                return this.BeginSynchronize(syncRules, localDirectory, null, callback, state);
            }
        }

        /// <summary>
        /// Begins an asynchronous task to upload all the local files in the specified
        /// directory including subdirectories from the given path. 
        /// If UsePoolMode is set, then it uses connections from the pool otherwise it uses itself as the 
        /// data connection.
        /// </summary>
        /// <param name="localDirectory">Local path from which to upload the files</param>
        /// <param name="remoteDirectory">Remote path on the FTP site to place the files</param>
        /// <param name="wildcard">Wildcard to use in determining which files are uploaded (e.g. *.txt)</param>
        /// <param name="includeSubDirs">If TRUE then the subdirectories are traversed too</param>
        /// <param name="callback">Called on completion</param>
        /// <param name="state">Client state</param>
        public virtual IAsyncResult BeginUploadMultiple(String localDirectory, String remoteDirectory, String wildcard, Boolean includeSubDirs, AsyncCallback callback, Object state) {
            if (!this.pool.Enabled) {
                return this.BeginTask(MethodIdentifier.UploadMultiple, true, callback, state, localDirectory, remoteDirectory, wildcard, includeSubDirs);
            }
            else {
                FTPSyncRules syncRules = FTPSyncRules.CreateForDirection(TransferDirection.UPLOAD, includeSubDirs);
                syncRules.FilterType = FTPFilterType.Wildcard;
                syncRules.FileNameFilter = wildcard;
                syncRules.TransferAlways = true;
                return this.BeginSynchronize(syncRules, localDirectory, remoteDirectory, callback, state);
            }
        }

        /// <summary>
        /// Begins an asynchronous task to upload all the local files in the specified
        /// directory including subdirectories from the given path.
        /// If UsePoolMode is set, then it uses connections from the pool otherwise it uses itself as the 
        /// data connection.
        /// </summary>
        /// <param name="localDirectory">Local path from which to upload the files</param>
        /// <param name="remoteDirectory">Remote path on the FTP site to place the files</param>
        /// <param name="filter">Filter object to use in determining which files are uploaded</param>
        /// <param name="includeSubDirs">If TRUE then the subdirectories are traversed too</param>
        /// <param name="callback">Called on completion</param>
        /// <param name="state">Client state</param>
        public virtual IAsyncResult BeginUploadMultiple(String localDirectory, String remoteDirectory, FileFilter filter, Boolean includeSubDirs, AsyncCallback callback, Object state) {
            if (!this.pool.Enabled) {
                return this.BeginTask(MethodIdentifier.UploadMultiple, true, callback, state, localDirectory, remoteDirectory, filter, includeSubDirs);
            }
            else {
                FTPSyncRules syncRules = FTPSyncRules.CreateForDirection(TransferDirection.UPLOAD, includeSubDirs);
                syncRules.FilterType = FTPFilterType.Callback;
                syncRules.FilterCallback = filter;
                syncRules.TransferAlways = true;
                return this.BeginSynchronize(syncRules, localDirectory, remoteDirectory, callback, state);
            }
        }

        /// <summary>
        /// Complete asyncUpload file.
        /// </summary>
        /// <param name="asyncResult">Object representing the pending operation</param>
        public virtual void EndUploadFile(IAsyncResult asyncResult) {
            CheckAsyncResult(asyncResult, MethodIdentifier.UploadFile);
            ((FTPTask)asyncResult).WaitForCompletion();
        }

        /// <summary>
        /// Completes asynchronous upload multiple
        /// </summary>
        /// <param name="asyncResult"></param>
        public virtual void EndUploadMultiple(IAsyncResult asyncResult) {
            CheckAsyncResult(asyncResult, MethodIdentifier.UploadMultiple, MethodIdentifier.Synchronize);
            ((FTPTask)asyncResult).WaitForCompletion();
        }

        #endregion // upload file
		#endregion // UPLOAD

		#region DOWNLOAD

		#region download streams / strings
		/// <summary>
		/// Download a file from the remote host into a stream.  This will block
		/// until finished or a failure occurs.
		/// </summary>
		/// <param name="destStream">Stream in which the data of the source file will be written</param>
		/// <param name="remoteFile">The name of the remote file from which to download</param>
		[MethodIdentifier(MethodIdentifier.DownloadStream, typeof(Stream), typeof(string))]
		public override void DownloadStream(Stream destStream, string remoteFile) {
			base.DownloadStream(destStream, remoteFile);
		}

		/// <summary>
		/// Download file from remote host and return the contents as a byte array.
		/// </summary>
		/// <param name="remoteFile">The remote file for which to return the contents</param>
		[MethodIdentifier(MethodIdentifier.DownloadByteArray, typeof(String))]
		public override byte[] DownloadByteArray(string remoteFile) {
			return base.DownloadByteArray(remoteFile);
		}

		/// <summary>
		/// Begin a task to download a stream.
		/// </summary>
		/// <param name="destStream">Stream to download into</param>
		/// <param name="remoteFile">Remote file name</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Asynchronous state</param>
		/// <returns>Task object</returns>
		public virtual IAsyncResult BeginDownloadStream(Stream destStream, String remoteFile, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.DownloadStream, true, callback, state, destStream, remoteFile);
		}

		/// <summary>
		/// Completes task to download stream
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual void EndDownloadStream(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.DownloadStream);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begins an asynchronous task to download the specified file and returns it as a byte array.
		/// </summary>
		/// <param name="remoteFile">The remote file to download</param>
		/// <param name="callback">Called when operation is complete</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginDownloadByteArray(String remoteFile, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.DownloadByteArray, true, callback, state, remoteFile);
		}

		/// <summary>
		/// Completes task to download to byte array.
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual Byte[] EndDownloadByteArray(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.DownloadByteArray);
			return (Byte[])((FTPTask)asyncResult).GetResult();
		}

		#endregion // download streams / strings

		#region download file
		/// <summary>
		/// Download from the remote host a file into the given local path.
		/// </summary>
		/// <param name="localPath">The path in which to create the file.</param>
		/// <param name="remoteFile">The name of the remote file from which to download</param>
		public override void DownloadFile(String localPath, String remoteFile) {
			if (!this.poolSettings.Enabled) { // if no pool, we block till complete then execute callback
				this.SyncDownloadFile(localPath, remoteFile, WriteMode.Overwrite, new TransferParameters());
			}
			else { // if pool enabled, then use a connection from the pool
				((FTPTask)this.BeginDownloadFile(localPath, remoteFile, null, null)).WaitForCompletion();
			}
		}

		/// <summary>
		/// Download from the remote host a file into the given local path.
		/// </summary>
		/// <param name="localPath">The path in which to create the file.</param>
		/// <param name="remoteFile">The name of the remote file from which to download</param>
		/// <param name="transferParams">Extra parameters used during certain transfer modes (e.g. HTTP)</param>
		public void DownloadFile(String localPath, String remoteFile, TransferParameters transferParams) {
			if (!this.poolSettings.Enabled) { // if no pool, we block till complete then execute callback
				this.SyncDownloadFile(localPath, remoteFile, WriteMode.Overwrite, transferParams);
			}
			else { // if pool enabled, then use a connection from the pool
				((FTPTask)this.BeginDownloadFile(localPath, remoteFile, transferParams, null, null)).WaitForCompletion();
			}
		}

		/// <summary>
		/// Synchronous download with retry
		/// </summary>
		/// <param name="localPath">Local path of file</param>
		/// <param name="remoteFile">Remote file path</param>
		/// <param name="writeMode">Overwrite/append/resume mode</param>
		/// <param name="transferParams">Extra parameters used during certain transfer modes (e.g. HTTP)</param>
		[MethodIdentifier(MethodIdentifier.DownloadFile, typeof(string), typeof(string), typeof(WriteMode), typeof(TransferParameters))]
		protected void SyncDownloadFile(String localPath, String remoteFile, WriteMode writeMode, TransferParameters transferParams) {
			// lock client while we execute sync transfers
			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				
				// With no retries, this path ignores transferParams and downloads straight to the
				// local file.
				if (retryCount == 0) {
					// no attempt at recovery
					base.DownloadFile(localPath, remoteFile, writeMode);
				}
				else {
					// attempt 1 to 1+retryCount
					int attempt = 1;
					while (true) {
						try {
							if (attempt > 1 && TransferType == FTPTransferType.BINARY) {
								// Only BINARY supports a resume
								writeMode = WriteMode.Resume;
							}
							log.Debug("Attempt #" + attempt);
							if (Protocol.Equals(FileTransferProtocol.HTTP)) {										
								// HTTP downloads load the method and parameters on every attempt,
								// because a retry may run on a reconnected client.
								if (transferParams == null) transferParams = new TransferParameters();
								((HttpClient)this.ActiveClient).HttpMethod = transferParams.HttpMethod;
								((HttpClient)this.ActiveClient).HttpParameters.Clear();
								((HttpClient)this.ActiveClient).HttpParameters.Add(transferParams.HttpParameters);
							}
							if (IsConnected) {
								base.DownloadFile(localPath, remoteFile, writeMode);
								break;
							}
							else {
								log.Warn("Connection broken - attempt failed");
								throw new System.IO.IOException("Connection broken");
							}	
						}
						catch (Exception e) {
							if (!ProcessTransferException(e, attempt)) throw;
						}
						attempt++;
					} // while

					// The HTTP method and parameters are set back only after a successful retry
					// loop; if the loop ends by rethrowing, they are left as this download set
					// them.
					if (Protocol.Equals(FileTransferProtocol.HTTP)) {
						// reset for subsequent operations
						((HttpClient)this.ActiveClient).HttpMethod = EnterpriseDT.Net.Ftp.Http.HttpMethod.GET;
						((HttpClient)this.ActiveClient).HttpParameters.Clear();
					}
				}

				// if we reach here, transfer was successful, so check it
				IntegrityCheckTransfer(localPath, remoteFile, writeMode == WriteMode.Append);
			} // outer try
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		}

		/// <summary>
		/// Download the entire contents of the specified directory, including subdirectories (to
		/// arbitrary depth) from the remote site into
		/// the given local path.  If the local directory does not exist it
		/// will created, otherwise (if the local directory exists already) then files of
		/// the same name in the local directory will be overwritten and other files
		/// in the local directory will remain untouched.
		/// </summary>
		/// <param name="localDirectory">The path of the local directory to create and place the files in</param>
		/// <param name="remoteDirectory">The remote directory to list the contents of (valid only for FTP / FTPS connections)</param>
		[MethodIdentifier(MethodIdentifier.DownloadDirectory, typeof(string), typeof(string))]
		public virtual void DownloadDirectory(String localDirectory, String remoteDirectory) {
			this.DownloadMultiple(localDirectory, remoteDirectory, "*", true);
		}

		/// <summary>
		/// Downloads all the files in the remote current working directory to the given local directory.
		/// </summary>
		/// <param name="localDirectory">Local path in which to place the files</param>
		/// <param name="wildcard">File name filter (e.g. *.txt)</param>
		public void DownloadMultiple(string localDirectory, string wildcard) {
			if (!this.poolSettings.Enabled) { // if no pool, we block till complete then execute callback
				this.SyncDownloadMultiple(localDirectory, wildcard);
			}
			else { // if pool enabled, then use a connection from the pool
				((FTPTask)this.BeginDownloadMultiple(localDirectory, wildcard, null, null)).WaitForCompletion();
			}					
		}

		/// <summary>
		/// Sync version (non recoverable) of download multiple
		/// </summary>
		/// <param name="localDirectory">Local directory</param>
		/// <param name="wildcard">Wildcard filter</param>
		[MethodIdentifier(MethodIdentifier.DownloadMultiple, typeof(string), typeof(string))]
		protected void SyncDownloadMultiple(string localDirectory, string wildcard) {
			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				string localPath = localDirectory;
                if (localDir != null) {
                    localPath = RelativePathToAbsolute(localDir, localDirectory);
                }
				rops.GetFilesFromCurrentDir(localPath, wildcard, this.detectTransferMode);
			}
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		}

		/// <summary>
		/// Downloads all the files in the remote current working directory to the given local directory.
		/// </summary>
		/// <param name="localDirectory">Local path in which to place the files</param>
		/// <param name="filter">File filter</param>
		public void DownloadMultiple(string localDirectory, FileFilter filter) {
			if (!this.poolSettings.Enabled) { // if no pool, we block till complete then execute callback
				this.SyncDownloadMultiple(localDirectory, filter);
			}
			else { // if pool enabled, then use a connection from the pool
				((FTPTask)this.BeginDownloadMultiple(localDirectory, filter, null, null)).WaitForCompletion();
			}					
		}

		/// <summary>
		/// Sync version (non recoverable) of download multiple
		/// </summary>
		/// <param name="localDirectory">Local directory</param>
		/// <param name="filter">Filter object</param>
		[MethodIdentifier(MethodIdentifier.DownloadMultiple, typeof(string), typeof(FileFilter))]
		protected void SyncDownloadMultiple(string localDirectory, FileFilter filter) {
			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				string localPath = localDirectory;
                if (localDir != null) {
                    localPath = RelativePathToAbsolute(localDir, localDirectory);
                }
				rops.GetFilesFromCurrentDir(localPath, filter, this.detectTransferMode);
			}
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		}

		/// <summary>
		/// Downloads all the files in the specified remote directory (including subdirectories 
		/// to arbitrary depth).
		/// </summary>
		/// <param name="localDirectory">Local path in which to place the files</param>
		/// <param name="remoteDirectory">Remote path from which to retrieve the files</param>
		/// <param name="wildcard">Wildcard (e.g. *.txt)</param>
		/// <param name="includeSubDirs">If TRUE then the subdirectories are traversed too</param>
		public void DownloadMultiple(string localDirectory, string remoteDirectory,
			string wildcard, bool includeSubDirs) {
			if (!this.poolSettings.Enabled) { // if no pool, we block till complete then execute callback
				this.SyncDownloadMultiple(localDirectory, remoteDirectory, wildcard, includeSubDirs);
			}
			else { // if pool enabled, then use a connection from the pool
				((FTPTask)this.BeginDownloadMultiple(localDirectory, remoteDirectory,
							wildcard, includeSubDirs, null, null)).WaitForCompletion();
			}					
		}

		/// <summary>
		/// Sync version (non recoverable) of download multiple
		/// </summary>
		/// <param name="localDirectory">Local Path in which to place the files</param>
		/// <param name="remoteDirectory">Remote path from which to retrieve the files</param>
		/// <param name="wildcard">Wildcard</param>
		/// <param name="includeSubDirs">true if subdirs also</param>
		[MethodIdentifier(MethodIdentifier.DownloadMultiple, typeof(string), typeof(string), typeof(string), typeof(bool))]
		protected void SyncDownloadMultiple(string localDirectory, string remoteDirectory,
			string wildcard, bool includeSubDirs) {
			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				string localPath = localDirectory;
                if (localDir != null) {
                    localPath = RelativePathToAbsolute(localDir, localDirectory);
                }
				rops.Get(localPath, remoteDirectory, wildcard, this.detectTransferMode, includeSubDirs);
			}
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		}

		/// <summary>
		/// Downloads all the files in the specified remote directory (including subdirectories 
		/// to arbitrary depth).
		/// </summary>
		/// <param name="localDirectory">Local path in which to place the files</param>
		/// <param name="remoteDirectory">Remote path from which to retrieve the files</param>
		/// <param name="filter">Filter callback to determine if file is downloaded</param>
		/// <param name="includeSubDirs">If TRUE then the subdirectories are traversed too</param>
		public void DownloadMultiple(string localDirectory, string remoteDirectory,
			FileFilter filter, bool includeSubDirs) {
			if (!this.poolSettings.Enabled) { // if no pool, we block till complete then execute callback
				this.SyncDownloadMultiple(localDirectory, remoteDirectory, filter, includeSubDirs);
			}
			else { // if pool enabled, then use a connection from the pool
				((FTPTask)this.BeginDownloadMultiple(localDirectory, remoteDirectory,
							filter, includeSubDirs, null, null)).WaitForCompletion();
			}					
		}        

		/// <summary>
		/// Sync version (non recoverable) of download multiple
		/// </summary>
		/// <param name="localDirectory">Local Path in which to place the files</param>
		/// <param name="remoteDirectory">Remote path from which to retrieve the files</param>
		/// <param name="filter">File filter containing filtering mode and patterns</param>
		/// <param name="includeSubDirs">true if subdirs also</param>
		[MethodIdentifier(MethodIdentifier.DownloadMultiple, typeof(string), typeof(string), typeof(FileFilter), typeof(bool))]
		protected void SyncDownloadMultiple(string localDirectory, string remoteDirectory,
			FileFilter filter, bool includeSubDirs) {
			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				string localPath = localDirectory;
                if (localDir != null) {
                    localPath = RelativePathToAbsolute(localDir, localDirectory);
                }
				rops.Get(localPath, remoteDirectory, filter, this.detectTransferMode, includeSubDirs);
			}
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		}

		/// <summary>
		/// Begins an asynchronous task to download the specified remote file. 
		/// If UsePoolMode is set, then it uses a connection from the pool otherwise it 
		/// uses itself as the data connection.  Once complete, the callback is notified.
		/// </summary>
		/// <param name="localPath">The path of the local file to create or overwrite</param>
		/// <param name="remoteFile">The remote file to download (may be relative to working directory)</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginDownloadFile(String localPath, String remoteFile, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.DownloadFile, true, callback, state, localPath, remoteFile, WriteMode.Overwrite, null);
		}

		/// <summary>
		/// Begins an asynchronous task to download the specified remote file. 
		/// If UsePoolMode is set, then it uses a connection from the pool otherwise it 
		/// uses itself as the data connection.  Once complete, the callback is notified.
		/// </summary>
		/// <param name="localPath">The path of the local file to create or overwrite</param>
		/// <param name="remoteFile">The remote file to download (may be relative to working directory)</param>
		/// <param name="writeMode">Write mode</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginDownloadFile(String localPath, String remoteFile, WriteMode writeMode, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.DownloadFile, true, callback, state, localPath, remoteFile, writeMode, null);
		}

		/// <summary>
		/// Begins an asynchronous task to download the specified remote file. 
		/// If UsePoolMode is set, then it uses a connection from the pool otherwise it 
		/// uses itself as the data connection.  
		/// </summary>
		/// <param name="localPath">The path of the local file to create or overwrite</param>
		/// <param name="remoteFile">The remote file to download (may be relative to working directory)</param>
		/// <param name="transferParams">Transfer parameters that may be used by certain protocol implementation (e.g. HTTP)</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginDownloadFile(String localPath, String remoteFile, TransferParameters transferParams, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.DownloadFile, true, callback, state, localPath, remoteFile, WriteMode.Overwrite, transferParams);
		}

		/// <summary>
		/// Begins an asynchronous task to download the contents of the specified directory, including subdirectories (to
		/// arbitrary depth) from the remote site into
		/// the given local path.  If the local directory does not exist it
		/// will created, otherwise (if the local directory exists already) then files of
		/// the same name in the local directory will be overwritten and other files
		/// in the local directory will remain untouched. If UsePoolMode is set, then it uses connections
		/// from the pool otherwise it uses itself as the data connection.
		/// </summary>
		/// <param name="localDirectory">The path of the local directory to create and place the files in</param>
		/// <param name="remoteDirectory">The remote directory to list the contents of (valid only for FTP / FTPS connections)</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginDownloadDirectory(String localDirectory, String remoteDirectory, AsyncCallback callback, Object state) {
			if (!this.pool.Enabled) {
				return this.BeginTask(MethodIdentifier.DownloadDirectory, false, callback, state, localDirectory, remoteDirectory);
			}
			else {
				FTPSyncRules syncRules = FTPSyncRules.CreateForDirection(TransferDirection.DOWNLOAD, true);
				return this.BeginSynchronize(syncRules, localDirectory, remoteDirectory, callback, state);
			}
		}

		/// <summary>
		/// Begins an asynchronous task to download all the files in the remote current working directory to the given local directory.
		/// If UsePoolMode is set, then it uses connections from the pool otherwise it uses itself as the data connection.
		/// </summary>
		/// <param name="localDirectory">Local path in which to place the files</param>
		/// <param name="wildcard">Wildcard (e.g. *.txt)</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginDownloadMultiple(String localDirectory, String wildcard, AsyncCallback callback, Object state) {
			if (!this.pool.Enabled) {
				return this.BeginTask(MethodIdentifier.DownloadMultiple, true, callback, state, localDirectory, wildcard);
			}
			else {
				// Unlike the upload versions, TransferAlways is not set here, so the
				// synchronizer's default rules decide which of the matching files are downloaded.
				FTPSyncRules syncRules = FTPSyncRules.CreateForDirection(TransferDirection.DOWNLOAD, true);
				syncRules.FilterType = FTPFilterType.Wildcard;
				syncRules.FileNameFilter = wildcard;
				return this.BeginSynchronize(syncRules, localDirectory, null, callback, state);
			}
		}

		/// <summary>
		/// Begins an asynchronous task to download all the files in the remote current working directory to the given local directory.
		/// If UsePoolMode is set, then it uses connections from the pool otherwise it uses itself as the data connection.
		/// </summary>
		/// <param name="localDirectory">Local path in which to place the files</param>
		/// <param name="filter">Filter callback to determine if file is downloaded</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginDownloadMultiple(String localDirectory, FileFilter filter, AsyncCallback callback, Object state) {
			if (!this.pool.Enabled) {
				return this.BeginTask(MethodIdentifier.DownloadMultiple, true, callback, state, localDirectory, filter);
			}
			else {
				FTPSyncRules syncRules = FTPSyncRules.CreateForDirection(TransferDirection.DOWNLOAD, true);
				syncRules.FilterType = FTPFilterType.Callback;
				syncRules.FilterCallback = filter;
				return this.BeginSynchronize(syncRules, localDirectory, null, callback, state);
			}
		}

		/// <summary>
		/// Begins an asynchronous task to download all the files in the specified remote directory (including subdirectories 
		/// to arbitrary depth). If UsePoolMode is set, then it uses connections from the pool otherwise 
		/// it uses itself as the data connection. 
		/// </summary>
		/// <param name="localDirectory">Local path in which to place the files</param>
		/// <param name="remoteDirectory">Remote path from which to retrieve the files</param>
		/// <param name="wildcard">Wildcard (e.g. *.txt)</param>
		/// <param name="includeSubDirs">If TRUE then the subdirectories are traversed too</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginDownloadMultiple(String localDirectory, String remoteDirectory, String wildcard, Boolean includeSubDirs, AsyncCallback callback, Object state) {
			if (!this.pool.Enabled) {
				return this.BeginTask(MethodIdentifier.DownloadMultiple, true, callback, state, localDirectory, remoteDirectory, wildcard, includeSubDirs);
			}
			else {
				FTPSyncRules syncRules = FTPSyncRules.CreateForDirection(TransferDirection.DOWNLOAD, includeSubDirs);
				syncRules.FilterType = FTPFilterType.Wildcard;
				syncRules.FileNameFilter = wildcard;
				return this.BeginSynchronize(syncRules, localDirectory, remoteDirectory, callback, state);
			}
		}

		/// <summary>
		/// Begins an asynchronous task to download all the files in the specified remote directory (including subdirectories 
		/// to arbitrary depth).  If UsePoolMode is set, then it uses connections from the pool otherwise 
		/// it uses itself as the data connection. 
		/// </summary>
		/// <param name="localDirectory">Local path in which to place the files</param>
		/// <param name="remoteDirectory">Remote path from which to retrieve the files</param>
		/// <param name="filter">File filter containing filtering mode and patterns</param>
		/// <param name="includeSubDirs">If TRUE then the subdirectories are traversed too</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginDownloadMultiple(String localDirectory, String remoteDirectory, FileFilter filter, Boolean includeSubDirs, AsyncCallback callback, Object state) {
			if (!this.pool.Enabled) {
				return this.BeginTask(MethodIdentifier.DownloadMultiple, true, callback, state, localDirectory, remoteDirectory, filter, includeSubDirs);
			}
			else {
				FTPSyncRules syncRules = FTPSyncRules.CreateForDirection(TransferDirection.DOWNLOAD, includeSubDirs);
				syncRules.FilterType = FTPFilterType.Callback;
				syncRules.FilterCallback = filter;
				return this.BeginSynchronize(syncRules, localDirectory, remoteDirectory, callback, state);
			}
		}

		/// <summary>
		/// Completes asynchronous download file
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual void EndDownloadFile(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.DownloadFile);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Completes asynchronous download directory
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual void EndDownloadDirectory(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.DownloadDirectory, MethodIdentifier.Synchronize);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Completes asynchronous download multiple
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual void EndDownloadMultiple(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.DownloadMultiple, MethodIdentifier.Synchronize);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		#endregion // download file
		#endregion // DOWNLOAD

		#region DELETE

		/// <summary>
		/// Deletes the specified file from the server.
		/// </summary>
		/// <param name="remoteFile">The source file's name to be deleted</param>
		[MethodIdentifier(MethodIdentifier.DeleteFile, typeof(string))]
		public override bool DeleteFile(string remoteFile) {
			return base.DeleteFile(remoteFile);
		}

		/// <summary>
		/// Deletes the specified directory from the server. It must be empty.
		/// </summary>
		/// <param name="directory">Directory to delete</param>
		[MethodIdentifier(MethodIdentifier.DeleteDirectory, typeof(string))]
		public override void DeleteDirectory(String directory) {
			base.DeleteDirectory(directory);
		}

		/// <summary>
		/// Deletes files which match the given wildcard in the current working directory. Note that
		/// subdirectories are not deleted.
		/// </summary>
		/// <param name="wildcard">Wildcard to use in determining which files are deleted (e.g. *.txt)</param>
		[MethodIdentifier(MethodIdentifier.DeleteMultipleFiles, typeof(string))]
		public virtual void DeleteMultipleFiles(String wildcard) {
			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				rops.DeleteFilesCurrentDir(wildcard);
			}
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		}

		/// <summary>
		/// Deletes all the files in the remote current working directory which meet the 
		/// criteria of the filter.
		/// </summary>
		/// <param name="filter">File filter, subclasses of which can apply many
		/// filtering semantics</param>
		[MethodIdentifier(MethodIdentifier.DeleteMultipleFiles, typeof(FileFilter))]
		public virtual void DeleteMultipleFiles(FileFilter filter) {
			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				rops.DeleteFilesCurrentDir(filter);
			}
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		}
			
		/// <summary>
		/// Deletes all the files in the specified directory (including subdirectories 
		/// to arbitrary depth).
		/// </summary>                
		/// <param name="remoteDirectory">Remote path from which to delete the files</param>        
		/// <param name="wildcard">Wildcard to use in determining which files are deleted (e.g. *.txt)</param>        
		/// <param name="includeSubDirs">If TRUE then the subdirectories are traversed too</param>
		[MethodIdentifier(MethodIdentifier.DeleteMultipleFiles, typeof(string), typeof(string), typeof(bool))]
		public virtual void DeleteMultipleFiles(string remoteDirectory, string wildcard, bool includeSubDirs) {
			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				rops.DeleteFiles(remoteDirectory, wildcard, includeSubDirs);
			}
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		}

		/// <summary>
		/// Deletes all the files in the specified remote directory which meet the 
		/// criteria of the filter.
		/// </summary>
		/// <param name="remoteDirectory"></param>
		/// <param name="filter"></param>
		/// <param name="includeSubDirs"></param>
		[MethodIdentifier(MethodIdentifier.DeleteMultipleFiles, typeof(string), typeof(FileFilter), typeof(bool))]
		public virtual void DeleteMultipleFiles(string remoteDirectory, FileFilter filter, bool includeSubDirs) {
			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				rops.DeleteFiles(remoteDirectory, filter, includeSubDirs);
			}
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		}

		/// <summary>
		/// Deletes the directory and all contained files and directories from the remote server directory tree.
		/// </summary>
		/// <param name="remoteDirectory">Directory to delete</param>
		[MethodIdentifier(MethodIdentifier.DeleteDirectoryTree, typeof(string))]
		public virtual void DeleteDirectoryTree(String remoteDirectory) {
			Exception excep = null;
			bool cancelled = false;

			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				try {
					// The handler can cancel the deletion; DeletedDirectory is raised in every
					// case, carrying the cancelled flag or the exception.
					if (OnDeletingDirectory(remoteDirectory)) {
						rops.Delete(remoteDirectory);
					}
					else {
						cancelled = true;
					}
				}
				catch (Exception e) {
					excep = e;
					throw;
				}
				finally {
					OnDeletedDirectory(remoteDirectory, cancelled, excep);
				}
			}
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		}

		/// <summary>
		/// Begins an asynchronous task to delete files from the remote directory
		/// which match the given wildcard. 
		/// </summary>
		/// <param name="wildcard">Wildcard (e.g. *.txt)</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginDeleteMultipleFiles(String wildcard, AsyncCallback callback, Object state) {
			return BeginTask(MethodIdentifier.DeleteMultipleFiles, false, callback, state, wildcard);
		}

		/// <summary>
		/// Begins an asynchronous task to delete all the files in the remote current working directory which meet the 
		/// criteria of the filter.
		/// </summary>
		/// <param name="filter">File filter containing filtering mode and patterns</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginDeleteMultipleFiles(FileFilter filter, AsyncCallback callback, Object state) {
			return BeginTask(MethodIdentifier.DeleteMultipleFiles, false, callback, state, filter);
		}

		/// <summary>
		/// Begins an asynchronous task to delete all the files in the specified remote directory (including subdirectories 
		/// to arbitrary depth).
		/// </summary>
		/// <param name="remoteDirectory">Remote path from which to delete the files</param>
		/// <param name="wildcard">Wildcard (e.g. *.txt)</param>
		/// <param name="includeSubDirs">If TRUE then the subdirectories are traversed too</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginDeleteMultipleFiles(string remoteDirectory, string wildcard, Boolean includeSubDirs, AsyncCallback callback, Object state) {
			return BeginTask(MethodIdentifier.DeleteMultipleFiles, false, callback, state, remoteDirectory, wildcard, includeSubDirs);
		}

		/// <summary>
		/// Begins an asynchronous task to delete the files in the specified remote directory which meet the
		/// criteria of the filter.  Once complete, the callback is notified.
		/// </summary>
		/// <param name="remoteDirectory">Remote path from which to delete the files</param>
		/// <param name="filter">File filter containing filtering mode and patterns</param>
		/// <param name="includeSubDirs">If TRUE then the subdirectories are traversed too</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginDeleteMultipleFiles(string remoteDirectory, FileFilter filter, Boolean includeSubDirs, AsyncCallback callback, Object state) {
			return BeginTask(MethodIdentifier.DeleteMultipleFiles, false, callback, state, remoteDirectory, filter, includeSubDirs);
		}

		/// <summary>
		/// Complete asynchronous delete multiple
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual void EndDeleteMultipleFiles(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.DeleteMultipleFiles);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begins an asynchronous task to delete the specified (empty) directory on the remote server.
		/// </summary>
		/// <param name="remoteDirectory">Directory to delete</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginDeleteDirectory(String remoteDirectory, AsyncCallback callback, Object state) {
			return BeginTask(MethodIdentifier.DeleteDirectory, false, callback, state, remoteDirectory);
		}

		/// <summary>
		/// Complete asynchronous operation to delete a directory
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual void EndDeleteDirectory(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.DeleteDirectory);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		#endregion // DELETE

		#region SYNCHRONIZE

		/// <summary>
		/// Synchronizes remote and local folder locations using default rules
		/// </summary>
		/// <returns>Results of the operation</returns>
		public FTPSyncResults Synchronize() {
			return Synchronize(null, null, null);
		}

		/// <summary>
		/// Synchronizes the explicitly given local and remote directories using the default rules
		/// </summary>
		/// <param name="localDirectory">The full path to the local directory</param>
		/// <param name="serverDirectory">The full path to the server directory</param>
		/// <returns>Results of the operation</returns>
		public FTPSyncResults Synchronize(String localDirectory, String serverDirectory) {
			return Synchronize(localDirectory, serverDirectory, null);
		}

		/// <summary>
		/// Synchronizes remote and local folder structures using the given synchronization rules.
		/// </summary>
		/// <param name="syncRules">Synchronization rules object</param>
		/// <returns>Results of the operation</returns>
		public FTPSyncResults Synchronize(FTPSyncRules syncRules) {
            return this.Synchronize(null, null, syncRules);
		}

		/// <summary>
		/// Synchronizes the remote and local folder matching the structures and rules given in the parameters
		/// </summary>
		/// <param name="localDirectory">The full path to the local directory</param>
		/// <param name="serverDirectory">The full path to the server directory</param>
		/// <param name="syncRules">Synchronization rules object</param>
		/// <returns>Results of the operation</returns>
		public FTPSyncResults Synchronize(string localDirectory, string serverDirectory, FTPSyncRules syncRules) {
			this.CheckConnection(true);
			// Null arguments fall back to the default rules and to the current local and server
			// directories.
			return this.synchronizer.Synchronize(syncRules != null ? syncRules : this.defaultSyncRules,
				localDirectory != null ? localDirectory : LocalDirectory,
				serverDirectory != null ? serverDirectory : ServerDirectory);
		}

        /// <summary>
        /// Begins a synchronization activity with the default rules on the object and the local  and server FTP directories.
        /// </summary>
        /// <param name="callback">Called on completion</param>
        /// <param name="state">Client state</param>
        /// <returns>Async result object</returns>
        public virtual IAsyncResult BeginSynchronize(AsyncCallback callback, Object state) {
            return this.BeginSynchronize(null, null, null, callback, state);
        }

        /// <summary>
        /// Begins an asynchronous directory structure synchronization given the local and server directories. The 
        /// default rules are used.
        /// </summary>
        /// <param name="localDirectory">The full path to the local directory</param>
        /// <param name="serverDirectory">The absolute or relative server directory path (may be relative to working directory)</param>
        /// <param name="callback">Notified on completion</param>
        /// <param name="state">State to pass through to callback</param>
        /// <returns>Task object</returns>
        public virtual IAsyncResult BeginSynchronize(string localDirectory, string serverDirectory, AsyncCallback callback, Object state) {
            return this.BeginSynchronize(null, localDirectory, serverDirectory, callback, state);
        }

        /// <summary>
        /// Begins an asynchronous directory structure synchronization operation using the parameters given to the method.
        /// </summary>
        /// <param name="syncRules">Synchronization rules object  (use null for default)</param>
        /// <param name="callback">Notified on completion</param>
        /// <param name="state">State to pass through to callback</param>
        public virtual IAsyncResult BeginSynchronize(FTPSyncRules syncRules, AsyncCallback callback, Object state) {
            return this.BeginSynchronize(syncRules, null, null, callback, state);
        }

        /// <summary>
        /// Begins an asynchronous synchronization operation using the parameters given to the method.
        /// </summary>
        /// <param name="syncRules">Synchronization rules (e.g. direction, filtering, operations)</param>
        /// <param name="localDirectory">The full path to the local directory</param>
        /// <param name="serverDirectory">The absolute or relative server directory path (may be relative to working directory)</param>
        /// <param name="callback">Called on completion</param>
        /// <param name="state">Client state</param>
        public virtual IAsyncResult BeginSynchronize(FTPSyncRules syncRules, string localDirectory, string serverDirectory, AsyncCallback callback, Object state) {
            if (syncRules == null) syncRules = this.defaultSyncRules;
            if (localDirectory == null) localDirectory = this.LocalDirectory;
            if (serverDirectory == null) serverDirectory = this.ServerDirectory;

            return this.synchronizer.BeginSynchronize(syncRules, localDirectory, serverDirectory, callback, state);
        }

		/// <summary>
		/// Terminates an asynchronous synchronization task returning the results of the operation.
		/// </summary>
		/// <param name="asyncResult">The asynchronous result object passed through from 
		/// the BeginSynchronize calls</param>
		/// <returns>Results of the operation</returns>
		public virtual FTPSyncResults EndSynchronize(IAsyncResult asyncResult) {
			// the async result is checked inside the synchronizer
			return this.synchronizer.EndSynchronize(asyncResult);
		}

        #endregion // SYNCHRONIZE

        #region REMOTE COMMANDS
        /// <summary>
        /// Invokes a site command on the remote host, throwing exception if the result is not valid.
        /// </summary>
        /// <param name="command">The command to invoke</param>
        /// <param name="arguments">Multiple arguments</param>
        [MethodIdentifier(MethodIdentifier.InvokeSiteCommand, typeof(string), typeof(string[]))]
        public override FTPReply InvokeSiteCommand(string command, params string[] arguments) {
            return base.InvokeSiteCommand(command, arguments);
        }

        /// <summary>
        /// Invokes an FTP command on the remote host, throwing exception if the result is not valid.
        /// </summary>
        /// <param name="command">The command to invoke</param>
        /// <param name="validCodes">An array of valid codes which are accepted. NULL will accept any code</param>
        /// <returns>The reply from the FTP server</returns>
        [MethodIdentifier(MethodIdentifier.InvokeFTPCommand, typeof(string), typeof(string[]))]
        public override FTPReply InvokeFTPCommand(string command, params string[] validCodes) {
            return base.InvokeFTPCommand(command, validCodes);
        }

        /// <summary>
        /// Gets the remote server's supported features as reported by the FEAT command.
        /// </summary>
        /// <returns>Array of supported features as returned by FEAT command</returns> 
        [MethodIdentifier(MethodIdentifier.GetFeatures)]
        public override string[] GetFeatures() {
            return base.GetFeatures();
        }

        /// <summary>
        /// Retrieves the remote server's operating system type as returned from the SYST command
        /// </summary>
        /// <returns>The server's operating system type</returns> 
        [MethodIdentifier(MethodIdentifier.GetSystemType)]
        public override string GetSystemType() {
            return base.GetSystemType();
        }

        /// <summary>
        /// Gets the remote help from the server HELP command
        /// </summary>
        /// <param name="command">The command for which to return help or null to return general help</param>
        /// <returns>The help from the help command</returns> 
        [MethodIdentifier(MethodIdentifier.GetCommandHelp, typeof(string))]
        public override string GetCommandHelp(string command) {
            return base.GetCommandHelp(command);
        }

        /// <summary>
        /// Begins an asynchronous task to invoke an FTP command on the remote host.
        /// Once complete, the callback is notified. At this point EndInvokeFTPCommand() can be called
        /// to pull the FTPReply from the task.
        /// </summary>
        /// <param name="command">The command to invoke</param>
        /// <param name="validCodes">An array of valid codes which are accepted. NULL will accept any code</param>
        /// <param name="callback">Called on completion</param>
        /// <param name="state">Client state</param>
        public virtual IAsyncResult BeginInvokeFTPCommand(String command, String[] validCodes, AsyncCallback callback, Object state) {
            CheckFTPType(true);

            return BeginTask(MethodIdentifier.InvokeFTPCommand, false, callback, state, command, validCodes);
        }

        /// <summary>
        /// Wait for FTP command to complete on the remote host, throwing exception if the result is not valid.
        /// </summary>
        /// <param name="asyncResult"></param>
        public virtual FTPReply EndInvokeFTPCommand(IAsyncResult asyncResult) {
            CheckFTPType(true);
            CheckAsyncResult(asyncResult, MethodIdentifier.InvokeFTPCommand);
            ((FTPTask)asyncResult).WaitForCompletion();
            return (FTPReply)((FTPTask)asyncResult).GetResult();
        }

        /// <summary>
        /// Begins an asynchronous task to invoke a site command on a remote host.
        /// Once complete, the callback is notified. At this point EndInvokeSiteCommand() can be called
        /// to pull the FTPReply from the task.
        /// </summary>
        /// <param name="command">The command to invoke</param>
        /// <param name="arguments">Multiple arguments</param>
        /// <param name="callback">Called on completion</param>
        /// <param name="state">Client state</param>
        /// <returns>Task object</returns>
        public virtual IAsyncResult BeginInvokeSiteCommand(String command, String[] arguments, AsyncCallback callback, Object state) {
            CheckFTPType(true);
            return BeginTask(MethodIdentifier.InvokeSiteCommand, false, callback, state, command, arguments);
        }

        /// <summary>
        /// Wait for a site command to complete on a remote host, throwing exception if the result is not valid.
        /// The command must have been issued through BeginInvokeSiteCommand.
        /// </summary>
        /// <param name="asyncResult">Task object</param>
        public virtual FTPReply EndInvokeSiteCommand(IAsyncResult asyncResult) {
            CheckFTPType(true);
            CheckAsyncResult(asyncResult, MethodIdentifier.InvokeSiteCommand);
            return (FTPReply)((FTPTask)asyncResult).GetResult();
        }

        /// <summary>
        /// Begins an asynchronous task to get the remote server's supported features 
        /// as reported by the FEAT command.
        /// </summary>
        /// <param name="callback">Called on completion</param>
        /// <param name="state">Client state</param>
        /// <returns>Task object</returns>
        public virtual IAsyncResult BeginGetFeatures(AsyncCallback callback, Object state) {
            CheckFTPType(true);
            return BeginTask(MethodIdentifier.GetFeatures, false, callback, state);
        }

        /// <summary>
        /// Wait for task to complete to get the remote server's supported 
        /// features as reported by the FEAT command.
        /// </summary>
        /// <param name="asyncResult">Task object</param>
        public virtual string[] EndGetFeatures(IAsyncResult asyncResult) {
            CheckFTPType(true);
            CheckAsyncResult(asyncResult, MethodIdentifier.GetFeatures);
            ((FTPTask)asyncResult).WaitForCompletion();
            return (string[])((FTPTask)asyncResult).GetResult();
        }

        /// <summary>
        /// Begins an asynchronous task to get the remote server's operating system type as returned from the SYST command.
        /// </summary>
        /// <param name="callback">Called on completion</param>
        /// <param name="state">Client state</param>
        /// <returns>Task object</returns>
        public virtual IAsyncResult BeginGetSystemType(AsyncCallback callback, Object state) {
            CheckFTPType(true);
            return BeginTask(MethodIdentifier.GetSystemType, false, callback, state);
        }

        /// <summary>
        /// Wait for task to complete to get the remote server's operating system type as returned from the SYST command.
        /// </summary>
        /// <param name="asyncResult">Task object</param>
        public virtual String EndGetSystemType(IAsyncResult asyncResult) {
            CheckFTPType(true);
            CheckAsyncResult(asyncResult, MethodIdentifier.GetSystemType);
            ((FTPTask)asyncResult).WaitForCompletion();
            return (string)((FTPTask)asyncResult).GetResult();
        }

        /// <summary>
        /// Begins an asynchronous task to get the remote help from the server HELP command.
        /// </summary>
        /// <param name="command">The command for which to return help</param>
        /// <param name="callback">Called on completion</param>
        /// <param name="state">Client state</param>
        /// <returns>Task object</returns>
        public virtual IAsyncResult BeginGetCommandHelp(String command, AsyncCallback callback, Object state) {
            CheckFTPType(true);
            return BeginTask(MethodIdentifier.GetCommandHelp, false, callback, state, command);
        }

        /// <summary>
        /// Wait for task to complete to get the remote help from the server HELP command.
        /// </summary>
        /// <param name="asyncResult">Task object</param>
        public virtual string EndGetCommandHelp(IAsyncResult asyncResult) {
            CheckFTPType(true);
            CheckAsyncResult(asyncResult, MethodIdentifier.GetCommandHelp);
            ((FTPTask)asyncResult).WaitForCompletion();
            return (string)((FTPTask)asyncResult).GetResult();
        }

        #endregion // REMOTE COMMANDS

        #region DIRECTORY AND FILE LISTING

        /// <summary>
        /// List details
        /// </summary>		
        /// <returns>Array of FTPFile objects</returns>		
        [MethodIdentifier(MethodIdentifier.GetFileInfos)]
		public override FTPFile[] GetFileInfos() {
            return this.GetFileInfos("");
		}

		/// <summary>
		/// List information about the files in the given directory, using the listing cache
		/// if enabled.
		/// </summary>
		/// <param name="directory">The directory or filename whose contents to list</param>
		/// <returns>An array of FTPFile objects</returns>
		[MethodIdentifier(MethodIdentifier.GetFileInfos, typeof(string))]
		public override FTPFile[] GetFileInfos(string directory) {
            // A cached listing still raises the listing events, so listeners cannot tell whether
            // the result came from the cache or from the server.
            FTPFile[] files = GetFileInfosFromCache(directory);
            if (files != null) {
                OnDirectoryListing(directory);
                OnDirectoryListed(directory, files, null);	// Notify listeners
            } 
            else {
                files = base.GetFileInfos(directory);
            }
			return files;
		} // GetFileInfos		

        /// <summary>
        /// Check if the given listing is in the cache
        /// </summary>
        /// <param name="directory">Directory to check</param>
        /// <returns>true if in cache, false otherwise</returns>
        internal bool IsListingInCache(String directory) {
            return (GetFileInfosFromCache(directory) != null);
        }

        /// <summary>
        /// Returns a directory listing from the cache for the given directory
        /// </summary>
        /// <param name="directory">Directory to look up in the cache</param>
        /// <returns>Directory listing from cache or null if not listed</returns>
        internal FTPFile[] GetFileInfosFromCache(String directory) {
            if (directory == null) {
                directory = "";
            }
            // Cache keys are absolute paths, so relative names are combined with the current
            // remote directory first; a change of directory therefore points to different entries.
            String fullname = EnterpriseDT.Util.PathUtil.IsAbsolute(directory) ? directory :
                EnterpriseDT.Util.PathUtil.Combine(remoteDir, directory);
            // ignore wildcards as this stuffs up the cache
            bool isWildcard = (directory.IndexOf("?") >= 0 || directory.IndexOf("*") >= 0) ? true : false;
            if (! isWildcard) {
                // handle dir caching        
                if (isDirCached) {
                    if (dirCache != null) {
                        // if we have a cached listing, return it
                        FTPFile[] cachedListing;
                        if ((cachedListing = dirCache.GetCachedListing(fullname)) != null) {
                            return cachedListing;
                        }
                    }
                }
            }
            return null;
        }

		/// <summary>
		/// Retrieves a simple list of the files in the remote working directory. The list will 
		/// contain just the names of the files and not their location.
		/// </summary>
		/// <returns>An array of Strings containing just the names of the files (no paths)</returns>
		[MethodIdentifier(MethodIdentifier.GetFiles)]
		public override String[] GetFiles() {
			return base.GetFiles();
		}
        
		/// <summary>
		/// Retrieves a simple list of all of the files in the remote specified directory. The list will 
		/// contain just the names of the files and not their location.
		/// </summary>
		/// <param name="directory">The directory to list</param>
		/// <returns>An array of Strings containing just the names of the files (no paths)</returns>
		[MethodIdentifier(MethodIdentifier.GetFiles, typeof(string))]
		public override String[] GetFiles(string directory) {
			return base.GetFiles(directory);
		}

		/// <summary>
		/// Retrieves a simple list of the files in the specified directory.
		/// </summary>
		/// <param name="directory">The directory to list</param>
		/// <param name="full">If TRUE then the paths are returned too. If FALSE only
		/// the name of the file is returned without the leading path</param>
		/// <returns>An array of Strings containing the names of the files</returns>
		[MethodIdentifier(MethodIdentifier.GetFiles, typeof(string), typeof(bool))]
		public override String[] GetFiles(String directory, Boolean full) {
			return base.GetFiles(directory, full);
		}

		/// <summary>
		/// List information about the files in the current directory or specified directory.
		/// If the includeSubdirectories argument is set to true, this method recurses through
		/// all the subdirectories below the one specified.
		/// </summary>
		/// <param name="directory">The directory in which to list (should include wildcard)</param>
		/// <param name="includeSubdirectories">Indicates whether or not to traverse all 
		/// subdirectories</param>
		/// <returns> An array of FTPFile objects</returns>
		[MethodIdentifier(MethodIdentifier.GetFileInfos, typeof(string), typeof(bool))]
		public FTPFile[] GetFileInfos(string directory, bool includeSubdirectories) {
			if (includeSubdirectories) {
				bool lockTaken = false;
				FTPFile[] result;
				try {
					Monitor.Enter(clientLock, ref lockTaken);
					result = rops.DirDetails(directory);
				}
				finally {
					if (lockTaken) Monitor.Exit(clientLock);
				}
				return result;
			} else {
				return GetFileInfos(directory);
			}
		} // GetFileInfos

        /// <summary>
        /// List a directory which may contain wildcards (* or ?).
        /// </summary>
        [MethodIdentifier(MethodIdentifier.GetFileInfos, typeof(string), typeof(string), typeof(bool))]
		public FTPFile[] GetFileInfos(string directory, string wildcard, bool includeSubdirectories) {
			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				if (includeSubdirectories) {
					return rops.DirDetails(directory, wildcard);
				} else {
					if (directory == null || directory == "") {
						directory = wildcard;
					} else {
						if (wildcard != null && wildcard.Length > 0) {
							directory=directory.Trim();
							if (!directory.EndsWith("/")) {
								directory += "/";
							}
							directory += wildcard;
						}
					}
					return GetFileInfos(directory); 
				}
			}
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		} 

        /// <summary>
        /// The same as GetFileInfos except that exceptions are added to the given hashtable
        /// rather than thrown to the caller
        /// </summary>
        [MethodIdentifier(MethodIdentifier.GetFileInfos, typeof(string), typeof(string), typeof(bool), typeof(System.Collections.Hashtable))]
        internal FTPFile[] GetFileInfos(String directory, String wildcard, bool includeSubdirectories, System.Collections.Hashtable exceptions) {
			bool lockTaken = false;
			try {
				Monitor.Enter(clientLock, ref lockTaken);
				try {
					return GetFileInfos(directory, wildcard, includeSubdirectories);
				}
				catch (Exception e) {
					// Errors are collected by directory name instead of thrown, so a listing over
					// many directories can go on; an empty array stands for the one that failed.
					exceptions[directory] = e;
					return new FTPFile[0];
				}
			}
			finally {
				if (lockTaken) Monitor.Exit(clientLock);
			}
		} // GetFileInfos(String, String, bool, Hashtable)

		#endregion // DIRECTORY AND FILE LISTING

		#region CREATE DIR

		/// <summary>
		/// Creates a directory on the remote host. If an absolute path is given then
		/// an absolute path is created on the server (which must exist), otherwise it
		/// is created in the working directory.
		/// </summary>
		/// <param name="directory">Directory to create</param>
		[MethodIdentifier(MethodIdentifier.CreateDirectory, typeof(string))]
		public override void CreateDirectory(String directory) {
			base.CreateDirectory(directory);
		}

		/// <summary>
		/// Retrieves the remote server's current working directory.
		/// </summary>
		/// <returns>The remote server's current working directory</returns>
		[MethodIdentifier(MethodIdentifier.GetWorkingDirectory), 
        Obsolete("Use FTPConnection.ServerDirectory."),
        EditorBrowsable(EditorBrowsableState.Never)]
		public override String GetWorkingDirectory() {
			return base.GetWorkingDirectory();
		}

		/// <summary>
		/// Changes the current working directory to a different existing directory on the remote host. 
		/// </summary>
		/// <param name="directory">directory to change to</param>
		/// <returns>FALSE if the path doesn't exist.</returns>
		[MethodIdentifier(MethodIdentifier.ChangeWorkingDirectory, typeof(string))]
		public override bool ChangeWorkingDirectory(String directory) {
			return base.ChangeWorkingDirectory(directory);
		}

		/// <summary>
		/// Causes the remote host to change the current working directory to the parent of the
		/// current working directory. 
		/// </summary>
		/// <returns>TRUE if the operation was successful.</returns>
		[MethodIdentifier(MethodIdentifier.ChangeWorkingDirectoryUp)]
		public override bool ChangeWorkingDirectoryUp() {
			return base.ChangeWorkingDirectoryUp();
		}

        /// <summary>
        /// Clears the whole directory listing cache.
        /// </summary>
        public void ClearDirectoryCache() {
            if (dirCache != null) {
                dirCache.ClearCache();
            }
        }

        /// <summary>
        /// Clears the cache for the given directory only.
        /// </summary>
        /// <param name="directory"></param>
        public void ClearDirectoryCache(String directory) {
            String fullname = EnterpriseDT.Util.PathUtil.IsAbsolute(directory) ? directory :
                EnterpriseDT.Util.PathUtil.Combine(remoteDir, directory);
            if (dirCache != null) {
                dirCache.ClearCache(fullname);
            }
        }

		/// <summary>
		/// Begins an asynchronous task to get the information about the files in the
		/// current remote working directory.
		/// </summary>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Task result</returns>
		public virtual IAsyncResult BeginGetFileInfos(AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.GetFileInfos, false, callback, state); 
		}

		/// <summary>
		/// Begins an asynchronous task to get the information about the files in the
		/// given directory
		/// </summary>
		/// <param name="directory">The directory whose info to return</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Task result</returns>
		public virtual IAsyncResult BeginGetFileInfos(String directory, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.GetFileInfos, false, callback, state, directory); 
		}

		/// <summary>
		/// Begins an asynchronous task to list information about the files in the current directory or 
		/// specified directory.  If the includeSubdirectories argument is set to true, this method recurses 
		/// through all the subdirectories below the one specified.
		/// </summary>
		/// <param name="directory">The directory in which to list (should include wildcard)</param>
		/// <param name="includeSubdirectories">Indicates whether or not to traverse all 
		/// subdirectories</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Task result</returns>
		public virtual IAsyncResult BeginGetFileInfos(String directory, Boolean includeSubdirectories, AsyncCallback callback, Object state) {
			return BeginTask(MethodIdentifier.GetFileInfos, false, callback, state, directory, includeSubdirectories); 
		}

		/// <summary>
		/// Begins an asynchronous task to list information about the files in the current directory or 
		/// specified directory.  The directory argument can contain wildcards (* or ?). If the 
		/// includeSubdirectories argument is set to true, this method recurses through all the 
		/// subdirectories below the one specified.
		/// </summary>
		/// <param name="directory">The directory in which to list (should include wildcard)</param>
		/// <param name="wildcard">Recurse directory wildcard filter</param>
		/// <param name="includeSubdirectories">Indicates whether or not to traverse all 
		/// subdirectories</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Task result</returns>
		public virtual IAsyncResult BeginGetFileInfos(String directory, String wildcard, Boolean includeSubdirectories, AsyncCallback callback, Object state) {
			return BeginTask(MethodIdentifier.GetFileInfos, false, callback, state, directory, wildcard, includeSubdirectories);	
		}

        /// <summary>
        /// Begins an asynchronous listing task, adding any exceptions to the given hashtable
        /// rather than throwing them.
        /// </summary>
        internal IAsyncResult BeginGetFileInfos(String directory, String wildcard, Boolean includeSubdirectories, System.Collections.Hashtable exceptions,
            AsyncCallback callback, Object state) {
            return BeginTask(MethodIdentifier.GetFileInfos, false, callback, state, 
                directory, wildcard, includeSubdirectories, exceptions);
        }

        /// <summary>
		/// Indicates end of the getFileInfos operation
		/// </summary>
		/// <param name="asyncResult"></param>
		/// <returns>The list of files</returns>
		public virtual FTPFile[] EndGetFileInfos(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.GetFileInfos);
            return (FTPFile[])((FTPTask)asyncResult).GetResult();            
		}

		/// <summary>
		/// Begin a task to get a list of filenames in the current working directory.
		/// </summary>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Asynchronous task</returns>
		public virtual IAsyncResult BeginGetFiles(AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.GetFiles, false, callback, state);
		}

		/// <summary>
		/// Begin a task to get a list of filenames in the specified directory.
		/// </summary>
		/// <param name="directory">The directory to list</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Asynchronous task</returns>
		public virtual IAsyncResult BeginGetFiles(String directory, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.GetFiles, false, callback, state, directory);
		}

		/// <summary>
		/// Complete asynchronous get files
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual String[] EndGetFiles(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.GetFiles);
			return (String[])((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins task to delete a directory on the remote host recursively (contents and all).
		/// </summary>
		/// <param name="directory">Directory to delete</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Asynchronous task</returns>
		public virtual IAsyncResult BeginDeleteDirectoryTree(String directory, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.DeleteDirectoryTree, false, callback, state, directory);
		}

		/// <summary>
		/// Completes task to delete a directory on the remote host recursively (contents and all).
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual void EndDeleteDirectoryTree(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.DeleteDirectoryTree);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begins task to create a directory on the remote host. If an absolute path is given then
		/// an absolute path is created on the server (which must exist), otherwise it
		/// is created in the working directory.
		/// </summary>
		/// <param name="directory">Location of the new remote directory</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginCreateDirectory(String directory, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.CreateDirectory, false, callback, state, directory);
		}

		/// <summary>
		/// Completes task to create a directory on the remote host. 
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual void EndCreateDirectory(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.CreateDirectory);
			((FTPTask)asyncResult).WaitForCompletion();
		}

		/// <summary>
		/// Begins task to retrieve the remote server's current working directory.
		/// </summary>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Asynchronous task</returns>
		[EditorBrowsable(EditorBrowsableState.Never), Obsolete("Use FTPConnection.ServerDirectory.")]
        public virtual IAsyncResult BeginGetWorkingDirectory(AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.GetWorkingDirectory, false, callback, state);
		}

		/// <summary>
		/// Completes task to retrieve the remote server's current working directory.
		/// </summary>
		/// <param name="asyncResult"></param>
		[EditorBrowsable(EditorBrowsableState.Never), Obsolete("Use FTPConnection.ServerDirectory.")]
        public virtual String EndGetWorkingDirectory(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.GetWorkingDirectory);
			return (String)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins task to change the current working directory to a different existing directory on the remote host. 
		/// </summary>
		/// <param name="directory">directory to change to</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Asynchronous task</returns>
		public virtual IAsyncResult BeginChangeWorkingDirectory(String directory, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.ChangeWorkingDirectory, false, callback, state, directory);
		}

		/// <summary>
		/// Completes task to change the current working directory on the remote host. 
		/// </summary>
		/// <param name="asyncResult"></param>
		/// <returns>TRUE if the remote host changes directory OK</returns>
		public virtual Boolean EndChangeWorkingDirectory(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.ChangeWorkingDirectory);
			return (Boolean)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins task to cause the remote host to change the current working directory to the parent of the
		/// current working directory. 
		/// </summary>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Asynchronous task</returns>
		public virtual IAsyncResult BeginChangeWorkingDirectoryUp(AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.ChangeWorkingDirectoryUp, false, callback, state);
		}

		/// <summary>
		/// Completes task to cause the remote host to change the current working directory to the parent of the
		/// current working directory. 
		/// </summary>
		/// <param name="asyncResult"></param>
		/// <returns></returns>
		public virtual Boolean EndChangeWorkingDirectoryUp(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.ChangeWorkingDirectoryUp);
			return (Boolean)((FTPTask)asyncResult).GetResult();
		}

		#endregion // CREATE DIR

		#region FILE OPS

		/// <summary>
		/// Renames a file on the remote host.
		/// </summary>
		/// <param name="from">current file name</param>
		/// <param name="to">new file name</param>
		[MethodIdentifier(MethodIdentifier.RenameFile, typeof(string), typeof(string))]
		public override bool RenameFile(string from, string to)  {
			return base.RenameFile(from, to);
		}

		/// <summary>
		/// Gets the size of the specified file on the remote host.
		/// </summary>
		/// <param name="remoteFile">The remote file</param>
		/// <returns>The size of the file</returns>
		[MethodIdentifier(MethodIdentifier.GetSize, typeof(string))]
		public override long GetSize(string remoteFile) {
			return base.GetSize(remoteFile);
		}

		/// <summary>
		/// Tests whether a file or directory exists and is accessible.
		/// </summary>
		/// <param name="remoteFile">The file to test</param>
		/// <returns>TRUE if it exists and can be accessed</returns>
		[MethodIdentifier(MethodIdentifier.Exists, typeof(string))]
		public override bool Exists(string remoteFile) {
			return base.Exists(remoteFile);
		}

		/// <summary>
		/// Tests whether a directory exists and is accessible.
		/// </summary>
		/// <param name="remoteDirectory">The directory to test</param>
		/// <returns>TRUE if it exists and can be accessed</returns>
		[MethodIdentifier(MethodIdentifier.DirectoryExists, typeof(string))]
		public override bool DirectoryExists(string remoteDirectory) {
			return base.DirectoryExists(remoteDirectory);
		}

		/// <summary>
		/// Gets the last write time of the specified file on the remote host.
		/// </summary>
		/// <param name="remoteFile">The remote file</param>
		/// <returns>The last write time of the file</returns>
		[MethodIdentifier(MethodIdentifier.GetLastWriteTime, typeof(string))]
		public override DateTime GetLastWriteTime(string remoteFile) {
			return base.GetLastWriteTime(remoteFile);
		}

		/// <summary>
		/// Obtain the checksum of a local file
		/// </summary>
		/// <param name="localFile">Full path to the file</param>
		/// <param name="offset">Offset into the file to start (defaults to beginning)</param>
		/// <param name="length">Length to calculate for (defaults to entire file)</param>
		/// <returns>CRC</returns>
		[MethodIdentifier(MethodIdentifier.GetLocalCrc, typeof(string), typeof(Int64), typeof(Int32))]
		public uint GetLocalCrc(string localFile, long offset = 0L, int length = -1) {
			return ((IExFileTransferClient)ActiveClient).GetLocalCRC(localFile, offset, length);
		}

		/// <summary>
		/// Obtain the checksum of a remote file
		/// </summary>
		/// <param name="remoteFile">Remote file path</param>
		/// <param name="offset">Offset into the file to start (defaults to beginning)</param>
		/// <param name="length">Length to calculate for (defaults to entire file)</param>
		/// <returns>CRC</returns>
		[MethodIdentifier(MethodIdentifier.GetRemoteCrc, typeof(string), typeof(Int64), typeof(Int32))]
		public uint GetRemoteCrc(string remoteFile, long offset = 0L, int length = -1) {
			return ((IExFileTransferClient)ActiveClient).GetRemoteCRC(remoteFile, offset, length);
		}

		/// <summary>
		/// Begins an asynchronous task to delete the specified file on the remote host.  Once complete, 
		/// the callback is notified.
		/// </summary>
		/// <param name="remoteFile">The source file's name to be deleted</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginDeleteFile(String remoteFile, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.DeleteFile, false, callback, state, remoteFile);
		}

		/// <summary>
		/// Completes task to delete the specified file on the remote host.
		/// </summary>
		/// <param name="asyncResult">Task object</param>
		public virtual Boolean EndDeleteFile(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.DeleteFile);
			FTPTask task = (FTPTask)asyncResult;
			task.WaitForCompletion();
			return (Boolean)task.GetResult();
		}

		/// <summary>
		/// Begins an asynchronous task to rename a file on the remote host.
		/// Once complete, the callback is notified.
		/// </summary>
		/// <param name="from">current file name</param>
		/// <param name="to">new file name</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		public virtual IAsyncResult BeginRenameFile(String from, String to, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.RenameFile, false, callback, state, from, to);
		}

		/// <summary>
		/// Complete asynchronous rename file.
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual Boolean EndRenameFile(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.RenameFile);
			return (Boolean)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins task to check the existence of a file on the remote host.
		/// </summary>
		/// <param name="remoteFile">The file to check existence of</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Asynchronous task</returns>
		public virtual IAsyncResult BeginExists(String remoteFile, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.Exists, false, callback, state, remoteFile);
		}

		/// <summary>
		/// Completes task to check file existence on the remote host.
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual Boolean EndExists(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.Exists);
			return (Boolean)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins task to test if directory exists on the remote host.
		/// </summary>
		/// <param name="remoteDirectory">The directory to check existence of</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Asynchronous task</returns>
		public virtual IAsyncResult BeginDirectoryExists(String remoteDirectory, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.DirectoryExists, false, callback, state, remoteDirectory);
		}

		/// <summary>
		/// Completes task to test if directory exists on the remote host
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual Boolean EndDirectoryExists(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.DirectoryExists);
			return (Boolean)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins task to get the size of a file on the remote host.
		/// </summary>
		/// <param name="remoteFile">The remote file</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Asynchronous task</returns>
		public virtual IAsyncResult BeginGetSize(String remoteFile, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.GetSize, false, callback, state, remoteFile);
		}

		/// <summary>
		/// Complete task to get the size of a file on the remote host.
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual Int64 EndGetSize(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.GetSize);
			return (Int64)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins task to get the last write time of a file on the remote host.
		/// </summary>
		/// <param name="remoteFile">The remote file</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Asynchronous task</returns>
		public virtual IAsyncResult BeginGetLastWriteTime(String remoteFile, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.GetLastWriteTime, false, callback, state, remoteFile);
		}

		/// <summary>
		/// Complete task to get the last write time of a file on the remote host.
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual DateTime EndGetLastWriteTime(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.GetLastWriteTime);
			return (DateTime)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins task to get local checksum.
		/// </summary>
		/// <param name="localFile">Full path to the file</param>
		/// <param name="offset">Offset into the file to start (defaults to beginning)</param>
		/// <param name="length">Length to calculate for (defaults to entire file)</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Asynchronous task</returns>
		public virtual IAsyncResult BeginGetLocalCRC(String localFile, Int64 offset, Int32 length, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.GetLocalCrc, false, callback, state, localFile, offset, length);
		}

		/// <summary>
		/// Complete task to get local checksum.
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual uint EndGetLocalCRC(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.GetLocalCrc);
			return (uint)((FTPTask)asyncResult).GetResult();
		}

		/// <summary>
		/// Begins task to get remote checksum.
		/// </summary>
		/// <param name="remoteFile">Remote file path</param>
		/// <param name="offset">Offset into the file to start (defaults to beginning)</param>
		/// <param name="length">Length to calculate for (defaults to entire file)</param>
		/// <param name="callback">Called on completion</param>
		/// <param name="state">Client state</param>
		/// <returns>Asynchronous task</returns>
		public virtual IAsyncResult BeginGetRemoteCRC(String remoteFile, Int64 offset, Int32 length, AsyncCallback callback, Object state) {
			return this.BeginTask(MethodIdentifier.GetRemoteCrc, false, callback, state, remoteFile, offset, length);
		}

		/// <summary>
		/// Complete task to get remote checksum.
		/// </summary>
		/// <param name="asyncResult"></param>
		public virtual uint EndGetRemoteCRC(IAsyncResult asyncResult) {
			CheckAsyncResult(asyncResult, MethodIdentifier.GetRemoteCrc);
			return (uint)((FTPTask)asyncResult).GetResult();
		}

		#endregion // FILE OPS

		#region LOAD/SAVE

        /// <summary>
        /// Clear the properties back to their defaults
        /// </summary>
		public void ClearProperties() {   
			CheckConnection(false);
			// Defaults are copied from a new, unconnected instance through the XML round trip, so
			// every serialized property is reset together.
			CopyProperties(new EnterpriseDT.Net.Ftp.SecureFTPConnection());
			if (propertiesClearedEvent != null)
				propertiesClearedEvent(this, new EnterpriseDT.Net.Ftp.FTPLoadSaveEventArgs(EnterpriseDT.Net.Ftp.FTPLoadSaveEventArgs.LoadSaveType.Clear, null));
		}

		/// <summary>
		/// Loads client properties from supplied file. The client is not connected when calling this method.
		/// </summary>
		/// <param name="filePath">The file to read from</param>
		public void Load(string filePath) {  
			//  Read in properties from a disk file
			log.Debug("Loading properties from " + filePath);
			// The file is closed only on success; if loading fails, the stream is not closed and
			// the loaded event is not raised.
			System.IO.FileStream fis = System.IO.File.OpenRead(filePath);
			Load(fis);
			fis.Close();
			RaisePropertiesLoaded(new EnterpriseDT.Net.Ftp.FTPLoadSaveEventArgs(EnterpriseDT.Net.Ftp.FTPLoadSaveEventArgs.LoadSaveType.Load, filePath));
		}
  
		/// <summary>
		/// Loads client properties from supplied stream. The client is not connected when calling this method.
		/// </summary>
		/// <param name="inputStream"></param>
		public void Load(Stream inputStream) {
			CheckConnection(false);
            log.Debug("Loading properties from input-stream");       
            XmlDocument doc = new XmlDocument();
            // External entities and DTD references in loaded settings files are not resolved.
            doc.XmlResolver = null;
            doc.Load(inputStream);
            ParseXml(doc.DocumentElement);
		}

		/// <summary>
		/// Saves the properties to file
		/// </summary>
		/// <param name="filePath">The file</param>
		public void Save(string filePath) {  
			System.IO.FileStream outStream = System.IO.File.Create(filePath);
			Save(outStream);
			outStream.Close();
			RaisePropertiesSaved(new EnterpriseDT.Net.Ftp.FTPLoadSaveEventArgs(EnterpriseDT.Net.Ftp.FTPLoadSaveEventArgs.LoadSaveType.Save, filePath));
		}

		/// <summary>
		/// Saves the properties to an output stream
		/// </summary>
		public void Save(Stream outputStream) {
			System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(this.GetType());
			x.Serialize(outputStream, this);
		}
		#endregion // LOAD/SAVE

		#region SERIALIZATION/DESERIALIZATION
		/// <summary>
		/// Serialisation method. The properties are stored as XML.
		/// </summary>
		/// <param name="info">The SerializationInfo object to which 
		/// the ISerializable data will be added</param>
		/// <param name="context">StreamingContext for the transfer (ignored)</param>
		public void GetObjectData(SerializationInfo info, StreamingContext context) {
			// as MS.NET does not permit serialization of WinForm controls,
			// we are serializing the whole thing to XML manually
			info.AddValue("XML", this.GetXml());
  
		}

		/// <summary>
		/// Serializes this instance to XML and returns it as a string
		/// </summary>
		/// <returns>XML as a string</returns>
		public string GetXml() {
			System.IO.MemoryStream ms = new System.IO.MemoryStream();
			System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(this.GetType());
			x.Serialize(ms, this);
			return System.Text.Encoding.UTF8.GetString(ms.ToArray());
		}

		/// <summary>
		/// Writes the object to the given stream
		/// </summary>
		/// <param name="writer">XML writer</param>
		public virtual void WriteXml(XmlWriter writer) {
			// Properties that still hold their DefaultValue are not written, which keeps the XML
			// small; when loading, a missing element means the default.
			foreach(String propertyName in simpleXmlProperties) {
				SerializeProperty(writer, propertyName);
			}			

			// only write the active port range if it differs from the defaults
            if (!object.Equals(ActivePortRange.LowPort, GetDefaultValue("LowPort", ActivePortRange))
               || !object.Equals(ActivePortRange.HighPort, GetDefaultValue("HighPort", ActivePortRange))
               || !object.Equals(ActivePortRange.UseOSAssignment, GetDefaultValue("UseOSAssignment", ActivePortRange))) {
				writer.WriteStartElement("ActivePortRange");
				writer.WriteElementString("LowPort", ActivePortRange.LowPort.ToString());
				writer.WriteElementString("HighPort", ActivePortRange.HighPort.ToString());
				writer.WriteElementString("UseOSAssignment", ActivePortRange.UseOSAssignment.ToString());
				writer.WriteEndElement();
			}

            if (CommandEncoding != null) {
                writer.WriteElementString("CommandEncoding", CommandEncoding.WebName);
            }

            if (FileInfoParser != null) {
                // The parser is stored by its type name so that it can be rebuilt with Activator
                // when loading.
                writer.WriteElementString("FileInfoParser", FileInfoParser.FileParser.GetType().ToString());
            }

			if (ParsingCulture != null && !object.Equals(ParsingCulture, GetDefaultValue("ParsingCulture", this))) {
				writer.WriteElementString("ParsingCulture", ParsingCulture.LCID.ToString());
			}

			SerializeSocks(writer);

            if (!object.Equals(ConcurrentTransferSettings.Enabled, GetDefaultValue("Enabled", ConcurrentTransferSettings))
                || !object.Equals(ConcurrentTransferSettings.PoolMode, GetDefaultValue("PoolMode", ConcurrentTransferSettings))
                || !object.Equals(ConcurrentTransferSettings.MaxConnections, GetDefaultValue("MaxConnections", ConcurrentTransferSettings))
                || !object.Equals(ConcurrentTransferSettings.AutoRequeue, GetDefaultValue("AutoRequeue", ConcurrentTransferSettings))
                || !object.Equals(ConcurrentTransferSettings.FallBackToMainConnection, GetDefaultValue("FallBackToMainConnection", ConcurrentTransferSettings))) {
				writer.WriteStartElement("ConcurrentTransferSettings");
				writer.WriteElementString("Enabled", ConcurrentTransferSettings.Enabled.ToString());
				writer.WriteElementString("PoolMode", ConcurrentTransferSettings.PoolMode.ToString());
				writer.WriteElementString("MaxConnections", ConcurrentTransferSettings.MaxConnections.ToString());
				writer.WriteElementString("AutoRequeue", ConcurrentTransferSettings.AutoRequeue.ToString());
				writer.WriteElementString("FallBackToMainConnection", ConcurrentTransferSettings.FallBackToMainConnection.ToString());
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// An XmlSchema is required for IXmlSerializable interface - we implement the Read and
		/// Write methods instead.
		/// </summary>
		/// <returns></returns>
		public System.Xml.Schema.XmlSchema GetSchema() {
			return null;
		}

		/// <summary>
		/// Populates object from given XML
		/// </summary>
		/// <param name="xml">XML as string</param>
		public void ReadXml(string xml) {
			// create reader
			XmlTextReader reader = new XmlTextReader(new System.IO.StringReader(xml));
			reader.XmlResolver = null;
			ReadXml(reader);
		}

		/// <summary>
		/// Populates object from given XML stream
		/// </summary>
		/// <param name="reader">XML reader</param>
		public void ReadXml(XmlReader reader)	{
			// parse the file
			XmlDocument doc = new XmlDocument();
			doc.Load(reader);
			ReadXml(doc);
		}

		/// <summary>
		/// Populates the object from given XML document
		/// </summary>
		/// <param name="doc">XML document</param>
		public void ReadXml(XmlDocument doc) {
			ParseXml(doc.DocumentElement);
		}

		/// <summary>
		/// Parse the XML doc and deserialize the properties (XML element name = property name)
		/// </summary>
		protected virtual void ParseXml(XmlElement element) {
			log.Debug("Parsing properties");
			
			// Change events are held back while loading so that listeners do not react to settings
			// that are only half loaded; the flag is cleared at the end with no try/finally around
			// it.
			this.loadingProperties = true; // avoid reentrant property change calls
			foreach(String propertyName in simpleXmlProperties) {
				DeserializeProperty(element, propertyName);
			}

			// a couple of complex properties that sometimes need adjustment
			DeserializeProperty(element, "CommandEncoding");
			DeserializeProperty(element, "ParsingCulture");

			DeserializeFileParser(element);
			DeserializeActivePortRange(element);
			DeserializeConcurrentTransferSettings(element);
			DeserializeSocks(element);
			this.loadingProperties = false;
		}

		private void DeserializeFileParser(XmlElement element) {
			try {
				XmlNode fileParserNode = element.SelectSingleNode("FileInfoParser");
				if (fileParserNode != null && fileParserNode.InnerText != null) {
					// The type named in the XML is looked up and created with its default
					// constructor; any failure is logged and the current parser is kept.
					FTPFileParser fileParser = (FTPFileParser) Activator.CreateInstance(System.Type.GetType(fileParserNode.InnerText));
					this.FileInfoParser = new FTPFileFactory(fileParser);
				}
			}
			catch(Exception e) {
				log.Error("Could not create FileInfoParser", e);
			}
		}

		private void DeserializeActivePortRange(XmlElement element) {
			
			if (element.SelectSingleNode("ActivePortRange") != null) {
				try {
					XmlNode activePortNode = element.SelectSingleNode("ActivePortRange");
					this.ActivePortRange.LowPort = int.Parse(activePortNode.SelectSingleNode("LowPort").InnerText);
					this.ActivePortRange.HighPort = int.Parse(activePortNode.SelectSingleNode("HighPort").InnerText);
					XmlNode useOSAssignment = activePortNode.SelectSingleNode("UseOSAssignment");
					if (useOSAssignment != null) {
						this.ActivePortRange.UseOSAssignment = bool.Parse(useOSAssignment.InnerText);
					}
				}
				catch(Exception e) {
					log.Error("Could not parse ActivePortRange", e);
				}
			}
			else {
				// These values are set when no range element is present, so loading a file without
				// one resets a custom range.
				this.ActivePortRange.LowPort = 1024;
				this.ActivePortRange.HighPort = 5000;
			}
		}

		private void DeserializeConcurrentTransferSettings(XmlElement element) {
			if (element.SelectSingleNode("ConcurrentTransferSettings") != null) {
				try {
					XmlNode concurrentTransferNode = element.SelectSingleNode("ConcurrentTransferSettings");
					this.ConcurrentTransferSettings.Enabled = bool.Parse(concurrentTransferNode.SelectSingleNode("Enabled").InnerText);
					this.ConcurrentTransferSettings.PoolMode = (PoolMode)System.Enum.Parse(typeof(PoolMode), concurrentTransferNode.SelectSingleNode("PoolMode").InnerText);
					this.ConcurrentTransferSettings.MaxConnections = int.Parse(concurrentTransferNode.SelectSingleNode("MaxConnections").InnerText);
					this.ConcurrentTransferSettings.AutoRequeue = bool.Parse(concurrentTransferNode.SelectSingleNode("AutoRequeue").InnerText);
					this.ConcurrentTransferSettings.FallBackToMainConnection = bool.Parse(concurrentTransferNode.SelectSingleNode("FallBackToMainConnection").InnerText);
				}
				catch (Exception e) {
					log.Error("Could not parse ConcurrentTransferSettings", e);
				}
			}
			else {
				// With no element present, the pool settings go back to these fixed defaults,
				// which are the values WriteXml compares against when deciding to write the
				// element.
				this.ConcurrentTransferSettings.Enabled = false;
				this.ConcurrentTransferSettings.PoolMode = PoolMode.Automatic;
				this.ConcurrentTransferSettings.MaxConnections = 3;
				this.ConcurrentTransferSettings.AutoRequeue = true;
				this.ConcurrentTransferSettings.FallBackToMainConnection = true;
			}
		}

		internal void SerializeProperty(XmlWriter writer, string propertyName) {
			this.SerializeProperty(writer, propertyName, this);
		}

		internal void SerializeProperty(XmlWriter writer, string propertyName, object instance) {
			System.Reflection.PropertyInfo info = instance.GetType().GetProperty(propertyName);
			if (info == null) {
				throw new System.Runtime.Serialization.SerializationException("Property not found: " + propertyName);
			}
			// The value is read before the default check, so the getter always runs even when
			// nothing ends up being written.
			object value = info.GetValue(instance, null);
			if (HasNonDefaultValue(instance, propertyName)) {
				writer.WriteElementString(propertyName, value.ToString());
			}
		}

		/// <summary>
		/// Determines whether any of the properties has a value that is not
		/// the default value.
		/// </summary>
		/// <param name="instance">Object whose properties are checked</param>
		/// <param name="propertyNames">Properties to check against the default values</param>
		private bool HasNonDefaultValue(object instance, params string[] propertyNames) {
			foreach (string propertyName in propertyNames) {
				System.Reflection.PropertyInfo info = instance.GetType().GetProperty(propertyName);
				object defaultValue = this.GetDefaultValue(propertyName, instance);
				object value = info.GetValue(instance, null);
				// A null value is treated as being at its default, so properties that are null are
				// never written.
				if (value != null && (!value.Equals(defaultValue))) {
					return true;
				}
			}
			return false;
		}

		private object GetDefaultValue(string propertyName, object instance) {
			System.Reflection.PropertyInfo info = instance.GetType().GetProperty(propertyName);
			object[] attrs = info.GetCustomAttributes(typeof(DefaultValueAttribute), false);
			if (attrs != null && attrs.Length > 0) {
				return ((DefaultValueAttribute)attrs[0]).Value;
			}
			return null;
		}

		internal void DeserializeProperty(XmlElement element, string propertyName) {
			this.DeserializeProperty(element, propertyName, this);
		}

		internal void DeserializeProperty(XmlElement element, string propertyName, object instance) {
			try {
				if (instance == null) {
					log.Warn("Instance is null");
					return;
				}
				System.Reflection.PropertyInfo info = instance.GetType().GetProperty(propertyName);
				if (info == null) {
					log.Warn("No such property: " + propertyName);
					return;
				}
				if (!info.CanWrite) {
					// skip this setting value
					return;
				}
				XmlNode node = element.SelectSingleNode(propertyName);
				if (node != null) {
					object instanceToSet = null;
					// Only the types listed below can be loaded; a property of any other type is
					// logged and left unchanged, unless its type is a reference type, in which
					// case it is set to null.
					if (info.PropertyType == typeof(string)) {
						instanceToSet = node.InnerText;
					} else if (info.PropertyType == typeof(int) || 
						info.PropertyType.IsSubclassOf(typeof(int))) {
						instanceToSet = int.Parse(node.InnerText);
					} else if (info.PropertyType == typeof(bool)) {
						instanceToSet = bool.Parse(node.InnerText);
					} else if (info.PropertyType.IsEnum) {
						instanceToSet = System.Enum.Parse(info.PropertyType, node.InnerText);
					} else if (info.PropertyType == typeof(long)) {
						instanceToSet = long.Parse(node.InnerText);
					} else if (info.PropertyType == typeof(Encoding)) {
						// "UTF-8" is mapped to a UTF8Encoding without a byte-order mark, so no BOM
						// is written in front of ASCII data.
						if ("UTF-8" == node.InnerText.ToUpper()) {
							instanceToSet = new UTF8Encoding(false);
						} else {
							instanceToSet = Encoding.GetEncoding(node.InnerText);
						}
					} else if (info.PropertyType == typeof(System.Globalization.CultureInfo)) {
						// Cultures are stored as LCID numbers, matching the way WriteXml writes
						// ParsingCulture.
						instanceToSet = new CultureInfo(int.Parse(node.InnerText));
					} else if (info.PropertyType == typeof(FTPFileFactory)) {
						instanceToSet = new FTPFileFactory(node.InnerText);
					} else if (info.PropertyType == typeof(IPAddress)) {
						instanceToSet = IPAddress.Parse(node.InnerText);
					} else if (info.PropertyType == typeof(System.TimeSpan)) {
						instanceToSet = System.TimeSpan.Parse(node.InnerText);
					} else {
						log.Warn("Property of type " + info.PropertyType.FullName + " could not be deserialized.");
					}
					// Null is written only to reference-type properties, so a value type whose
					// parse failed or was skipped keeps its current value.
					if (instanceToSet != null || !info.PropertyType.IsValueType && !info.PropertyType.IsPrimitive) {
						info.SetValue(instance, instanceToSet, null);
					}
				}
				else {
					// else set to default value
					SetDefaultPropertyValue(instance, info);
				}
			} catch (Exception e) {
				log.Error("Could not parse property " + propertyName, e);
			}
		}

		private void SetDefaultPropertyValue(object instance, string propertyName)
		{
			this.SetDefaultPropertyValue(instance, instance.GetType().GetProperty(propertyName));
		}

		private void SetDefaultPropertyValue(object instance, System.Reflection.PropertyInfo property)
		{
			DefaultValueAttribute attr = (DefaultValueAttribute)GetAttribute(property, typeof(DefaultValueAttribute));
			if (attr != null) {
				object value = attr.Value;
				// A string default on a property that is not a string is turned into the real type
				// with that type's converter.
				if (value is string && property.PropertyType != typeof(string)) {
					// use the class type converter
					System.ComponentModel.TypeConverter converter = TypeDescriptor.GetConverter(property.PropertyType);
					if (converter != null) {
						value = converter.ConvertFromString((string)value);
					}
				}
				property.SetValue(instance, value, null);
			}
		}

		private void SerializeSocks(XmlWriter writer) {
            if (ProxySettings != null) {
                if (HasNonDefaultValue(ProxySettings, "ProxyAddress", "ProxyPort", "PublicProxyAddress", "UserName", "Password", 
                    "ProxyType", "NullAuthenticationEnabled", "PasswordAuthenticationEnabled")) {
					writer.WriteStartElement("ProxySettings");
					SerializeProperty(writer, "ProxyAddress", ProxySettings);
					SerializeProperty(writer, "ProxyPort", ProxySettings);
					SerializeProperty(writer, "PublicProxyAddress", ProxySettings);
					SerializeProperty(writer, "UserName", ProxySettings);
					SerializeProperty(writer, "Password", ProxySettings);
					SerializeProperty(writer, "ProxyType", ProxySettings);
					SerializeProperty(writer, "NullAuthenticationEnabled", ProxySettings);
					SerializeProperty(writer, "PasswordAuthenticationEnabled", ProxySettings);
					writer.WriteEndElement();
				}
			}
			// The old SOCKS settings are saved next to ProxySettings so that older files can be
			// read back.
			EnterpriseDT.Util.Socks.SocksContext socksInstance = SocksProxySettings;
			if (socksInstance != null) {
				writer.WriteStartElement("SocksProxySettings");
				writer.WriteAttributeString("Type", socksInstance.GetType().Name);
				SerializeProperty(writer, "ProxyAddress", socksInstance);
				SerializeProperty(writer, "ProxyPort", socksInstance);
				SerializeProperty(writer, "PublicProxyAddress", socksInstance);
				if (socksInstance is EnterpriseDT.Util.Socks.Socks4Context) {
					SerializeProperty(writer, "UseClientNameResolution", socksInstance);
					SerializeProperty(writer, "UserName", socksInstance);
				} else if (socksInstance is EnterpriseDT.Util.Socks.Socks5Context) {
					EnterpriseDT.Util.Socks.Socks5Context socks5Context = socksInstance as EnterpriseDT.Util.Socks.Socks5Context;
					foreach (EnterpriseDT.Util.Socks.Socks5AuthMethod authMethod in socks5Context.AuthMethods) {
						writer.WriteStartElement("Socks5AuthMethod");
						// Each SOCKS5 auth method is stored by its numeric code; when loading,
						// only codes 0 and 2 are rebuilt and any other code is skipped.
						writer.WriteAttributeString("Code", authMethod.Code.ToString());
						if (authMethod is EnterpriseDT.Util.Socks.Socks5UserNamePasswordAuthMethod) {
							SerializeProperty(writer, "UserName", authMethod);
							SerializeProperty(writer, "Password", authMethod);
						}
						writer.WriteEndElement();
					}
				}
				writer.WriteEndElement();
			}
		}

		private void DeserializeSocks(XmlElement parentElement) {
			XmlElement element = (XmlElement)parentElement.SelectSingleNode("ProxySettings");
			if (element != null) {
				this.DeserializeProperty(element, "ProxyAddress", this.ProxySettings);
				this.DeserializeProperty(element, "ProxyPort", this.ProxySettings);
				this.DeserializeProperty(element, "PublicProxyAddress", this.ProxySettings);
				this.DeserializeProperty(element, "UserName", this.ProxySettings);
				this.DeserializeProperty(element, "Password", this.ProxySettings);
				this.DeserializeProperty(element, "ProxyType", this.ProxySettings);
				this.DeserializeProperty(element, "NullAuthenticationEnabled", this.ProxySettings);
				this.DeserializeProperty(element, "PasswordAuthenticationEnabled", this.ProxySettings);
			} else {
				try {
					SetDefaultPropertyValue(this.ProxySettings, "ProxyAddress");
					SetDefaultPropertyValue(this.ProxySettings, "ProxyPort");
					SetDefaultPropertyValue(this.ProxySettings, "PublicProxyAddress");
					SetDefaultPropertyValue(this.ProxySettings, "UserName");
					SetDefaultPropertyValue(this.ProxySettings, "Password");
					SetDefaultPropertyValue(this.ProxySettings, "ProxyType");
					SetDefaultPropertyValue(this.ProxySettings, "NullAuthenticationEnabled");
					SetDefaultPropertyValue(this.ProxySettings, "PasswordAuthenticationEnabled");
				} catch (Exception ex) {
					log.Warn("Could not set default property value for ProxySettings", ex);
				}
			}
			element = (XmlElement)parentElement.SelectSingleNode("SocksProxySettings");
			if (element != null) {
				// The Type attribute must hold a short class name that matches one of the two
				// SOCKS context types; any other value stops the SOCKS part of loading.
				string socksType = element.Attributes["Type"].Value;
				EnterpriseDT.Util.Socks.SocksContext instance;
				if (socksType == typeof(EnterpriseDT.Util.Socks.Socks4Context).Name) {
					instance = this.SocksProxySettings = new EnterpriseDT.Util.Socks.Socks4Context();
					this.DeserializeProperty(element, "UseClientNameResolution", instance);
					this.DeserializeProperty(element, "UserName", instance);
				} else if (socksType == typeof(EnterpriseDT.Util.Socks.Socks5Context).Name) {
					instance = this.SocksProxySettings = new EnterpriseDT.Util.Socks.Socks5Context();
					foreach (XmlNode authNode in element.SelectNodes("Socks5AuthMethod")) {
						switch (byte.Parse(authNode.Attributes["Code"].Value)) {
							case 0:
								((EnterpriseDT.Util.Socks.Socks5Context)instance).AuthMethods.Add(new EnterpriseDT.Util.Socks.Socks5NoAuthMethod());
								break;
							case 2:
								EnterpriseDT.Util.Socks.Socks5UserNamePasswordAuthMethod auth = new EnterpriseDT.Util.Socks.Socks5UserNamePasswordAuthMethod();
								this.DeserializeProperty((XmlElement)authNode, "UserName", auth);
								this.DeserializeProperty((XmlElement)authNode, "Password", auth);
								((EnterpriseDT.Util.Socks.Socks5Context)instance).AuthMethods.Add(auth);
								break;
							default:
								break;
						}
					}
				} else {
					log.Warn("Unknown SocksProxySettings type: " + socksType);
					return;
				}				
				this.DeserializeProperty(element, "ProxyAddress", instance);
				this.DeserializeProperty(element, "ProxyPort", instance);
				this.DeserializeProperty(element, "PublicProxyAddress", instance);
			}
		}

		#endregion // SERIALIZATION/DESERIALIZATION

		#region KEEP ALIVE
		/// <summary>
		/// Overriden to potentially start keep alive thread
		/// </summary>
        /// <param name="exception">exception that occured while connecting</param>
        protected override void OnConnected(Exception exception) {
			base.OnConnected(exception);
			// start the keepalive thread
			if (exception == null && !(Protocol == FileTransferProtocol.SFTP) && 
				!(Protocol == FileTransferProtocol.SCP) && 
				(Protocol != FileTransferProtocol.HTTP) && keepConnectionAliveIdle) {			
				this.StartKeepAliveThread();
			}
		}

        /// <summary>
        /// Method called before closing connection - stops keep alive thread
        /// </summary>
        /// <param name="ex">exception that caused OnClosing event-handling (if any)</param>
        protected override void OnClosing(Exception ex) {
			// stop the keep alive thread
			StopKeepAliveThread();
            base.OnClosing(ex);
		}

		private void StartKeepAliveThread() {
			// don't start a new one if we already have one
			if (this.keepAliveThread != null) {
				return;
			}
			this.keepAliveThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.KeepAliveRun));
			lock (keepAliveThreadCountMutex) {
				// The counter is static and shared by all instances, so thread names stay unique
				// across connections.
				keepAliveThread.Name = "ExFTPConnection_KeepAlive_" + keepAliveThreadCount++;
			}
			this.keepAliveThread.Start();
		}

		private void StopKeepAliveThread() {
			this.keepAliveRunning = false;
		}

		private void KeepAliveRun() {
			try {
                Logger.SetTag(logTag);
				log.Debug("Starting KeepAlive thread with period {0}s", keepAliveTime);
				// The thread sets the running flag itself, so a stop requested before this point
				// can be overwritten and the thread keeps running.
				this.keepAliveRunning = true;
				this.lastReplyTime = DateTime.Now;
				while (this.IsConnected && this.keepAliveRunning) {
					TimeSpan timeSinceLastReply = DateTime.Now - this.lastReplyTime;
					// only send if the connection has not been busy since the last period and
					// a transfer is not in progress
					if (!IsTransferring && timeSinceLastReply.TotalSeconds > keepAliveTime) {					
						log.Debug("KeepAlive - testing connection");
						this.TestConnection();
					}
					// Polling every 500 ms lets a stop request or a disconnect end the thread
					// within about half a second.
					Thread.Sleep(500);
				}
				log.Debug("KeepAlive thread finished.");
				this.keepAliveRunning = false;
				this.keepAliveThread = null;
			}
			finally {
                Logger.ClearTag();
			}
		}
		#endregion // KEEP ALIVE
		
		#region KEEP ACTIVE
		/// <summary>
		/// Records the time of the last reply received from the server
		/// </summary>
		/// <param name="sender">Control channel</param>
		/// <param name="e">Message event args</param>
        protected internal override void ftpClient_ReplyReceived(object sender, FTPMessageEventArgs e) {
            base.ftpClient_ReplyReceived(sender, e);
			// Every server reply, including replies to ordinary commands, resets the idle clock,
			// so busy connections are never tested.
			lastReplyTime = DateTime.Now;
		}

		/// <summary>
		/// Elicits a response from the remote host so that either the connection
		/// is established as alive and well, or it has failed and is closed.
		/// </summary>
		public bool TestConnection() {
			if (!ActiveClient.IsConnected) {
				log.Debug("Testing connection - not connected");
				return false;
			}
			log.Debug("Testing connection");
			if (ActiveClient.TestConnection()) {
				return true;
			}
			else {
				// something has gone badly wrong - connection not responding
				// to server wakeup
				log.Error("Connection test failed.  Closing...");
				try {
					// A failed test closes the connection abruptly, and any error from the close
					// is ignored so that the caller simply gets false.
					Close(true);			
				} catch (Exception)	{
				}
				return false;
			}
		}

        #endregion // KEEP ACTIVE

        /// <summary>
        /// Event handler method. Raises the PropertyChanged event.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
		protected virtual void OnProxySettingsChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            OnPropertyChanged("ProxySettings." + e.PropertyName);
        }

        /// <summary>
        /// Notifies property-changed listeners the given property has changed.
        /// </summary>
        /// <param name="propertyName">Name of the property that has changed</param>
        protected override void OnPropertyChanged(String propertyName) {
            // Change events raised while properties are being loaded are dropped, not queued.
            if (!loadingProperties) {
                base.OnPropertyChanged(propertyName);
            }
        }

        private void poolSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            OnPropertyChanged("ConcurrentTransferSettings." + e.PropertyName);
        }

        #region SynchronizingEvents
        /// <summary>
        /// Notifies synchronization event-handlers that a new synchronization
        /// procedure is beginning
        /// </summary>
        /// <param name="localDirectory">Local directory involved in the sync (resolved so won't be relative)</param>
        /// <param name="serverDirectory">Server directory involved in the sync (resolved so won't be relative)</param>
        protected internal virtual bool OnSynchronizing(String localDirectory, String serverDirectory) {
            if (this.synchronizingEvent != null) {
                FTPSyncEventArgs e = new FTPSyncEventArgs(localDirectory, serverDirectory, true, false, null, null);
                this.RaiseSynchronizing(e);
                return !e.Cancel;
            }
            return true;
        }

        /// <summary>
        /// Notifies synchronization event-handlers that a new synchronization
        /// has been completed (whether cancelled, successfully or not)
        /// </summary>
        /// <param name="localDirectory">Local directory (resolved so won't be relative)</param>
        /// <param name="serverDirectory">Server directory (resolved so won't be relative)</param>
        /// <param name="cancelled">Whether the synchronization was cancelled</param>
        /// <param name="ex">If unsuccessfully synchronized, the exception that caused the failure</param>
        /// <param name="results">Collection of synchronization results</param>
        protected internal virtual void OnSynchronized(String localDirectory, String serverDirectory,
            bool cancelled, Exception ex, FTPSyncResults results) {
            this.RaiseSynchronized(new FTPSyncEventArgs(localDirectory, serverDirectory, false, cancelled, ex, results));
        }

        /// <summary>
        /// Notifies synchronization file-event-handlers that a new file in a synchronization
        /// is being processed, which will likely end in a file transfer, deletion or skipping.
        /// </summary>
        /// <param name="e">Arguments</param>
        protected internal virtual void OnSynchronizingFile(FTPSyncFileEventArgs e) {
            if (this.synchronizingFileEvent != null) {
                synchronizingFileEvent(this, e);
            }
        }
        #endregion // SynchronizingEvents

        #region TaskEvents
        /// <summary>
        /// Notifies of an asynchronous task queued event
        /// </summary>
        /// <param name="e">Arguments</param>
        protected internal virtual void OnTaskQueued(FTPTaskEventArgs e) {
            RaiseTaskQueuedEvent(e);
        }

        /// <summary>
        /// Notifies of an asynchronous task running event
        /// </summary>
        /// <param name="e">Arguments</param>        
        protected internal virtual void OnTaskRunning(FTPTaskEventArgs e) {
            RaiseTaskRunningEvent(e);
        }

        /// <summary>
        /// Notifies of an asynchronous task completed
        /// </summary>
        /// <param name="e">Arguments</param>
        protected internal virtual void OnTaskCompleted(FTPTaskEventArgs e) {
            RaiseTaskCompletedEvent(e);
        }
        /// <summary>
        /// Notifies Asynchronous task cancelled
        /// </summary>
        /// <param name="e">Arguments</param>
        protected internal virtual void OnTaskCancelled(FTPTaskEventArgs e) {
            RaiseTaskCancelledEvent(e);
        }

        #endregion // TaskEvents

		/// <summary>
		/// Helper method to give the option of retry or failure
		/// </summary>
		/// <param name="ex">Exception which triggered process</param>
		/// <param name="attemptNumber">Attempt just made which failed</param>
		/// <returns>true if a retry should be made, false if the exception should be rethrown</returns>
		private bool ProcessTransferException(Exception ex, int attemptNumber) {
			// Only I/O, socket, malformed-reply and disposed-object errors are retried; any other
			// exception is rethrown at once.
			if ((ex is System.IO.IOException) ||	
				(ex is System.Net.Sockets.SocketException) ||
				(ex is MalformedReplyException) ||
				(ex is System.ObjectDisposedException)) {
				// recoverable error - retry
				if (attemptNumber <= this.retryCount) {
					// The delay comes before the reconnect, which gives a failed network time to
					// recover.
					if (retryDelay > 0) {
						Thread.Sleep(retryDelay);
					}
					log.Error("Transfer error on attempt #" + attemptNumber + " retrying: ", ex);

					// check connection still OK
					if (AutoLogin && !TestConnection()) {
						// reconnect
						log.Warn("Connection broken - attempting reconnect");
						try {
							Connect();
						}
						catch (Exception ex2) {
							log.Error("Reconnection attempt failed - giving up", ex2);
							// A failed reconnect still returns true; the next attempt then fails
							// on the IsConnected check and uses up another retry.
							return true;
						}
					}
					return true;
				}
				else {
					if (attemptNumber > 0) {
						log.Info("Failed " + attemptNumber + " attempts - giving up");
					}
				}
			}
			// non-recoverable error or exceeded retry attempt
			return false;
		}

        /// <summary>
        /// Creates the site used by this component
        /// </summary>
        /// <returns></returns>
        protected virtual ISite NewSite(){
            return new MenuCommandDesignerBase(this, Site.Container);
        }

        #region Task processing
        /// <summary>
        /// Gives the given task priority in the task processor so that it gets processed as soon as possible.
        /// </summary>
        /// <param name="task">Task to prioritize</param>
        internal void PrioritizeTask(FTPTask task) {
            taskProcessor.PrioritizeTask(task);
        }

		/// <summary>
		/// Invokes any event-handler registered for the ExFTPConnection.Error event.
		/// </summary>
		/// <param name="e">Event arguments</param>
		protected internal virtual void OnError(FTPErrorEventArgs e)
		{
			if (areEventsEnabled && errorEvent != null)
			{
				// peel off Reflection exception
				Exception exceptionOcurred = e.Exception;
				// Exceptions thrown through reflection are unwrapped so that Error handlers get
				// the underlying cause instead of a TargetInvocationException.
				while (exceptionOcurred is System.Reflection.TargetInvocationException && 
					exceptionOcurred.InnerException != null) {
					log.Debug("Drilling into " + exceptionOcurred.GetType().FullName + ": " + exceptionOcurred.Message);
					exceptionOcurred = exceptionOcurred.InnerException;
				}

				log.Error("Error event while executing "+e.SyncMethodName+" - notifying Error event-handlers",exceptionOcurred);
				InvokeEventHandler(errorEvent, this, new FTPErrorEventArgs(exceptionOcurred, e.SyncMethodName, e.Arguments));
				log.Error("Event-handlers notified successfully");
			}
		}

        private object GetAttribute(System.Reflection.PropertyInfo property, Type attributeType) {
            object[] attrs = property.GetCustomAttributes(attributeType, true);
            if (attrs != null && attrs.Length > 0) {
                return attrs[0];
            }
            else {
                return null;
            }
        }
        /// <summary>
        /// Factory method for extensible concrete instantiation in derived classes.
        /// </summary>
        internal virtual ConnectionEventBinderBase NewEventAggregator() {
            return new ConnectionEventBinderBase(this);
        }
        #endregion // Task processing

        #region Event Raise Methods
        /// <summary>
        /// Checks that an async callback handle is valid for the given task. Throws an exception otherwise.
        /// </summary>
        /// <param name="asyncResult">Asynchronous result returned from a BeginXYZ method</param>
        /// <param name="methodIdentifiers">Methods to which the asynchronous result may belong</param>
        internal void CheckAsyncResult(IAsyncResult asyncResult, params MethodIdentifier[] methodIdentifiers) {
            if (!(asyncResult is FTPTask)) {
                throw new ArgumentException("Incompatible IAsyncResult parameter.");
            }

            FTPTask task = (FTPTask)asyncResult;
            bool methodMatches = false;
            // The task's method must be one of those given, which is why a directory End method
            // accepts both its own id and Synchronize.
            foreach (MethodIdentifier methodIdentifier in methodIdentifiers) {
                if (task.MethodIdentifier == methodIdentifier) {
                    methodMatches = true;
                }
            }

		    // make sure that the right AsyncResult has been passed in
            if (!methodMatches) {
                throw new ArgumentException("Mismatching End method called.  Please use End"+task.MethodIdentifier+"(IAsyncResult) method instead.");
            }
        }

        /// <summary>
        /// Queues a task to execute the identified synchronous method asynchronously
        /// </summary>
        /// <param name="methodIdentifier">Identifies the synchronous method which will be called with the supplied parameters</param>
        /// <param name="usePool">Whether to use the task pool if enabled</param>
        /// <param name="callback">Called on completion of the task</param>
        /// <param name="state">A client state to be passed to the callback</param>
        /// <param name="args">Arguments to the async task</param>
        /// <returns>An asynchronous result which will block until completion</returns>
        internal IAsyncResult BeginTask(MethodIdentifier methodIdentifier, bool usePool, AsyncCallback callback, Object state, params object[] args) {            
            AsyncTaskContext aggregator = new AsyncTaskContext(this);
            FTPTask task = new FTPTask(this, NextTaskID(), usePool, aggregator,
                callback, state, methodIdentifier, args);
            return taskProcessor.BeginTask(task);
        }

        // taskCounter used to issue unique IDs to asynchronous transfer tasks
        private static int taskCounter = 1; 
        private static object taskCounterLock = new Object();

        /// <summary>
        /// Gets the next available task ID in a thread-safe way
        /// </summary>
        /// <returns>The next available task ID</returns>
        internal int NextTaskID() {
            lock (taskCounterLock) {
                // Task IDs are static and shared by all connections, so they stay unique across
                // instances.
                return taskCounter++;
            }
        }

        /// <summary>
        /// For a given event object instance, will populate a null TaskID field (only standard
        /// connection raising event will be able to do this)
        /// </summary>
        /// <param name="eventHandler">Event handler</param>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
		protected override void InvokeEventHandler(Delegate eventHandler, object sender, EventArgs e)
		{
			this.InvokeEventHandler(true, eventHandler, sender, e);
				
		}

        /// <summary>
        /// For a given event object instance, will populate a null TaskID field (only standard
        /// connection raising event will be able to do this)
        /// </summary>
        /// <param name="preferGuiThread">true to indicate the target InvokeRequired property should be
        /// examined to see if the event can be raised using it's thread</param>
        /// <param name="eventHandler">Event handler</param>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        protected override void InvokeEventHandler(bool preferGuiThread, Delegate eventHandler, object sender, EventArgs e)
        {
			if (e is EnterpriseDT.Net.Ftp.FTPEventArgs) {
				EnterpriseDT.Net.Ftp.FTPEventArgs fe = (EnterpriseDT.Net.Ftp.FTPEventArgs)e;
				// fill out task ID if unset and we are inside a task
				if (fe.TaskID < 0) {
					// TaskID field unset - copy over if possible
					lock (this.currentTaskLock) {
						// Events raised while a task is running are tagged with that task's ID;
						// outside a task the ID stays -1.
						fe.TaskID = (currentTask != null) ? currentTask.TaskID : -1;
					}
				}
			}

			base.InvokeEventHandler(preferGuiThread, eventHandler,sender,e);
		}

        /// <summary>
        /// Invokes an event handler
        /// </summary>
        /// <param name="preferGuiThread">Flag which should be set if the handler is updating the UI</param>
        /// <param name="permitAsync">Permit thread usage to invoke the delegates</param>
        /// <param name="eventHandler">The event handler</param>
        /// <param name="sender">The event sender</param>
        /// <param name="e">The event arguments</param>
		protected override void InvokeEventHandler(bool preferGuiThread, bool permitAsync, Delegate eventHandler, object sender, EventArgs e) {
			if (e is EnterpriseDT.Net.Ftp.FTPEventArgs) {
				EnterpriseDT.Net.Ftp.FTPEventArgs fe = (EnterpriseDT.Net.Ftp.FTPEventArgs)e;
				// fill out task ID if unset and we are inside a task
				if (fe.TaskID < 0) {
					// TaskID field unset - copy over if possible
					lock (this.currentTaskLock) {
						fe.TaskID = (currentTask != null) ? currentTask.TaskID : -1;
					}
				}
			}

			base.InvokeEventHandler(preferGuiThread, permitAsync, eventHandler, sender, e);
        }

		/// <summary>
		/// Raises an Error event.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected internal void RaiseError(EnterpriseDT.Net.Ftp.FTPErrorEventArgs e) {
            OnError(e);
        }		
		/// <summary>
		/// Raises an FTPLoadSave event.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected internal void RaisePropertiesLoaded(EnterpriseDT.Net.Ftp.FTPLoadSaveEventArgs e) {
			if (areEventsEnabled && propertiesLoadedEvent != null) {
				InvokeEventHandler(this.propertiesLoadedEvent, this, e);
			}
		}		
		/// <summary>
		/// Raises an FTPLoadSave event.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected internal void RaisePropertiesSaved(EnterpriseDT.Net.Ftp.FTPLoadSaveEventArgs e) {
			if (areEventsEnabled && propertiesSavedEvent != null) {
				InvokeEventHandler(this.propertiesSavedEvent, this, e);
			}
		}		
		/// <summary>
		/// Raises an FTPSync event.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected internal void RaiseSynchronized(EnterpriseDT.Net.Ftp.FTPSyncEventArgs e) {
			if (areEventsEnabled && synchronizedEvent != null) {
				InvokeEventHandler(this.synchronizedEvent, this, e);
			}
		}		
		/// <summary>
		/// Raises an FTPSync event.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected internal void RaiseSynchronizing(EnterpriseDT.Net.Ftp.FTPSyncEventArgs e) {
			if (areEventsEnabled && synchronizingEvent != null) {
				InvokeEventHandler(this.synchronizingEvent, this, e);
			}
		}		
		/// <summary>
		/// Raises an FTPSyncFile event.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected internal void RaiseSynchronizingFile(EnterpriseDT.Net.Ftp.FTPSyncFileEventArgs e) {
			if (areEventsEnabled && synchronizingFileEvent != null) {
				InvokeEventHandler(this.synchronizingFileEvent, this, e);
			}
		}
        /// <summary>
        /// Raises an TaskQueued event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected void RaiseTaskQueuedEvent(EnterpriseDT.Net.Ftp.FTPTaskEventArgs e) {
            if (areEventsEnabled && taskQueuedEvent != null) {
                // Task events are not sent to the GUI thread, which avoids a possible deadlock if
                // the UI thread is waiting on the task.
                InvokeEventHandler(false, this.taskQueuedEvent, this, e);
            }
        }
        /// <summary>
        /// Raises an TaskRunning event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected void RaiseTaskRunningEvent(EnterpriseDT.Net.Ftp.FTPTaskEventArgs e) {
            if (areEventsEnabled && taskRunningEvent != null) {
                InvokeEventHandler(false, this.taskRunningEvent, this, e);
            }
        }
        /// <summary>
        /// Raises an TaskCompleted event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected void RaiseTaskCompletedEvent(EnterpriseDT.Net.Ftp.FTPTaskEventArgs e) {
            if (areEventsEnabled && taskCompletedEvent != null) {
                InvokeEventHandler(false, this.taskCompletedEvent, this, e);
            }
        }
        /// <summary>
        /// Raises an TaskCancelled event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected void RaiseTaskCancelledEvent(EnterpriseDT.Net.Ftp.FTPTaskEventArgs e) {
            if (areEventsEnabled && taskCancelledEvent != null) {
                InvokeEventHandler(false, this.taskCancelledEvent, this, e);
            }
        }

        #endregion // Raise Event Methods

		#region ExFTPConnection Member Variables

		private System.ComponentModel.Container components;
		
        /// <summary>
        /// Logger instance, hold separately so that it is available in
        /// the deserialization constructor.
        /// </summary>
		private Logger log = null;

		/// <summary>
		/// Facility for carrying out transfers in a pool of connections
		/// </summary>
		private ConnectionPool pool;

		/// <summary>
		/// Processor for tasks sent to this connection
		/// </summary>
		private TaskProcessor taskProcessor;

		/// <summary>
		/// Settings for concurrent transfer operations
		/// </summary>
		private ConcurrentTransferSettings poolSettings;

		/// <summary>
		/// Task currently executing
		/// </summary>
		private FTPTask currentTask;

		/// <summary>
		/// Thread safety on the current task
		/// </summary>
		private Object currentTaskLock;

		/// <summary>
		/// HTTP client
		/// </summary>
		protected EnterpriseDT.Net.Ftp.Http.HttpClient httpClient;

		/// <summary>
		/// Holder for recursive operations
		/// </summary>
		private ConnRecursiveOperations rops = null;

		/// <summary>
		/// Set whether the transfer mode will be automatically changed between ASCII and binary
		/// according to file type.
		/// </summary>
		private bool detectTransferMode = true;

		/// <summary>
		/// Property list used to map simple properties to XML fields
		/// </summary>
        private static System.Collections.ArrayList simpleXmlProperties = new System.Collections.ArrayList();

		/// <summary>
		/// Whether to keep the connection alive by periodically polling the server for a reply only when not
		/// transferring
		/// </summary>
		private bool keepConnectionAliveIdle = false;
		
		/// <summary>
		/// Whether to keep the connection alive by periodically polling the server for a reply always
		/// </summary>
		private bool keepConnectionAliveTransfer = false;

		/// <summary>
		/// Time between keep alives
		/// </summary>
		private int keepAliveTime = 30;

		/// <summary>
		/// Thread keeping a keep alive pulse service
		/// </summary>
		private System.Threading.Thread keepAliveThread;

		/// <summary>
		/// Whether the keep alive thread is currently running
		/// </summary>
		private bool keepAliveRunning = false;

		/// <summary>
		/// Thread counter for naming
		/// </summary>
		private static int keepAliveThreadCount = 0;

		/// <summary>
		/// Mutex for the counter
		/// </summary>
		private static object keepAliveThreadCountMutex = new object();

		/// <summary>
		/// Last time a server reply was received from this control connection.
		/// </summary>
		private DateTime lastReplyTime = DateTime.MinValue;

		/// <summary>
		/// Flag to indicate whether we are in the process of setting the
		/// properties - used to suppress property change events until
		/// complete.
		/// </summary>
		protected bool loadingProperties = false;

		/// <summary>
		/// Synchronizer used for synchronization operations
		/// </summary>
		private FtpSynchronizer synchronizer;

		/// <summary>
		/// Default rules to use when synchronizing
		/// </summary>
		private FTPSyncRules defaultSyncRules;

		/// <summary>
		/// How many attempts to retry if connection lost
		/// </summary>
		private int retryCount;

		/// <summary>
		/// Milliseconds to delay during retry (useful for outage recovery)
		/// </summary>		
		private int retryDelay;

		/// <summary>
		/// True if to integrity check transfers
		/// </summary>
		private bool integrityCheckTransfers = false;

        /// <summary>
        /// Whether to force the extensions regardless of IPv4 or IPv6
        /// </summary>
        private bool forceConnectModeExtensions = false;

		/// <summary>
		/// Indicates that Mode Z compression should be used.
		/// </summary>
		protected bool compressionPreferred_ = false; 
		
		/// <summary>
		/// The CRC command can be turned off if it is found not to be supported
		/// </summary>
		private bool crcSupported = true;

        // Flag used to enable directory listing cacheing        
        private bool isDirCached = false;

        // Cache of directory listings
        private DirectoryCache dirCache = null;

        // Event handler delegates
		private FTPErrorEventHandler errorEvent;		
		private FTPSyncEventHandler synchronizingEvent;		
		private FTPSyncEventHandler synchronizedEvent;		
		private FTPSyncFileEventHandler synchronizingFileEvent;		
		private FTPLoadSaveEventHandler propertiesLoadedEvent;		
		private FTPLoadSaveEventHandler propertiesClearedEvent;		
		private FTPLoadSaveEventHandler propertiesSavedEvent;		
        private FTPTaskEventHandler taskQueuedEvent;        
        private FTPTaskEventHandler taskRunningEvent;        
        private FTPTaskEventHandler taskCompletedEvent;        
        private FTPTaskEventHandler taskCancelledEvent;
		
		#endregion
    }
}
