using SftpSubsystem;
using SshChannels;
using Sftp.Receivers;
using Ftp.Files;
using ClientAdapters;
using SftpPlumbing;
using EnterpriseDT.Net.Ssh.Routrek.SSHCV2;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	using System;
	using System.IO;
	using System.Net.Sockets;
	using System.Text;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;

	using EnterpriseDT.Net.Ftp;
	using EnterpriseDT.Util.Debug;
	

	/// <summary>
	/// An FTP client for the SFTP protocol over SSH.
	/// </summary>
	public class SSHFTPClient : SSHSCPClient
	{
		#region Fields

		/// <summary>
		/// SFTP open flag: open for reading.
		/// </summary>
		private const int OPEN_READ = 1;

		/// <summary>
		/// SFTP open flag: open for writing.
		/// </summary>
		private const int OPEN_WRITE = 2;

		/// <summary>
		/// SFTP open flag: create the file if it doesn't exist.
		/// </summary>
		private const int OPEN_CREATE = 8;

		/// <summary>
		/// SFTP open flag: truncate an existing file.
		/// </summary>
		private const int OPEN_TRUNCATE = 16;

		private static Logger logger = Logger.GetLogger("SSHFTPClient");

		private byte[] lineTerminatorBytes;
		private string lineTerminatorString;
		private int m_umask;
		private int m_permissions;
		private SftpChannelReceiver channelReceiver;
		private SftpSubsystem2 sftpv3subsystem;
		private ISshChannelListener channelListener;
		private long resumePoint;
		private ClientRecursiveOperations recursiveOperations;
		private System.Text.Encoding encoding;
		private bool parallelUploadMode;
		private bool pipelineReadMode;
		private LineTerminatorType lineTerminatorType;

		#endregion

		#region Public properties

		/// <summary>
		/// The character-encoding to use for file-names.
		/// </summary>
		[
		Description("The character-encoding to use for file-names.")
		]
		public System.Text.Encoding FilenameEncoding
		{
			get{ return encoding; }
			
			set 
			{
				if (value != null)
				{
					this.encoding = value;

					// If a session is open, the new encoding is applied to it at once. A null
					// value is ignored and the current encoding is kept.
					if (this.sftpv3subsystem != null)
					{
						sftpv3subsystem.SetTextEncoding(value);
					}
				}
			}
		}
			
		/// <summary>
		/// The communication timeout time in ms.
		/// </summary>
		public override int Timeout
		{
            get
            {
                return timeout;
            }
            set
            {
                timeout = value;
                // The timeout is also passed to the authentication config and the channel listener
                // so that every wait uses the same value.
                AuthConfig.Timeout = value;
                channelListener.Timeout = value;

                if (Connection != null)
                {
                    // The live connection is updated only if one exists. A later Connect picks up
                    // the value from the fields above.
                    Connection.Timeout = timeout;
                }
            }
		}

		/// <summary>
		/// The maximum number of read requests queued during pipelined downloads.
		/// </summary>
		private int maxQueuedReadRequests = 32;

		/// <summary>
		/// The maximum number of read requests queued during pipelined downloads.
		/// </summary>
		public int MaxQueuedReadRequests
		{
			get { return maxQueuedReadRequests; }
			set { maxQueuedReadRequests = value; }
		}
		

		/// <summary>
		/// Are we connected to the FTP server ?
		/// </summary>
		public override bool IsConnected
		{
			get 
			{ 
				return sftpv3subsystem != null && !sftpv3subsystem.IsClosed;
			}			
		}

		/// <summary>
		/// The transfer type.
		/// </summary>
		[
		Category("Transfer"),
		Description("The type of file transfer to use, i.e. BINARY or ASCII."),
		DefaultValue(FTPTransferType.BINARY)
		]
		public override FTPTransferType TransferType
		{
			get{ return transferType; }			
			
			set 
			{
				transferType = value;
				logger.Debug("Set transfer type = " + value);
			}
		}

		/// <summary>
		/// Controls if uploads are performed in parallel mode.
		/// </summary>
		[
		Category("Transfer"),
		Description("Controls if uploads are performed in parallel mode."),
		DefaultValue(true)
		]
		public bool ParallelTransferMode
		{
			get{ return parallelUploadMode; }			
			
			set{ parallelUploadMode=value; }
		}
		
		/// <summary>
		/// The default umask to use when creating files/directories remotely.
		/// Expressed as an octal number e.g. "0022"
		/// </summary>
		public const string DEFAULT_UMASK			= "0022";

		/// <summary>
		/// The default permissions, before the umask is applied.
		/// Expressed as an octal number e.g. "0777"
		/// </summary>
		public const string DEFAULT_PERMISSIONS	= "0777";

		/// <summary>
		/// Sets the umask (octal) e.g "0022" to use when creating remote files/directories.
		/// 
		/// Permissions are set by subtracting the specified umask value from 0777, e.g. 
		/// 0777 - 0022 = 0755, which gives the directory rwx for the owner and
		/// r&amp;x for the group and world.
		/// </summary>
		public string UMask
		{
			get{ return int2octalString(m_umask); }
			// The value is parsed as base 8, so "0022" means decimal 18. A string that is not
			// valid octal throws a FormatException.
			set{ m_umask = System.Convert.ToInt32(value, 8); }
		}

		/// <summary>
		/// Gets the default permissions which are applied prior to the 
		/// umask being masked.
		/// </summary>
		public string DefaultPermissions
		{
			get{ return int2octalString(m_permissions); }
		}

        /// <summary>
        /// List of prompts used for keyboard interactive authentication
        /// </summary>
        [Category("Authentication")]
        [DefaultValue(null)]
        [Description("List of prompts used for keyboard interactive authentication")]
        public override SSHAuthPrompt[] KBIPrompts
        {
            get
            {
                return prompts;
            }
            set
            {
                prompts = value;
                PromptSet.SetPrompts(value);
            }
        }
		
		#endregion

		#region Constructors

		/// <summary>
		/// Constructor.
		/// </summary>
		public SSHFTPClient() : base()
		{
			// Local line endings are CR LF. The remote terminator starts as LF, and Connect may
			// replace it.
			lineTerminatorBytes = new byte[] { 0x0d, 0x0a };
			lineTerminatorString = System.Convert.ToString((char)0x0a);
			encoding = System.Text.Encoding.UTF8;
			parallelUploadMode = true;
			pipelineReadMode = true;
			CreateConnectionHandler();
			#region SSH Initialization
			m_umask				= System.Convert.ToInt32(DEFAULT_UMASK, 8);
			m_permissions		= System.Convert.ToInt32(DEFAULT_PERMISSIONS, 8);			
			#endregion
			
			recursiveOperations = new ClientRecursiveOperations(this);
		}

		/// <summary>
		/// Creates the channel listener and receiver used
		/// for the SFTP session.
		/// </summary>
		private void CreateConnectionHandler()
		{
			detectTransferMode = true;
			channelListener = new ISshChannelListener(timeout);
			channelReceiver = new SftpChannelReceiver(channelListener);
			PromptSet = channelReceiver;
			PromptSet.SetPrompts(prompts);
		}

		#endregion

        #region Connection Methods

        /// <summary>
		/// Connects to the FTP server.
		/// </summary>
		public override void Connect()
		{
            // allow for clean reconnect.
			CreateConnectionHandler();
			
			CheckConnection(false);
			ValidateAuthConfig(AuthConfig);

			socket = new StandardSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, logTag);
			socket.Timeout = timeout;
			socket.TCPBufferSize = tcpBufferSize;
			logger.Debug("NoDelay=" + socket.NoDelay);

			OnCommandSent(new FTPMessageEventArgs("CONNECT " + remoteIPAddress));

			ProxyConfiguration proxySocket = CreateProxyConnector(socks, _proxySettings);

			ConnectSocket(socket, remoteHost, controlPort, proxySocket);

			try
			{
				try
				{
					// Library errors from the SSH connect are turned into this client's exception
					// types. Connection errors keep their error code.
					Connection = ChannelOpenArgs.Connect(AuthConfig, PromptSet, socket.Socket, logTag);
				}
				catch (EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHAuthenticationException x)
				{
					throw new SFTPAuthenticationException(x.Message);
				}
				catch (SshTransportException x)
				{
					throw new SFTPConnectException(x.Message, x.GetErrorCode());
				}
				catch (EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHException x)
				{
					throw new SFTPException(x.Message);
				}

				OnReplyReceived(new FTPMessageEventArgs("OK"));
				
				// Set the line terminator from the protocol
				// information exchange.
				UpdateLineTerminator(Connection.GetServerLineTerminator());
			
				OnCommandSent(new FTPMessageEventArgs("OPEN SFTP"));

				this.sftpv3subsystem = Connection.OpenSftpChannel(channelReceiver);
				sftpv3subsystem.AddMessageHandler(new FTPMessageHandler(RaiseReplyReceived));
				sftpv3subsystem.SetMessageQueue(channelListener);
				sftpv3subsystem.SetTextEncoding(encoding);

				channelReceiver.SftpSession = sftpv3subsystem;

				// wait for channel open.
				DateTime started = DateTime.Now;
				// This loop waits for a state change on the receiver, polling every 10 ms. It
				// stops with an error once the timeout is reached.
				while (!channelReceiver.IsChannelStarted())
				{
					logger.Debug("Waiting for SSH channel to be opened");
					System.Threading.Thread.Sleep(10);
					CheckTimeout(started, "Timed out waiting for SSH channel to be opened");
				}

				OnReplyReceived(new FTPMessageEventArgs("OK"));
				logger.Debug("SSH channel opened");

				OnCommandSent(new FTPMessageEventArgs("INIT"));

				sftpv3subsystem.Initialize();

				OnReplyReceived(new FTPMessageEventArgs("OK"));
				logger.Debug("Connect() succeeded");

				// Set our current directory to wherever we have
				// currently "cd"ed to
				cwd = sftpv3subsystem.GetCurrentDirectory();
			}
			catch (Exception x)
			{
				logger.Error("Failed to connect - closing connection", x);
				CloseSocket();
				throw;
			}
		}

		/// <summary>
		/// Creates the receiver for an exec channel, using the
		/// SFTP session's text encoding.
		/// </summary>
		/// <returns>The exec channel receiver.</returns>
		internal override ExecChannelReceiver CreateExecChannel()
		{
			return new ExecChannelReceiver(sftpv3subsystem.GetTextEncoding()); 
		}

		/// <summary>
		/// Determine what the server line terminator should be.
		/// </summary>
		internal LineTerminatorType ServerLineTerminator
		{
			get{ return lineTerminatorType; }
			set{ lineTerminatorType = value; }
		}

		/// <summary>
		/// Updates the line terminator the the specified
		/// wire string
		/// </summary>
		/// <param name="serverLineTerminator"></param>
		private void UpdateLineTerminator(string serverLineTerminator)
		{
			switch(lineTerminatorType)
			{
				case LineTerminatorType.Automatic:
					lineTerminatorString=serverLineTerminator;
					break;
				case LineTerminatorType.OldMac:
					lineTerminatorString="\r";
					break;
				case LineTerminatorType.NewMac:
					lineTerminatorString="\n";
					break;
				case LineTerminatorType.Unix:
					lineTerminatorString="\n";
					break;
				case LineTerminatorType.Windows:
					lineTerminatorString="\r\n";
					break;
			}
		}

		/// <summary>
		/// Quit the FTP session with the server.
		/// </summary>
		public override void Quit()
		{
			CheckConnection(true);			

			logger.Debug("Quit() called");

			OnCommandSent(new FTPMessageEventArgs("QUIT"));

			// The subsystem is closed before the socket. After this, IsConnected returns false
			// because the subsystem reference is null.
			sftpv3subsystem.Close();

			OnReplyReceived(new FTPMessageEventArgs("CLOSED OK"));
			
			sftpv3subsystem = null;
			
			CloseSocket();
		}

		/// <summary>
		/// Quit the FTP session - don't bother waiting for
		/// the response - just close the connection.
		/// </summary>
		public override void QuitImmediately()
		{			
			logger.Debug("QuitImmediately() called");

			// QuitImmediately can be called when already disconnected. A null subsystem is
			// skipped.
			if (sftpv3subsystem != null)
			{
				sftpv3subsystem.CloseSession();
			}

			sftpv3subsystem = null;
			
			CloseSocket();
		}

        #endregion

        #region File Transfer Methods

        /// <summary>
		/// Get a file from the server and store it on your local
		/// machine specifed by localPath.
		/// </summary>
		/// <param name="local">The name to use for the file on your local machine, this can be a 
		/// valid path to a file on your local file system.</param>
		/// <param name="remote">The name of the file to grab from the server, this can be a valid
		/// path to a file on the remote system.</param>
		public override void Get(string local, string remote)
		{			
			logger.Debug("Get(" + local + "," + remote + ")");
			
			lastFileTransferred = remote;

			// If the local path is a folder, the remote name is joined onto it. A remote path with
			// folders in it will give a nested local path.
			if (Directory.Exists(local)) 
			{
				local = Path.Combine(local, remote);
				logger.Debug("Setting local path to " + local);
			}

			FileInfo localFile = new FileInfo(local);

			if (localFile.Exists)
			{
				if ((localFile.Attributes & FileAttributes.ReadOnly) == 
					FileAttributes.ReadOnly)
				{
					throw new SFTPException("" + localFile.FullName 
						+ " is readonly - cannot write");
				}

				// check for resume from this local file
				if (resume)
				{
					if (resumePoint == 0)
					{
						// hasn't been explicitly set, resume where
						// the local file currently is
						resumePoint = localFile.Length;
					}
					else
					{
						logger.Debug("Resume marker already set explicitly: " 
							+ resumePoint);
					}
				}
				else
				{
					// account for cases where resume has not explicitly
					// been called but it has been set
					resumePoint = 0;
				}
			}

			// Append mode puts the resumed bytes at the end of the local file. Without resume the
			// file is overwritten.
			FileMode openMode = resume ? FileMode.Append : FileMode.Create;
			
			FileStream bufferedout = new FileStream(localFile.FullName, openMode,
				FileAccess.Write, FileShare.Read);

			Get(bufferedout, localFile.FullName, remote);
		}

		/// <summary>
		/// Get a file and write it to an output stream
		/// </summary>
		/// <param name="local">The stream to write to</param>
		/// <param name="localFilename">The original local filename passed to the transfer
		/// methods, or null if an output stream was specified in the transfer methods</param>
		/// <param name="remote">The remote filename</param>
		internal override void Get(System.IO.Stream local, string localFilename, 
			string remote)
		{
			CheckConnection(true);
			lastFileTransferred = remote;

			FileAttributes2 remoteFile = null;
			RemoteReadStream bufferedout=null;
            System.Exception cachedException = null;

			try
			{
				// Figure out what the path is for the remote file
				string resolvedRemoteFile = ResolveRemotePath(remote);
					
				OnCommandSent(new FTPMessageEventArgs("RETR " + resolvedRemoteFile));										

				// Determine if its a directory and/or exists
				remoteFile = Stat(resolvedRemoteFile);
				
				// account for cases where resume has not explicitly
				// been called but it has been set
				if (resume && resumePoint > 0)
				{
					logger.Debug("Resuming get transfer => skipping " 
						+ resumePoint + " bytes");
				}
				else
				{
					resumePoint = 0;	
				}
				
				if (localFilename != null)
				{
					TransferEventArgs startedArgs = new TransferEventArgs(localFilename, remote, 
						TransferDirection.DOWNLOAD, transferType);
					OnTransferStartedEx(startedArgs);
					// An event handler may change the local path. The new path is used later for
					// the completion event and for delete on failure.
					localFilename = startedArgs.LocalFilePath;
				}
				else
				{
					OnTransferStartedEx(new TransferEventArgs(local, remote, TransferDirection.DOWNLOAD,
						transferType));
				}
				
				// Let the pipelined logic only deal with the simple case if the user
				// has chosen a smaller stack size (esp. stack size of 0).
				if (remoteFile.Size == 0 || 
					transferType.Equals(FTPTransferType.ASCII) || 
					!pipelineReadMode || maxQueuedReadRequests == 1)
				{										
					// RemoteReadStream is given the file size, so that the stream can be seeked to
					// the resume offset.
					bufferedout = new RemoteReadStream(sftpv3subsystem.OpenFile(resolvedRemoteFile, OPEN_READ, null), remoteFile.Size);

					// resume get if requested
					if ((resumePoint > 0))
					{
						bufferedout.Seek(resumePoint, SeekOrigin.Begin);
					}
					if (transferType.Equals(FTPTransferType.ASCII))
					{							
						// In a download the server's terminator is found and replaced with CR LF,
						// so the local file gets Windows line endings.
						FilterStreamOutputStream(bufferedout, local,
							System.Text.Encoding.ASCII.GetBytes(lineTerminatorString),
							lineTerminatorBytes, TransferDirection.DOWNLOAD, remote);
					}
					else
					{
						CopyStreamOutputStream(bufferedout, local,
							TransferDirection.DOWNLOAD, remote,
							resumePoint);
					}
				}
				else
				{
					// use pipelined binary reads
					SftpFileEntry remoteIn = sftpv3subsystem.OpenFile(resolvedRemoteFile, OPEN_READ, null);

					try
					{
						PipelinedCopyStreamOutputStream(remoteIn, local, remote,
							remoteFile.Size, resumePoint);
					}
					catch (SFTPReadMismatchException x)
					{
						// Give up on server	
						pipelineReadMode = false;

						logger.Warn("Pipelining download failed: " + x.Message);

						throw x;
					}
					finally
					{
						remoteIn.Close();
					}
				}					
			}
			catch (Exception x)
			{
                cachedException = x;
			}
			finally
			{
				// ensure state is reset
				resume = false;
				resumePoint = 0;
				
				// close the streams
				try
				{					
					if (bufferedout != null) 
						bufferedout.Close();					
				}
				catch (Exception x)
				{
					logger.Error("Failed to close input stream in Get()", x);
				}
				try
				{
					if (local != null)
					{
						// A stream the caller passed in is closed only when
						// closeStreamsAfterTransfer is set. A stream opened from a local filename
						// is always closed.
						if (closeStreamsAfterTransfer || localFilename != null)
							local.Close();
					}
				}
				catch (Exception x)
				{
					logger.Error("Failed to close output stream in Get()", x);
				}

                if (cachedException != null)
                {
                    logger.Debug("Caught exception", cachedException);
					// Only a file this client created from a filename is deleted. A stream
					// supplied by the caller is left alone.
					if (deleteOnFailure && localFilename != null)
					{
						FileInfo localFile = new FileInfo(localFilename);
						localFile.Delete();
					}
                    throw cachedException;
                }
				else
				{
					if(localFilename != null)
						OnTransferCompleteEx(new TransferEventArgs(localFilename, remote,
							TransferDirection.DOWNLOAD, transferType));	
					else
						OnTransferCompleteEx(new TransferEventArgs(local, remote,
							TransferDirection.DOWNLOAD, transferType));	
					OnReplyReceived(new FTPMessageEventArgs("OK"));				
				}
			}						
		}		
		
		/// <summary>
		/// Put the specified file to the current working directory on the server.
		/// </summary>
		/// <param name="localPath">The name of the file to put to the server, this
		/// can be a valid path to a file on your local file system.</param>
		/// <param name="remoteFile">The name to give the file on the server, this
		/// can be a valid path on the server</param>
		public override void Put(string localPath, string remoteFile)
		{
			Put(localPath, remoteFile, false);
		}

		/// <summary>
		/// Put the specified file to the current working directory on the server.
		/// </summary>
		/// <param name="local">The name of the file to put to the server, this
		/// can be a valid path to a file on your local file system.</param>
		/// <param name="remote">The name to give the file on the server, this
		/// can be a valid path on the server</param>
		/// <param name="append">Indicates whether data should be appended to
		/// the end of an existing file or whether the file should be overwritten</param>
		public override void Put(string local, string remote, bool append)
		{
			FileInfo localFile = new FileInfo(local);

			logger.Debug("Put(" + localFile.FullName + "," + remote + ")");

			lastFileTransferred = remote;

			System.IO.Stream localReadFile = null;

			try 
			{
				localReadFile = new FileStream(localFile.FullName, 
					FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch (Exception x)
			{
				string message = "Failed to open file '" + local + "'";
				logger.Error(message, x);
				throw new FTPException(message);
			}

			try 
			{
				// if its a directory then we need to decend
				// and add the file...
				FileAttributes2 remoteStat = Stat(remote);
				if (remoteStat.IsDirectory())
				{
					remote = remote + (remote.EndsWith("/") ? "" : "/") 
						+ localFile.Name;
				}
			}
			catch (SFTPException x)
			{
				// file doesn't exist
				logger.Debug("Catching and ignoring exception: " + x.Message);
			}


			Put(localReadFile, local, remote, append);
		}

		
		/// <summary>
		/// Put the specifeid input stream up to the remote file on the server.
		/// Note that you must close the input stream after calling put() yourself.
		/// </summary>
		/// <param name="input">The input stream to read data out of.</param>
		/// <param name="remote">The name of the file to write out to on the server.</param>
		public override long Put(System.IO.Stream input, string remote)
		{			
			return Put(input, remote, false);
		}

		
		/// <summary>
		/// Put the specifeid input stream up to the remote file on the server.
		/// Note that you must close the input stream after calling put() yourself.
		/// </summary>
		/// <param name="input">The input stream to read data out of.</param>
		/// <param name="remote">The name of the file to write out to on the server.</param>
		/// <param name="append">Indicates whether data should be appended to
		/// the end of an existing file or whether the file should be overwritten</param>
		public override long Put(System.IO.Stream input, string remote, bool append)
		{			
			return Put(input, null, remote, append);
		}

		
		/// <summary>
		/// Write the specified byte array to the server as a file.
		/// </summary>
		/// <param name="bytes">The bytes to write to the server.</param>
		/// <param name="remote">The name of the file to write the data to.</param>
		public override void Put(byte[] bytes, string remote)
		{
            Put(bytes, remote, false);
		}

        /// <summary>
        /// Write the specified byte array to the server as a file.
        /// </summary>
        /// <param name="bytes">The bytes to write to the server.</param>
        /// <param name="remote">The name of the file to write the data to.</param>
        /// <param name="append">Indicates whether data should be appended to
        /// the end of an existing file or whether the file should be overwritten</param>
		public override void Put(byte[] bytes, string remote, bool append)
		{
            MemoryStream input = new MemoryStream(bytes);
			Put(input, null, remote, append);
		}


        /// <summary>
        /// Sets up common state, opens the remote file and copies the
        /// input stream to it.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="localFilename"></param>
        /// <param name="remote"></param>
        /// <param name="append"></param>
        /// <returns></returns>
        private long Put(System.IO.Stream input, string localFilename, string remote, bool append)
		{
			CheckConnection(true);
			lastFileTransferred = remote;

			// Figure out what the path is for the remote file
			string resolvedRemoteFile = ResolveRemotePath(remote);
			logger.Debug("Remote path=" + resolvedRemoteFile);

			string op = append ? "APPE " : "STOR ";
			OnCommandSent(new FTPMessageEventArgs(op + resolvedRemoteFile));
			
			RemoteWriteStream output = null;
			resumePoint = 0;
			int permissions = 0;
			
			try
			{
				try
				{				
					// If the remote file is not found, Stat throws and the outer catch below
					// creates a new file instead.
					FileAttributes2 attr = Stat(resolvedRemoteFile);
					// When resuming an upload, the size of the remote file is used as the offset
					// into the input. For example, with a 4096-byte remote file, the first 4096
					// bytes of input are skipped and the rest is appended.
					resumePoint = attr.Size;

					// default resume marker has been initially set
					if (resume && (resumePoint > 0))
					{
						// A resumed upload always appends, even if the caller asked to overwrite.
						append = true;
						logger.Debug("Resuming at resumepoint=" + resumePoint);
					}
					else
					{
						resumePoint = 0;
					}

					// If the file already exists and we're appending then we just
					// want to open it, otherwise truncate it
					int openFlags = 0;
					// Opening without CREATE and TRUNCATE keeps the existing remote contents, so
					// new data goes at the end.
					if(!append)
					  openFlags = OPEN_CREATE | OPEN_TRUNCATE;

					// Keep the permissions of the existing file
					FileAttributes2 attrs = new FileAttributes2();
					// The permissions of the existing file are carried over and remembered, so the
					// chmod after the upload can put them back if the server changed them.
					attrs.SetPermissions(permissions = attr.GetPermissions());
					SftpFileEntry remoteFile = null;
					try
					{
						remoteFile = sftpv3subsystem.OpenFile(resolvedRemoteFile, openFlags | OPEN_WRITE, attrs);
					}
					catch (SFTPException x)
					{
						logger.Warn("Failed to open file. Trying again with null attributes: " + x.Message);
						remoteFile = sftpv3subsystem.OpenFile(resolvedRemoteFile, openFlags | OPEN_WRITE, null);
					}
					output = new RemoteWriteStream(parallelUploadMode, remoteFile, append);

					if (resume && resumePoint > 0)
					{
						// The input must be seekable when resuming. A stream that cannot seek will
						// throw here.
						input.Seek(resumePoint, SeekOrigin.Begin);
					}
				}
				catch (SFTPException x)
				{
					logger.Debug("Catching and ignoring exception: " + x.Message);
					// Create a new file with the default permissions masked by the umask
					FileAttributes2 attrs = new FileAttributes2();
					attrs.SetPermissions(permissions = m_permissions & ~m_umask);
					logger.Debug("Permissions={0},default={1},umask={2}", permissions, m_permissions, m_umask);			
					SftpFileEntry remoteFile = null;
					try
					{
						remoteFile = sftpv3subsystem.OpenFile(resolvedRemoteFile, OPEN_CREATE | OPEN_TRUNCATE | OPEN_WRITE, attrs);
					}
					catch (SFTPException ex)
					{
						logger.Warn("Failed to open file. Trying again with null attributes: " + ex.Message);
						remoteFile = sftpv3subsystem.OpenFile(resolvedRemoteFile, OPEN_CREATE | OPEN_TRUNCATE | OPEN_WRITE, null);
					}
					// A new file is always written from the start, never in append mode.
					output = new RemoteWriteStream(parallelUploadMode, remoteFile, false);
				}

				if (localFilename != null)
					OnTransferStartedEx(new TransferEventArgs(localFilename, remote, 
						TransferDirection.UPLOAD, transferType));
				else
					OnTransferStartedEx(new TransferEventArgs(input, remote, 
						TransferDirection.UPLOAD, transferType));

				if (transferType.Equals(FTPTransferType.ASCII))
				{					
					FilterStreamOutputStream(input, output, lineTerminatorBytes,
						System.Text.Encoding.ASCII.GetBytes(lineTerminatorString), TransferDirection.UPLOAD, remote);
				}
				else
				{
					CopyStreamOutputStream(input, output, TransferDirection.UPLOAD, 
						remote, resumePoint);
				}
			} 
			finally
			{
				// ensure resume settings are reset
				resumePoint = 0;
				resume = false;

				// An SFTP error while closing the remote stream is thrown again, because it may
				// mean the data did not all reach the server. Other close errors are only logged.
				try
				{
					if (output != null)
						output.Close();
				}
				catch (SFTPException x)
				{
					logger.Error("Failed to close output stream in put(): " + x.Message);
					throw x;
				}
				catch (Exception x)
				{
					logger.Error("Failed to close output stream in put()", x);
				}

				try
				{
					if (input != null)
					{
						if (closeStreamsAfterTransfer || localFilename != null)
							input.Close();
					}
				}
				catch (Exception x)
				{
					logger.Error("Failed to close input stream in put()", x);
				}
			}
			
			// The completion events run only when the finally block did not throw.
			if (localFilename != null)
				OnTransferCompleteEx(new TransferEventArgs(localFilename, remote, 
					TransferDirection.UPLOAD, transferType));
			else
				OnTransferCompleteEx(new TransferEventArgs(input, remote, 
					TransferDirection.UPLOAD, transferType));
			OnReplyReceived(new FTPMessageEventArgs("OK"));

		    // reset mode
			if ((compatFlags & SecureFTPCompatibilityFlags.SSHDisableChmodAfterPut) == 0)
			{
				// change mode back if it differs - try a chmod but ignore errors
				try
				{
					// This stats the unresolved remote path but changes the resolved path. Both
					// give the same result because Stat resolves the path itself.
					int actual = Stat(remote).GetPermissions();
					if (permissions != actual)
						ChMod(permissions, resolvedRemoteFile);
				}
				catch (Exception x)
				{
					logger.Warn("Could not chmod remote file (" + x.Message + ") - skipping");
				}				
			}

			return lastBytesTransferred;
		}

		#endregion

        #region Client Commands

        /// <summary>
		/// Change to the parent directory of the current working directory.
		/// </summary>
		public override void CdUp()
		{			
			ChDir("..");
		}

		/// <summary>
		/// Change the current working directory to the specified directory.
		/// </summary>
		/// <param name="dir">The directory to change to, this can be a valid path.</param>
		public override void ChDir(string dir)
		{
			CheckConnection(true);
			logger.Debug("ChDir(" + dir + ")");
			OnCommandSent(new FTPMessageEventArgs("CD " + dir));			
			string ndir;
			// An empty path means the current folder. Opening the folder makes the server confirm
			// it exists and report its full path.
			if (dir == "")
				ndir = ".";
			else
				ndir = ResolveRemotePath(dir);

			SftpFileEntry dirEntry = sftpv3subsystem.OpenDirectory(ndir);
			ndir = dirEntry.GetFullPath();
			logger.Debug("ChDir(actual=" + ndir + ")");
			sftpv3subsystem.CloseFile(dirEntry.GetHandle());

			// The handle is closed before this check, so a path that is not readable as a folder
			// leaves no open handle.
			if (!dirEntry.IsReadable())
				throw new SFTPException(dir
					+ " is not a directory. ChDir failed");

			cwd = ndir;

			OnReplyReceived(new FTPMessageEventArgs("OK"));
		}
		
		/// <summary>
		/// Get a directory listing of the remote working directory.
		/// </summary>
		/// <returns>A string[] with the directory listing.</returns>
		public override string[] Dir()
		{
			return Dir((string) null);
		}

		/// <summary>
		/// Get a extended directory listing of the remote path.
		/// </summary>
		/// <param name="dirname">The path to get a directory listing of, this can be a valid
		/// path on the remote server.</param>
		/// <param name="full">If true the raw file information is returned, otherwise
		/// only the file names.</param>
		/// <returns>A string[] with the directory listing.</returns>
		public override string[] Dir(string dirname, bool full)
		{
			CheckConnection(true);

			// Dir lists "." when no folder is given, while DirDetails uses "". Both resolve to the
			// working directory.
			if(dirname == null)
				dirname = ".";

			ArrayList dirList = List(dirname, null);
			string[] listing = new string[dirList.Count];
			
			for (int i=0; i < dirList.Count; i++) 
			{
				FTPFile file = (FTPFile) dirList[i];
				if (full) 
				{
					listing[i] = file.Raw;
				}
				else 
				{
					listing[i] = file.Name;
				}
			}
			return listing;
		}

		/// <summary>
		/// Get a directory listing of the remote path.
		/// </summary>
		/// <param name="dirname">The path to get a directory listing of, this can be
		/// a file specifier or simply a directory name.</param>
		/// <returns>A string[] with the directory listing.</returns>
		public override string[] Dir(string dirname)
		{
			return Dir(dirname, false);
		}

		/// <summary>
		/// Get a detailed directory listing of the specified directory.
		/// </summary>
		/// <returns>A FTPFile[] with the directory listing.</returns>
		public override FTPFile[] DirDetails(string dirname)
		{
			return DirDetails(dirname, (FTPFileCallback)null);
		}

		/// <summary>
		/// Get a detailed directory listing for the current directory.
		/// </summary>
		/// <returns>A FTPFile[] with the directory listing.</returns>
		public override FTPFile[] DirDetails()
		{
			return DirDetails((string)null);
		}
		
		/// <summary>
		/// Returns an ArrayList of FTPFiles for the directory being listed.
		/// </summary>
		/// <param name="path">The path to resolve and list.</param>
		/// <param name="dirListCallback">An optional callback to invoke as each file
		/// is extracted from a listing record.</param>
		/// <returns></returns>
		private ArrayList List(string path, FTPFileCallback dirListCallback)
		{
			ArrayList dirList = new ArrayList();

			// Check for a wildcarded listing e.g 
			// /dir/dir2/s*.txt
			// and make list only for the 'starting with'-part of the
			// requested name
			if (IsWildcard(path))
			{
				string dirnameActual=path;
				string wildcardPath="";

				// wildcard found, strip
				int wildcardLocation = -1;
				// The folder part ends at the last '/'. A wildcard that has no '/' is matched
				// against the working directory.
				int i = path.LastIndexOf('/');
				wildcardLocation=i;
				if (i >= 0 && wildcardLocation < path.Length) 
				{
					dirnameActual = path.Substring(wildcardLocation+1);
					wildcardPath = path.Substring(0, path.Length 
						- dirnameActual.Length);
				}

				// The folder is listed in full, and the wildcard is then applied on the client
				// side to names only.
				ArrayList tmp = FilesPath(wildcardPath, dirListCallback);

				// get rid of the non matching entries
				WildcardFilter wf = new WildcardFilter(dirnameActual);
				for (int j=0;j<tmp.Count; j++) 
				{
					FTPFile ftpfile=(FTPFile)tmp[j];
					if(wf.Accept(ftpfile.Name))
						dirList.Add(ftpfile);
				}
			} 
			else 
			{
				try 
				{				
					dirList = FilesPath(path, dirListCallback);
				} 
				catch (Exception) 
				{
					dirList.Add(BuildFtpFile(path, GetFileEntry(path)));
				}
			}

			return dirList;
		}


		/// <summary>
		/// Determines whether the path/file given contains any wildcard characters
		/// </summary>
		/// <param name="filter">The path/file to test.</param>
		/// <returns>True if its a wildcard.</returns>
		private bool IsWildcard(string filter) 
		{
			for(int i=0; i<WildcardFilter.WILDCARDS.Length; i++) 
			{
				if (filter.IndexOf(WildcardFilter.WILDCARDS[i]) >= 0)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Builds a file entry, with its attributes, for the specified path.
		/// </summary>
		/// <param name="path">The path to fetch.</param>
		/// <returns>The file entry for the path specified.</returns>
		private SftpFileEntry GetFileEntry(string path)
		{
			string npath = ResolveRemotePath(path);
			string canonicalPath = sftpv3subsystem.GetAbsolutePath(npath);
			FileAttributes2 attributes = sftpv3subsystem.GetAttributes(canonicalPath);
			return new SftpFileEntry(canonicalPath, attributes, sftpv3subsystem);
		}

		/// <summary>
		/// Stat the specified path.
		/// </summary>
		/// <param name="path">The path to stat.</param>
		/// <returns>The attributes for the path specified.</returns>
		private FileAttributes2 Stat(string path)
		{
			CheckConnection(true);
			string npath = ResolveRemotePath(path);
			FileAttributes2 attributes = sftpv3subsystem.GetAttributes(npath);
			logger.Debug("Stat: path={0}; attributes={1}", path, attributes);
			return attributes;
		}

		/// <summary>
		/// filesPath.
		/// </summary>
		/// <param name="path">The path to fetch.</param>
		/// <param name="dirListCallback">An optional callback to invoke
		/// after building each file object.</param>
		/// <returns>An ArrayList of FTPFile objects.</returns>
		private ArrayList FilesPath(string path, FTPFileCallback dirListCallback) 
		{
			string npath = ResolveRemotePath(path);							
			string canonicalPath = sftpv3subsystem.GetAbsolutePath(npath);
			SftpFileEntry dir = new SftpFileEntry(canonicalPath, null, sftpv3subsystem);
			return ListFilesFromHandle(dir, dirListCallback);
		}

		/// <summary>
		/// Iterates through the SFTP directory listing of the
		/// specified directory and extracts all files.
		/// </summary>
		/// <param name="h"></param>
		/// <returns></returns>
		private ArrayList ListFilesFromHandle(SftpFileEntry h, FTPFileCallback dirListCallback)
		{
			OnCommandSent(new FTPMessageEventArgs("LIST " + h.GetFullPath()));

			// open directory to make reading possible
			sftpv3subsystem.OpenDirectoryHandle(h);

			ArrayList fileList = new ArrayList();
			
			lastBytesTransferred = 0;
			long mostRecentMonitorInterval = 0;

			int numberOfFiles = 0;
			ArrayList files = new ArrayList();
			// ListChildren returns -1 when the listing is done. Each batch is added to the list
			// and the callback is run for each entry.
			while ((numberOfFiles = sftpv3subsystem.ListChildren(h, files)) != -1)
			{
				for (int i = 0; i < files.Count; i++)
				{
					SftpFileEntry record = (SftpFileEntry)files[i];
					FTPFile file = BuildFtpFile(h.GetFullPath(), record);
					fileList.Add(file);
					if (dirListCallback != null)
						dirListCallback(file);
				}

				files.Clear();

				// During a listing, lastBytesTransferred counts entries, not bytes, so progress
				// events report a file count.
				lastBytesTransferred += numberOfFiles;
				mostRecentMonitorInterval += numberOfFiles;
				if (transferNotifyListings && !cancelTransfer && mostRecentMonitorInterval >= monitorInterval)
				{
					//if listing files is taking a long time, report back some info:
					OnBytesTransferred(new BytesTransferredEventArgs(h.GetFullPath(), lastBytesTransferred, 0));
					mostRecentMonitorInterval = 0;
				}			 								 	
			}

			// close handle
			h.Close();

			if (transferNotifyListings)
				OnBytesTransferred(new BytesTransferredEventArgs(h.GetFullPath(), lastBytesTransferred, 0));
			
			OnReplyReceived(new FTPMessageEventArgs("OK"));

			return fileList;
		}

		/// <summary>
		/// Create the specified directory on the server.
		/// </summary>
		/// <param name="dir">The path/directory to create, this may be a
		/// valid path on the remote server.</param>
		public override void MkDir(string dir)
		{
			CheckConnection(true);

			string tmpDir = ResolveRemotePath(dir);
			OnCommandSent(new FTPMessageEventArgs("MKD " + tmpDir));			
			
			sftpv3subsystem.MakeDirectory(tmpDir);

			OnReplyReceived(new FTPMessageEventArgs("OK"));
			
			// explicitly chmod the new directory 
			// so our umask settings take effect
			try
			{
				// XOR is used here where the upload path uses AND-NOT. The two give the same
				// result only when every umask bit is also set in the default permissions, as with
				// 0777 and 0022, which give 0755.
				ChMod(m_permissions ^ m_umask, tmpDir);
			}
			catch (Exception x)
			{
				logger.Warn("Could not chmod remote directory (" + x.Message + ") - skipping");
			}	
		}

		/// <summary>
		/// Returns the present working directory.
		/// </summary>
		/// <returns>The current working directory.</returns>
		public override string Pwd()
		{
			CheckConnection(true);

			return cwd;
		}
		
		/// <summary>
		/// Remove the specified directory from the server.
		/// </summary>
		/// <param name="path">The path to remove, this may be a valid
		/// directory path on the server.</param>
		public override void RmDir(string path)
		{
			CheckConnection(true);			

			string npath = ResolveRemotePath(path);
			OnCommandSent(new FTPMessageEventArgs("RMD " + npath));
			FileAttributes2 attrs = sftpv3subsystem.GetAttributes(npath);
			if (attrs.IsDirectory())
			{
				sftpv3subsystem.RemoveDirectory(npath);
			}
			else
			{
				throw new SFTPException(path + " : is not a directory");
			}

			OnReplyReceived(new FTPMessageEventArgs("OK"));
		}

		/// <summary>
		/// Chmod the specified path so that you set the file permissions.
		/// </summary>
		/// <param name="permissions">The octal permissions</param>
		/// <param name="path">The path to set.</param>
		public void ChMod(int permissions, string path)
		{
			CheckConnection(true);			
			logger.Debug("ChMod(" + System.Convert.ToString(permissions, 8) + "," 
				+  path + ")");			
			string npath = ResolveRemotePath(path);
			OnCommandSent(new FTPMessageEventArgs("CHMOD " 
				+ System.Convert.ToString(permissions, 8) + " " + npath));			
			logger.Debug("Chmod(actual=" + npath + ")");
			sftpv3subsystem.ChangePermissions(npath, permissions);
			OnReplyReceived(new FTPMessageEventArgs("OK"));
		}

		/// <summary>
		/// Chown the specified path so that it is owned by the specified
		/// user id.
		/// </summary>
		/// <param name="ownerID">The userID of the owner.</param>
		/// <param name="path">The path (file/dir) to set.</param>
		public void ChangeOwner(int ownerID, string path)
		{
			CheckConnection(true);			
			logger.Debug("ChangeOwner(" + ownerID + "," + path + ")");
			string npath = ResolveRemotePath(path);
			OnCommandSent(new FTPMessageEventArgs("CHOWN " + ownerID + " " + npath));			
			logger.Debug("ChangeOwner(actual=" + npath + ")");
			sftpv3subsystem.ChangeOwner(npath, ownerID);
			OnReplyReceived(new FTPMessageEventArgs("OK"));
		}

		/// <summary>
		/// Chgrp the specified path so that it is owned by the group represented
		/// by the specified group id.
		/// </summary>
		/// <param name="groupID">The user id of the new group.</param>
		/// <param name="path">The path (file/dir) to set.</param>
		public void ChangeGroup(int groupID, string path)
		{
			CheckConnection(true);			
			logger.Debug("ChangeGroup(" + groupID + "," + path + ")");
			string npath = ResolveRemotePath(path);
			OnCommandSent(new FTPMessageEventArgs("CHGRP " + groupID + " " + npath));			
			logger.Debug("ChangeGroup(actual=" + npath + ")");
			sftpv3subsystem.ChangeGroup(npath, groupID);
			OnReplyReceived(new FTPMessageEventArgs("OK"));
		}

		/// <summary>
		/// Create a symbolic link from one file path to another.
		/// </summary>
		/// <param name="path">The path of the first (existing) file - this 
		/// is the source.</param>
		/// <param name="link">The path to use for the link - this is the dest.</param>
		public void CreateSymbolicLink(string path, string link)
		{
			CheckConnection(true);			
			logger.Debug("CreateSymbolicLink(" + path + "," + link + ")");						
			string npath = ResolveRemotePath(path);
			string nlink = ResolveRemotePath(link);			
			sftpv3subsystem.CreateSymbolicLink(npath, nlink);
		}

		/// <summary>
		/// Returns the checksum calculated on the remote server for the file
		/// at the specified path
		/// </summary>
		/// <param name="path">The path on the remote server to calculate the remote
		/// CRC for.</param>
		/// <param name="offset">Optional start point in file to CRC from. Defaults to 0.</param>
		/// <param name="length">Optional length in bytes of the data to CRC. If the number is
		/// &lt;= 0 then the remaining length of the file after the offset will be returned.
		/// Defaults to -1.</param> 
		/// <returns>The remote CRC value</returns>
		public override uint GetRemoteCRC(string path, long offset = 0, int length = -1)
		{
			logger.Debug("Size('" + path + "')");
			string npath = ResolveRemotePath(path);
			return sftpv3subsystem.GetCrc(npath, offset, length);			
		}


		/// <summary>
		/// Gets the server identity as attributed in the server version string.
		/// This is available only after connect() has returned.
		/// 
		/// Experimental API - may change.
		///
		/// </summary>
		/// <param name="clientIdentity">The client identity; used to suggest to
		/// the server what software features to use in the channel. Cannot be null.</param>
		/// <returns>The server version and suggestions. Can be null.</returns>
		public SoftwareIdentity GetServerIdentity(SoftwareIdentity clientIdentity)
		{
			return sftpv3subsystem.SendIdentity(clientIdentity);
		}
		
		/// <summary>
		/// Remove the specified path from the server. The path should NOT
		/// specify a directory.
		/// </summary>
		/// <param name="path">The path to remove, this may be a valid file path
		/// on the server.</param>
		public override void Delete(string path)
		{
			CheckConnection(true);			

			string npath = ResolveRemotePath(path);
			OnCommandSent(new FTPMessageEventArgs("DELE " + npath));
			FileAttributes2 attrs = sftpv3subsystem.GetAttributes(npath);
			if (attrs.IsDirectory())
			{
				throw new SFTPException("Can't delete a directory using Delete()");
			}
			sftpv3subsystem.RemoveFile(npath);

			OnReplyReceived(new FTPMessageEventArgs("OK"));
		}

		/// <summary>
		/// Returns the real path of the specified path as reported by the server.
		/// </summary>
		/// <param name="path">The path to look up</param>
		/// <returns>The result from the SSH server</returns>
		internal string GetRealPath(string path)
		{
			CheckConnection(true);			

			return sftpv3subsystem.Site(path);
		}

		/// <summary>
		/// Returns the modification time for the specified path.
		/// </summary>
		/// <param name="path">The path to fetch the modifiation time for.</param>
		/// <returns>The last modification time for the specified path</returns>
		public override DateTime ModTime(string path)
		{
			CheckConnection(true);			
			logger.Debug("ModTime('" + path + "')");			
			string npath = ResolveRemotePath(path);
			OnCommandSent(new FTPMessageEventArgs("MDTM " + npath));
			FileAttributes2 attrs = sftpv3subsystem.GetAttributes(npath);
			OnReplyReceived(new FTPMessageEventArgs("OK"));
			// The server time is seconds since FileAttributes2.Epoch, converted to local time.
			DateTime d = FileAttributes2.Epoch.AddSeconds((double)attrs.GetModifiedTime());
			return TimeZone.CurrentTimeZone.ToLocalTime(d);						
		}
		
		/// <summary>
		/// Set's the date/time stamp of the specified path to be the
		/// specified date.
		/// </summary>
		/// <param name="path">The path to alter.</param>
		/// <param name="modTime">The new last modification time for the path.</param>
		public override void SetModTime(string path, DateTime modTime)
		{
			CheckConnection(true);						
			logger.Debug("SetModTime('" + path + "')");
			string npath = ResolveRemotePath(path);
			FileAttributes2 existingAttrs = sftpv3subsystem.GetAttributes(npath);
			OnCommandSent(new FTPMessageEventArgs("MDTM " + npath));
			DateTime updatedTime = TimeZone.CurrentTimeZone.ToUniversalTime(modTime);
			FileAttributes2 attrs = new FileAttributes2();
			// The time is converted to UTC seconds since the epoch and cut to int. The access time
			// is copied from the file so that it does not change.
			attrs.SetModifiedTime((int)(updatedTime - FileAttributes2.Epoch).TotalSeconds);
			attrs.SetAccessTime(existingAttrs.GetAccessTime());
			sftpv3subsystem.SetPathAttributes(npath, attrs);
			OnReplyReceived(new FTPMessageEventArgs("OK"));			
		}

		/// <summary>
		/// Rename the specified file
		/// </summary>
		/// <param name="from">The remote file to rename.</param>
		/// <param name="to">The new name to apply to the file.</param>
		public override void Rename(string from, string to)
		{
			CheckConnection(true);
			logger.Debug("Rename('" + from + "'=>'" + to + "')");			
			string nfilename = ResolveRemotePath(from);	
			string tofile = ResolveRemotePath(to);

			OnCommandSent(new FTPMessageEventArgs("REN " + nfilename + " " 
				+ tofile));

			sftpv3subsystem.RenameFile(nfilename, tofile);

			OnReplyReceived(new FTPMessageEventArgs("OK"));			
		}

		/// <summary>
		/// Checks to see if a file/path exists on the remote machine
		/// </summary>
		/// <param name="path">The path to check.</param>
		/// <returns>True if the path exists, false otherwise.</returns>
		public override bool Exists(string path)
		{
			try 
			{
				CheckConnection(true);			
				logger.Debug("Exists('" + path + "')");						
				string npath = ResolveRemotePath(path);
				OnCommandSent(new FTPMessageEventArgs("ATTR " + npath));
				sftpv3subsystem.GetAttributes(npath);
				OnReplyReceived(new FTPMessageEventArgs("OK"));			
				return true;
			}
			catch (FileTransferException x)
			{
				// Reply code 2 is treated as not found and returns false. Any other error is
				// thrown.
				if (x.ReplyCode == 2)
				{
					OnReplyReceived(new FTPMessageEventArgs("OK"));			
					return false;
				}
				else
				{
					OnReplyReceived(new FTPMessageEventArgs("ERROR - " + x.Message));						
					throw;
				}
			}					
		}

		/// <summary>
		/// return the size of the specified file.
		/// </summary>
		/// <param name="path">The path of which to return the size.</param>
		/// <returns>The size of the file in bytes.</returns>
		public override long Size(string path)
		{
			CheckConnection(true);			
			logger.Debug("Size('" + path + "')");						
			string npath = ResolveRemotePath(path);
			OnCommandSent(new FTPMessageEventArgs("ATTR " + npath));
			try 
			{
				FileAttributes2 attr = sftpv3subsystem.GetAttributes(npath);
				OnReplyReceived(new FTPMessageEventArgs("OK"));			
				return attr.Size;
			} 
			catch (Exception x)
			{
				OnReplyReceived(new FTPMessageEventArgs("ERROR - " + x.Message));						
				throw x;
			}			
		}

		#endregion

        #region FTP Commands

		/// <summary>
		/// Setting the transfer to resume
		/// </summary>
		public override void Resume()
		{
			// Resume is refused for ASCII, because the filtered byte counts do not line up with
			// file offsets.
			if (transferType.Equals(FTPTransferType.ASCII))
				throw new SFTPException("Resume only supported for BINARY transfers");

			resume = true;
		}

		/// <summary>
		/// Sets the resume offset to start the (next) download resume at. 
		/// </summary>
		/// <param name="offset">The local offset in bytes.</param>
		public override void ResumeDownload(long offset)
		{
			Resume();
			if (offset < 0)
				throw new SFTPException("Offset must be >= 0");
			
			resumePoint = offset;
		}
		
		#endregion

        #region SFTP Extensions
        /// <summary>
        /// The number of small files to transfer before emitting
        /// the sleep time.
        /// </summary>
        public int CountBeforeSleep
        {
            set { recursiveOperations.CountBeforeSleep = value; }
            get { return recursiveOperations.CountBeforeSleep; }
        }

        /// <summary>
        /// Controls if a the process should sleep for a small
        /// time period after every small file is transferred.
        /// </summary>
        public bool SleepEnabled
        {
            set { recursiveOperations.SleepEnabled = value; }
            get { return recursiveOperations.SleepEnabled; }
        }

        /// <summary>
        /// The sleep period in ms after every small file is transferred.
        /// </summary>
        public int SleepTime
        {
            set { recursiveOperations.SleepTime = value; }
            get { return recursiveOperations.SleepTime; }
        }
        
		/// <summary>
		/// Implements glob-style wildcard delete
		/// </summary>
		/// <returns></returns>
		public override void MultipleDelete(string wildcard)
		{
			recursiveOperations.DeleteFilesCurrentDir(wildcard);
		}

		/// <summary>
		/// Implements FileFilter-based delete
		/// </summary>
		/// <returns></returns>
		public override void MultipleDelete(FileFilter filter)
		{
			recursiveOperations.DeleteFilesCurrentDir(filter);
		}

		/// <summary>
		/// Implements recursive glob-style wildcard delete
		/// </summary>
		/// <returns></returns>
		public override void MultipleDelete(string remoteDir, string wildcard, bool recurse)
		{
			recursiveOperations.DeleteFiles(remoteDir, wildcard, recurse);
		}

		/// <summary>
		/// Implements recursive FileFilter-based delete
		/// </summary>
		/// <returns></returns>
		public override void MultipleDelete(string remoteDir, FileFilter filter, bool recurse)
		{
			recursiveOperations.DeleteFiles(remoteDir, filter, recurse);
		}

		/// <summary>
		/// Delete a remote directory and all of its contents. 
		/// 
		/// Also known as rm-rf....
		/// </summary>
		/// <returns></returns>
		public override void MultipleDeleteDirectories(string remoteDir)
		{
			recursiveOperations.Delete(remoteDir);
		}

		/// <summary>
		/// Multiple file put using the same file glob-style wildcard syntax at the 
		/// put() command
		/// </summary>
		/// <returns></returns>
		public override void MultiplePut(string localDir, string wildcard)
		{
			recursiveOperations.PutFilesIntoCurrentDir(localDir, wildcard, detectTransferMode);
		}

		/// <summary>
		/// Multiple file put using the same FileFilter using at the put() command
		/// </summary>
		/// <returns></returns>
		public override void MultiplePut(string localDir, FileFilter filter)
		{
			recursiveOperations.PutFilesIntoCurrentDir(localDir, filter, detectTransferMode);
		}

		/// <summary>
		/// Multiple recursive file put using glob-style wildcards
		/// </summary>
		/// <returns></returns>
		public override void MultiplePut(string localDir, string remoteDir, string wildcard, bool recurse)
		{
			recursiveOperations.Put(localDir, remoteDir, wildcard, detectTransferMode, recurse);
		}

		/// <summary>
		/// Multiple recursive file put using a FileFilter
		/// </summary>
		/// <returns></returns>
		public override void MultiplePut(string localDir, string remoteDir, FileFilter filter, bool recurse)
		{
			recursiveOperations.Put(localDir, remoteDir, filter, detectTransferMode, recurse);
		}

		/// <summary>
		/// Implements glob-style multiple file get without recursion
		/// </summary>
		/// <returns></returns>
		public override void MultipleGet(string localDir, string wildcard)
		{
			recursiveOperations.GetFilesFromCurrentDir(localDir, wildcard, detectTransferMode);
		}

		/// <summary>
		/// Implements FileFilter-based multiple file get without recursion
		/// </summary>
		/// <returns></returns>
		public override void MultipleGet(string localDir, FileFilter filter)
		{
			recursiveOperations.GetFilesFromCurrentDir(localDir, filter, detectTransferMode);
		}

		/// <summary>
		/// Implements recursive multiple file get using glob-style wildcards
		/// </summary>
		/// <returns></returns>
		public override void MultipleGet(string localDir, string remoteDir, string wildcard, bool recurse)
		{
			recursiveOperations.Get(localDir, remoteDir, wildcard, detectTransferMode, recurse);
		}

		/// <summary>
		/// Implements recursive multiple file get using FileFilters.
		/// The filter does not get applied to remote directories.
		/// </summary>
		/// <returns></returns>
		public override void MultipleGet(string localDir, string remoteDir, FileFilter filter, bool recurse)
		{
			recursiveOperations.Get(localDir, remoteDir, filter, detectTransferMode, recurse);
		}

		/// <summary>
		/// Controls whether the transfer mode is detected automatically
		/// for multiple file transfers.
		/// </summary>
		public override bool DetectTransferMode
		{
			get{ return detectTransferMode; }			
			set{ detectTransferMode=value; }
		}

		/// <summary>
		/// Detailed directory listing of the specified path returning the results
		/// as FTPFile[] object arrays accounting for potential sub-directories.
		/// </summary>
		/// <returns>A FTPFile[] with the directory listing.</returns>
		public override FTPFile[] DirDetails(string directory, bool includeSubdirectories)
		{
			if (includeSubdirectories)
			{
				return recursiveOperations.DirDetails(directory);
			}

			return DirDetails(directory);
		}

		/// <summary>
		/// Detailed directory listing of the specified path returning the results
		/// as FTPFile[] object arrays, invoking an optional callback for each file.
		/// </summary>
		/// <returns>A FTPFile[] with the directory listing.</returns>
		public override FTPFile[] DirDetails(string dirname, FTPFileCallback dirListCallback)
		{
			CheckConnection(true);

			if(dirname == null)
				dirname = "";

			ArrayList dirList = List(dirname, dirListCallback);			
			return (FTPFile[]) dirList.ToArray(typeof(FTPFile));
		}

		/// <summary>
		/// Build a new FTP file from an SFTP directory listing record.
		/// </summary>
		/// <param name="dirname"></param>
		/// <param name="f"></param>
		/// <returns></returns>
		private FTPFile BuildFtpFile(string dirname, SftpFileEntry f)
		{			
			FileAttributes2 attr = f.GetAttributes();
			System.DateTime d = attr.GetModifiedDateTime();

			FTPFile ftpFile = new FTPFile(-1, f.GetListingLine(),
				f.Name,	attr.Size, attr.IsDirectory(), ref d);					

			ftpFile.Owner = attr.GetOwner();
			ftpFile.Group = attr.GetGroup();
			ftpFile.Path = f.GetFullPath();
			ftpFile.Permissions = attr.GetPermissionString();
			ftpFile.Link = attr.IsSymbolicLink();
			if (attr.IsSymbolicLink())
			{
				// A link's name is joined to its folder for ReadLink. An empty folder leaves the
				// name as it is.
				string fqn = dirname.Length > 0 ? dirname + "/" + f.Name : f.Name;
				ftpFile.LinkedName = GetSymbolicLinkTarget(fqn);
			}
			return ftpFile;
		}
		#endregion

		#region Methods that propbe the connection status

		/// <summary>
		/// Test if the FTP connection is OK. Does NOT attempt to repair
		/// the connection, causes the client to be closed if not connected.
		/// </summary>
		public override bool TestConnection()
		{
			// A connection that fails this test is closed with QuitImmediately. Errors while
			// closing are ignored.
			if(!IsConnected)
				return false;

			try
			{
				sftpv3subsystem.GetCurrentDirectory();
				return true;
			}
			catch(Exception)
			{
				try
				{
					QuitImmediately();
				}
				catch(Exception){}
				return false;
			}
		}

		#endregion

        #region SharedMethods.cs Plugins

        /// <summary>
        /// Sends the contents of one stream down another
        /// </summary>
        /// <param name="local">The stream to read data from</param>
        /// <param name="remote">The stream to write data to</param>
        /// <param name="direction">Used to identify the status events</param>
        /// <param name="remoteFile">The original remote filename</param>
        /// <param name="initialByteCount">If this is a resume request, specifies
        /// the point in the input stream to start the transfer form.</param>
        private long CopyStreamOutputStream(System.IO.Stream local, System.IO.Stream remote,
            TransferDirection direction, string remoteFile, long initialByteCount)
        {
            // Set for byte transfer monitoring
            lastBytesTransferred = 0;

            byte[] bytes = new byte[transferBufferSize];
            int count;
            long sinceLastMonitor = 0;
            cancelTransfer = false;

            if (throttler != null)
                throttler.Reset();

            // Reading begins at the stream's current position. Any resume seek must be done before
            // this is called. initialByteCount is used only in progress events.
            while ((count = local.Read(bytes, 0, bytes.Length)) > 0)
            {
                // check for cancel
                if (cancelTransfer)
                {
                    logger.Info("Transfer has been cancelled by client request");
                    OnTransferCancelled(new TransferEventArgs(direction == TransferDirection.UPLOAD ? local : remote, remoteFile, direction, transferType));
                    throw new FTPTransferCancelledException("Transfer cancelled.",
                        lastBytesTransferred);
                }

                remote.Write(bytes, 0, count);

                lastBytesTransferred += count;
                sinceLastMonitor += count;

                // Apply traffic to arm throttler if applicable
                if (throttler != null)
                {
                    throttler.ThrottleTransfer(lastBytesTransferred);
                }

                // Invoke an optional monitor process

                if (sinceLastMonitor > monitorInterval)
                {
                    sinceLastMonitor = 0;
                    OnBytesTransferred(new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, initialByteCount));
                }
            }

            return lastBytesTransferred;
        }


        /// <summary>
        /// Downloads a remote file into a stream, keeping several read
        /// requests in flight at once.
        /// </summary>
        /// <param name="remote">The remote file to read data from</param>
        /// <param name="local">The stream to write data to</param>
        /// <param name="remoteFile">The original remote filename</param>
        /// <param name="fileSize">Total file size in bytes</param>
        /// <param name="initialByteCount">If this is a resume request, specifies
        /// the point in the input stream to start the transfer form.</param>
        private long PipelinedCopyStreamOutputStream(SftpFileEntry remote, System.IO.Stream local,
            string remoteFile, long fileSize, long initialByteCount)
        {
            long requestPoint = initialByteCount;
            // readSize begins at the resume offset, so only the rest of the file is fetched.
            // fileSize is the full remote size, not the part still to come.
            long readSize = initialByteCount;

            Queue<int> requestIds = new Queue<int>();
            Dictionary<int, int> requestIdLengths = new Dictionary<int, int>();
            //
            // Start the pipeline off...use only 1 for the moment.
            //
            int burstTransactionCount = 1;
            int targetTransactionCount = 1;
            //
            // Set for byte transfer monitoring
            //
            lastBytesTransferred = 0;

            long sinceLastMonitor = 0;

            cancelTransfer = false;

            if (throttler != null)
                throttler.Reset();

            // Each pass may send a batch of read requests and then takes exactly one reply, oldest
            // first, so writes to the local stream stay in file order. The loop ends when readSize
            // reaches fileSize, when no requests remain in flight, or when a reply carries no
            // data.
            while (readSize < fileSize)
            {
                // A new batch goes out only when the number in flight has fallen below
                // burstTransactionCount, so requests go in bursts rather than one per reply. For
                // example, with targetTransactionCount at 10 the burst threshold is 5, so once
                // fewer than 5 are in flight the queue is topped back up to 10.
                if (!cancelTransfer && requestPoint < fileSize && requestIds.Count < burstTransactionCount)
                {
					List<SFTPMessage> readAheadRequests = new List<SFTPMessage>();
                    //
                    // Send new download blocks 
                    //
                    for (int i = requestIds.Count; i < targetTransactionCount && requestPoint < fileSize; ++i)
                    {
                        // The last block is cut to the bytes left in the file. For example, with a
                        // 16384-byte buffer, a 40000-byte file and requestPoint at 32768, this
                        // asks for 7232 bytes.
                        int readRequestSize = (int)System.Math.Min((long)transferBufferSize, fileSize - requestPoint);
                        SftpReadMessages.ReadMessage readRequest = remote.GetFileSystem().CreateReadRequest(remote.GetHandle(), requestPoint, readRequestSize);
                        readAheadRequests.Add((SFTPMessage)readRequest);
                        // requestPoint always moves on by a full buffer, even when the final
                        // request was shorter. This can take it past fileSize, which is what stops
                        // further requests.
                        requestPoint += transferBufferSize;

                        // Queue up in pending results
                        requestIds.Enqueue(readRequest.GetRequestId());
                        // The requested length is stored under the request id so the reply can be
                        // checked against it once it arrives.
                        requestIdLengths[readRequest.GetRequestId()] = readRequestSize;
                    }

                    // Send the block
                    if (readAheadRequests.Count > 0)
                    {
                        remote.GetFileSystem().SendRequests(readAheadRequests);
                    }
                }

                //
                // Handle any cancel requests raised
                //
                if (cancelTransfer)
                {
                    logger.Info("Transfer has been cancelled by client request");
                    OnTransferCancelled(new TransferEventArgs(local, remoteFile, TransferDirection.DOWNLOAD, transferType));

                    throw new FTPTransferCancelledException("Transfer cancelled.",
                        lastBytesTransferred);
                }

                //
                // Proceess input and write it upwards
                //
                if (requestIds.Count == 0)
                    break;

                // A new buffer is allocated for each reply, so data written to local is never
                // overwritten by a later read.
                byte[] nextRead = new byte[transferBufferSize];
                int requestId = requestIds.Dequeue();
                int actual = remote.GetFileSystem().ReceiveReadData(nextRead, 0, requestId);
                int expected = requestIdLengths[requestId];
                // A short reply counts as a mismatch only while later offsets are still to be
                // requested. Once every block has been asked for, a short reply is accepted.
                if (actual != expected && requestPoint < fileSize)
                {
                    // The caller catches this exception and turns off pipelining for this client.
                    // Later downloads then use the plain sequential path.
                    throw new SFTPReadMismatchException(string.Format("FXP_READ mismatch. Requested: {0} received: {1}", expected, actual));
                }

                if (actual <= 0)
                    break;

                //
                // Open up more buffers to fill ahead of time
                //
                if (targetTransactionCount<MaxQueuedReadRequests)
                {
                    targetTransactionCount++;
                    // The burst threshold stays at half the target, and never drops below 1.
                    burstTransactionCount = System.Math.Max(1, targetTransactionCount / 2);
                }

                local.Write(nextRead, 0, actual);
                readSize += actual;

                lastBytesTransferred += actual;
                sinceLastMonitor += actual;
                
                // When every request in flight has been answered, the next request starts at the
                // bytes actually received. Without this, a run of short reads would leave a gap in
                // the file.
                if (requestIds.Count == 0)
                {
                    // All our read requests were satisfied, update the request
                    // pointer.
                    //
                    requestPoint = readSize;
                }

                // Apply traffic to arm throttler if applicable
                //
                if (throttler != null)
                {
                    throttler.ThrottleTransfer(lastBytesTransferred);
                }

                // Invoke an optional monitor process
                //
                if (sinceLastMonitor > monitorInterval)
                {
                    sinceLastMonitor = 0;
                    OnBytesTransferred(new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, initialByteCount));
                }
            }

            return lastBytesTransferred;
        }

        /// <summary>
        /// Transfers a stream into another stream filtering any occurrences of a find
        /// byte array and replacing them with the replace byte array.
        /// </summary>
        /// <param name="local">The stream to read data from</param>
        /// <param name="remote">The stream to write data to</param>
        /// <param name="find">The sequence of bytes to find</param>
        /// <param name="replace">The sequence of bytes to replace it with</param>
        /// <param name="direction">UPLOAD or DOWNLOAD</param>
        /// <param name="remoteFile">The original remote filename</param>
        private long FilterStreamOutputStream(System.IO.Stream local,
            System.IO.Stream remote, byte[] find, byte[] replace,
            TransferDirection direction, string remoteFile)
        {
            // Set for byte transfer monitoring
            lastBytesTransferred = 0;
            long sinceLastMonitor = 0;

            byte[] bytes = new byte[transferBufferSize];
            byte[] delayedStore = new byte[find.Length];
            int delayCount = 0;
            int count;

            MemoryStream replaceStream =
                new MemoryStream(transferBufferSize * 2);

            // Unlike the other copy loops, this one clears a pending cancel only if one is set.
            // The effect is the same: any earlier cancel request is dropped before the transfer
            // starts.
            if (cancelTransfer)
            {
                cancelTransfer = false;
            }

            if (throttler != null)
                throttler.Reset();

            while ((count = local.Read(bytes, 0, bytes.Length)) > 0)
            {
                // check for cancel
                if (cancelTransfer)
                {
                    logger.Info("Transfer has been cancelled by client request");
                    OnTransferCancelled(new TransferEventArgs(direction == TransferDirection.UPLOAD ? local : remote, remoteFile, direction, transferType));

                    throw new FTPTransferCancelledException("Transfer cancelled.",
                        lastBytesTransferred);
                }

                replaceStream.Seek(0, SeekOrigin.Begin);
                replaceStream.SetLength(0);

                // This is a byte-wise search that keeps a partial match of find in delayedStore. A
                // partial match can span two buffer reads, because delayCount carries over from
                // one read to the next.
                for (int c = 0; c < count; ++c)
                {
                    // When a byte breaks a partial match, it is not tested again as the start of a
                    // new match. For example, with find = CR LF, the input CR CR LF writes the
                    // first CR as-is, and the second CR is also written out without matching LF.
                    if (bytes[c] == find[delayCount])
                    {
                        delayedStore[delayCount] = bytes[c];
                        delayCount++;

                        // Found the one we're searching for
                        if (delayCount == find.Length)
                        {
                            replaceStream.Write(replace, 0, replace.Length);
                            delayCount = 0;

                            continue;
                        }
                    }
                    else
                    {
                        // Write the ones we've stored
                        if (delayCount > 0)
                        {
                            replaceStream.Write(delayedStore, 0, delayCount);
                        }

                        // Writeout the current char too
                        replaceStream.WriteByte(bytes[c]);
                        delayCount = 0;
                    }
                }

                // lastBytesTransferred counts bytes after replacement, so it can differ from the
                // number of bytes read.
                byte[] replaceBuf = replaceStream.ToArray();
                lastBytesTransferred += replaceBuf.Length;
                sinceLastMonitor += replaceBuf.Length;
                remote.Write(replaceBuf, 0, replaceBuf.Length);

                // Apply traffic to arm throttler if applicable
                //
                if (throttler != null)
                {
                    throttler.ThrottleTransfer(lastBytesTransferred);
                }

                // Invoke an optional monitor process
                //
                if (sinceLastMonitor > monitorInterval)
                {
                    sinceLastMonitor = 0;
                    OnBytesTransferred(new BytesTransferredEventArgs(remoteFile, lastBytesTransferred, 0));
                }
            }

            // Ensure the remains of the leftover find match are written out.
            if (delayCount > 0)
            {
                remote.Write(delayedStore, 0, delayCount);
                lastBytesTransferred += delayCount;
            }

            return lastBytesTransferred;
        }
        #endregion

        /// <summary>
        /// Resolves the target of the given link on the remote host 
        /// </summary>
        /// <param name="link">The link to resolve the target for</param>
        /// <returns>The path on the remote server to the object that the
        /// given link is connected to.</returns>
        public string GetSymbolicLinkTarget(string link) 
		{
			logger.Debug("Getting link target for '" + link + "'");
			string rl = ResolveRemotePath(link);
			logger.Debug("Resolved link: " + rl);
			string sln = sftpv3subsystem.ReadLink(rl);
			logger.Debug("Link target: " + sln);
			return sln;
		}

		/// <summary>
		/// Resolves the specified path against the current working directory.
		/// </summary>
		/// <param name="path">The path to resolve.</param>
		/// <returns>The absolute remote path.</returns>
		private string ResolveRemotePath(string path)
		{
			logger.Debug("ResolveRemotePath('" + path + "'); [cwd='" + cwd + "']");
			string resolved = path;
			// Relative paths are joined onto cwd. A path ending in "/." or "/" has that ending
			// removed, except that "/" itself is kept.
			if (!path.StartsWith("/"))
			{
				resolved = cwd + (cwd.EndsWith("/") ? "" : "/") + path;
			}
			if (resolved.EndsWith("/."))
			{
				if (resolved.Equals("/."))
					resolved = "/";
				else
					resolved = resolved.Substring(0, resolved.Length - 2);
			}
			else if (resolved.EndsWith("/") && resolved.Length > 1)
			{
				resolved = resolved.Substring(0, resolved.Length - 1);
			}
			logger.Debug("Resolved to '" + resolved + "'");
			return resolved;
		}

		/// <summary>
		/// Converts the specified value to an octal string of at least four digits.
		/// </summary>
		/// <param name="value">The value to convert.</param>
		/// <returns>The zero-padded octal string.</returns>
		private string int2octalString(int value)
		{
			string octal = System.Convert.ToString(value, 8);
			StringBuilder result = new StringBuilder();
			// The value is padded with zeros on the left to four digits. For example, 18 becomes
			// "22" and then "0022".
			for (int i = octal.Length; i < 4; i++)
			{
				result.Append("0");
			}
			result.Append(octal);
			return result.ToString();
		}
	}
}
