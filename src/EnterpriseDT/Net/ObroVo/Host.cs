/*
 * Keeps a client-side view of the files shared through one SFTP server and runs the jobs that
 * change them. Activate loads a JSON cache of shared files from disk and connects using
 * credentials from the settings. On success it asks the server for its sharing API version; a
 * supported version starts jobs that fetch the server time and share directories, and later
 * listings merge into the cache through UpdateFileList. Each user action becomes a Job that AddJob
 * records, can persist to a per-server JSON queue, and begins at once. Connection failures enter a
 * timed reconnect loop with growing delays, and ShutdownServices tears everything down so that
 * InitializeConnection and Activate can start fresh.
 */
using System;
using System.Collections.Generic;
using System.Text;


using System.Windows.Forms;

using EnterpriseDT.Util.Json;
using EnterpriseDT.Net.Ftp;

using EnterpriseDT.Net.Ftp.Ssh;
using System.Security.Principal;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.CBO.Shared;
using System.IO;
using System.Threading;
using System.Runtime.Serialization;
using System.Reflection;
using System.Diagnostics;
using System.Security;
using Launcher;

namespace EnterpriseDT.Net.ObroVo {
    /// <summary>
    /// Owns the connection, the shared-file dictionary and the job list. sharedFiles and jobs are
    /// each guarded by locking on the collection itself. C# locks are re-entrant, so helpers that
    /// lock sharedFiles again while the caller already holds it do not deadlock.
    /// </summary>
    public class Host : IDisposable {
        #region Error variables
        /// <summary>
        /// Error codes compared with JsonRpcRemoteException.Code. HandleRemoteException treats any
        /// code below ERROR_NON_FATAL as fatal, so values 101 to 105 would disable the interface,
        /// while 1001 only shows a message.
        /// </summary>
        public const int ERROR_SHARING_UNAVAILABLE = 101;
        public const int ERROR_SHARING_DISABLE_SITE = 102;
        public const int ERROR_SHARING_DISABLE_USER = 103;
        public const int ERROR_SHARE_INDEX_CORRUPT = 104;
        public const int ERROR_SHARE_LICENSE_LIMIT_REACHED = 105;
        /// <summary>
        /// GetDefaultExpiryTime adds this to ServerUtcNow to give a share's default expiry.
        /// </summary>
        public const int DEFAULT_EXPIRY_DAYS = 30;
        public const int ERROR_NON_FATAL = 1000;
        public const int ERROR_FILE_NOT_FOUND = 1001;
        #endregion

        private Logger log = Logger.GetLogger("Host");

        // whether this host has been setup
        private bool setup = false;

        // The current Api version
        private string ShareApiVersion;

        // The actual server version
        private string ServerApiVersion;
        /// <summary>
        /// Share type for the files queued by QueueStartupShares. A null value is passed on
        /// unchanged to StoreFiles, and each QueueStartupShares call replaces it for the whole
        /// queue.
        /// </summary>
        private ShareType? shareFilesOnStartupType;
        private List<string> shareFilesOnStartup = new List<string>();

        // connection info
        private SecureFTPConnection connection;

        // Cache of known shared files
        private Dictionary<string /* remote file */, SharedFile> sharedFiles;

        // jobs
        private List<Job> jobs = new List<Job>();
        /// <summary>
        /// When false, FinishJob leaves finished jobs in the list. CancelFileJobs sets it to false
        /// only while its loop over jobs runs.
        /// </summary>
        private bool jobCleanup = true;

        // thread to process jobs
        private JobScheduler scheduler;

        // whether the store has been read
        public bool hasReadStore;

        /// <summary>
        /// Created by the first Reconnect and reused by every later one. ShutdownServices disposes
        /// it and sets it to null.
        /// </summary>
        private System.Threading.Timer reconnectTimer;
        /// <summary>
        /// Count of consecutive reconnect attempts. Zero means no reconnect cycle is running;
        /// RequestReconnect checks for zero, and a successful OnConnect restores it.
        /// </summary>
        private int retryAttempt;
        /// <summary>
        /// Seconds left before the timer starts the next connect. The timer callback counts it down
        /// once per tick.
        /// </summary>
        private int retryPeriodSecs;
        /// <summary>
        /// Guards retryAttempt, retryPeriodSecs and the reconnect sequence against overlapping
        /// calls from the timer, the connect callbacks and the GUI.
        /// </summary>
        private object reconnectLock = new object();

        /// <summary>
        /// A single list job, reused for every refresh. BeginGetSharedFiles creates it once and
        /// after that only reschedules it.
        /// </summary>
        private ListFilesJob listFilesJob;
        private JsonFormat jsonFormat;

        // The user share directory as understood by the server
        private string userShareDirectory;

        // The global share directory as understood by the server
        private string globalShareDirectory;

        // The time difference between the client and server; i.e., ServerTime = ClientTime + ServerTimeOffset
        private TimeSpan serverTimeOffset;

        /// <summary>
        /// Period handed to the list job. It starts from the RefreshTimeSecsActive setting and
        /// changes through SetPollingRateSecs.
        /// </summary>
        private int pollingRateSecs;

        /// <summary>
        /// Sets defaults and builds the connection, then hooks both file-list events to
        /// OnFileListChanged. As a result, every merged listing and every change posted through
        /// PostFileList rewrites the file cache on disk. The host is set up but idle until Activate
        /// is called.
        /// </summary>
        public Host() {
            log = Logger.GetLogger("Host");

            // Sent to the server in the ShareApiVersion admin command right after each connect.
            ShareApiVersion = "1.2.0";
            shareFilesOnStartupType = null;
            shareFilesOnStartup = new List<string>();
            jobs = new List<Job>();
            jobCleanup = true;
            jsonFormat = new JsonFormat(2, false, true, false, true);
            serverTimeOffset = TimeSpan.Zero;

            InitializeConnection();
            this.FileListInitialized += new FileListEventHandler(this.OnFileListChanged);
            this.FileListUpdated += new FileListEventHandler(this.OnFileListChanged);

            this.pollingRateSecs = global::EnterpriseDT.Net.ObroVo.Properties.Settings.Default.RefreshTimeSecsActive;
        }

