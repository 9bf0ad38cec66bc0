/*
 * Wraps one protocol client in a component that can be configured in a designer. Most property
 * setters write into the FTP client, while most getters read back through the active client. Most
 * operations take the client lock, check that the connection is open, and raise a cancellable
 * before-event. They then call the active client and raise the matching after-event from a finally
 * block, passing along any exception. Connect can log in and then run PostLogin, which caches the
 * server directory; later directory changes keep that cache current. All events go through
 * InvokeEventHandler, which moves them onto a live GUI control's thread when one is available.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>
    /// A file-transfer connection as a component: the settings, the operations on the active
    /// protocol client, and events (raised on the GUI thread if one is available).
    /// </summary>
    public class FTPConnection : Component, IFTPComponent, INotifyPropertyChanged
    {
        /// <summary>
        /// Per-instance logger; the debug messages for failed FEAT, QUIT and SIZE commands go here.
        /// </summary>
        private Logger log = Logger.GetLogger("FTPConnection");
        /// <summary>
        /// Shared by every instance. The constructor increments it atomically, so the first
        /// connection gets id 1, the second id 2, and so on.
        /// </summary>
        private static int instanceCount;

        /// <summary>The FTP client (the active client while Protocol is FTP).</summary>
        protected internal FTPClient ftpClient;

        /// <summary>The protocol in use.</summary>
        protected FileTransferProtocol ftpType = FileTransferProtocol.FTP;

        /// <summary>Held while a client operation runs (the FTP client object itself, see FTPClient.TestConnection).</summary>
        protected internal object clientLock;

        /// <summary>If false no events are raised.</summary>
        protected bool areEventsEnabled = true;

        /// <summary>Local working directory (null: the process's).</summary>
        protected string localDir;

        /// <summary>Server working directory, as last reported by the server.</summary>
        protected string remoteDir;

        /// <summary>
        /// Built from the instance id ("C" followed by the number) and handed to the FTP client, so
        /// the client's log lines carry the same tag as this connection's.
        /// </summary>
        protected internal ILogTag logTag;

        /// <summary>True while data is transferred.</summary>
        protected internal bool isTransferringData;

        /// <summary>
        /// Every operation runs through this client. The constructor sets it to ftpClient, and the
        /// ActiveClient setter can replace it. Several setters below write only to ftpClient, so
        /// they affect the active client only while the two are the same object.
        /// </summary>
        private IFileTransferClient activeClient;
        private int instanceId;
        private string userName;
        /// <summary>
        /// Sent by PerformAutoLogin and reported in the login events; SendPassword overwrites it.
        /// </summary>
        private string password;
        private string accountInfo;
        private bool autoLogin = true;
        private bool autoFeatures = true;
        private bool useGuiThread = true;
        /// <summary>
        /// When null, GuiControl falls back to the first open form.
        /// </summary>
        private Control parentControl;
        /// <summary>
        /// What ServerDirectory holds while disconnected; PostLogin changes into it once logged in.
        /// </summary>
        private string initialServerDir;
        /// <summary>
        /// Last FEAT result, stored by PostLogin or GetFeatures. It stays unchanged when FEAT fails
        /// and is null until FEAT first succeeds.
        /// </summary>
        private string[] features;
        /// <summary>
        /// Reset by Connect and Close, and set by PerformAutoLogin and PostLogin.
        /// </summary>
        private bool isLoggedIn;
        private string name;

        /// <summary>
        /// The default constructor builds its own ExFTPClient and passes it to the protected
        /// constructor.
        /// </summary>
        public FTPConnection() : this(new ExFTPClient())
        {
        }

        protected FTPConnection(FTPClient ftpClient)
        {
            // Interlocked makes concurrent constructions receive distinct ids.
            instanceId = System.Threading.Interlocked.Increment(ref instanceCount);
            logTag = new LogTag("C" + instanceId);
            this.ftpClient = ftpClient;
            // Because the lock object is the client itself, any other code that locks the same
            // client object is serialised with this connection's operations.
            clientLock = ftpClient;
            ftpClient.logTag = logTag;
            activeClient = ftpClient;
            // The client's command, reply and progress events are re-raised by the handlers near
            // the end of the class, with this connection as the sender.
            ftpClient.CommandSent += new FTPMessageHandler(ftpClient_CommandSent);
            ftpClient.ReplyReceived += new FTPMessageHandler(ftpClient_ReplyReceived);
            ftpClient.BytesTransferred += new BytesTransferredHandler(ftpClient_BytesTransferred);
        }

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Each of these events is raised only while areEventsEnabled is true and at least one
        /// handler is attached.
        /// </summary>
        public event FTPConnectionEventHandler Connecting;
        public event FTPConnectionEventHandler Connected;
        public event FTPConnectionEventHandler Closing;
        public event FTPConnectionEventHandler Closed;
        public event FTPLogInEventHandler LoggingIn;
        public event FTPLogInEventHandler LoggedIn;
        public event FTPMessageHandler CommandSent;
        public event FTPMessageHandler ReplyReceived;
        public event BytesTransferredHandler BytesTransferred;
        public event FTPFileTransferEventHandler Uploading;
        public event FTPFileTransferEventHandler Uploaded;
        public event FTPFileTransferEventHandler Downloading;
        public event FTPFileTransferEventHandler Downloaded;
        public event FTPFileTransferEventHandler Deleting;
        public event FTPFileTransferEventHandler Deleted;
        public event FTPFileRenameEventHandler RenamingFile;
        public event FTPFileRenameEventHandler RenamedFile;
        public event FTPDirectoryEventHandler ServerDirectoryChanging;
        public event FTPDirectoryEventHandler ServerDirectoryChanged;
        public event FTPDirectoryEventHandler LocalDirectoryChanging;
        public event FTPDirectoryEventHandler LocalDirectoryChanged;
        public event FTPDirectoryEventHandler CreatingDirectory;
        public event FTPDirectoryEventHandler CreatedDirectory;
        public event FTPDirectoryEventHandler DeletingDirectory;
        public event FTPDirectoryEventHandler DeletedDirectory;
        public event FTPDirectoryListEventHandler DirectoryListing;
        public event FTPDirectoryListEventHandler DirectoryListed;

        #endregion

        #region Properties

        /// <summary>The component's name (its site's name if none was set).</summary>
        [DefaultValue(null)]
        public string Name
        {
            // A name set explicitly takes precedence; otherwise the site's name is used, and
            // outside a container the result is null.
            get { return name ?? (Site != null ? Site.Name : null); }
            // PropertyChanged fires only when the value really differs; assigning the same value
            // again raises nothing. Most setters below follow the same pattern.
            set { bool changed = name != value; name = value; if (changed) OnPropertyChanged("Name"); }
        }

        [DefaultValue(FileTransferProtocol.FTP)]
        public virtual FileTransferProtocol Protocol
        {
            get { return ftpType; }
            set
            {
                // The protocol can only be changed while disconnected; otherwise CheckConnection
                // throws before anything changes.
                CheckConnection(false);
                // Every value other than FTP throws before ftpType is written, so this class
                // always keeps FTP.
                if (value != FileTransferProtocol.FTP)
                    throw new FTPException(value + " is not supported by FTPConnection");
                ftpType = value;
            }
        }

        /// <summary>The client of the current protocol.</summary>
        protected internal IFileTransferClient ActiveClient
        {
            get { return activeClient; }
            set { activeClient = value; }
        }

        /// <summary>
        /// Reflects the active client's state and has no separate flag of its own.
        /// </summary>
        [Browsable(false)]
        public bool IsConnected { get { return activeClient.IsConnected; } }

        /// <summary>
        /// True only while RunTransfer's delegate is running, or when other code in the assembly
        /// sets it through SetTransferringData.
        /// </summary>
        [Browsable(false)]
        public virtual bool IsTransferring { get { return isTransferringData; } }

        [DefaultValue(null)]
        public virtual string ServerAddress
        {
            // The getter reads the active client but the setter writes ftpClient. The setter also
            // refuses to run while a connection is open.
            get { return activeClient.RemoteHost; }
            set { CheckConnection(false); ftpClient.RemoteHost = value; }
        }

        [DefaultValue(FTPClient.CONTROL_PORT)]
        public virtual int ServerPort
        {
            // Like ServerAddress, the port can only be changed while disconnected.
            get { return activeClient.ControlPort; }
            set { CheckConnection(false); ftpClient.ControlPort = value; }
        }

        [DefaultValue(null)]
        public virtual string UserName
        {
            // No change notification and no connection check; the value is used at the next login
            // and in ConnectionInfo.
            get { return userName; }
            set { userName = value; }
        }

        [DefaultValue(null)]
        public virtual string Password
        {
            get { return password; }
            set { password = value; }
        }

        /// <summary>Account information sent with ACCT after login (null: none).</summary>
        [DefaultValue(null)]
        public string AccountInfo
        {
            get { return accountInfo; }
            set { bool changed = accountInfo != value; accountInfo = value; if (changed) OnPropertyChanged("AccountInfo"); }
        }

        /// <summary>Log in as part of Connect.</summary>
        [DefaultValue(true)]
        public bool AutoLogin
        {
            get { return autoLogin; }
            set { bool changed = autoLogin != value; autoLogin = value; if (changed) OnPropertyChanged("AutoLogin"); }
        }

        /// <summary>Ask for the server's features (FEAT) after login.</summary>
        [DefaultValue(true)]
        public bool AutoFeatures
        {
            get { return autoFeatures; }
            set { bool changed = autoFeatures != value; autoFeatures = value; if (changed) OnPropertyChanged("AutoFeatures"); }
        }

        [DefaultValue(true)]
        public bool AutoPassiveIPSubstitution
        {
            get { return ftpClient.AutoPassiveIPSubstitution; }
            // The old value is read through the getter before the client is changed, so the
            // comparison sees the value from before the assignment.
            set { bool changed = AutoPassiveIPSubstitution != value; ftpClient.AutoPassiveIPSubstitution = value; if (changed) OnPropertyChanged("AutoPassiveIPSubstitution"); }
        }

        [DefaultValue(FTPConnectMode.PASV)]
        public FTPConnectMode ConnectMode
        {
            get { return ftpClient.ConnectMode; }
            set { bool changed = ConnectMode != value; ftpClient.ConnectMode = value; if (changed) OnPropertyChanged("ConnectMode"); }
        }

        [DefaultValue(FTPTransferType.BINARY)]
        public FTPTransferType TransferType
        {
            get { return activeClient.TransferType; }
            set
            {
                // The comparison is made before taking the lock, against the active client's
                // current type.
                bool changed = TransferType != value;
                // If a transfer holds the lock, the type change waits until that transfer has
                // finished.
                lock (clientLock)
                {
                    ftpClient.TransferType = value;
                    // When the active client is a different object it receives the same type, so
                    // both clients agree.
                    if (activeClient != ftpClient)
                        activeClient.TransferType = value;
                }
                if (changed) OnPropertyChanged("TransferType");
            }
        }

        [DefaultValue(null)]
        public string PublicIPAddress
        {
            get { return ftpClient.ActiveIPAddress; }
            set { bool changed = PublicIPAddress != value; ftpClient.ActiveIPAddress = value; if (changed) OnPropertyChanged("PublicIPAddress"); }
        }

        [TypeConverter(typeof(ExpandableObjectConverter))]
        public PortRange ActivePortRange
        {
            // There is no setter; ExpandableObjectConverter lets a property grid show the range's
            // members.
            get { return ftpClient.ActivePortRange; }
        }

        [DefaultValue(false)]
        public bool SynchronizePassiveConnections
        {
            get { return ftpClient.SynchronizePassiveConnections; }
            set { bool changed = SynchronizePassiveConnections != value; ftpClient.SynchronizePassiveConnections = value; if (changed) OnPropertyChanged("SynchronizePassiveConnections"); }
        }

        [DefaultValue(false)]
        public bool ShowHiddenFiles
        {
            get { return ftpClient.ShowHiddenFiles; }
            set { bool changed = ShowHiddenFiles != value; ftpClient.ShowHiddenFiles = value; if (changed) OnPropertyChanged("ShowHiddenFiles"); }
        }

        [DefaultValue(true)]
        public bool StrictReturnCodes
        {
            get { return ftpClient.StrictReturnCodes; }
            set { bool changed = StrictReturnCodes != value; ftpClient.StrictReturnCodes = value; if (changed) OnPropertyChanged("StrictReturnCodes"); }
        }

        /// <summary>Size of the TCP buffers (-1: the system's).</summary>
        [DefaultValue(-1)]
        public int TCPBufferSize
        {
            get { return ftpClient.TCPBufferSize; }
            set { bool changed = TCPBufferSize != value; ftpClient.TCPBufferSize = value; if (changed) OnPropertyChanged("TCPBufferSize"); }
        }

        /// <summary>Server time minus local time.</summary>
        [DefaultValue(typeof(TimeSpan), "00:00:00")]
        public TimeSpan TimeDifference
        {
            get { return ftpClient.TimeDifference; }
            set { bool changed = TimeDifference != value; ftpClient.TimeDifference = value; if (changed) OnPropertyChanged("TimeDifference"); }
        }

        [Browsable(false)]
        public bool TimeIncludesSeconds { get { return ftpClient.TimeIncludesSeconds; } }

        [DefaultValue(null)]
        public FTPFileFactory FileInfoParser
        {
            get { return ftpClient.FTPFileFactory; }
            set { ftpClient.FTPFileFactory = value; }
        }

        public CultureInfo ParsingCulture
        {
            get { return ftpClient.ParsingCulture; }
            // object.Equals handles a null culture on either side without throwing.
            set { bool changed = !object.Equals(ParsingCulture, value); ftpClient.ParsingCulture = value; if (changed) OnPropertyChanged("ParsingCulture"); }
        }

        [DefaultValue(120000)]
        public virtual int Timeout
        {
            // Like the other pass-through settings below, this raises no PropertyChanged and has
            // no connection check.
            get { return activeClient.Timeout; }
            set { ftpClient.Timeout = value; }
        }

        [DefaultValue(32700)]
        public virtual int TransferBufferSize
        {
            get { return activeClient.TransferBufferSize; }
            set { ftpClient.TransferBufferSize = value; }
        }

        [DefaultValue(true)]
        public virtual bool CloseStreamsAfterTransfer
        {
            get { return activeClient.CloseStreamsAfterTransfer; }
            set { ftpClient.CloseStreamsAfterTransfer = value; }
        }

        [DefaultValue(4096L)]
        public virtual long TransferNotifyInterval
        {
            get { return activeClient.TransferNotifyInterval; }
            set { ftpClient.TransferNotifyInterval = value; }
        }

        [DefaultValue(false)]
        public virtual bool TransferNotifyListings
        {
            get { return activeClient.TransferNotifyListings; }
            set { ftpClient.TransferNotifyListings = value; }
        }

        [DefaultValue(true)]
        public virtual bool DeleteOnFailure
        {
            get { return activeClient.DeleteOnFailure; }
            set { ftpClient.DeleteOnFailure = value; }
        }

        [DefaultValue(null)]
        public virtual Encoding DataEncoding
        {
            get { return activeClient.DataEncoding; }
            set { ftpClient.DataEncoding = value; }
        }

        [DefaultValue(null)]
        public virtual Encoding CommandEncoding
        {
            get { return ftpClient.ControlEncoding; }
            set { bool changed = !object.Equals(CommandEncoding, value); ftpClient.ControlEncoding = value; if (changed) OnPropertyChanged("CommandEncoding"); }
        }

        /// <summary>The local working directory; relative local paths are taken from it.</summary>
        [DefaultValue(null)]
        public string LocalDirectory
        {
            get { return localDir; }
            set
            {
                // Assigning the current value again returns early, so no directory events fire.
                if (localDir == value)
                    return;
                string old = localDir;
                // A LocalDirectoryChanging handler can cancel the change; localDir then stays as
                // it was and neither the Changed event nor PropertyChanged fires.
                if (OnDirectoryChanging(LocalDirectoryChanging, old, value))
                {
                    localDir = value;
                    OnDirectoryChanged(LocalDirectoryChanged, old, value, null);
                    OnPropertyChanged("LocalDirectory");
                }
            }
        }

        /// <summary>The server's working directory; set while connected, it changes directory.</summary>
        [DefaultValue(null)]
        public string ServerDirectory
        {
            // While connected this returns the last directory reported by PWD; while disconnected
            // it returns the directory PostLogin will enter.
            get { return IsConnected ? remoteDir : initialServerDir; }
            set
            {
                // While connected, setting this is a real server-side directory change: it can
                // throw or be cancelled, and PropertyChanged is not raised for it.
                if (IsConnected)
                    ChangeWorkingDirectory(value);
                else
                {
                    bool changed = initialServerDir != value;
                    initialServerDir = value;
                    if (changed) OnPropertyChanged("ServerDirectory");
                }
            }
        }

        /// <summary>Raise events on the GUI thread if there is one.</summary>
        [DefaultValue(true)]
        public bool UseGuiThreadIfAvailable
        {
            get { return useGuiThread; }
            set { bool changed = useGuiThread != value; useGuiThread = value; if (changed) OnPropertyChanged("UseGuiThreadIfAvailable"); }
        }

        /// <summary>The control on whose thread events are raised.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Control ParentControl { get { return parentControl; } set { parentControl = value; } }

        /// <summary>The version of this library.</summary>
        public string Version { get { return GetType().Assembly.GetName().Version.ToString(); } }

        [Browsable(false)]
        public FTPReply LastValidReply { get { return ftpClient.LastValidReply; } }

        [Browsable(false)]
        public ILogTag LogTag { get { return logTag; } }

        /// <summary>The connection for log messages: user@host:port.</summary>
        [Browsable(false)]
        public string ConnectionInfo { get { return string.Format("#{0} {1}@{2}:{3}", instanceId, userName, ServerAddress, ServerPort); } }

        /// <summary>
        /// The same text as SessionID; other code in the assembly uses it to tag log output.
        /// </summary>
        internal string GetLogID() { return logTag.ToString(); }

        /// <summary>A number that tells the connection components of this process apart.</summary>
        public int GetInstanceId() { return instanceId; }

        /// <summary>The component's site (null outside a container).</summary>
        public ISite GetSite() { return Site; }

        /// <summary>The connection for log messages.</summary>
        [Browsable(false)]
        public string ConnectionDescription { get { return ConnectionInfo; } }

        /// <summary>The log tag of this connection, which tells its sessions apart in the log.</summary>
        [Browsable(false)]
        public string SessionID { get { return logTag.ToString(); } }

        /// <summary>
        /// Lets other code in the assembly set the flag that IsTransferring reports.
        /// </summary>
        internal void SetTransferringData(bool value) { isTransferringData = value; }

        #endregion

        #region Checks and helpers

        /// <summary>Throws if the connection state isn't the one wanted.</summary>
        protected internal void CheckConnection(bool shouldBeConnected)
        {
            // Operations call this with true, and settings that need a closed connection call it
            // with false.
            if (shouldBeConnected && !IsConnected)
                throw new FTPException("The connection must be open to perform this operation.");
            if (!shouldBeConnected && IsConnected)
                throw new FTPException("The connection must be closed to change this setting.");
        }

        /// <summary>Throws unless the protocol is FTP (or FTPS) when <paramref name="ftpOnly"/> is set.</summary>
        protected internal void CheckFTPType(bool ftpOnly)
        {
            // With ftpOnly false it never throws. With true it accepts FTP and both FTPS
            // protocols.
            if (ftpOnly && ftpType != FileTransferProtocol.FTP && ftpType != FileTransferProtocol.FTPSExplicit
                && ftpType != FileTransferProtocol.FTPSImplicit)
                throw new FTPException("This operation is only supported for FTP and FTPS");
        }

        /// <summary>A path relative to the given directory made absolute.</summary>
        protected internal static string RelativePathToAbsolute(string directory, string path)
        {
            // A null directory or a rooted path returns the path unchanged. Otherwise the two are
            // joined, for example "C:\data" and "a.txt" give "C:\data\a.txt".
            if (directory == null || Path.IsPathRooted(path))
                return path;
            return Path.Combine(directory, path);
        }

        private string LocalPath(string path)
        {
            // Relative local paths are resolved against LocalDirectory. While that is null they
            // stay relative to the process's working directory.
            return RelativePathToAbsolute(localDir, path);
        }

        private string RemotePath(string remoteFile)
        {
            // The combined path is used only to label directory events; the commands themselves
            // always receive the caller's original path. Null, absolute names, and calls made
            // before any PWD are returned unchanged.
            return remoteFile == null || PathUtil.IsAbsolute(remoteFile) || remoteDir == null ? remoteFile : PathUtil.Combine(remoteDir, remoteFile);
        }

        /// <summary>Components link themselves to a connection; the connection needs nothing from them.</summary>
        public void LinkComponent(IFTPComponent component)
        {
        }

        #endregion

        #region Connect / login / close

        public virtual void Connect()
        {
            // The lock covers connecting, logging in and PostLogin, so no other operation can
            // start on a half-set-up session.
            lock (clientLock)
            {
                // Connecting fires before the connection attempt and is not cancellable.
                OnConnecting();
                try
                {
                    activeClient.Connect();
                    // Session state from any earlier connection is cleared before login fills it
                    // in again.
                    isLoggedIn = false;
                    remoteDir = null;
                    // With AutoLogin off the connection is left open but not logged in; Login or
                    // SendUserName and SendPassword must follow.
                    if (autoLogin && PerformAutoLogin())
                        PostLogin();
                }
                catch (Exception e)
                {
                    // Any failure, including during login or PostLogin, drops the connection
                    // without QUIT, so a failed Connect leaves nothing half-open. Connected is
                    // then raised with the exception, and throw; preserves the original stack.
                    if (activeClient.IsConnected)
                        activeClient.QuitImmediately();
                    OnConnected(e);
                    throw;
                }
                // On success Connected reports the active client's IsConnected state with no
                // exception.
                OnConnected(null);
            }
        }

        /// <summary>Logs in with UserName, Password and AccountInfo; true if logged in.</summary>
        protected virtual bool PerformAutoLogin()
        {
            // LoggingIn carries the password, so handlers can see it.
            OnLoggingIn(userName, password, false);
            try
            {
                FTPReply reply = ftpClient.User(userName);
                // A 331 reply means the server wants a password. Any other reply, such as 230
                // (already logged in), skips PASS.
                if (reply.ReplyCode == "331")
                    reply = ftpClient.Password(password);
                // ACCT is sent when the server answers 332 or whenever AccountInfo is set, even if
                // the server did not ask for it.
                if (reply.ReplyCode == "332" || accountInfo != null)
                    ftpClient.Account(accountInfo);
                // Reached only if every command returned without throwing. The finally block still
                // raises LoggedIn with false when one of them throws.
                isLoggedIn = true;
            }
            finally
            {
                OnLoggedIn(userName, password, isLoggedIn);
            }
            // Returns true whenever no exception escaped, so callers always go on to PostLogin.
            return true;
        }

        /// <summary>Runs after login: features, transfer type, initial and current directory.</summary>
        public virtual void PostLogin()
        {
            // Nothing is done for HTTP, and isLoggedIn is not set.
            if (ftpType == FileTransferProtocol.HTTP)
                return;
            isLoggedIn = true;
            // FEAT is asked only while the FTP client is the active one. Failure is logged and
            // ignored, leaving features as it was.
            if (autoFeatures && activeClient == ftpClient)
            {
                try
                {
                    features = ftpClient.Features();
                }
                catch (FTPException e)
                {
                    log.Debug("FEAT failed: " + e.Message);
                }
            }
            // Assigning the current value back to itself runs the client's TransferType setter
            // again after login.
            ftpClient.TransferType = ftpClient.TransferType;
            // A failing ChDir propagates; inside Connect that drops the connection.
            if (initialServerDir != null)
                activeClient.ChDir(initialServerDir);
            // The PWD result seeds the cached directory. ServerDirectoryChanged then reports a
            // change from null to that directory.
            remoteDir = activeClient.Pwd();
            OnDirectoryChanged(ServerDirectoryChanged, null, remoteDir, null);
        }

        /// <summary>Logs in when AutoLogin is off.</summary>
        public virtual void Login()
        {
            lock (clientLock)
            {
                CheckConnection(true);
                // PerformAutoLogin uses the stored UserName, Password and AccountInfo.
                if (PerformAutoLogin())
                    PostLogin();
            }
        }

        /// <summary>Sends USER.</summary>
        public virtual void SendUserName(string user)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                // Stored so that later login events and ConnectionInfo show this user.
                userName = user;
                OnLoggingIn(user, null, false);
                // A 230 reply to USER means no password is needed, so login completes here. Any
                // other code waits for SendPassword.
                if (ftpClient.User(user).ReplyCode == "230")
                {
                    OnLoggedIn(user, null, true);
                    PostLogin();
                }
            }
        }

        /// <summary>Sends PASS.</summary>
        public virtual void SendPassword(string loginPassword)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                password = loginPassword;
                bool loggedIn = false;
                try
                {
                    // Any reply except 332 (account needed) counts as logged in. If Password
                    // throws, loggedIn stays false and LoggedIn still fires from the finally
                    // block.
                    loggedIn = ftpClient.Password(loginPassword).ReplyCode != "332";
                }
                finally
                {
                    OnLoggedIn(userName, loginPassword, loggedIn);
                }
                // After a 332 reply PostLogin is skipped; the caller has to send ACCT, for example
                // through InvokeFTPCommand.
                if (loggedIn)
                    PostLogin();
            }
        }

        public void Close()
        {
            Close(false);
        }

        public virtual void Close(bool abruptClose)
        {
            Close(abruptClose, null);
        }

        /// <summary>Closes the connection (QUIT unless abrupt).</summary>
        internal virtual void Close(bool abruptClose, Exception ex)
        {
            // Closing an already closed connection does nothing, and no Closing or Closed event
            // fires.
            if (!IsConnected)
                return;
            OnClosing(ex);
            try
            {
                // The abrupt path does not take clientLock, so it doesn't wait for an operation on
                // another thread that holds it.
                if (abruptClose)
                {
                    activeClient.CancelTransfer();
                    activeClient.QuitImmediately();
                }
                else
                {
                    // A graceful close waits for any running operation. If QUIT fails, the socket
                    // is dropped anyway.
                    lock (clientLock)
                    {
                        try
                        {
                            activeClient.Quit();
                        }
                        catch (Exception e)
                        {
                            log.Debug("Quit failed: " + e.Message);
                            activeClient.QuitImmediately();
                        }
                    }
                }
            }
            finally
            {
                // Runs even if quitting throws, so Closed always pairs with Closing.
                isLoggedIn = false;
                OnClosed(ex);
            }
        }

        #endregion

        #region Resume / cancel

        public virtual void ResumeTransfer()
        {
            // Like the other resume and cancel calls here, this passes straight to the active
            // client without taking the lock or checking the connection.
            activeClient.Resume();
        }

        public virtual void ResumeNextTransfer()
        {
            activeClient.Resume();
        }

        public virtual void ResumeNextDownload(long offset)
        {
            // The offset is passed to the active client's ResumeDownload unchanged.
            activeClient.ResumeDownload(offset);
        }

        public virtual void CancelResume()
        {
            activeClient.CancelResume();
        }

        public virtual void CancelTransfer()
        {
            // Because no lock is taken, this can be called from another thread while a transfer
            // holds clientLock.
            activeClient.CancelTransfer();
        }

        #endregion

        #region Uploads and downloads

        /// <summary>
        /// The body of one upload or download, run inside RunTransfer's lock and event pairing.
        /// </summary>
        private delegate void Transfer();

        /// <summary>
        /// Shared by every upload and download. It raises Uploading/Uploaded or
        /// Downloading/Downloaded around the delegate, and the after-event always fires once.
        /// </summary>
        private void RunTransfer(bool upload, string localPath, Stream stream, byte[] bytes, string remoteFile, bool append, Transfer transfer)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                FTPFileTransferEventHandler before = upload ? Uploading : Downloading;
                FTPFileTransferEventHandler after = upload ? Uploaded : Downloaded;
                // When a handler cancels, the after-event fires with cancelled set and the method
                // returns normally; the caller learns of the cancellation only through that event.
                if (!OnTransferring(before, localPath, stream, bytes, remoteFile, append))
                {
                    OnTransferred(after, localPath, stream, bytes, remoteFile, append, true, null);
                    return;
                }
                Exception error = null;
                // The flag is cleared in finally, so IsTransferring never stays true after a
                // failure.
                isTransferringData = true;
                try
                {
                    transfer();
                }
                catch (Exception e)
                {
                    error = e;
                    // throw; keeps the original stack trace while the finally block still reports
                    // the error.
                    throw;
                }
                finally
                {
                    isTransferringData = false;
                    // The after-event reports bytes transferred only on success (see
                    // OnTransferred).
                    OnTransferred(after, localPath, stream, bytes, remoteFile, append, false, error);
                }
            }
        }

        public virtual void UploadStream(Stream srcStream, string remoteFile)
        {
            UploadStream(srcStream, remoteFile, false);
        }

        public virtual void UploadStream(Stream srcStream, string remoteFile, bool append)
        {
            // The lambda captures the arguments and runs only if no Uploading handler cancelled.
            RunTransfer(true, null, srcStream, null, remoteFile, append, () => activeClient.Put(srcStream, remoteFile, append));
        }

        public virtual void UploadByteArray(byte[] bytes, string remoteFile)
        {
            UploadByteArray(bytes, remoteFile, false);
        }

        public virtual void UploadByteArray(byte[] bytes, string remoteFile, bool append)
        {
            RunTransfer(true, null, null, bytes, remoteFile, append, () => activeClient.Put(bytes, remoteFile, append));
        }

        public virtual void UploadFile(string localPath, string remoteFile)
        {
            // through the overridable overload, so that ExFTPConnection retries and checks it
            UploadFile(localPath, remoteFile, false);
        }

        [Obsolete("Use UploadFile(string, string, WriteMode)")]
        public virtual void UploadFile(string localPath, string remoteFile, bool append)
        {
            // true maps to WriteMode.Append and false to WriteMode.Overwrite.
            UploadFile(localPath, remoteFile, append ? WriteMode.Append : WriteMode.Overwrite);
        }

        /// <summary>Uploads a local file; Resume continues a partial remote file, Append adds to it.</summary>
        public void UploadFile(string localPath, string remoteFile, WriteMode writeMode)
        {
            // The local path is resolved once, so the events and the Put call see the same
            // absolute path.
            string path = LocalPath(localPath);
            bool append = writeMode == WriteMode.Append;
            RunTransfer(true, path, null, null, remoteFile, append, delegate
            {
                // Resume flags the active client before a Put with append false. Only Append sets
                // the append flag.
                if (writeMode == WriteMode.Resume)
                    activeClient.Resume();
                activeClient.Put(path, remoteFile, append);
            });
        }

        public virtual void DownloadStream(Stream destStream, string remoteFile)
        {
            // The stream is passed through; CloseStreamsAfterTransfer decides whether it is closed
            // afterwards.
            RunTransfer(false, null, destStream, null, remoteFile, false, () => activeClient.Get(destStream, remoteFile));
        }

        public virtual byte[] DownloadByteArray(string remoteFile)
        {
            byte[] result = null;
            // The closure fills result, so the method returns null when a Downloading handler
            // cancels.
            RunTransfer(false, null, null, null, remoteFile, false, delegate { result = activeClient.Get(remoteFile); });
            return result;
        }

        public virtual void DownloadFile(string localPath, string remoteFile)
        {
            // Plain downloads overwrite any existing local file.
            DownloadFile(localPath, remoteFile, WriteMode.Overwrite);
        }

        /// <summary>Downloads to a local file; Resume continues a partial local file, Append adds to it.</summary>
        public void DownloadFile(string localPath, string remoteFile, WriteMode writeMode)
        {
            string path = LocalPath(localPath);
            RunTransfer(false, path, null, null, remoteFile, writeMode == WriteMode.Append, delegate
            {
                // Overwrite needs no local checks and passes the path straight to Get.
                if (writeMode == WriteMode.Overwrite)
                    activeClient.Get(path, remoteFile);
                else
                {
                    // When the target is an existing directory, the file name taken from the
                    // remote path is joined to it, so Resume and Append act on the file inside.
                    if (Directory.Exists(path))
                        path = Path.Combine(path, PathUtil.GetFileName(remoteFile));
                    // A missing file counts as length 0. For example, a 1000-byte partial file
                    // resumes at offset 1000.
                    long length = File.Exists(path) ? new FileInfo(path).Length : 0;
                    if (writeMode == WriteMode.Resume)
                    {
                        activeClient.ResumeDownload(length);
                        activeClient.Get(path, remoteFile);
                    }
                    else
                    {
                        // Append opens the local file positioned at its end.
                        // CloseStreamsAfterTransfer is forced to true for this one Get and
                        // restored afterwards, even if Get throws.
                        using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write))
                        {
                            bool close = activeClient.CloseStreamsAfterTransfer;
                            activeClient.CloseStreamsAfterTransfer = true;
                            try
                            {
                                activeClient.Get(fs, remoteFile);
                            }
                            finally
                            {
                                activeClient.CloseStreamsAfterTransfer = close;
                            }
                        }
                    }
                }
            });
        }

        #endregion

        #region File and directory operations

        /// <summary>Deletes a remote file; false if a Deleting handler cancelled it.</summary>
        public virtual bool DeleteFile(string remoteFile)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                // Deletion reuses the file-transfer event pair. A cancelled delete raises Deleted
                // with cancelled set and returns false.
                if (!OnTransferring(Deleting, null, null, null, remoteFile, false))
                {
                    OnTransferred(Deleted, null, null, null, remoteFile, false, true, null);
                    return false;
                }
                Exception error = null;
                try
                {
                    activeClient.Delete(remoteFile);
                }
                catch (Exception e)
                {
                    error = e;
                    throw;
                }
                finally
                {
                    // Deleted always follows once Deleting has not cancelled; the exception, if
                    // any, is passed along.
                    OnTransferred(Deleted, null, null, null, remoteFile, false, false, error);
                }
                return true;
            }
        }

        public virtual void DeleteDirectory(string directory)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                // The event's old directory is the name given, and the new one is that name made
                // absolute against the cached directory.
                if (!OnDeletingDirectory(directory))
                {
                    OnDeletedDirectory(directory, true, null);
                    return;
                }
                Exception error = null;
                try
                {
                    activeClient.RmDir(directory);
                }
                catch (Exception e)
                {
                    error = e;
                    throw;
                }
                finally
                {
                    OnDeletedDirectory(directory, false, error);
                }
            }
        }

        public virtual void CreateDirectory(string directory)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                // The absolute form is used only in the events; MkDir receives the name as given.
                string path = RemotePath(directory);
                // The old directory in both events is the current server directory, not a parent
                // of the new one.
                if (!OnDirectoryChanging(CreatingDirectory, remoteDir, path))
                {
                    OnDirectoryChanged(CreatedDirectory, remoteDir, path, null, true);
                    return;
                }
                Exception error = null;
                try
                {
                    activeClient.MkDir(directory);
                }
                catch (Exception e)
                {
                    error = e;
                    throw;
                }
                finally
                {
                    OnDirectoryChanged(CreatedDirectory, remoteDir, path, error);
                }
            }
        }

        public virtual string GetWorkingDirectory()
        {
            lock (clientLock)
            {
                CheckConnection(true);
                // Refreshes the cached directory from PWD as a side effect.
                remoteDir = activeClient.Pwd();
                return remoteDir;
            }
        }

        private bool ChangeDirectory(string target, bool up)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                string old = remoteDir;
                // Going up, the target is unknown in advance, so the Changing event carries null
                // as the new directory.
                string wanted = up ? null : RemotePath(target);
                // Unlike the other operations, a cancelled change raises no Changed event and just
                // returns false.
                if (!OnDirectoryChanging(ServerDirectoryChanging, old, wanted))
                    return false;
                Exception error = null;
                try
                {
                    if (up)
                        activeClient.CdUp();
                    else
                        activeClient.ChDir(target);
                    // PWD records the server's own form of the new path. If the change throws,
                    // remoteDir keeps the old value and the Changed event reports it as both old
                    // and new.
                    remoteDir = activeClient.Pwd();
                }
                catch (Exception e)
                {
                    error = e;
                    throw;
                }
                finally
                {
                    OnDirectoryChanged(ServerDirectoryChanged, old, remoteDir, error);
                }
                return true;
            }
        }

        /// <summary>Changes the server directory; false if a handler cancelled it.</summary>
        public virtual bool ChangeWorkingDirectory(string directory)
        {
            return ChangeDirectory(directory, false);
        }

        public virtual bool ChangeWorkingDirectoryUp()
        {
            return ChangeDirectory(null, true);
        }

        /// <summary>Renames a remote file; false if a handler cancelled it.</summary>
        public virtual bool RenameFile(string from, string to)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                // Renaming can be cancelled; the follow-up RenamedFile then reports cancelled set
                // and the method returns false.
                if (!FireRename(RenamingFile, true, from, to, false, null))
                {
                    FireRename(RenamedFile, false, from, to, true, null);
                    return false;
                }
                Exception error = null;
                try
                {
                    activeClient.Rename(from, to);
                }
                catch (Exception e)
                {
                    error = e;
                    throw;
                }
                finally
                {
                    FireRename(RenamedFile, false, from, to, false, error);
                }
                return true;
            }
        }

        public virtual long GetSize(string remoteFile)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                // The value is whatever the active client reports; SIZE failures propagate.
                return activeClient.Size(remoteFile);
            }
        }

        public virtual bool Exists(string remoteFile)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                return activeClient.Exists(remoteFile);
            }
        }

        /// <summary>Whether a remote directory exists: it can be changed into.</summary>
        public virtual bool DirectoryExists(string remoteDirectory)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                // The current directory is read from the server rather than from the cache, so the
                // check restores the true location.
                string current = activeClient.Pwd();
                try
                {
                    // Only FileTransferException counts as "does not exist"; any other exception
                    // propagates.
                    activeClient.ChDir(remoteDirectory);
                }
                catch (FileTransferException)
                {
                    return false;
                }
                // On success the server goes back to where it was, so the cached directory stays
                // correct and no directory events fire.
                activeClient.ChDir(current);
                return true;
            }
        }

        public virtual DateTime GetLastWriteTime(string remoteFile)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                return activeClient.ModTime(remoteFile);
            }
        }

        public virtual void SetLastWriteTime(string remoteFile, DateTime lastWriteTime)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                activeClient.SetModTime(remoteFile, lastWriteTime);
            }
        }

        public virtual FTPFile[] GetFileInfos()
        {
            // An empty name lists the current server directory.
            return GetFileInfos("");
        }

        /// <summary>Lists a directory (LIST, parsed).</summary>
        public virtual FTPFile[] GetFileInfos(string directory)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                // An empty or null name is reported in the events as the cached current directory;
                // the client still receives the name as given.
                string path = string.IsNullOrEmpty(directory) ? remoteDir : RemotePath(directory);
                OnDirectoryListing(path);
                FTPFile[] files = null;
                Exception error = null;
                try
                {
                    files = activeClient.DirDetails(directory);
                }
                catch (Exception e)
                {
                    error = e;
                    throw;
                }
                finally
                {
                    // DirectoryListed fires even when the listing fails, with files null and the
                    // exception set.
                    OnDirectoryListed(path, files, error);
                }
                return files;
            }
        }

        public virtual string[] GetFiles()
        {
            return GetFiles("");
        }

        public virtual string[] GetFiles(string directory)
        {
            return GetFiles(directory, false);
        }

        /// <summary>Lists names (NLST) or, if <paramref name="full"/>, raw LIST lines.</summary>
        public virtual string[] GetFiles(string directory, bool full)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                // No listing events are raised for name lists.
                return activeClient.Dir(directory, full);
            }
        }

        #endregion

        #region Raw commands

        /// <summary>Sends SITE with the arguments; the reply is not checked.</summary>
        public virtual FTPReply InvokeSiteCommand(string command, params string[] arguments)
        {
            // For example, "CHMOD" with arguments "644" and "f.txt" produces "SITE CHMOD 644
            // f.txt". Null arguments add nothing.
            StringBuilder cmd = new StringBuilder("SITE ").Append(command);
            if (arguments != null)
                foreach (string a in arguments)
                    cmd.Append(' ').Append(a);
            // No valid codes are passed, so the reply is returned unchecked.
            return InvokeFTPCommand(cmd.ToString());
        }

        /// <summary>Sends a command; if codes are given the reply must have one of them.</summary>
        public virtual FTPReply InvokeFTPCommand(string command, params string[] validCodes)
        {
            lock (clientLock)
            {
                // This is checked before the connection, so a non-FTP protocol fails even while
                // disconnected.
                CheckFTPType(true);
                CheckConnection(true);
                FTPReply reply = ftpClient.InvokeFTPCommand(command);
                // The check runs only when at least one code is given; an empty list returns any
                // reply as is.
                if (validCodes != null && validCodes.Length > 0)
                    ftpClient.ValidateReply(reply, validCodes);
                return reply;
            }
        }

        public virtual string[] GetFeatures()
        {
            lock (clientLock)
            {
                CheckFTPType(true);
                CheckConnection(true);
                // This refreshes the cached list that PostLogin fills.
                features = ftpClient.Features();
                return features;
            }
        }

        public virtual string GetSystemType()
        {
            lock (clientLock)
            {
                CheckFTPType(true);
                CheckConnection(true);
                return ftpClient.GetSystem();
            }
        }

        public virtual string GetCommandHelp(string command)
        {
            lock (clientLock)
            {
                CheckFTPType(true);
                CheckConnection(true);
                return ftpClient.Help(command);
            }
        }

        #endregion

        #region Event raising

        /// <summary>
        /// Each raiser below first checks areEventsEnabled and that a handler is attached, so no
        /// event arguments are built when nobody listens.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (areEventsEnabled && PropertyChanged != null)
                InvokeEventHandler(PropertyChanged, this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnConnecting()
        {
            if (areEventsEnabled && Connecting != null)
                InvokeEventHandler(Connecting, this, new FTPConnectionEventArgs(ServerAddress, ServerPort, false, null));
        }

        protected virtual void OnConnected(Exception exception)
        {
            // The connected flag is true only when there was no exception and the client still
            // reports being connected.
            if (areEventsEnabled && Connected != null)
                InvokeEventHandler(Connected, this, new FTPConnectionEventArgs(ServerAddress, ServerPort, exception == null && IsConnected, exception));
        }

        protected virtual void OnClosing(Exception ex)
        {
            // Closing reports connected as true and Closed reports false, whatever the actual
            // state.
            if (areEventsEnabled && Closing != null)
                InvokeEventHandler(Closing, this, new FTPConnectionEventArgs(ServerAddress, ServerPort, true, ex));
        }

        protected virtual void OnClosed(Exception ex)
        {
            if (areEventsEnabled && Closed != null)
                InvokeEventHandler(Closed, this, new FTPConnectionEventArgs(ServerAddress, ServerPort, false, ex));
        }

        protected void OnLoggingIn(string user, string pass, bool hasLoggedIn)
        {
            if (areEventsEnabled && LoggingIn != null)
                InvokeEventHandler(LoggingIn, this, new FTPLogInEventArgs(user, pass, hasLoggedIn));
        }

        protected void OnLoggedIn(string user, string pass, bool hasLoggedIn)
        {
            if (areEventsEnabled && LoggedIn != null)
                InvokeEventHandler(LoggedIn, this, new FTPLogInEventArgs(user, pass, hasLoggedIn));
        }

        protected void OnDirectoryListing(string dir)
        {
            if (areEventsEnabled && DirectoryListing != null)
                InvokeEventHandler(DirectoryListing, this, new FTPDirectoryListEventArgs(dir));
        }

        protected void OnDirectoryListed(string dir, FTPFile[] files, Exception ex)
        {
            if (areEventsEnabled && DirectoryListed != null)
                InvokeEventHandler(DirectoryListed, this, new FTPDirectoryListEventArgs(dir, files, ex));
        }

        /// <summary>Raises DeletingDirectory; false if a handler cancelled.</summary>
        protected bool OnDeletingDirectory(string dir)
        {
            // Returns true (go ahead) when events are off or nobody handles DeletingDirectory.
            return OnDirectoryChanging(DeletingDirectory, dir, RemotePath(dir));
        }

        protected void OnDeletedDirectory(string dir, bool cancelled, Exception ex)
        {
            // The cancelled flag tells handlers whether RmDir was skipped.
            OnDirectoryChanged(DeletedDirectory, dir, RemotePath(dir), ex, cancelled);
        }

        private bool OnDirectoryChanging(FTPDirectoryEventHandler handler, string oldDir, string newDir)
        {
            // With events off or no handler the operation goes ahead.
            if (!areEventsEnabled || handler == null)
                return true;
            FTPDirectoryEventArgs e = new FTPDirectoryEventArgs(true, oldDir, newDir, DateTime.MinValue, false, null);
            InvokeEventHandler(handler, this, e);
            // Cancel is read after the handlers have run. This depends on the synchronous
            // invocation the default InvokeEventHandler path uses.
            return !e.Cancel;
        }

        /// <summary>
        /// The cancelled flag defaults to false, so callers pass it only on the cancelled path.
        /// </summary>
        private void OnDirectoryChanged(FTPDirectoryEventHandler handler, string oldDir, string newDir, Exception ex, bool cancelled = false)
        {
            if (areEventsEnabled && handler != null)
                InvokeEventHandler(handler, this, new FTPDirectoryEventArgs(false, oldDir, newDir, DateTime.MinValue, cancelled, ex));
        }

        private bool OnTransferring(FTPFileTransferEventHandler handler, string localPath, Stream stream, byte[] bytes, string remoteFile, bool append)
        {
            if (!areEventsEnabled || handler == null)
                return true;
            // a download announces the remote file's size where the server tells it (-1 where not)
            long size = -1;
            // Delegate equality is true only when the Downloading delegate itself was passed in.
            // Only downloads are announced with a size.
            if (handler == Downloading)
            {
                try
                {
                    // This costs an extra server round trip before each download that has a
                    // Downloading handler; a failure only leaves the size at -1.
                    size = activeClient.Size(remoteFile);
                }
                catch (Exception ex)
                {
                    log.Debug("No size of " + remoteFile + ": " + ex.Message);
                }
            }
            FTPFileTransferEventArgs e = new FTPFileTransferEventArgs(true, localPath, stream, bytes, remoteFile, remoteDir, size, DateTime.MinValue, append, false, null);
            InvokeEventHandler(handler, this, e);
            return !e.Cancel;
        }

        private void OnTransferred(FTPFileTransferEventHandler handler, string localPath, Stream stream, byte[] bytes, string remoteFile, bool append, bool cancelled, Exception ex)
        {
            if (!areEventsEnabled || handler == null)
                return;
            // On success the size is the active client's byte count for the last transfer;
            // cancelled or failed operations report -1.
            long size = ex == null && !cancelled ? activeClient.LastBytesTransferred : -1;
            // The completion time is taken from the local clock when the event is raised.
            InvokeEventHandler(handler, this, new FTPFileTransferEventArgs(false, localPath, stream, bytes, remoteFile, remoteDir, size, DateTime.Now, append, cancelled, ex));
        }

        private bool FireRename(FTPFileRenameEventHandler handler, bool canCancel, string from, string to, bool cancelled, Exception ex)
        {
            // Returns true when nobody listens, so the rename goes ahead.
            if (!areEventsEnabled || handler == null)
                return true;
            FTPFileRenameEventArgs e = new FTPFileRenameEventArgs(canCancel, remoteDir, from, to, cancelled, ex);
            InvokeEventHandler(handler, this, e);
            return !e.Cancel;
        }

        protected internal virtual void ftpClient_CommandSent(object sender, FTPMessageEventArgs e)
        {
            // The client's message is forwarded with this connection as the sender, on the GUI
            // thread when one is available.
            if (areEventsEnabled && CommandSent != null)
                InvokeEventHandler(CommandSent, this, e);
        }

        protected internal virtual void ftpClient_ReplyReceived(object sender, FTPMessageEventArgs e)
        {
            if (areEventsEnabled && ReplyReceived != null)
                InvokeEventHandler(ReplyReceived, this, e);
        }

        protected internal void ftpClient_BytesTransferred(object sender, BytesTransferredEventArgs e)
        {
            // preferGuiThread is false, so progress handlers run on the transferring thread
            // without being marshalled.
            if (areEventsEnabled && BytesTransferred != null)
                InvokeEventHandler(false, BytesTransferred, this, e);
        }

        #endregion

        /// <summary>Raises a transfer event that a pooled connection raised.</summary>
        internal void RaiseForwarded(string eventName, FTPFileTransferEventArgs e)
        {
            FTPFileTransferEventHandler handler = null;
            // Unknown event names leave handler null, and nothing is raised.
            switch (eventName)
            {
                case "Uploading": handler = Uploading; break;
                case "Uploaded": handler = Uploaded; break;
                case "Downloading": handler = Downloading; break;
                case "Downloaded": handler = Downloaded; break;
                case "Deleting": handler = Deleting; break;
                case "Deleted": handler = Deleted; break;
            }
            if (areEventsEnabled && handler != null)
                InvokeEventHandler(handler, this, e);
        }

        #region GUI-thread marshalling

        /// <summary>The control to marshal to: ParentControl, else an open form.</summary>
        private Control GuiControl()
        {
            // With UseGuiThreadIfAvailable off, handlers always run on the calling thread.
            if (!useGuiThread)
                return null;
            Control c = parentControl;
            // The first open form is the fallback when no ParentControl is set.
            if (c == null && Application.OpenForms.Count > 0)
                c = Application.OpenForms[0];
            // A control without a handle, or one already disposed, cannot be invoked, so null is
            // returned and the caller runs handlers directly.
            return c != null && c.IsHandleCreated && !c.IsDisposed ? c : null;
        }

        protected virtual void InvokeEventHandler(Delegate eventHandler, object sender, EventArgs e)
        {
            // The default is to prefer the GUI thread.
            InvokeEventHandler(true, eventHandler, sender, e);
        }

        protected virtual void InvokeEventHandler(bool preferGuiThread, Delegate eventHandler, object sender, EventArgs e)
        {
            // The default is synchronous, so any Cancel a handler sets is visible when the call
            // returns.
            InvokeEventHandler(preferGuiThread, false, eventHandler, sender, e);
        }

        /// <summary>Calls the handlers, on the GUI thread if wanted and available (asynchronously if permitted).</summary>
        protected virtual void InvokeEventHandler(bool preferGuiThread, bool permitAsync, Delegate eventHandler, object sender, EventArgs e)
        {
            if (eventHandler == null)
                return;
            // IsGuiThread tells handlers whether they will be marshalled onto a GUI control's
            // thread.
            FTPEventArgs fe = e as FTPEventArgs;
            Control gui = preferGuiThread ? GuiControl() : null;
            if (fe != null)
                fe.IsGuiThread = gui != null;
            // InvokeDelegate looks up the GUI control again for itself.
            InvokeDelegate(preferGuiThread, permitAsync, eventHandler, sender, e);
        }

        /// <summary>Calls a delegate, on the GUI thread if wanted and available (asynchronously if permitted).</summary>
        public void InvokeDelegate(bool preferGuiThread, bool permitAsync, Delegate del, params object[] args)
        {
            Control gui = preferGuiThread ? GuiControl() : null;
            try
            {
                // On the GUI thread already, InvokeRequired is false and the delegate is called
                // directly.
                if (gui != null && gui.InvokeRequired)
                {
                    // BeginInvoke returns before the handlers run, so their results, such as
                    // Cancel, cannot be read afterwards.
                    if (permitAsync)
                        gui.BeginInvoke(del, args);
                    else
                        gui.Invoke(del, args);
                }
                else
                    del.DynamicInvoke(args);
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                // The handler's exception is logged and not rethrown, so the operation carries on
                // after the event.
                log.Error("Exception in event handler", ex.InnerException ?? ex);
            }
        }

        #endregion
    }
}
