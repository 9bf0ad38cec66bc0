/*
 * Drives an FTP session over one control connection. Settings are held in fields until Connect;
 * Initialise then copies them to the control connection and reads the greeting, and setters called
 * after that push changes straight through. Commands go through InvokeFTPCommand and
 * ValidateReply, which records the last accepted reply. Every transfer follows one order: TYPE if
 * the server's type differs, InitDataTransfer to open the data socket and send REST and the
 * command, Copy to move the bytes with line-end conversion, throttling, progress events and
 * keep-alive NOOPs, and EndDataTransfer to close the socket and read the final reply past any NOOP
 * replies. Listings reuse this path and are parsed by a factory chosen from SYST.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;
using FtpConnections;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>
    /// An FTP client (RFC 959, with SIZE/MDTM/REST of RFC 3659 and EPSV/EPRT of RFC 2428):
    /// connects, logs in and runs the commands over one control connection.
    /// </summary>
    public class FTPClient : IFileTransferClient
    {
        private Logger log = Logger.GetLogger("FTPClient");

        /// <summary>Default control port.</summary>
        public const int CONTROL_PORT = 21;

        protected string remoteHost;
        /// <summary>
        /// -1 means no port was set, and ControlPort then reports the default of 21.
        /// </summary>
        protected int controlPort = -1;
        /// <summary>
        /// In milliseconds; 120000 is two minutes.
        /// </summary>
        protected int defaultTimeout = 120000;
        protected internal ILogTag logTag;
        /// <summary>
        /// Null whenever no session is open; IsConnected tests only this field and never probes the
        /// socket.
        /// </summary>
        protected internal FtpControlConnection control;
        protected FTPReply lastValidReply;
        protected BandwidthThrottler throttler;

        /// <summary>
        /// The data socket of the transfer in progress; CloseDataSocket sets it back to null
        /// between transfers.
        /// </summary>
        private FTPDataSocket data;
        private FTPConnectMode connectMode = FTPConnectMode.PASV;
        private FTPTransferType transferType = FTPTransferType.BINARY;
        /// <summary>
        /// The TYPE last accepted by the server, null until one is sent in the session; it is
        /// compared with transferType so that TYPE goes out only when the two differ.
        /// </summary>
        private FTPTransferType? serverTransferType;
        private Encoding controlEncoding;
        private Encoding dataEncoding;
        /// <summary>
        /// Copy allocates its buffer at this size and reads at most this many bytes per pass.
        /// </summary>
        private int transferBufferSize = 32700;
        /// <summary>
        /// The minimum number of bytes between two BytesTransferred events.
        /// </summary>
        private long transferNotifyInterval = 4096;
        private bool transferNotifyListings;
        private bool closeStreamsAfterTransfer = true;
        private bool deleteOnFailure = true;
        private int serverWakeupInterval;
        private int tcpBufferSize = -1;
        private bool showHiddenFiles;
        private bool strictReturnCodes = true;
        private bool autoPassiveIPSubstitution = true;
        private string activeIPAddress;
        private PortRange activePortRange = new PortRange();
        private bool synchronizePassiveConnections;
        private TimeSpan timeDifference = TimeSpan.Zero;
        private FTPFileFactory fileFactory;
        private FTPFileFactory systemFileFactory;
        private CultureInfo parsingCulture = CultureInfo.InvariantCulture;
        private bool resume;
        private long resumeMarker;
        /// <summary>
        /// Volatile because CancelTransfer may be called on another thread while Copy is looping.
        /// </summary>
        private volatile bool cancelTransfer;
        /// <summary>
        /// Counts the NOOPs written during a transfer whose replies have not yet been read.
        /// </summary>
        private int pendingNoops;
        private long lastBytesTransferred;
        private string lastFileTransferred;
        private string[] welcomeMessage;

        public FTPClient()
        {
        }

        #region Events

        /// <summary>A command was sent.</summary>
        public event FTPMessageHandler CommandSent;

        /// <summary>A reply was received.</summary>
        public event FTPMessageHandler ReplyReceived;

        public event TransferHandler TransferStartedEx;

        public event TransferHandler TransferCompleteEx;

        public event BytesTransferredHandler BytesTransferred;

        #endregion

        #region Properties

        public virtual string RemoteHost
        {
            get { return remoteHost; }
            // The host can only be changed while disconnected; CheckConnectionProperties(false)
            // throws otherwise.
            set { CheckConnectionProperties(false); remoteHost = value; }
        }

        public int ControlPort
        {
            get { return controlPort < 0 ? CONTROL_PORT : controlPort; }
            set { CheckConnectionProperties(false); controlPort = value; }
        }

        /// <summary>Socket timeout in milliseconds (0 means none).</summary>
        public int Timeout
        {
            get { return defaultTimeout; }
            set
            {
                defaultTimeout = value;
                if (control != null)
                    control.Timeout = value;
            }
        }

        public FTPConnectMode ConnectMode { get { return connectMode; } set { connectMode = value; } }

        public FTPTransferType TransferType
        {
            get { return transferType; }
            set
            {
                transferType = value;
                // While connected the new type is sent at once; while disconnected it goes out
                // before the next command that needs it.
                if (IsConnected)
                    SendTransferType();
            }
        }

        /// <summary>Encoding of commands and replies (null: UTF-8).</summary>
        public Encoding ControlEncoding
        {
            get { return controlEncoding; }
            set { CheckConnectionProperties(false); controlEncoding = value; }
        }

        /// <summary>Encoding of ASCII-mode data (null: ASCII).</summary>
        public Encoding DataEncoding { get { return dataEncoding; } set { dataEncoding = value; } }

        public int TransferBufferSize
        {
            get { return transferBufferSize; }
            set
            {
                // Rejected because Copy sizes its read buffer with this value.
                if (value <= 0)
                    throw new ArgumentException("TransferBufferSize must be greater than 0.");
                transferBufferSize = value;
            }
        }

        public long TransferNotifyInterval { get { return transferNotifyInterval; } set { transferNotifyInterval = value; } }

        public bool TransferNotifyListings { get { return transferNotifyListings; } set { transferNotifyListings = value; } }

        public bool CloseStreamsAfterTransfer { get { return closeStreamsAfterTransfer; } set { closeStreamsAfterTransfer = value; } }

        public bool DeleteOnFailure { get { return deleteOnFailure; } set { deleteOnFailure = value; } }

        /// <summary>Seconds between NOOPs sent during long transfers (0: none).</summary>
        public int ServerWakeupInterval { get { return serverWakeupInterval; } set { serverWakeupInterval = value; } }

        /// <summary>Size of the TCP buffers of the control and data sockets (-1: the system's).</summary>
        public int TCPBufferSize
        {
            get { return tcpBufferSize; }
            set
            {
                tcpBufferSize = value;
                if (control != null)
                    control.TCPBufferSize = value;
            }
        }

        /// <summary>List hidden files (LIST -a).</summary>
        public bool ShowHiddenFiles { get { return showHiddenFiles; } set { showHiddenFiles = value; } }

        public bool StrictReturnCodes
        {
            get { return strictReturnCodes; }
            set
            {
                strictReturnCodes = value;
                if (control != null)
                    control.StrictReturnCodes = value;
            }
        }

        public bool AutoPassiveIPSubstitution
        {
            get { return autoPassiveIPSubstitution; }
            set
            {
                autoPassiveIPSubstitution = value;
                if (control != null)
                    control.AutoPassiveIPSubstitution = value;
            }
        }

        /// <summary>Address sent in PORT commands (null: the local address).</summary>
        public string ActiveIPAddress
        {
            get { return activeIPAddress; }
            set
            {
                activeIPAddress = value;
                if (control != null)
                    control.ActiveIPAddress = value;
            }
        }

        public PortRange ActivePortRange
        {
            get { return activePortRange; }
            set
            {
                // Null is replaced by a default range, so the field is never null.
                activePortRange = value ?? new PortRange();
                if (control != null)
                    control.ActivePortRange = activePortRange;
            }
        }

        public bool SynchronizePassiveConnections { get { return synchronizePassiveConnections; } set { synchronizePassiveConnections = value; } }

        /// <summary>Server time minus local time; applied to ModTime and listings.</summary>
        public TimeSpan TimeDifference { get { return timeDifference; } set { timeDifference = value; } }

        /// <summary>Whether the listing times give seconds.</summary>
        public bool TimeIncludesSeconds
        {
            get
            {
                // A factory set by the user wins over the one chosen from SYST; before any
                // detailed listing both can be null, and the answer is then false.
                FTPFileFactory f = fileFactory ?? systemFileFactory;
                return f != null && f.TimeIncludesSeconds;
            }
        }

        /// <summary>The listing parser set by the user (null: chosen from the server's system type).</summary>
        public FTPFileFactory FTPFileFactory { get { return fileFactory; } set { fileFactory = value; } }

        public CultureInfo ParsingCulture
        {
            get { return parsingCulture; }
            set
            {
                // Null falls back to the invariant culture, and the value is pushed into both
                // factories so that any parser already chosen follows it.
                parsingCulture = value ?? CultureInfo.InvariantCulture;
                if (fileFactory != null)
                    fileFactory.ParsingCulture = parsingCulture;
                if (systemFileFactory != null)
                    systemFileFactory.ParsingCulture = parsingCulture;
            }
        }

        public bool IsConnected { get { return control != null; } }

        public FTPReply LastValidReply { get { return lastValidReply; } }

        public long LastBytesTransferred { get { return lastBytesTransferred; } }

        public string LastFileTransferred { get { return lastFileTransferred; } }

        public bool IsResuming { get { return resume; } }

        public string[] WelcomeMessage { get { return welcomeMessage; } }

        /// <summary>The data socket of the transfer in progress.</summary>
        internal FTPDataSocket DataStreamFactory { get { return data; } }

        #endregion

        #region Connection

        /// <summary>Throws if <paramref name="shouldBeConnected"/> doesn't match the state.</summary>
        protected void CheckConnectionProperties(bool shouldBeConnected)
        {
            if (shouldBeConnected && !IsConnected)
                throw new FTPException("The FTP client has not yet connected to the server.  The requested action cannot be performed until after a connection has been established.");
            if (!shouldBeConnected && IsConnected)
                throw new FTPException("The FTP client has already been connected to the server.  The requested action must be performed before a connection is established.");
        }

        /// <summary>Connects to the server and reads its greeting.</summary>
        public virtual void Connect()
        {
            CheckConnectionProperties(false);
            // A host is required; the port falls back to 21 if none was set.
            if (remoteHost == null)
                throw new FTPException("RemoteHost not set.");
            // The control connection is created from the settings fixed at connect time;
            // Initialise then copies over the ones that can change later.
            control = new FtpControlConnection(null, null, remoteHost, ControlPort, defaultTimeout, controlEncoding, logTag);
            Initialise();
        }

        /// <summary>Hooks up the control connection and reads the greeting.</summary>
        protected void Initialise()
        {
            control.CommandSent = new FTPMessageHandler(OnCommandSent);
            control.ReplyReceived = new FTPMessageHandler(OnReplyReceived);
            control.StrictReturnCodes = strictReturnCodes;
            control.AutoPassiveIPSubstitution = autoPassiveIPSubstitution;
            control.ActiveIPAddress = activeIPAddress;
            control.ActivePortRange = activePortRange;
            control.timeout = defaultTimeout;
            control.TCPBufferSize = tcpBufferSize;
            // These are reset for every connection because a new server has not yet received a
            // TYPE and may run another system, so the listing parser is chosen again.
            serverTransferType = null;
            systemFileFactory = null;
            try
            {
                FTPReply reply = control.ReadReply();
                lastValidReply = control.ValidateReply(reply, "220");
                // A multi-line greeting keeps all of its lines; a single-line one keeps only its
                // reply text.
                welcomeMessage = reply.ReplyData ?? new string[] { reply.ReplyText };
            }
            catch
            {
                // On a missing or unexpected greeting the socket is closed and control set to null
                // before rethrowing, so the client is disconnected again and Connect can be
                // retried.
                QuitImmediately();
                throw;
            }
        }

        private void OnCommandSent(object sender, FTPMessageEventArgs e)
        {
            if (CommandSent != null)
                CommandSent(this, e);
        }

        private void OnReplyReceived(object sender, FTPMessageEventArgs e)
        {
            if (ReplyReceived != null)
                ReplyReceived(this, e);
        }

        /// <summary>Sends USER and PASS.</summary>
        public void Login(string user, string password)
        {
            // A 230 reply to USER means the login is already complete, so PASS is sent only after
            // 331.
            if (User(user).ReplyCode == "331")
                Password(password);
        }

        /// <summary>Sends USER; the reply is 230 (logged in) or 331 (password needed).</summary>
        public FTPReply User(string user)
        {
            CheckConnectionProperties(true);
            lastValidReply = control.ValidateReply(control.SendCommand("USER " + user), "230", "331");
            return lastValidReply;
        }

        /// <summary>Sends PASS.</summary>
        public FTPReply Password(string password)
        {
            CheckConnectionProperties(true);
            // 332 means the server also wants an account, which the caller supplies through
            // Account.
            lastValidReply = control.ValidateReply(control.SendCommand("PASS " + password), "230", "202", "332");
            return lastValidReply;
        }

        /// <summary>Sends ACCT.</summary>
        public void Account(string accountInfo)
        {
            CheckConnectionProperties(true);
            lastValidReply = control.ValidateReply(control.SendCommand("ACCT " + accountInfo), "230", "202");
        }

        /// <summary>Sends QUIT and closes the connection.</summary>
        public virtual void Quit()
        {
            CheckConnectionProperties(true);
            try
            {
                // The finally block closes the connection even when QUIT fails or draws an
                // unexpected reply.
                FTPReply reply = control.SendCommand("QUIT");
                lastValidReply = control.ValidateReply(reply, "221", "226");
            }
            finally
            {
                CloseControl();
            }
        }

        /// <summary>Closes the connection without QUIT.</summary>
        public void QuitImmediately()
        {
            CloseControl();
        }

        private void CloseControl()
        {
            // The data socket is closed before the control connection, and control is then set to
            // null, so IsConnected turns false.
            CloseDataSocket();
            if (control != null)
            {
                control.Logout();
                control = null;
            }
        }

        /// <summary>
        /// Sends NOOP; false if the connection is broken. A client that another thread is using
        /// (it holds the lock on this object) is busy, not broken, and is left alone.
        /// </summary>
        public bool TestConnection()
        {
            if (!IsConnected)
                return false;
            if (!System.Threading.Monitor.TryEnter(this))
                return true;
            try
            {
                // 200 and 250 count as alive; any exception, including a timeout or an unexpected
                // code, is logged and gives false.
                control.ValidateReply(control.SendCommand("NOOP"), "200", "250");
                return true;
            }
            catch (Exception e)
            {
                log.Warn("Connection test failed: " + e.Message);
                return false;
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }

        #endregion

        #region Commands

        /// <summary>Sends a command and returns the reply without checking it.</summary>
        public FTPReply InvokeFTPCommand(string command)
        {
            CheckConnectionProperties(true);
            // The reply is returned unchecked and LastValidReply is left as it was.
            return control.SendCommand(command);
        }

        /// <summary>Throws an FTPException unless the reply has one of the codes.</summary>
        public FTPReply ValidateReply(FTPReply reply, params string[] expectedReplyCodes)
        {
            lastValidReply = control.ValidateReply(reply, expectedReplyCodes);
            return lastValidReply;
        }

        /// <summary>Sends SITE; true if the server accepted it (200), false if it doesn't support it (202).</summary>
        public bool Site(string command)
        {
            FTPReply reply = InvokeFTPCommand("SITE " + command);
            ValidateReply(reply, "200", "202", "250", "502");
            // 202 and 502 both give false; any code outside the four listed throws in
            // ValidateReply.
            return reply.ReplyCode == "200" || reply.ReplyCode == "250";
        }

        /// <summary>Sends FEAT; the features the server lists.</summary>
        public string[] Features()
        {
            FTPReply reply = ValidateReply(InvokeFTPCommand("FEAT"), "211", "500", "502");
            // 500 and 502 mean the server does not know FEAT, so the result is an empty array.
            if (reply.ReplyCode != "211" || reply.ReplyData == null)
                return new string[0];
            ArrayList features = new ArrayList();
            // The first and last entries of the reply data are the opening and closing status
            // lines, so only the entries between them count. Each is trimmed and blanks are
            // dropped: "211-Features:", " SIZE", " MDTM", "211 End" gives "SIZE" and "MDTM".
            for (int i = 1; i < reply.ReplyData.Length - 1; i++)
            {
                string f = reply.ReplyData[i].Trim();
                if (f.Length > 0)
                    features.Add(f);
            }
            return (string[])features.ToArray(typeof(string));
        }

        /// <summary>Sends SYST; the system type.</summary>
        public string GetSystem()
        {
            return ValidateReply(InvokeFTPCommand("SYST"), "200", "213", "215", "250").ReplyText;
        }

        /// <summary>Sends HELP.</summary>
        public string Help(string command)
        {
            FTPReply reply = ValidateReply(InvokeFTPCommand(string.IsNullOrEmpty(command) ? "HELP" : "HELP " + command), "211", "214");
            // Multi-line help text is joined with CRLF; a one-line reply gives its text alone.
            return reply.ReplyData == null ? reply.ReplyText : string.Join("\r\n", reply.ReplyData);
        }

        /// <summary>The "h1,h2,h3,h4,p1,p2" of a PASV reply, for a PORT command; null if malformed.</summary>
        public string ParseForActiveCoordinates(string pasvReplyText)
        {
            int[] parts = FtpControlConnection.ParsePasvReply(pasvReplyText);
            if (parts == null)
                return null;
            // A reply text holding "(10,0,0,1,4,1)" gives "10,0,0,1,4,1", the same form a PORT
            // command takes.
            return string.Join(",", Array.ConvertAll(parts, p => p.ToString()));
        }

        /// <summary>Reads the reply that ends a transfer (226 or 250).</summary>
        public void ValidateTransfer()
        {
            CheckConnectionProperties(true);
            // Reads a reply without sending a command, for a caller that started a transfer with a
            // raw command and must collect its final reply.
            lastValidReply = control.ValidateReply(control.ReadReply(), "225", "226", "250");
        }

        public string Pwd()
        {
            FTPReply reply = ValidateReply(InvokeFTPCommand("PWD"), "257");
            string text = reply.ReplyText;
            // The path lies between the first and last double quotes, and doubled quotes inside it
            // become single ones: "/a ""b""" gives /a "b". Without a pair of quotes, the whole
            // reply text is returned.
            int start = text.IndexOf('"');
            int end = text.LastIndexOf('"');
            if (start >= 0 && end > start)
                return text.Substring(start + 1, end - start - 1).Replace("\"\"", "\"");
            return text;
        }

        public void ChDir(string dir)
        {
            ValidateReply(InvokeFTPCommand("CWD " + dir), "200", "250");
        }

        public void CdUp()
        {
            ValidateReply(InvokeFTPCommand("CDUP"), "200", "250");
        }

        public void MkDir(string dir)
        {
            ValidateReply(InvokeFTPCommand("MKD " + dir), "200", "250", "257");
        }

        public void RmDir(string dir)
        {
            ValidateReply(InvokeFTPCommand("RMD " + dir), "200", "250", "257");
        }

        public void Delete(string remoteFile)
        {
            ValidateReply(InvokeFTPCommand("DELE " + remoteFile), "200", "250");
        }

        public void Rename(string from, string to)
        {
            // RNFR must be answered with 350 before RNTO is sent; a failing RNFR throws, and RNTO
            // never goes out.
            ValidateReply(InvokeFTPCommand("RNFR " + from), "350");
            ValidateReply(InvokeFTPCommand("RNTO " + to), "250");
        }

        /// <summary>SIZE of a remote file (in the current transfer type).</summary>
        public long Size(string remoteFile)
        {
            CheckConnectionProperties(true);
            // Sizes depend on the transfer type, so TYPE is sent first if the server's type
            // differs.
            SendTransferTypeIfNeeded();
            FTPReply reply = ValidateReply(InvokeFTPCommand("SIZE " + remoteFile), "213");
            string text = reply.ReplyText.Trim();
            int space = text.IndexOf(' ');
            // Only the first token is parsed, so "1024" and "1024 extra" both give 1024; a
            // non-numeric token throws FormatException.
            return long.Parse(space > 0 ? text.Substring(0, space) : text);
        }

        /// <summary>MDTM of a remote file, shifted by TimeDifference.</summary>
        public DateTime ModTime(string remoteFile)
        {
            FTPReply reply = ValidateReply(InvokeFTPCommand("MDTM " + remoteFile), "213");
            string text = reply.ReplyText.Trim();
            // The MDTM stamp is read as UTC; anything after the 14 digits, such as fractional
            // seconds, is cut off. The time is converted to local time and then shifted back by
            // the server-minus-local difference.
            DateTime utc = DateTime.ParseExact(text.Length > 14 ? text.Substring(0, 14) : text, "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return utc.ToLocalTime() - timeDifference;
        }

        /// <summary>Sets a remote file's modification time (MFMT).</summary>
        public void SetModTime(string remoteFile, DateTime modTime)
        {
            // The inverse of ModTime: the difference is added back, the time is converted to UTC,
            // and it is written as the same 14-digit stamp.
            string stamp = (modTime + timeDifference).ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            ValidateReply(InvokeFTPCommand("MFMT " + stamp + " " + remoteFile), "213", "250");
        }

        /// <summary>Whether a remote file exists (SIZE, else a listing).</summary>
        public bool Exists(string remoteFile)
        {
            CheckConnectionProperties(true);
            SendTransferTypeIfNeeded();
            FTPReply reply = InvokeFTPCommand("SIZE " + remoteFile);
            // 213 means the file exists and 550 means it does not; any other code, such as an
            // unsupported SIZE, falls back to a name listing.
            if (reply.ReplyCode == "213")
                return true;
            if (reply.ReplyCode == "550")
                return false;
            string name = PathUtil.GetFileName(remoteFile);
            try
            {
                // A listed name matches if it equals the whole path or has the same file name; a
                // listing that fails with an FTPException counts as not found.
                foreach (string f in Dir(remoteFile))
                    if (f == remoteFile || PathUtil.GetFileName(f) == name)
                        return true;
            }
            catch (FTPException)
            {
            }
            return false;
        }

        #endregion

        #region Transfers

        private void SendTransferType()
        {
            // Only ASCII maps to TYPE A; every other transfer type is sent as TYPE I.
            FTPReply reply = InvokeFTPCommand(transferType == FTPTransferType.ASCII ? "TYPE A" : "TYPE I");
            ValidateReply(reply, "200", "250");
            // Recorded only once the server has accepted the type, so a rejected TYPE is sent
            // again next time.
            serverTransferType = transferType;
        }

        private void SendTransferTypeIfNeeded()
        {
            if (serverTransferType != transferType)
                SendTransferType();
        }

        /// <summary>Makes the next transfer resume where the last one stopped.</summary>
        public void Resume()
        {
            if (transferType == FTPTransferType.ASCII)
                throw new FTPException("Resume only supported for BINARY transfers");
            // The flag lasts for one transfer: Put and Get clear it when they finish, whether they
            // succeed or fail.
            resume = true;
        }

        /// <summary>Makes the next download start at <paramref name="offset"/>.</summary>
        public void ResumeDownload(long offset)
        {
            if (offset < 0)
                throw new FTPException("Offset must be >= 0");
            Resume();
            // An explicit download offset; if it is left at 0, Get(localPath) resumes from the
            // length of the local file instead.
            resumeMarker = offset;
        }

        public void CancelResume()
        {
            resume = false;
            resumeMarker = 0;
        }

        /// <summary>Stops the transfer in progress; it throws FTPTransferCancelledException.</summary>
        public virtual void CancelTransfer()
        {
            // Only sets a flag, which Copy checks once per buffer. InitDataTransfer clears the
            // flag, so a cancel made before a transfer starts has no effect on it.
            cancelTransfer = true;
        }

        /// <summary>The stream to write upload data to.</summary>
        protected virtual Stream GetOutputStream()
        {
            // Overridable so that a subclass can wrap the data stream; Put and Get close the
            // returned stream themselves only when it differs from the raw data stream.
            return data.GetDataStream();
        }

        /// <summary>The stream to read download data from.</summary>
        protected virtual Stream GetInputStream()
        {
            return data.GetDataStream();
        }

        private void CloseDataSocket()
        {
            if (data != null)
            {
                try
                {
                    // Close errors are only logged so that cleanup goes on, and data is nulled
                    // either way.
                    data.Close();
                }
                catch (Exception e)
                {
                    log.Debug("Closing data socket: " + e.Message);
                }
                data = null;
            }
        }

        /// <summary>Opens the data connection and sends the transfer command.</summary>
        private void InitDataTransfer(string command, long restartAt)
        {
            CheckConnectionProperties(true);
            // Both counters are reset at the start of every transfer, so state from a previous one
            // does not carry over.
            cancelTransfer = false;
            pendingNoops = 0;
            // The data socket is made in the current connect mode before REST and the transfer
            // command are sent.
            data = control.CreateDataSocket(connectMode);
            try
            {
                // REST is sent only for a positive offset and must be answered with 350 before the
                // transfer command goes out.
                if (restartAt > 0)
                    ValidateReply(control.SendCommand("REST " + restartAt), "350");
                // These are the preliminary replies that open a transfer; the final reply is read
                // later, in EndDataTransfer.
                ValidateReply(control.SendCommand(command), "125", "150", "151", "350");
            }
            catch
            {
                // On a rejection the socket is closed before rethrowing; Put and Get then skip
                // EndDataTransfer, since their started flag is still false.
                CloseDataSocket();
                throw;
            }
        }

        /// <summary>Copies a stream onto the data connection or back; returns the bytes copied.</summary>
        private long Copy(Stream input, Stream output, string remoteFile, long offset, bool toServer, bool notify)
        {
            byte[] buf = new byte[transferBufferSize];
            long count = 0;
            long lastNotify = 0;
            bool lastCR = false;
            bool ascii = transferType == FTPTransferType.ASCII;
            DateTime lastWakeup = DateTime.Now;
            if (throttler != null)
                throttler.Reset();
            int n;
            while ((n = input.Read(buf, 0, buf.Length)) > 0)
            {
                // The check falls between the read and the write, so the bytes just read are not
                // written; the exception carries the byte count so far.
                if (cancelTransfer)
                    throw new FTPTransferCancelledException("Transfer cancelled.", count);
                if (ascii)
                {
                    byte[] converted = toServer ? ToNetworkLineEnds(buf, n, ref lastCR) : ToLocalLineEnds(buf, n);
                    output.Write(converted, 0, converted.Length);
                }
                else
                    output.Write(buf, 0, n);
                // The count is of bytes read from the input, before any line-end conversion, so in
                // ASCII mode it can differ from the bytes written.
                count += n;
                lastBytesTransferred = count;
                if (throttler != null)
                    throttler.ThrottleTransfer(count);
                // Events are at least TransferNotifyInterval bytes apart; with 32700-byte reads
                // and an interval of 4096, that is one event per read. After the loop, one last
                // event reports the total if the final bytes were not yet reported.
                if (notify && BytesTransferred != null && count - lastNotify >= transferNotifyInterval)
                {
                    BytesTransferred(this, new BytesTransferredEventArgs(remoteFile, count, offset));
                    lastNotify = count;
                }
                if (serverWakeupInterval > 0 && (DateTime.Now - lastWakeup).TotalSeconds >= serverWakeupInterval)
                {
                    // The NOOP is written without waiting for its reply, which would block the
                    // copy; pendingNoops records that a reply is still to be read after the
                    // transfer.
                    control.WriteCommand("NOOP");
                    pendingNoops++;
                    lastWakeup = DateTime.Now;
                }
            }
            output.Flush();
            if (notify && BytesTransferred != null && count != lastNotify)
                BytesTransferred(this, new BytesTransferredEventArgs(remoteFile, count, offset));
            return count;
        }

        private static byte[] ToNetworkLineEnds(byte[] buf, int n, ref bool lastCR)
        {
            // The capacity leaves an eighth extra for the CRs that may be inserted.
            MemoryStream ms = new MemoryStream(n + n / 8);
            for (int i = 0; i < n; i++)
            {
                // A CR is inserted before each LF that does not follow a CR: "a\nb" becomes
                // "a\r\nb", and "a\r\nb" stays as it is. lastCR carries over between buffers, so a
                // CR at the end of one buffer and an LF at the start of the next get no extra CR.
                if (buf[i] == '\n' && !lastCR)
                    ms.WriteByte((byte)'\r');
                ms.WriteByte(buf[i]);
                lastCR = buf[i] == '\r';
            }
            return ms.ToArray();
        }

        private static byte[] ToLocalLineEnds(byte[] buf, int n)
        {
            // On platforms whose newline is CRLF the bytes are copied unchanged; elsewhere every
            // CR is dropped, not only those that come before an LF.
            if (Environment.NewLine == "\r\n")
            {
                byte[] copy = new byte[n];
                Array.Copy(buf, copy, n);
                return copy;
            }
            MemoryStream ms = new MemoryStream(n);
            for (int i = 0; i < n; i++)
                if (buf[i] != '\r')
                    ms.WriteByte(buf[i]);
            return ms.ToArray();
        }

        /// <summary>Finishes a transfer: closes the data connection and reads the server's closing reply.</summary>
        private void EndDataTransfer(bool failed)
        {
            // The data socket is closed before the reply is read; for an upload, the close is how
            // the server learns that the data has ended.
            CloseDataSocket();
            try
            {
                EndDataTransferReply(failed);
            }
            finally
            {
                // the replies to NOOPs sent during the transfer come before or after its own
                while (pendingNoops > 0 && control != null)
                {
                    pendingNoops--;
                    try
                    {
                        // Each outstanding NOOP reply is read and discarded; read errors are only
                        // logged, so they cannot hide the outcome of the transfer.
                        control.ReadReply();
                    }
                    catch (Exception e)
                    {
                        log.Debug("Reading NOOP reply: " + e.Message);
                    }
                }
            }
        }

        private void EndDataTransferReply(bool failed)
        {
            if (failed)
            {
                // the server answers an interrupted transfer with 426 (or 226 if it had finished)
                try
                {
                    // The reply after a failure is read but not validated, and errors are only
                    // logged, so the exception that failed the transfer is the one that surfaces.
                    if (control != null)
                        control.ReadReply();
                }
                catch (Exception e)
                {
                    log.Debug("Reading reply after failed transfer: " + e.Message);
                }
            }
            else
            {
                FTPReply reply = control.ReadReply();
                // NOOP replies (200) that arrive ahead of the transfer's own reply are skipped,
                // each one reducing the count, so the drain in EndDataTransfer reads only the
                // rest.
                while (pendingNoops > 0 && reply.ReplyCode == "200")
                {
                    pendingNoops--;
                    reply = control.ReadReply();
                }
                lastValidReply = control.ValidateReply(reply, "225", "226", "250");
            }
        }

        /// <summary>Uploads a stream; returns the bytes sent.</summary>
        public virtual long Put(Stream srcStream, string remoteFile, bool append)
        {
            CheckConnectionProperties(true);
            SendTransferTypeIfNeeded();
            long offset = 0;
            // When resuming, the remote size becomes the offset and the source is moved to it, so
            // the source stream must support seeking: with 4096 of 10000 bytes already on the
            // server, REST 4096 is sent and the remaining 5904 follow. If SIZE fails, the upload
            // starts again from 0. Appending ignores resume.
            if (resume && !append)
            {
                try
                {
                    offset = Size(remoteFile);
                }
                catch (FTPException)
                {
                    offset = 0;
                }
                srcStream.Seek(offset, SeekOrigin.Begin);
            }
            lastFileTransferred = remoteFile;
            lastBytesTransferred = 0;
            if (TransferStartedEx != null)
                TransferStartedEx(this, new TransferEventArgs(srcStream, remoteFile, TransferDirection.UPLOAD, transferType));
            bool failed = true;
            bool started = false;
            long count;
            try
            {
                // An offset of 0 sends no REST.
                InitDataTransfer((append ? "APPE " : "STOR ") + remoteFile, offset);
                started = true;
                Stream output = GetOutputStream();
                count = Copy(srcStream, output, remoteFile, offset, true, true);
                // The raw data stream is closed by CloseDataSocket; only a wrapper returned by an
                // override is closed here.
                if (output != data.GetDataStream())
                    output.Close();
                failed = false;
            }
            finally
            {
                // Resume state is cleared whether the upload succeeds or fails, so it applies to
                // one transfer only.
                resume = false;
                resumeMarker = 0;
                if (closeStreamsAfterTransfer)
                    srcStream.Close();
                // The final reply is read only if the transfer command was accepted and the
                // session is still open; an earlier failure has already closed the data socket in
                // InitDataTransfer.
                if (started && control != null)
                    EndDataTransfer(failed);
            }
            // Reached only on success; an exception skips the completion event.
            if (TransferCompleteEx != null)
                TransferCompleteEx(this, new TransferEventArgs(srcStream, remoteFile, TransferDirection.UPLOAD, transferType));
            return count;
        }

        public long Put(Stream srcStream, string remoteFile)
        {
            return Put(srcStream, remoteFile, false);
        }

        public virtual void Put(string localPath, string remoteFile, bool append)
        {
            using (FileStream fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The file stream belongs to this method, so closing is forced on for the upload
                // and the caller's setting is restored afterwards.
                bool close = closeStreamsAfterTransfer;
                closeStreamsAfterTransfer = true;
                try
                {
                    Put(fs, remoteFile, append);
                }
                finally
                {
                    closeStreamsAfterTransfer = close;
                }
            }
        }

        public void Put(string localPath, string remoteFile)
        {
            Put(localPath, remoteFile, false);
        }

        public virtual void Put(byte[] bytes, string remoteFile, bool append)
        {
            // The memory stream is made here, so closing is forced on in the same way and the
            // caller's setting is restored afterwards.
            bool close = closeStreamsAfterTransfer;
            closeStreamsAfterTransfer = true;
            try
            {
                Put(new MemoryStream(bytes), remoteFile, append);
            }
            finally
            {
                closeStreamsAfterTransfer = close;
            }
        }

        public void Put(byte[] bytes, string remoteFile)
        {
            Put(bytes, remoteFile, false);
        }

        /// <summary>Downloads a file into a stream, starting at the resume offset if set.</summary>
        public virtual void Get(Stream destStream, string remoteFile)
        {
            CheckConnectionProperties(true);
            SendTransferTypeIfNeeded();
            // The offset is the marker set by ResumeDownload or by Get(localPath), and 0 without
            // resume.
            long offset = resume ? resumeMarker : 0;
            lastFileTransferred = remoteFile;
            lastBytesTransferred = 0;
            if (TransferStartedEx != null)
                TransferStartedEx(this, new TransferEventArgs(destStream, remoteFile, TransferDirection.DOWNLOAD, transferType));
            bool failed = true;
            bool started = false;
            try
            {
                InitDataTransfer("RETR " + remoteFile, offset);
                started = true;
                Stream input = GetInputStream();
                Copy(input, destStream, remoteFile, offset, false, true);
                if (input != data.GetDataStream())
                    input.Close();
                failed = false;
            }
            finally
            {
                resume = false;
                resumeMarker = 0;
                if (closeStreamsAfterTransfer)
                    destStream.Close();
                if (started && control != null)
                    EndDataTransfer(failed);
            }
            if (TransferCompleteEx != null)
                TransferCompleteEx(this, new TransferEventArgs(destStream, remoteFile, TransferDirection.DOWNLOAD, transferType));
        }

        /// <summary>Downloads a file to a local path; a resumed download continues the local file.</summary>
        public virtual void Get(string localPath, string remoteFile)
        {
            // A directory as the target gets the remote file name appended: directory "downloads"
            // and remote "/pub/a.txt" give "downloads/a.txt".
            if (Directory.Exists(localPath))
                localPath = Path.Combine(localPath, PathUtil.GetFileName(remoteFile));
            if (File.Exists(localPath) && (File.GetAttributes(localPath) & FileAttributes.ReadOnly) != 0)
                throw new FTPException(localPath + " is readonly - cannot write");
            // Captured before Get runs, because Get clears the resume flag.
            bool resuming = resume;
            FileStream fs;
            if (resuming)
            {
                fs = new FileStream(localPath, FileMode.OpenOrCreate, FileAccess.Write);
                // A marker of 0 means continue from the local file's length. The file is then cut
                // to the marker and positioned at its end: a local file of 5000 bytes with
                // ResumeDownload(3000) is cut to 3000, and REST 3000 is sent.
                if (resumeMarker == 0)
                    resumeMarker = fs.Length;
                fs.SetLength(resumeMarker);
                fs.Seek(resumeMarker, SeekOrigin.Begin);
            }
            else
                fs = new FileStream(localPath, FileMode.Create, FileAccess.Write);
            bool close = closeStreamsAfterTransfer;
            closeStreamsAfterTransfer = true;
            try
            {
                Get(fs, remoteFile);
            }
            catch
            {
                fs.Close();
                // The partial file is deleted only for a fresh download with DeleteOnFailure set;
                // a resumed file is kept so that it can be resumed again.
                if (deleteOnFailure && !resuming && File.Exists(localPath))
                    File.Delete(localPath);
                throw;
            }
            finally
            {
                closeStreamsAfterTransfer = close;
            }
        }

        public byte[] Get(string remoteFile)
        {
            MemoryStream ms = new MemoryStream();
            bool close = closeStreamsAfterTransfer;
            // The memory stream is left open by the transfer, and its contents are taken with
            // ToArray afterwards.
            closeStreamsAfterTransfer = false;
            try
            {
                Get(ms, remoteFile);
            }
            finally
            {
                closeStreamsAfterTransfer = close;
            }
            return ms.ToArray();
        }

        #endregion

        #region Listings

        /// <summary>Runs a listing command and returns its lines.</summary>
        private string[] ListLines(string command)
        {
            CheckConnectionProperties(true);
            // listings are text; ASCII mode converts line ends on the server
            SendTransferTypeIfNeeded();
            ArrayList lines = new ArrayList();
            try
            {
                InitDataTransfer(command, 0);
            }
            catch (FTPException e)
            {
                // 450/550: no files (some servers answer an empty directory so)
                if (e.ReplyCode == 450 || e.ReplyCode == 550 || e.ReplyCode == 226)
                    return new string[0];
                throw;
            }
            bool failed = true;
            try
            {
                MemoryStream ms = new MemoryStream();
                Stream input = GetInputStream();
                // The listing bytes are gathered in memory; progress events fire only when
                // TransferNotifyListings is set.
                Copy(input, ms, null, 0, true, transferNotifyListings);
                // The text is decoded with DataEncoding if one is set, and otherwise with the
                // control connection's encoding.
                string text = (dataEncoding ?? control.controlEncoding).GetString(ms.ToArray());
                // Lines are split on LF, trailing CRs are trimmed and blank lines dropped, so LF
                // and CRLF listings give the same lines.
                foreach (string line in text.Split('\n'))
                {
                    string l = line.TrimEnd('\r');
                    if (l.Length > 0)
                        lines.Add(l);
                }
                failed = false;
            }
            finally
            {
                // The end of the transfer is handled whenever the session is still open, with
                // failed telling EndDataTransfer whether to validate the reply.
                if (control != null)
                    EndDataTransfer(failed);
            }
            return (string[])lines.ToArray(typeof(string));
        }

        public string[] Dir()
        {
            return Dir(null, false);
        }

        public string[] Dir(string dirname)
        {
            return Dir(dirname, false);
        }

        /// <summary>NLST (names) or, if <paramref name="full"/>, LIST (full lines).</summary>
        public string[] Dir(string dirname, bool full)
        {
            // NLST gives names and LIST gives full lines; -a is added only to LIST. A null or
            // empty dirname lists the current directory.
            string command = full ? (showHiddenFiles ? "LIST -a" : "LIST") : "NLST";
            if (!string.IsNullOrEmpty(dirname))
                command += " " + dirname;
            return ListLines(command);
        }

        public FTPFile[] DirDetails()
        {
            return DirDetails(null);
        }

        /// <summary>LIST, parsed into FTPFile objects.</summary>
        public virtual FTPFile[] DirDetails(string dirname)
        {
            return DirDetails(dirname, null);
        }

        public virtual FTPFile[] DirDetails(string dirname, FTPFileCallback dirListCallback)
        {
            string[] lines = Dir(dirname, true);
            // The parser is the user's factory, then the one cached from SYST, and otherwise a new
            // one made from SYST. "UNIX" is used if SYST fails, and the choice is cached until the
            // next connect.
            FTPFileFactory factory = fileFactory ?? systemFileFactory;
            if (factory == null)
            {
                string system = "UNIX";
                try
                {
                    system = GetSystem();
                }
                catch (FTPException e)
                {
                    log.Debug("SYST failed: " + e.Message);
                }
                factory = systemFileFactory = new FTPFileFactory(system);
                factory.ParsingCulture = parsingCulture;
            }
            FTPFile[] files = factory.Parse(lines);
            string dir = string.IsNullOrEmpty(dirname) ? null : dirname;
            foreach (FTPFile f in files)
            {
                // Listing times are shifted by the server-minus-local difference, the same as in
                // ModTime.
                f.LastModified = f.LastModified - timeDifference;
                // A path is filled in only when the parser left none: the name combined with the
                // listed directory, or the bare name for the current one.
                if (f.Path == null)
                    f.Path = dir == null ? f.Name : PathUtil.Combine(dir, f.Name);
                // The callback runs once for each file, after these adjustments and before the
                // array is returned.
                if (dirListCallback != null)
                    dirListCallback(f);
            }
            return files;
        }

        #endregion
    }
}
