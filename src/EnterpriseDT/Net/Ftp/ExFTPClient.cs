using System;
using System.IO;
using EnterpriseDT.Util.Socks;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Util;
using Org.BouncyCastle.Utilities.Zlib;
using ClientAdapters;

namespace EnterpriseDT.Net.Ftp
{

    /// <summary>
    /// An <tt>FTPClient</tt> which adds several extensions to the basic protocol commands.
    /// <p>
    /// A few servers do not ackknowledge directory listing commands correctly, that is
    /// to say, they do not tell us when the entire dirextory structure has been sent.
    /// If this is the case, the directory listing methods cannot work. For this reason
    /// there is the <tt>DetectTransferMode</tt> property, which defaults to
    /// <tt>true</tt>. When this is <tt>true</tt> the client can determine
    /// from the structure of the data transfer how the transfer has ended (the end of the 
    /// transfer stream or the acknowledge) and thus work around this problem.
    /// </summary>
    public class ExFTPClient : FTPClient, IExFileTransferClient
    {

        private Logger log = Logger.GetLogger("ExFTPClient");
        /// <summary>
        /// SOCKS context for passing through a firewall.
        /// </summary>
		protected internal SocksContext socks;

		/// <summary>
		/// Settings for proxy support.
		/// </summary>
		private ProxySettings proxySettings = new ProxySettings();

		/// <summary>
		/// Multiple file transfer facility
		/// </summary>
		private ClientRecursiveOperations multiHandler;

		private bool detectTransferMode = true;
		private bool fForceConnectModeExtensions;

		private bool MODEZCompressionEnabled = false;

        /// <summary>
        /// Construct a new ExFTPClient instance.
        /// </summary>
        public ExFTPClient()
        {
            multiHandler = new ClientRecursiveOperations(this);
        }

        /// <summary>
        /// Initiate an FTP connection to the server.
        /// </summary>
        public override void Connect()
        {
            // Compression is per connection: a fresh connection starts uncompressed, so the flag
            // is cleared before any check can throw. Otherwise a new session would wrap its data
            // streams in zlib before MODE Z has been sent again.
            MODEZCompressionEnabled = false;
            // Passing false is taken here to mean the client must not already be connected, the
            // same check the proxy and SOCKS setters make before they change connection settings.
            CheckConnectionProperties(false);
            if (remoteHost == null)
            {
                throw new FTPException("RemoteHost not set.");
            }
            // A negative port means none was chosen, so the standard FTP control port 21 is used.
            if (controlPort < 0)
            {
                controlPort = FTPClient.CONTROL_PORT;
            }

            if (log.DebugEnabled)
            {
                log.Debug("Connecting to " + remoteHost + ":" + controlPort);
            }

            FtpConnections.FtpControlConnection ftpc = new FtpConnections.FtpControlConnection(
                socks, proxySettings, remoteHost,
                controlPort, defaultTimeout, ControlEncoding, logTag);

			// The flag may have been set before any control connection existed, so it is copied
			// onto each new connection here. The property setter only reaches a connection that is
			// already open.
			ftpc.ForceConnectModeExtensions = fForceConnectModeExtensions;

			// The control connection must be in place before Initialise runs, because the server
			// greeting and later commands go through it.
			control = ftpc;
            Initialise();
        }

        /// <summary>
        /// Gets the CRC32 for the local file. 
        /// </summary>
        /// <param name="path">The path to the file to calculate for</param>
        /// <param name="offset">The offset in the file at which to start the calculation</param>
        /// <param name="length">The length of the data to use in the calculation (or -1 for to the end of the file)</param>
        /// <returns>The CRC32 value</returns>
        public uint GetLocalCRC(string path, long offset = 0, int length = -1)
        {
            // A length of -1 runs the checksum from the offset to the end of the file, as the
            // parameter notes describe.
            return new CRC32().CalculateCRC(path, offset, length);
        }