        /// <summary>
        /// Creates a new scheduler and a new SFTP connection and marks the host as set up. Callers
        /// run ShutdownServices first, as Restart and the rejected-version path do, because this
        /// method replaces scheduler and connection without closing the old ones.
        /// </summary>
        internal void InitializeConnection() {
            IsListingFiles = false;
            scheduler = new JobScheduler(new LogTag("Host"));
            
            connection = new SecureFTPConnection();
            connection.Protocol = FileTransferProtocol.SFTP;
            connection.TransferType = Ftp.FTPTransferType.BINARY;
            connection.UseGuiThreadIfAvailable = false;
            // Transfers may run on up to four concurrent connections, with the fallback to the
            // main connection switched off.
            connection.ConcurrentTransferSettings.Enabled = true;
            connection.ConcurrentTransferSettings.MaxConnections = 4;
            connection.ConcurrentTransferSettings.FallBackToMainConnection = false;
            connection.IntegrityCheckTransfers = true;
            // Progress from every transfer reaches the matching SharedFile through
            // OnBytesTransferred.
            connection.BytesTransferred += new BytesTransferredHandler(this.OnBytesTransferred);
            retryAttempt = 0;
            setup = true;
        }

        /// <summary>
        /// Tears down in a fixed order: cancel jobs, save the file cache, close the connection,
        /// stop the reconnect timer, then stop the scheduler. Every step has its own try, so one
        /// failure does not skip the rest. The setup flag makes a second call do nothing until
        /// InitializeConnection runs again.
        /// </summary>
        internal void ShutdownServices() {
            if (setup) {
                hasReadStore = false;

                lock (jobs) {
                    log.Debug("jobs lock acquired");

                    foreach (Job job in jobs) {
                        job.Cancel();
                    }
                }
                // Clearing the list here writes no job file, so the job file on disk keeps
                // whatever was last written to it.
                jobs.Clear();

                try {
                    // The cache is saved before sharedFiles is set to null. That null is what
                    // makes the next Activate reload the cache from disk and connect again.
                    WriteFileCache();
                    sharedFiles = null; // wait until next activate
                } catch (Exception wfce) {
                    log.Error(wfce);
                }

                try {
                    if (connection != null) {
                        connection.Close(true);
                        // Reconnect and the reconnect timer test for a null connection to tell
                        // that the host has been shut down.
                        connection = null;
                    }
                } catch (Exception ce) {
                    log.Error(ce);
                }

                try {
                    if (reconnectTimer != null) {
                        reconnectTimer.Dispose();
                        reconnectTimer = null;
                    }
                } catch (Exception re) {
                    log.Error(re);
                }

                try {
                    if (scheduler != null) {
                        scheduler.Stop();
                        scheduler.Dispose();
                        scheduler = null;
                    }
                } catch (Exception se) {
                    log.Error(se);
                }

                setup = false;
            }
        }

        /// <summary>
        /// Runs a full stop-and-start cycle. ShutdownServices sets sharedFiles to null, so Activate
        /// re-reads the cache and opens the new connection.
        /// </summary>
        internal void Restart() {
            ShutdownServices();
            InitializeConnection();
            Activate();
        }

        /// <summary>
        /// Looks up the entry keyed by the bare file name of the transfer's remote path. It sets
        /// that entry's progress to the resume offset plus the bytes moved in this transfer, so a
        /// transfer resumed at 4096 with 1024 bytes sent reports 5120. Transfers with no entry
        /// under that key are ignored.
        /// </summary>
        private void OnBytesTransferred(object conn, BytesTransferredEventArgs ev) {
            SharedFile file = GetSharedFile(Path.GetFileName(ev.RemoteFile));
            if (file != null) {
                file.SetTransferProgress(ev.ResumeOffset + ev.ByteCount);
            }
        }

        /// <summary>
        /// Loads the cache and connects only when sharedFiles is null, which holds after
        /// construction and after ShutdownServices. A second call while active only makes sure the
        /// scheduler is running.
        /// </summary>
        public void Activate() {
            log.Debug("Activate");

            if (sharedFiles == null) {
                sharedFiles = ReadFileCache();
                // ReadFileCache returns null for a missing, empty or unreadable cache. In that
                // case the host starts with an empty dictionary and posts no list here.
                if (sharedFiles == null) {
                    sharedFiles = new Dictionary<string, SharedFile>();
                } else {
                    // Posting the cached list shows it before the connection is up. The
                    // FileListUpdated handler also writes it back to disk.
                    PostFileList();
                }

                // Connect is asynchronous; OnConnect continues the start-up chain.
                Connect();
            }

            if (!scheduler.IsRunning()) {
                scheduler.Start();
            }
        }


        #region Properties

        public SecureFTPConnection Connection {
            get { return connection; }
        }

        /// <summary>
        /// Cleared when UpdateFileList merges a listing and when Reconnect drops the connection.
        /// While it is true, BeginGetSharedFiles and SetPollingRateSecs leave the list job alone.
        /// </summary>
        public bool IsListingFiles {
            get;
            set;
        }

        // return whether this host has been setup
        public bool IsSetup {
            get { return setup; }
        }

        public bool HasReadStore {
            get { return hasReadStore; }
        }

        /// <summary>
        /// Returns the live list, not a copy. AddJob, FinishJob and CancelFileJobs change it while
        /// holding lock(jobs).
        /// </summary>
        public ICollection<Job> Jobs {
            get { return jobs; }
        }

        public string UserShareDirName {
            get { return userShareDirectory; }
            set { userShareDirectory = value; }
        }

        public string GlobalShareDirPath {
            get { return globalShareDirectory; }
            set { globalShareDirectory = value; }
        }

        public TimeSpan ServerTimeOffset {
            get { return serverTimeOffset; }
            set { serverTimeOffset = value; }
        }

        /// <summary>
        /// Current UTC time as the server sees it, using ServerTimeOffset. With an offset of +5
        /// minutes, 12:00 local UTC gives 12:05.
        /// </summary>
        public DateTime ServerUtcNow {
            get { return ConvertLocalUtcToServerUtc(DateTime.UtcNow); }
        }

        public bool SupportsPasswordSharing {
            get {
                Version cv = Version.Parse(ServerApiVersion + ".0");
                return cv >= new Version(1, 2);
            }
        }

        /// <summary>
        /// Uses the same 1.2 threshold as SupportsPasswordSharing.
        /// </summary>
        public bool SupportsStoreFile {
            get {
                Version cv = Version.Parse(ServerApiVersion + ".0");
                return cv >= new Version(1, 2);
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// Each event starts with an empty handler, so raising it needs no null check even when
        /// nobody has subscribed.
        /// </summary>
        public event FileListEventHandler FileListInitialized = delegate { };
        public event FileListEventHandler FileListUpdated = delegate { };
        public event JobEventHandler JobAdded = delegate { };
        public event JobEventHandler JobFinished = delegate { };

        public event ErrorEventHandler Error = delegate { };
        #endregion

        /// <summary>
        /// Queues files to share once a listing has been merged. UpdateFileList hands them to
        /// StoreFiles on the GUI thread and then empties the queue. Files accumulate across calls,
        /// but the share type used is the one given last.
        /// </summary>
        internal void QueueStartupShares(List<string> files, ShareType? shareType) {
            shareFilesOnStartup.AddRange(files);
            shareFilesOnStartupType = shareType;
            log.Debug("ShareFilesOnStartUp: " + files.Count + " files to share");
        }

        // This method should be called before reconfiguring the host in the event of an error
        private void OnCloseBeforeReconfigure(IAsyncResult res) {
            log.Debug("OnCloseBeforeReconfigure");

            try {
                connection.EndClose(res);
            } catch (Exception ex) {
                log.Error("Error while closing - ignoring", ex);
            }

            Connect();
        }

        /// <summary>
        /// Reads the server address, user name and password from the settings on every call, so
        /// changed settings apply to the next attempt. The server directory is reset to null before
        /// BeginConnect, and the result arrives in OnConnect.
        /// </summary>
        private void Connect() {
            log.Debug("BeginConnect[{0},{1}]", global::EnterpriseDT.Net.ObroVo.Properties.Settings.Default.ServerAddress, global::EnterpriseDT.Net.ObroVo.Properties.Settings.Default.UserName);
            connection.ServerAddress = global::EnterpriseDT.Net.ObroVo.Properties.Settings.Default.ServerAddress;
            connection.UserName = global::EnterpriseDT.Net.ObroVo.Properties.Settings.Default.UserName;
            connection.Password = global::EnterpriseDT.Net.ObroVo.Properties.Settings.Default.Password;
            connection.ServerDirectory = null;
            connection.BeginConnect(new AsyncCallback(OnConnect), null);
        }

        /// <summary>
        /// Starts a reconnect only when retryAttempt is zero. If a retry cycle is already counting
        /// down, the request is dropped and that cycle continues.
        /// </summary>
        internal void RequestReconnect() {
            log.Debug("RequestReconnect");
            lock (reconnectLock) {
                log.Debug("reconnectLock acquired");
                if (retryAttempt == 0) {
                    Program.MainApplication.RunOnGuiThread(delegate() {
                        Program.MainApplication.DisableInterface("Reconnecting...", null);
                    });
                    Reconnect();
                }
            }
            log.Debug("RequestReconnect - exit");
        }

        /// <summary>
        /// Drops the connection and arms the timer for the next attempt. Each call raises
        /// retryAttempt, so the wait before connecting is 2^n - 1 seconds, capped at 60.
        /// Consecutive calls wait 0, 1, 3, 7, 15 and 31 seconds, and from the seventh call on 60
        /// seconds (63 clipped).
        /// </summary>
        private void Reconnect() {
            log.Debug("Reconnect");
            lock (reconnectLock) {
                log.Debug("reconnectLock acquired {0}", retryAttempt);
                if (connection == null) return; // shut down: a failure reported after the close starts no reconnect

                // Scheduled work is cancelled so it does not fire while the connection is down.
                // OnConnect resumes the scheduler after a successful connect.
                scheduler.CancelAll();
                IsListingFiles = false; // a listing under way ends with the connection

                try {
                    connection.Close(true);
                } catch (Exception) {
                    // ignore
                }

                // exponential backoff up to 60s
                retryPeriodSecs = Math.Min(((int)Math.Pow(2, retryAttempt)) - 1, 60);
                retryAttempt++;

                if (reconnectTimer == null) {
                    reconnectTimer = new System.Threading.Timer(delegate(object state) {
                        if (connection == null) return; // shut down after this tick was queued
                        // A connection that came up by another route ends the countdown. The timer
                        // keeps ticking and returning here until the next Change call.
                        if (connection.IsConnected) {
                            log.Info("OnReconnect: Already connected");
                            return;
                        }

                        // With retryPeriodSecs at 3, the ticks at 1, 2 and 3 seconds show 3, 2 and
                        // 1; the fourth tick sees 0, stops the timer and connects. The value is
                        // copied before the decrement, so the GUI delegate shows the number for
                        // this tick.
                        if (retryPeriodSecs > 0) {
                            int countdownSeconds = retryPeriodSecs--;
                            Program.MainApplication.RunOnGuiThread(delegate() {
                                Program.MainApplication.DisableInterface("Reconnecting in " + countdownSeconds + " s", null);
                            });
                        } else {
                            Program.MainApplication.RunOnGuiThread(delegate() {
                                Program.MainApplication.DisableInterface("Reconnecting...", null);
                            });
                            // The timer is stopped before Connect so that no second connect starts
                            // while this one is in progress. The next Reconnect re-arms it.
                            reconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            Connect();
                        }
                    });
                }

                // The timer ticks every 1000 ms.
                // Each tick takes one second off retryPeriodSecs until it reaches zero and a
                // connect is started.
                reconnectTimer.Change(1000 /* 1s */, 1000);
            }
            log.Debug("Reconnect - exit");
        }

        /// <summary>
        /// Completes the connect. On success it re-enables the interface, ends the retry cycle,
        /// resumes the scheduler and sends the ShareApiVersion command, whose reply goes to
        /// OnShareApiVersion. Any failure, including one from those steps, is raised through Error
        /// and logged.
        /// </summary>
        private void OnConnect(IAsyncResult res) {
            log.Debug("OnConnect");

            try {
                connection.EndConnect(res);
                log.Debug("Connected");

                Program.MainApplication.RunOnGuiThread(delegate() {
                    Program.MainApplication.EnableInterface();
                });

                lock (reconnectLock) {
                    log.Debug("reconnectLock acquired");

                    // Setting retryAttempt to zero resets the backoff to its shortest step and
                    // lets RequestReconnect start a new cycle later.
                    retryAttempt = 0;
                    this.scheduler.Resume();
                }

                log.Debug("Invoke ShareApiVersion");
                connection.BeginInvokeAdminCommand("ShareApiVersion", new string[] { this.ShareApiVersion }, OnShareApiVersion, null);
            } catch (Exception ex) {
                this.Error(this, new ErrorEventArgs(ex));
                log.Error(ex);

                // A sign-in failure does not retry on its own. The counter is reset, the interface
                // shows the error and the server dialog opens; only details entered there lead to
                // a new connect, through the main application.
                if (ex is SFTPAuthenticationException) {
                    lock (reconnectLock) {
                        retryAttempt = 0;
                    }

                    Program.MainApplication.RunOnGuiThread(delegate() {
                        Program.MainApplication.DisableInterface("Sign-in error", "ObroVo was unable to log into the server with the user-name and password that you provided.  Please correct them or contact your system administrator if the problem persists.");

                        ServerDetails details = Program.MainApplication.ConfigureServer(Program.GetActiveMainForm());
                        if (details != null) {
                            Program.MainApplication.SetConnectionInformation(details.ServerAddress, details.UserName, details.Password);
                            Program.MainApplication.Reconnect();
                        }
                    });
                } else {
                    Program.MainApplication.RunOnGuiThread(delegate() {
                        Program.MainApplication.DisableInterface("Connection failed", null);
                    });
                    // Any other failure enters the timed backoff in Reconnect.
                    Reconnect();
                }
            }
        }

        /// <summary>
        /// Second step of start-up: reads the server's version from the result member of the
        /// JSON-RPC reply. A supported version leads on to the server-time and share-directory
        /// jobs; otherwise the host is shut down and given a new, unconnected connection. SFTP
        /// reply code 4 is shown as a server error and other SFTP errors are rethrown. Remote
        /// JSON-RPC errors go to HandleRemoteException, and anything else triggers Reconnect.
        /// </summary>
        private void OnShareApiVersion(IAsyncResult res) {
            log.Debug("OnShareApiVersion");

            try {
                String response = connection.EndInvokeAdminCommand(res);
                log.Debug("OnShareApiVersion response = {0}", response);

                // Its return value is discarded; the reply is parsed again below to read result.
                JsonRpc.Unmarshall(response);

                JsonObject result = (JsonObject)JsonSerializer.DeserializeObject(response);
                ServerApiVersion = (string)result["result"];

                if (ValidateServerVersion(ServerApiVersion)) {
                    BeginGetShareDirectoryPathsJob();
                } else {
                    // A rejected version leaves the host set up but not connected, and nothing
                    // here calls Activate again.
                    ShutdownServices();
                    InitializeConnection();
                }
            } catch (SFTPException sfe) {
                if (sfe.ReplyCode == 4) {
                    // Remove the first part of the error message, as it does not add value
                    string errorMessage = sfe.Message.Contains(":") ? sfe.Message.Substring((sfe.Message.IndexOf(":") + 1)).Trim() : sfe.Message;

                    // Strip the " (code=...)" suffix from the message
                    errorMessage = errorMessage.Contains(" (code=") ? errorMessage.Substring(0, errorMessage.IndexOf(" (code=")).Trim() : errorMessage;

                    // For a message "Failure: Sharing disabled (code=4)", the two trimming steps
                    // leave "Sharing disabled".
                    ReportServerError(errorMessage);
                } else {
                    throw;
                }
            } catch (JsonRpcRemoteException jre) {
                HandleRemoteException(jre);
            } catch (Exception ex) {
                this.Error(this, new ErrorEventArgs(ex));
                log.Error(ex);

                Reconnect();
            }
        }

        /// <summary>
        /// Accepts only the exact strings "1.1.0" and "1.2.0". Any other value, including null,
        /// reports a disconnect error and returns false. The catch covers failures inside the
        /// reporting call.
        /// </summary>
        private bool ValidateServerVersion(string version) {
            try {
                if (version != "1.1.0" && version != "1.2.0") {
                    ReportDisconnectError("The server you are connecting to is running an older, incompatible file-sharing version (" + version + "). Please install an older version of ObroVo to start file-sharing, or connect to a different server.", "Disconnected");
                    return false;
                }
            } catch (Exception ex) {
                log.Error("ValidateServerVersion", ex);
                ReportDisconnectError("Failed to complete version check", "Disconnected");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Codes below ERROR_NON_FATAL count as fatal. Messages come from resources named
        /// errorShort and errorLong followed by the code, so code 104 looks up errorShort104 and
        /// errorLong104; the Unknown entries are used when a key is missing. Fatal errors disable
        /// the interface and close the connection, ignoring any failure on close. Non-fatal errors
        /// only show the long message.
        /// </summary>
        public void HandleRemoteException(JsonRpcRemoteException ex) {
            log.Error(ex);
            bool isFatal = ex.Code < ERROR_NON_FATAL;

            Program.MainApplication.RunOnGuiThread(delegate() {
                string shortMsg = global::EnterpriseDT.Net.ObroVo.Properties.Resources.ResourceManager.GetString("errorShort" + ex.Code, global::EnterpriseDT.Net.ObroVo.Properties.Resources.Culture) ?? global::EnterpriseDT.Net.ObroVo.Properties.Resources.errorShortUnknown;
                string longMsg = global::EnterpriseDT.Net.ObroVo.Properties.Resources.ResourceManager.GetString("errorLong" + ex.Code, global::EnterpriseDT.Net.ObroVo.Properties.Resources.Culture) ?? global::EnterpriseDT.Net.ObroVo.Properties.Resources.errorLongUnknown;
                if (isFatal) {
                    Program.MainApplication.DisableInterface(shortMsg, longMsg);
                } else {
                    Program.MainApplication.ReportError(longMsg, false);
                }
            });

            if (isFatal) {
                try {
                    connection.Close(true);
                } catch {
                    // Ignore
                }
            }
        }

        //
        // List the shared files asynchronously through a polling list job.
        //

        public void BeginGetSharedFiles() {
            log.Debug("BeginGetSharedFiles");

            // Does nothing while a listing is already in progress. The list job is added without
            // persisting it, so it is never written to the job file. On later calls, a zero delay
            // reruns it at once through the scheduler.
            if (!IsListingFiles) {
                if (listFilesJob == null) {
                    log.Debug("New ListFileJob");
                    listFilesJob = new ListFilesJob(this, pollingRateSecs);
                    AddJob(listFilesJob, false);
                } else {
                    log.Debug("Rerun ListFileJob");
                    ScheduleRetry(listFilesJob, 0);
                }
            }
        }

        /// <summary>
        /// Adds the server-time job and then the share-directory job, neither of them persisted.
        /// AddJob begins each one as it is added.
        /// </summary>
        public void BeginGetShareDirectoryPathsJob() {
            AddJob(new GetServerTimeJob(this), false);
            AddJob(new GetShareDirPathsJob(this), false);
        }

        //
        // Add or replace the sharing information for the provided file
        //

        public void UpdateShare(SharedFile file) {
            // Replaces any entry under the same remote path with this object, then posts the list,
            // which also rewrites the cache through OnFileListChanged.
            lock (sharedFiles) {
                if (sharedFiles.ContainsKey(file.RemoteFilePath)) {sharedFiles.Remove(file.RemoteFilePath);}
                sharedFiles.Add(file.RemoteFilePath, file);
                PostFileList();
            }
        }

        /// <summary>
        /// Raises FileListUpdated with a copy of the current entries. Callers may hold the
        /// sharedFiles lock, which GetSharedFileList takes again on the same thread.
        /// </summary>
        private void PostFileList() {
            this.FileListUpdated(this, new FileListEventArgs {
                FileList = GetSharedFileList()
            });
        }

        //
        // Begin storing the specified file
        //

        public void BeginStoreFile(SharedFile file) {
            log.Debug("BeginStoreFile: {0}", file.LocalFilePath);

            // An existing entry under the remote path is kept, not replaced, and no list is posted
            // for it.
            lock (sharedFiles) {
                if (!sharedFiles.ContainsKey(file.RemoteFilePath)) {
                    sharedFiles.Add(file.RemoteFilePath, file);
                    PostFileList();
                }
            }

            // The store job is persisted and gets the local file's length as it is at this moment.
            // FileInfo.Length throws if the local file does not exist.
            AddJob(new StoreFileJob(this, file.RemoteFilePath, new FileInfo(file.LocalFilePath).Length, file.ShareType, file.Password, file.ExpiryDateUTC));
        }

        //
        // Begin synchronization asynchronously
        //

        public void BeginSynchronize(SharedFile file) {
            log.Debug("BeginSynchronize: {0}", file.LocalFilePath);
            // Jobs already working on the same remote file are cancelled first, and their wait
            // handles become the new job's Priors. The new job is persisted to the job file.
            IEnumerable<WaitHandle> priors = CancelFileJobs(file.RemoteFilePath);
            AddJob(new SynchronizeJob(this, file.RemoteFilePath), true, priors);
        }

        public void BeginDownloading(SharedFile file) {
            log.Debug("BeginDownloading: {0}", file.LocalFilePath);
            // Follows the same pattern as BeginSynchronize: earlier jobs for the file are
            // cancelled and handed over as Priors before the persisted download job is added.
            IEnumerable<WaitHandle> priors = CancelFileJobs(file.RemoteFilePath);
            AddJob(new DownloadJob(this, file.LocalFilePath, file.RemoteFilePath), true, priors);
        }

        public void BeginUploading(SharedFile file) {
            log.Debug("BeginUploading: {0}", file.LocalFilePath);
            IEnumerable<WaitHandle> priors = CancelFileJobs(file.RemoteFilePath);

            // sanity check that the file hasn't changed size (and switch to store if it has)
            if (file.ExpectedFileSize != new FileInfo(file.LocalFilePath).Length) {
                BeginStoreFile(file);
                return;
            }

            AddJob(new UploadJob(this, file.LocalFilePath, file.RemoteFilePath), true, priors);
        }

        public void BeginRemoveFile(SharedFile file) {
            log.Debug("BeginRemoveFile: {0}", file.LocalFilePath);
            // Earlier jobs on the file are cancelled before the removal job is added. The entry
            // itself stays in sharedFiles until something calls RemoveFile.
            IEnumerable<WaitHandle> priors = CancelFileJobs(file.RemoteFilePath);
            AddJob(new RemoveFileJob(this, file.RemoteFilePath), true, priors);
        }

        public void BeginChangeExpiryDate(SharedFile file, DateTime expiryDate) {
            log.Debug("BeginChangeExpiryDate: {0}: {1}", file.LocalFilePath, expiryDate.ToString());
            // Unlike the transfer methods, expiry and sharing changes do not cancel other jobs on
            // the same file. Both kinds of job are persisted.
            AddJob(new ChangeExpiryJob(this, file.RemoteFilePath, expiryDate), true);
        }

        internal void BeginChangeSharing(SharedFile file, ShareType shareType, string password, DateTime? expiryDate) {
            log.Debug("BeginChangeSharing: {0}: {1}", file.LocalFilePath, shareType);
            AddJob(new ChangeSharingJob(this, file.RemoteFilePath, shareType, password, expiryDate), true);
        }

        //
        // Remove a shared file from the local (non-persistent) cache
        // 
        public void RemoveFile(string filePath) {
            log.Debug("RemoveFile");
            // Removing an absent path leaves the dictionary unchanged, but the list is still
            // posted and the cache rewritten.
            lock (sharedFiles) {
                log.Debug("sharedFiles lock acquired");
                sharedFiles.Remove(filePath);
                PostFileList();
            }
        }

        //
        // Get a list of the shared files
        //

        public IEnumerable<SharedFile> GetSharedFiles() {
            log.Debug("GetSharedFiles");
            lock (sharedFiles) {
                log.Debug("sharedFiles lock acquired");
                // This returns a snapshot of the values, so reading it after the lock is
                // released does not see concurrent changes.
                return new List<SharedFile>(sharedFiles.Values);
            }
        }

        //
        // Get the status of a shared file
        //

        public SharedFile GetSharedFile(string filename) {
            log.Debug("GetSharedFile");
            lock (sharedFiles) {
                log.Debug("sharedFiles lock acquired");
                SharedFile file = null;
                // TryGetValue leaves file null when the key is absent, so callers get null rather
                // than an exception.
                sharedFiles.TryGetValue(filename, out file);
                return file;
            }
        }

        //
        // Set the status of a specific shared file
        //

        internal void SetFileStatus(string filePath, SharedFileStatus status) {
            // Changes the entry in place and saves the cache directly, without raising a list
            // event. An unknown path throws MissingShareException.
            log.Debug("SetFileStatus: {0}={1}", filePath, status);

            SharedFile file;
            lock (sharedFiles) {
                file = GetSharedFile(filePath);
                if (file != null) {
                    file.FileStatus = status;
                    WriteFileCache();
                } else {
                    throw new MissingShareException("Missing share {0}", filePath);
                }
            }
        }

        //
        // Set the sharing details of a specific shared file
        //

        internal void SetFileSharing(string filePath, ShareType shareType, DateTime? expiryDate) {
            // Follows the same contract as SetFileStatus, applied to share type and expiry.
            log.Debug("SetFileSharing: {0}", filePath);

            SharedFile file;
            lock (sharedFiles) {
                file = GetSharedFile(filePath);
                if (file != null) {
                    file.SetShareDetails(shareType, expiryDate);
                    WriteFileCache();
                } else {
                    throw new MissingShareException("Missing share {0}", filePath);
                }
            }
        }

        //
        // Populate the local (non-persistent) file cache from a server file listing
        //

        internal void UpdateFileList(List<ShareFileInfo> newFileInfos, bool isCompleteListing) {
            // Merges a server listing into sharedFiles. Known entries keep their SharedFile object
            // and are refreshed from the server only while in the Stored or Synchronizing status;
            // unknown paths get new objects. Local entries missing from the listing survive when
            // the listing is partial, or when IsIndeterminateStatus accepts their status.
            log.Debug("UpdateFileList");

            List<SharedFile> files = new List<SharedFile>();
            SharedFile f;
            lock (sharedFiles) {
                log.Debug("sharedFiles lock acquired");
                foreach (ShareFileInfo info in newFileInfos) {
                    f = GetSharedFile(info.FilePath);
                    if (f == null) {
                        f = new SharedFile(info, this);
                    } else if (f.FileStatus == SharedFileStatus.Stored || f.FileStatus == SharedFileStatus.Synchronizing) {
                        // do not overwrite local status with server status while a job is pending
                        f.UpdateFromFileInfo(info);
                    }
                    files.Add(f);
                }

                // Add all local files that are in an indeterminate state
                foreach (SharedFile file in sharedFiles.Values) {
                    // Entries matched above were added to files as the same objects, so they are
                    // skipped here. In a complete listing, an unlisted entry with status
                    // RemovingShare is kept, while one with status Stored is dropped.
                    if (!files.Contains(file)) {
                        if (!isCompleteListing || IsIndeterminateStatus(file.FileStatus)) {
                            files.Add(file);
                        }
                    }
                }

                // The dictionary is rebuilt from files. Dictionary.Add throws if two entries carry
                // the same RemoteFilePath.
                sharedFiles.Clear();
                foreach (SharedFile file in files) {
                    sharedFiles.Add(file.RemoteFilePath, file);
                }
            }

            // The list event fires outside the sharedFiles lock and writes the cache through
            // OnFileListChanged.
            IsListingFiles = false;
            this.FileListInitialized(this, new FileListEventArgs {
                FileList = GetSharedFileList()
            });

            Program.MainApplication.RunOnGuiThread(delegate() {
                Program.MainApplication.EnableInterface();

                // The startup queue is read and cleared on the GUI thread, so its files go to
                // StoreFiles once, after the next merged listing.
                if (shareFilesOnStartup.Count > 0) {
                    Program.MainApplication.StoreFiles(shareFilesOnStartup.ToArray(), shareFilesOnStartupType, null);
                    shareFilesOnStartup.Clear();
                }
            });
        }

        /// <summary>
        /// Lists the statuses for which UpdateFileList keeps a local entry even when a complete
        /// listing omits it. Such an entry in any other status is dropped.
        /// </summary>
        private static bool IsIndeterminateStatus(SharedFileStatus status) {
            switch (status) {
                case SharedFileStatus.GettingShareId:
                case SharedFileStatus.RemovingShare:
                case SharedFileStatus.DeletingFile:
                case SharedFileStatus.UploadCancelled:
                    return true;
                default:
                    return false;
            }
        }

        //
        // Whether the host is sharing a specific file.
        // Checks the file cache, so file need not exist locally or remotely.
        //

        public bool HasFile(string pathName) {
            // Only the cache is consulted, and the key must match the remote path exactly.
            lock (sharedFiles) {
                return sharedFiles.ContainsKey(pathName);
            }
        }

        #region Cache
        //
        // Get the file cache file path
        //

        private string FileCachePath() {
            // Uses one cache file per server: a server address S gives S.files.json under the
            // local application data root. JobQueuePath gives S.jobs.json beside it.
            return Path.Combine(MainApplication.LocalAppDataRoot, global::EnterpriseDT.Net.ObroVo.Properties.Settings.Default.ServerAddress + ".files.json");
        }
        private string JobQueuePath() {
            return Path.Combine(MainApplication.LocalAppDataRoot, global::EnterpriseDT.Net.ObroVo.Properties.Settings.Default.ServerAddress + ".jobs.json");
        }

        //
        // Write the non-persistent file list to the store
        //

        public void WriteFileCache() {
            // Serializes each entry's GetProperties pairs as one JSON object and overwrites the
            // whole file. Failures, including I/O errors, are logged and not thrown, so callers
            // carry on with an unsaved cache.
            log.Debug("WriteFileCache: {0}", FileCachePath());
            try {
                lock (sharedFiles) {
                    log.Debug("sharedFiles lock acquired");

                    JsonArray list = new JsonArray();
                    foreach (SharedFile file in sharedFiles.Values) {
                        JsonObject obj = new JsonObject();
                        foreach (KeyValuePair<string, object> pair in file.GetProperties()) {
                            obj[pair.Key] = pair.Value;
                        }
                        list.Add(obj);
                    }

                    File.WriteAllText(FileCachePath(), JsonSerializer.SerializeObject(list, jsonFormat));
                }
            } catch (Exception ex) {
                log.Error("Failed to write file cache: {0}", ex, ex.Message);
            }
        }

        //
        // Read the list of shared files.
        // Returns null on error.
        //

        public Dictionary<string /* remote file */, SharedFile> ReadFileCache() {
            // A missing or empty file, and any parse or add failure, all return null. A file
            // holding an empty JSON array returns an empty dictionary, which Activate treats as a
            // cache and posts. Two entries with the same RemoteFilePath make Add throw, so the
            // whole read returns null.
            log.Debug("ReadFileCache");

            Dictionary<string, SharedFile> files = new Dictionary<string, SharedFile>();
            try {
                String text = File.Exists(FileCachePath()) ? File.ReadAllText(FileCachePath()) : "";
                if (text != "") {
                    JsonArray list = (JsonArray)JsonSerializer.DeserializeObject(text);
                    SharedFile sf;
                    foreach (JsonObject obj in list) {
                        sf = new SharedFile(obj, this);
                        files.Add(sf.RemoteFilePath, sf);
                    }
                } else {
                    files = null;
                }
            } catch (Exception ex) {
                files = null; // should force a refresh
                log.Error("Failed to read file cache: {0}", ex, ex.Message);
            }
            return files;
        }

        /// <summary>
        /// Handles both list events. The event data is ignored, and the cache is rebuilt from
        /// sharedFiles.
        /// </summary>
        private void OnFileListChanged(object sender, EventArgs ex) {
            log.Debug("OnFileListChanged");
            WriteFileCache();
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Both Dispose overloads only run ShutdownServices, so disposing a host that is already
        /// shut down does nothing.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing) {
            ShutdownServices();
        }
        #endregion IDisposable

        /// <summary>
        /// Returns a copy so that event handlers can walk it while other threads change
        /// sharedFiles.
        /// </summary>
        private List<SharedFile> GetSharedFileList() {
            log.Debug("GetSharedFileList");
            lock (sharedFiles) {
                log.Debug("sharedFiles lock acquired");
                List<SharedFile> list = new List<SharedFile>();
                foreach (SharedFile file in sharedFiles.Values) {
                    list.Add(file);
                }
                return list;
            }
        }

        #region Persistence
        //
        // Load pending jobs from the store and queue them for execution. 
        //

        internal void ReadStore() {
            // Replaces the in-memory job list with the jobs from the job file and begins each one.
            // They are added with persist off, so the file is not rewritten while it is being
            // loaded. On failure the user is told, and hasReadStore is not set here.
            log.Debug("ReadStore");

            try {
                lock (jobs) {
                    jobs.Clear();
                    List<Job> readJobs = ReadJobFile();
                    foreach (Job job in readJobs) {
                        AddJob(job, false);
                    }
                    hasReadStore = true;
                }
            } catch (Exception ex) {
                log.Error("Could not read store", ex);
                Program.MainApplication.ReportError("Unable to continue any previous synchronizations.  Please re-synchronize any files that are only partly synchronized.", false);
            }
        }

        //
        // Queue a job for execution
        //

        private void AddJob(Job job, bool persist = true, IEnumerable<WaitHandle> priors = null) {
            // Records the job, raises JobAdded and, when persist is set, rewrites the job file,
            // all under lock(jobs). Begin runs after the lock is released, so other threads are
            // not held up while the job starts. If WriteJobFile throws, the exception propagates
            // and the job is not begun, though it stays in the list.
            log.Debug("AddJob {0}", job);

            lock (jobs) {
                log.Debug("jobs lock acquired");
                job.JobStatus = "Added";
                job.Priors = priors;
                jobs.Add(job);
                this.JobAdded(this, new JobEventArgs { Job = job });
                if (persist) {
                    WriteJobFile(jobs);
                }
            }

            job.JobStatus = "Finished";
            log.Debug("Beginning job {0}", job);
            job.Begin();
        }

        /// <summary>
        /// Removes the job unless CancelFileJobs is walking the list, then calls Finish and raises
        /// JobFinished, all under lock(jobs). It rewrites the job file only when this job was
        /// persistent.
        /// </summary>
        internal void FinishJob(Job job) {
            log.Debug("Finishing job {0}", job);

            lock (jobs) {
                log.Debug("jobs lock acquired");

                job.JobStatus = "Finished";
                if (jobCleanup) {
                    jobs.Remove(job);
                }
                job.Finish();
                this.JobFinished(this, new JobEventArgs { Job = job });
                if (job.IsPersistent) {
                    WriteJobFile(jobs);
                }
            }
        }

        /// <summary>
        /// Runs Begin again after delayMs through the scheduler, keyed by the job's type name plus
        /// its JobID; a delay of 0 reruns it at once. The status shows the local clock time of the
        /// retry, so 90000 ms from 14:00:00 shows "Retrying at 14:01:30".
        /// </summary>
        internal void ScheduleRetry(Job job, int delayMs) {
            string retryTime;
            retryTime = DateTime.Now.AddMilliseconds(delayMs).ToString("HH:mm:ss");
            log.Debug("Retrying job {0} at {1}", job, retryTime);
            job.JobStatus = "Retrying at " + retryTime;
            this.scheduler.Add(delayMs, job.GetType().Name + job.JobID, () => {
                job.JobStatus = "Retrying now";
                job.Begin();
            });
        }

        // Cancel any pending jobs that are scheduled to relate to the given file.
        internal IEnumerable<WaitHandle> CancelFileJobs(string remoteFile) {
            // Cancels every FileJob whose RemoteFile equals remoteFile exactly and returns the
            // wait handles from Cancel, for a new job to use as Priors. The cancelled jobs are
            // dropped from jobs without raising JobFinished and without rewriting the job file.
            log.Debug("CancelFileJobs {0}", remoteFile);

            lock (jobs) {
                log.Debug("jobs lock acquired");

                List<Job> finishing = new List<Job>();
                List<WaitHandle> handles = new List<WaitHandle>();
                try {
                    // With jobCleanup off, a FinishJob reached from Cancel on this thread cannot
                    // remove entries from jobs while the foreach walks it; such a removal would
                    // end the loop with an exception. The finally turns it back on even if Cancel
                    // throws.
                    jobCleanup = false;
                    foreach (Job job in jobs) {
                        log.Debug("Cancelling {0}", job);
                        if (job is FileJob && ((FileJob)job).RemoteFile == remoteFile) {
                            handles.Add(job.Cancel());
                            finishing.Add(job);
                        }
                    }
                } finally {
                    jobCleanup = true;
                }

                foreach (Job job in finishing) {
                    jobs.Remove(job);
                }

                return handles;
            }
        }

        #endregion

        internal void SetPollingRateSecs(int pollingRateSecs) {
            // Stores the new rate for any list job created later. When a job exists and no listing
            // is running, the rate is applied to it and the next run is put off by one full
            // period, so 30 seconds schedules it 30000 ms out.
            this.pollingRateSecs = pollingRateSecs;
            log.Debug("SetPollingRateSecs {0}", pollingRateSecs);

            if (listFilesJob != null && !IsListingFiles) {
                listFilesJob.PollingRateSecs = pollingRateSecs;
                ScheduleRetry(listFilesJob, pollingRateSecs * 1000);
            }
        }

        // Read pending tasks from store (JSON)
        public List<Job> ReadJobFile() {
            // Rebuilds jobs from entries of the form {"type": class name, "properties": {...}}
            // written by WriteJobFile, creating each one through JobFactory by that name. An entry
            // that fails to build or deserialize is logged and skipped. A KeyNotFoundException
            // outside the per-entry try, which includes the read of "type", becomes a
            // SerializationException. A missing file yields an empty list.
            log.Debug("ReadJobFile");

            List<Job> jobs = new List<Job>();
            try {
                jobs.Clear();

                String text = File.Exists(JobQueuePath()) ? File.ReadAllText(JobQueuePath()) : "";
                if (text != "") {
                    JsonArray list = (JsonArray)JsonSerializer.DeserializeObject(text);
                    foreach (JsonObject obj in list) {
                        string t = (string)obj["type"];
                        try {
                            JsonObject info = (JsonObject)obj["properties"];
                            Job job = JobFactory.NewJob(t, this);
                            job.Deserialize(info);
                            jobs.Add(job);
                        } catch (Exception ex) {
                            this.log.Error("Could not deserialize job of type {0}", ex, t);
                        }
                    }
                }

                log.Debug("ReadJobFile successfully");
                return jobs;
            } catch (KeyNotFoundException ex) {
                throw new SerializationException("Missing property in store file", ex);
            }
        }

        // Write pending tasks to store (JSON)
        private void WriteJobFile(List<Job> jobs) {
            // Writes only persistent jobs and overwrites the whole file. Errors are not caught
            // here and reach the AddJob or FinishJob caller.
            log.Debug("WriteJobFile");

            JsonArray list = new JsonArray(jobs.Count);
            foreach (Job job in jobs) {
                if (job.IsPersistent) {
                    JsonObject obj = new JsonObject();
                    obj["type"] = job.GetType().Name;

                    JsonObject props = new JsonObject();
                    job.Serialize(props);
                    obj["properties"] = props;

                    list.Add(obj);
                }
            }

            File.WriteAllText(JobQueuePath(), JsonSerializer.SerializeObject(list, jsonFormat));
            log.Debug("WriteJobFile complete");
        }

        /// <summary>
        /// Passes the text with the flag set to true. ReportDisconnectError instead passes title
        /// before text to the main application's three-argument ReportError.
        /// </summary>
        internal void ReportServerError(string text) {
            Program.MainApplication.ReportError(text, true);
        }

        internal void ReportDisconnectError(string text, string title) {
            Program.MainApplication.ReportError(title, text, true);
        }

        /// <summary>
        /// The default expiry is 30 days from the server's current UTC time, not the client's.
        /// </summary>
        public DateTime GetDefaultExpiryTime() {
            return ServerUtcNow.AddDays(DEFAULT_EXPIRY_DAYS);
        }

        /// <summary>
        /// Adds the offset: with a ServerTimeOffset of +2 minutes, 10:00 local UTC becomes 10:02
        /// server UTC. ConvertServerUtcToLocalUtc subtracts it to undo this.
        /// </summary>
        public DateTime ConvertLocalUtcToServerUtc(DateTime localTime) {
            return localTime + serverTimeOffset;
        }

        public DateTime ConvertServerUtcToLocalUtc(DateTime serverTime) {
            log.Info("ConvertServerUtcToLocalUtc");
            log.Info("Server time = {0}", serverTime);
            log.Info("Offset      = {0}", serverTimeOffset);
            return serverTime - serverTimeOffset;
        }

        /// <summary>
        /// Turns a server UTC time into the client's UTC, then into its local zone, and formats it
        /// with the current culture's short date and short time.
        /// </summary>
        public string FormatUtcTimestamp(DateTime timestamp) {
            timestamp = ConvertServerUtcToLocalUtc(timestamp);
            timestamp = timestamp.ToLocalTime();
            return timestamp.ToShortDateString() + " " + timestamp.ToShortTimeString();
        }
    }
}