        /// <summary>
        /// Gets the CRC32 for the remote file.
        /// </summary>
        /// <param name="path">The path to the file to calculate for</param>
        /// <param name="offset">The offset in the file at which to start the calculation</param>
        /// <param name="length">The length of the data to use in the calculation (or -1 for to the end of the file)</param>
        /// <returns>the remote CRC32 value</returns>
        public uint GetRemoteCRC(string path, long offset = 0, int length = -1)
        {
            // Passing true is taken here to mean a live connection is required before the command
            // is sent.
            CheckConnectionProperties(true);
            // The path is appended as is, with no quoting. Offset and length are added as further
            // space-separated arguments, so "a.txt" at offset 0 with length 100 gives "XCRC a.txt
            // 0 100".
            string cmd = "XCRC " + path;
            // The offset defaults to 0, so it is normally sent. A negative offset leaves both
            // arguments off only when the length is also negative.
            if (offset >= 0)
            {
                cmd += " "+ offset;
            }
            // With the default length of -1 no length argument is sent, which asks for the
            // checksum up to the end of the file.
            if (length >= 0)
            {
                cmd += " " + length;
            }
            FTPReply reply = control.SendCommand(cmd);
            // Only a 250 reply is accepted; any other code makes ValidateReply fail before the
            // reply text is parsed.
            this.lastValidReply = control.ValidateReply(reply, new string[] { "250" });

            // remove the trailing period
            string hex = lastValidReply.ReplyText.TrimEnd('.');
            // The reply text must be bare hex digits once the trailing period is gone, e.g.
            // "1A2B3C4D." gives 0x1A2B3C4D. Any other text, or a value wider than 32 bits, makes
            // uint.Parse throw.
            return uint.Parse(hex, System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// Turns on a the ZLIB compression protocol with ZModem transfer mode.
        /// </summary>
        /// <exception cref="IOException"/>
        /// <exception cref="FTPException"/>
        public void EnableModeZCompression(){
            CheckConnectionProperties(true);
            FTPReply reply = control.SendCommand("MODE Z");
            this.lastValidReply = control.ValidateReply(reply, new string[] { "200" });
            // The flag is set only once the server has accepted MODE Z with a 200 reply. From then
            // on every data stream is wrapped, until the next Connect clears it.
            MODEZCompressionEnabled = true;
        }

        /**
         * Gets an OutputStream to send data down
         * @returns an output stream for writing data to
         */
        protected override Stream GetOutputStream()
        {
            try
            {
                Stream stream = DataStreamFactory.GetDataStream();
                if (MODEZCompressionEnabled)
                {
                    // Uploads go out zlib-compressed at level 8 on top of the plain data stream.
                    stream = new ZOutputStream(stream, 8);
                    log.Info("Using MODE Z for data");
                }
                return stream;
            }
            catch (System.Exception e)
            {
                log.Debug("GetOutputStream(): " + e.Message);
                // The original exception is logged at debug level only and is not attached as the
                // inner exception. Callers see just the IOException message.
                throw new IOException("Failed to create output stream");
            }

        }

        /**
         * Gets an InputStream to read data from
         * @returns an input stream for reading data from
         */
        protected override Stream GetInputStream()
        {
            try
            {
                Stream stream = DataStreamFactory.GetDataStream();
                if (MODEZCompressionEnabled)
                {
                    // Downloads are inflated from the zlib stream. This matches the compressed
                    // output used for uploads once MODE Z is on.
                    stream = new ZInputStream(stream);
                    log.Info("Using MODE Z for data");
                }
                return stream;
            }
            catch (System.Exception e)
            {
                log.Debug("GetInputStream(): " + e.Message);
                throw new IOException("Failed to create input stream");
            }
        }

        #region IExFileTransferClient

        /// <summary>
        /// Maximum rate that transfers will occur at. Can be changed 
        /// during a transfer, to throttle it up and down. -ve indicates
        /// that there is no limit, which is the default.
        /// </summary>
        public int MaxTransferRate
        {
            get
            {
                // With no throttler in place the rate reads as -1, meaning no limit.
                return (throttler == null ? -1 : throttler.Threshold);
            }
            set
            {
                // Zero and negative values both remove the limit, so zero also means unlimited
                // rather than a rate of zero.
                if (value <= 0)
                {
                    throttler = null;
                    log.Debug("No limit now set on transfers");
                }
                else
                {
                    log.Debug("Setting transfer limit of {0} bytes/sec", value);
                    // An existing throttler is updated in place rather than replaced, so a
                    // transfer already in progress picks up the new rate, as the summary
                    // describes.
                    if (throttler == null)
                    {
                        throttler = new BandwidthThrottler(value);
                    }
                    else
                    {
                        throttler.Threshold = value;
                    }
                }
            }
        }

        /// <summary>
        /// The number of commands that will be dispatched by the 
        /// client (PUT, RM, MKDIR etc) before a period of rest is 
        /// taken. This allows servers that cannot cope with a high 
        /// frequency of commands to still accept bulk file transfers.
        /// The frequency should optimal use of these settings should be
        /// adjusted, based on feedback from the server.  If the value
        /// is zero, sleeping is disabled. The number 
        /// of commands before sleeping can be modified at any time.
        /// <p>
        /// <strong>No messages are sent to the server while the client
        /// is sleeping.</strong>. Therefore, if the
        /// client will be idle for a long period other than a rest break,
        /// the NO OP command should be used to maintein the server
        /// connection.
        /// <p>
        /// <strong>Sleeping is disabled by default. It must be explicitly
        /// enabled if used.</strong>
        /// </summary>           
        public int CountBeforeSleep
        {
            get
            {
                // The sleep settings live in the shared recursive-operations helper, so they apply
                // only to the Multiple* bulk operations that go through it.
                return multiHandler.CountBeforeSleep;
            }
            set
            {
                multiHandler.CountBeforeSleep = value;
            }
        }

        /// <summary>
        /// If set to <tt>true</tt>, sleeping will be enabled. <tt>false</tt>
        /// by default.
        /// </summary>
        public bool SleepEnabled
        {
            get
            {
                return multiHandler.SleepEnabled;
            }
            set
            {
                multiHandler.SleepEnabled = value;
            }
        }

        /// <summary>
        /// The period of time that the client will sleep when resting. 
        /// Time is in milliseconds. 
        /// </summary>
        public int SleepTime
        {
            get
            {
                return multiHandler.SleepTime;
            }
            set
            {
                multiHandler.SleepTime = value;
            }
        }


		/**
		 * Return directory information on a remote directory. This method returns
		 * an array of <tt>FTPFile</tt> objects that describe the contents of the
		 * remote directory if <tt>DetectTransferMode</tt> is set to
		 * <tt>true</tt>. The advantage of this method over the other
		 * <tt>DirDetails</tt> method is that this one can detect premature
		 * acknowledgements by the server and still detect where the end of the
		 * directory structure lies.
		 *
		 * @param directory the directory to get details for
		 * @param includeSubdirectories include sub directories in the search
		 * 
		 * @return an array of FTPFile objects
		 * @exception EnterpriseDT.Net.Ftp.FTPException
		 * 	if an error occurred
		 * 	while trying to connect
		 * @exception System.IO.IOException
		 * 	if a read time
		 * out occured when trying to connect
		 */
        public FTPFile[] DirDetails(string directory, bool includeSubdirectories)
        {
            // Only the recursive listing goes through the bulk helper. A flat listing uses the
            // base client's DirDetails.
            if (includeSubdirectories)
            {
                return multiHandler.DirDetails(directory);
            }
            return base.DirDetails(directory);
        }

        /// <summary>
        /// Deletes the remote <b>files</b> that <strong>match</strong>
        /// a given wildcard in the <strong>current working remote directory</strong>.
        /// </summary>
        public void MultipleDelete(string wildcard)
        {
            multiHandler.DeleteFilesCurrentDir(wildcard);
        }

        /// <summary>
        /// Deletes the remote <b>files</b> have names which match 
        /// a given FileFilter in the <strong>current working remote directory</strong>.
        /// </summary>
        public void MultipleDelete(FileFilter filter)
        {
            multiHandler.DeleteFilesCurrentDir(filter);
        }

        /// <summary>
        /// Deletes remote <strong>files</strong> which match a given wildcard, 
        /// optionally recursing to sub-directories. 
        /// </summary>
        public void MultipleDelete(string remoteDir, string wildcard, bool recurse)
        {
            multiHandler.DeleteFiles(remoteDir, wildcard, recurse);
        }

        /// <summary>
        /// Deletes remote <strong>files</strong> which match a given FileFilter, 
        /// optionally recursing to sub-directories. 
        /// </summary>
        public void MultipleDelete(string remoteDir, FileFilter filter, bool recurse)
        {
            multiHandler.DeleteFiles(remoteDir, filter, recurse);
        }

        /// <summary>
        /// Deletes remote directories, and all their contents. 
        /// </summary>
        public void MultipleDeleteDirectories(string remoteDir)
        {
            multiHandler.Delete(remoteDir);
        }

        /// <summary>
        /// Puts local <strong>files</strong> which match a given wildcard 
        /// to the <strong>current working remote directory</strong>.
        /// </summary>
        public void MultiplePut(string localDir, string wildcard)
        {
            // Every bulk put and get passes on the current DetectTransferMode value. Changing the
            // property affects only later calls.
            multiHandler.PutFilesIntoCurrentDir(localDir, wildcard, detectTransferMode);
        }

        /// <summary>
        /// Puts local <strong>files</strong> which match a given FileFilter 
        /// to the <strong>current working remote directory</strong>.
        /// </summary>
        public void MultiplePut(string localDir, FileFilter filter)
        {
            multiHandler.PutFilesIntoCurrentDir(localDir, filter, detectTransferMode);
        }

        /// <summary>
        /// Puts local <strong>files</strong> which 
        /// match a given wildcard to a remote directory, optionally recursing 
        /// to sub-directories. The directory structure is maintained on the 
        /// remote server.
        /// </summary>
        public void MultiplePut(string localDir, string remoteDir, string wildcard, bool recurse)
        {
            multiHandler.Put(localDir, remoteDir, wildcard, detectTransferMode, recurse);
        }

        /// <summary>
        /// Puts local <strong>files</strong> which 
        /// match a given FileFilter to a remote directory, 
        /// optionally recursing 
        /// to sub-directories. The directory structure is maintained on the 
        /// remote server.
        /// </summary>
        public void MultiplePut(string localDir, string remoteDir, FileFilter filter, bool recurse)
        {
            multiHandler.Put(localDir, remoteDir, filter, detectTransferMode, recurse);
        }

        /// <summary>
        /// Gets remote <strong>files</strong> which 
        /// match a given wildcard in the <strong>current remote working directory</strong>.
        /// </summary>
        public void MultipleGet(string localDir, string wildcard)
        {
            multiHandler.GetFilesFromCurrentDir(localDir, wildcard, detectTransferMode);
        }

        /// <summary>
        /// Gets remote <strong>files</strong> which 
        /// match a given FileFilter in the <strong>current remote working directory</strong>.
        /// </summary>
        public void MultipleGet(string localDir, FileFilter filter)
        {
            multiHandler.GetFilesFromCurrentDir(localDir, filter, detectTransferMode);
        }

        /// <summary>
        /// Gets remote <strong>files</strong> which 
        /// match a given wildcard to a local directory, optionally recursing 
        /// to sub-directories. The directory structure is maintained on the 
        /// local machine.
        /// </summary>
        public void MultipleGet(string localDir, string remoteDir, string wildcard, bool recurse)
        {
            multiHandler.Get(localDir, remoteDir, wildcard, detectTransferMode, recurse);
        }

        /// <summary>
        /// Gets remote <strong>files</strong> which 
        /// match a given FileFilter to a local directory, optionally recursing 
        /// to sub-directories. The directory structure is maintained on the 
        /// local machine.
        /// </summary>
        public void MultipleGet(string localDir, string remoteDir, FileFilter filter, bool recurse)
        {
            multiHandler.Get(localDir, remoteDir, filter, detectTransferMode, recurse);
        }

        /// <summary>
        /// If <tt>true</tt> the client will attempt to detect the correct
        /// way to determine where the end of a directory data transfer is. This
        /// works around problems with servers which acknowledge the transfer 
        /// at the same time as transmitting the last data. You should set this  
        /// property to <tt>true</tt> unless you have a problem with transfers
        /// being truncated.
        /// <p>
        /// <strong>IMPORTANT: This property defaults to <tt>true</tt>. The 
        /// detection mechanism enabled by this property does create some overhead
        /// at the beginning of data transfers, however, and in environments where 
        /// high performance is critical it may be beneficial to set it to
        /// <tt>false</tt>.
        /// </summary>
        public bool DetectTransferMode
        {
            get
            {
                return detectTransferMode;
            }
            set
            {
                detectTransferMode = value;
            }
        }

        /// <summary>
        /// If true, will always attempt to connect to the data port, in extension to the protocol.
        /// Rather than enter a wait state.
        /// </summary>
        public bool ForceConnectModeExtensions
        {
            get
            {
                return fForceConnectModeExtensions;
            }
            set
            {
				fForceConnectModeExtensions = value;
				// Before connecting there is no control connection; the value is kept in the field
				// and Connect copies it across. The cast assumes the control connection was made
				// by Connect in this class.
				if (control != null)
				{
					((FtpConnections.FtpControlConnection)control).ForceConnectModeExtensions = value;
				}
            }
        }
        #endregion

		#region Proxy members

		/// <summary>
		/// SOCKS context for passing through a firewall.
		/// </summary>
		[Obsolete("Use ProxySettings")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public SocksContext SocksContext
		{
			get
			{
				return socks;
			}
			set
			{
				// The SOCKS context is read only when Connect builds the control connection, so it
				// cannot be changed while connected.
				CheckConnectionProperties(false);
				socks = value;
			}
		}

		/// <summary>
		/// Settings for proxy support.
		/// </summary>
		public ProxySettings ProxySettings
		{
			get{ return proxySettings; }
			set
			{
				// Proxy settings are also read only at connect time, so replacing them requires
				// being disconnected.
				CheckConnectionProperties(false);
				proxySettings = value;
			}
		}

		#endregion
    }
}
