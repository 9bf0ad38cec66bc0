/*
 * Defines the shared vocabulary of the FTP library: enums for transfer settings and protocols, the
 * reply and exception types that carry server reply codes, event-argument classes with their
 * handler delegates, and the client interfaces the protocol implementations share. A few small
 * helpers hold real logic. WildcardFilter turns a '*'/'?' pattern into an anchored,
 * case-insensitive regular expression. BandwidthThrottler makes a transfer loop wait until its
 * byte count falls back within a bytes-per-second limit. FileTypes picks ASCII or binary mode from
 * a file extension. Reply codes stay strings in FTPReply and become integers only inside an
 * FTPException, where -1 stands for no code.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using EnterpriseDT.Util;
using EnterpriseDT.Net.Ftp.Http;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>Transfer type: ASCII (TYPE A) or binary (TYPE I).</summary>
    public enum FTPTransferType { BINARY = 1, ASCII = 2 }

    /// <summary>Data connection mode.</summary>
    public enum FTPConnectMode { ACTIVE = 1, PASV = 2 }

    /// <summary>Protocol used by a connection component.</summary>
    public enum FileTransferProtocol { FTP, FTPSExplicit, FTPSImplicit, SFTP, SCP, HTTP }

    /// <summary>How an upload treats an existing remote file.</summary>
    public enum WriteMode { Overwrite, Append, Resume }

    /// <summary>Direction of a transfer.</summary>
    public enum TransferDirection { UPLOAD = 1, DOWNLOAD = 2 }

    /// <summary>Kind of filter in synchronization rules.</summary>
    public enum FTPFilterType { Wildcard, RegularExpression, Callback }

    /// <summary>Action decided for a file during synchronization.</summary>
    public enum FTPSyncFileAction { None, Upload, Download, DeleteLocal, DeleteRemote }

    /// <summary>How the main connection takes part in concurrent transfers.</summary>
    public enum PoolMode { Automatic, UseMainConnection, ReserveMainConnection }

    /// <summary>How a secure server's certificate is validated.</summary>
    public enum SecureFTPServerValidationType { None, Automatic, AutomaticNoNameCheck, Callback }

    /// <summary>Identifies the synchronous method that an asynchronous task runs.</summary>
    public enum MethodIdentifier
    {
        /// <summary>
        /// Each value names one synchronous operation; MethodIdentifierAttribute ties a value and
        /// an argument signature to the method that an asynchronous task runs.
        /// </summary>
        Connect, Close, Login, SendUserName, SendPassword, ResumeTransfer, ResumeNextTransfer,
        ResumeNextDownload, CancelResume, UploadStream, UploadByteArray, UploadFile, UploadDirectory,
        UploadMultiple, DownloadStream, DownloadByteArray, DownloadFile, DownloadDirectory,
        DownloadMultiple, DeleteFile, DeleteMultipleFiles, DeleteDirectory, DeleteDirectoryTree,
        Synchronize, InvokeSiteCommand, InvokeFTPCommand, GetFeatures, GetSystemType, GetCommandHelp,
        GetFileInfos, GetFiles, CreateDirectory, GetWorkingDirectory, ChangeWorkingDirectory,
        ChangeWorkingDirectoryUp, RenameFile, GetSize, Exists, DirectoryExists, GetLastWriteTime,
        SetLastWriteTime, TransferFileFXP, GetLocalCrc, GetRemoteCrc, InvokeAdminCommand
    }

    /// <summary>Marks the method a task with the given identifier and argument types runs.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class MethodIdentifierAttribute : Attribute
    {
        private MethodIdentifier identifier;
        private Type[] argumentTypes;

        /// <summary>
        /// AllowMultiple lets one method carry several of these, one per identifier and argument
        /// list it serves. Passing an explicit null for the params array stores an empty array, so
        /// ArgumentTypes is never null.
        /// </summary>
        public MethodIdentifierAttribute(MethodIdentifier identifier, params Type[] argumentTypes)
        {
            this.identifier = identifier;
            this.argumentTypes = argumentTypes ?? new Type[0];
        }

        public MethodIdentifier Identifier { get { return identifier; } }

        public Type[] ArgumentTypes { get { return argumentTypes; } }
    }

    /// <summary>A reply from the server: the 3-digit code, its text and the raw lines.</summary>
    public class FTPReply
    {
        private string replyCode;
        private string replyText;
        private string[] replyData;

        /// <summary>
        /// replyData defaults to null, which ReplyData reports for a single-line reply. The code
        /// stays a string, so a value such as "550" becomes a number only inside FTPException.
        /// </summary>
        internal FTPReply(string replyCode, string replyText, string[] replyData = null)
        {
            this.replyCode = replyCode;
            this.replyText = replyText;
            this.replyData = replyData;
        }

        /// <summary>The 3-digit reply code.</summary>
        public string ReplyCode { get { return replyCode; } }

        /// <summary>The text after the code on the last line.</summary>
        public string ReplyText { get { return replyText; } }

        /// <summary>All lines of a multi-line reply (null for a single line).</summary>
        public string[] ReplyData { get { return replyData; } }

        /// <summary>
        /// Joins code and text with one space, so code "226" and text "Transfer complete" give "226
        /// Transfer complete". The extra lines in ReplyData are left out.
        /// </summary>
        public override string ToString() { return replyCode + " " + replyText; }
    }

    /// <summary>Base of the file-transfer exceptions.</summary>
    [Serializable]
    public class FileTransferException : Exception
    {
        /// <summary>
        /// Starts at -1, so every constructor that takes no code, including the serialization one,
        /// reports no reply code.
        /// </summary>
        private int replyCode = -1;

        public FileTransferException(string message) : base(message) { }

        public FileTransferException(string message, Exception innerException) : base(message, innerException) { }

        public FileTransferException(string message, int replyCode) : base(message)
        {
            this.replyCode = replyCode;
        }

        protected FileTransferException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

        /// <summary>The server's reply code, or -1 if none.</summary>
        public int ReplyCode { get { return replyCode; } }
    }

    /// <summary>An FTP error, usually a reply the server gave with an unexpected code.</summary>
    [Serializable]
    public class FTPException : FileTransferException
    {
        public FTPException(string message) : base(message) { }

        public FTPException(string message, Exception innerException) : base(message, innerException) { }

        public FTPException(string message, int replyCode) : base(message, replyCode) { }

        /// <summary>
        /// Takes the code as the server sent it. ParseCode turns "421" into 421, and turns null or
        /// any text that is not an integer into -1.
        /// </summary>
        public FTPException(string message, string replyCode) : base(message, ParseCode(replyCode)) { }

        /// <summary>
        /// Builds the exception straight from a reply, so Message holds the server's own text and
        /// ReplyCode the parsed number.
        /// </summary>
        internal FTPException(FTPReply reply) : base(reply.ReplyText, ParseCode(reply.ReplyCode)) { }

        private static int ParseCode(string code)
        {
            int value;
            return int.TryParse(code, out value) ? value : -1;
        }
    }

    /// <summary>A reply that could not be parsed.</summary>
    [Serializable]
    public class MalformedReplyException : FTPException
    {
        public MalformedReplyException(string message) : base(message) { }
    }

    /// <summary>Thrown when a transfer or operation was cancelled.</summary>
    [Serializable]
    public class FTPTransferCancelledException : FTPException
    {
        /// <summary>
        /// Bytes moved before the cancellation took effect, as given by whoever threw the
        /// exception.
        /// </summary>
        private long bytesTransferred;

        public FTPTransferCancelledException(string message, long bytesTransferred) : base(message)
        {
            this.bytesTransferred = bytesTransferred;
        }

        public long BytesTransferred { get { return bytesTransferred; } }
    }

    /// <summary>Base class of the FTP event arguments.</summary>
    public class FTPEventArgs : EventArgs
    {
        /// <summary>
        /// Stays -1 until set, marking an event that belongs to no asynchronous task. IsGuiThread
        /// can be set only within this assembly.
        /// </summary>
        private int taskID = -1;
        private bool isGuiThread;

        public int TaskID { get { return taskID; } set { taskID = value; } }

        public bool IsGuiThread { get { return isGuiThread; } internal set { isGuiThread = value; } }
    }

    public class FTPErrorEventArgs : FTPEventArgs
    {
        private Exception exception;
        private string syncMethodName;
        private object[] arguments;

        /// <summary>
        /// Records which synchronous method failed and the arguments it received, so a handler can
        /// tell which operation the exception belongs to.
        /// </summary>
        public FTPErrorEventArgs(Exception exception, string syncMethodName, object[] arguments)
        {
            this.exception = exception;
            this.syncMethodName = syncMethodName;
            this.arguments = arguments;
        }

        public Exception Exception { get { return exception; } }
        public string SyncMethodName { get { return syncMethodName; } }
        public object[] Arguments { get { return arguments; } }
    }

    public class FTPLoadSaveEventArgs : FTPEventArgs
    {
        public enum LoadSaveType { Load, Save, Clear }

        private LoadSaveType type;
        private string fileName;

        public FTPLoadSaveEventArgs(LoadSaveType type, string fileName)
        {
            this.type = type;
            this.fileName = fileName;
        }

        public LoadSaveType Type { get { return type; } }
        public string FileName { get { return fileName; } }
    }

    /// <summary>Start or end of a transfer in a client.</summary>
    public class TransferEventArgs : FTPEventArgs
    {
        private string localFilePath;
        private TransferDirection direction;
        private FTPTransferType transferType;

        /// <summary>
        /// Used for stream transfers. LocalFilePath stays null here because there is no local file.
        /// </summary>
        public TransferEventArgs(Stream dataStream, string remoteFilename, TransferDirection direction, FTPTransferType transferType)
        {
            this.direction = direction;
            this.transferType = transferType;
        }

        public TransferEventArgs(string localFilePath, string remoteFilename, TransferDirection direction, FTPTransferType transferType)
        {
            this.localFilePath = localFilePath;
            this.direction = direction;
            this.transferType = transferType;
        }

        public string LocalFilePath { get { return localFilePath; } }
        public TransferDirection Direction { get { return direction; } }
        public FTPTransferType TransferType { get { return transferType; } }
    }

    public class BytesTransferredEventArgs : FTPEventArgs
    {
        private string remoteFile;
        private long byteCount;
        private long resumeOffset;

        /// <summary>
        /// Carries the running byte count for remoteFile together with the offset a resumed
        /// transfer started from.
        /// </summary>
        public BytesTransferredEventArgs(string remoteFile, long byteCount, long resumeOffset)
        {
            this.remoteFile = remoteFile;
            this.byteCount = byteCount;
            this.resumeOffset = resumeOffset;
        }

        public string RemoteFile { get { return remoteFile; } }
        public long ByteCount { get { return byteCount; } }
        public long ResumeOffset { get { return resumeOffset; } }
    }

    /// <summary>Before or after a file is transferred or deleted by a connection component.</summary>
    public class FTPFileTransferEventArgs : FTPCancelableEventArgs
    {
        private string localPath;
        private Stream localStream;
        private byte[] localBytes;
        private string remoteFile;
        private string remoteDirectory;
        private long remoteFileSize;
        private DateTime lastWriteTime;
        private bool append;

        /// <summary>
        /// The cancellation flags and any exception go to FTPCancelableEventArgs, and the rest is
        /// stored as given. Any of localPath, localStream and localBytes may be null, and the
        /// getters below handle a null path.
        /// </summary>
        internal FTPFileTransferEventArgs(bool canBeCancelled, string localPath, Stream localStream, byte[] localBytes,
            string remoteFile, string remoteDirectory, long remoteFileSize, DateTime lastWriteTime, bool append,
            bool cancelled, Exception ex)
            : base(canBeCancelled, cancelled, ex)
        {
            this.localPath = localPath;
            this.localStream = localStream;
            this.localBytes = localBytes;
            this.remoteFile = remoteFile;
            this.remoteDirectory = remoteDirectory;
            this.remoteFileSize = remoteFileSize;
            this.lastWriteTime = lastWriteTime;
            this.append = append;
        }

        public string LocalPath { get { return localPath; } }
        /// <summary>
        /// Null when no local path was given; otherwise the last part of the path, so "data/a.txt"
        /// gives "a.txt".
        /// </summary>
        public string LocalFile { get { return localPath == null ? null : Path.GetFileName(localPath); } }
        /// <summary>
        /// Reads the file system on every call. Gives -1 when there is no path or no file at that
        /// path, for instance before a download has created it.
        /// </summary>
        public long LocalFileSize { get { return localPath != null && File.Exists(localPath) ? new FileInfo(localPath).Length : -1; } }
        public Stream Stream { get { return localStream; } }
        public byte[] Bytes { get { return localBytes; } }
        public string RemoteFile { get { return remoteFile; } }
        public string RemoteFileName { get { return PathUtil.GetFileName(remoteFile); } }
        public string RemoteDirectory { get { return remoteDirectory; } }
        /// <summary>
        /// An absolute remoteFile is returned as is, and null stays null. A relative one such as
        /// "a.txt" is joined to remoteDirectory, for example "/pub", by PathUtil.Combine.
        /// </summary>
        public string RemotePath { get { return remoteFile == null || PathUtil.IsAbsolute(remoteFile) ? remoteFile : PathUtil.Combine(remoteDirectory, remoteFile); } }
        public long RemoteFileSize { get { return remoteFileSize; } }
        public DateTime LastWriteTime { get { return lastWriteTime; } }
        public bool Append { get { return append; } }
    }

    /// <summary>Before or after a remote file is renamed.</summary>
    public class FTPFileRenameEventArgs : FTPCancelableEventArgs
    {
        private string oldFilePath;
        private string newFilePath;
        private string directory;

        /// <summary>
        /// One directory is stored for both paths, so OldDirectory and NewDirectory report the same
        /// value. The file names are the last part of each path.
        /// </summary>
        internal FTPFileRenameEventArgs(bool canBeCancelled, string directory, string oldFilePath, string newFilePath, bool cancelled, Exception ex)
            : base(canBeCancelled, cancelled, ex)
        {
            this.directory = directory;
            this.oldFilePath = oldFilePath;
            this.newFilePath = newFilePath;
        }

        public string OldFileName { get { return PathUtil.GetFileName(oldFilePath); } }
        public string NewFileName { get { return PathUtil.GetFileName(newFilePath); } }
        public string OldDirectory { get { return directory; } }
        public string NewDirectory { get { return directory; } }
    }

    /// <summary>Before or after a directory is changed, created or deleted.</summary>
    public class FTPDirectoryEventArgs : FTPCancelableEventArgs
    {
        private string oldDirectory;
        private string newDirectory;
        private DateTime lastWriteTime;

        /// <summary>
        /// Shortcut for an event that cannot be cancelled and has not been cancelled.
        /// </summary>
        internal FTPDirectoryEventArgs(string oldDirectory, string newDirectory, DateTime lastWriteTime, Exception ex)
            : this(false, oldDirectory, newDirectory, lastWriteTime, false, ex) { }

        internal FTPDirectoryEventArgs(bool canBeCancelled, string oldDirectory, string newDirectory, DateTime lastWriteTime, bool cancelled, Exception ex)
            : base(canBeCancelled, cancelled, ex)
        {
            this.oldDirectory = oldDirectory;
            this.newDirectory = newDirectory;
            this.lastWriteTime = lastWriteTime;
        }

        public string OldDirectory { get { return oldDirectory; } }
        public string NewDirectory { get { return newDirectory; } }
        /// <summary>
        /// Returns the same value as NewDirectory.
        /// </summary>
        public string NewDirectoryPath { get { return newDirectory; } }
        public DateTime LastWriteTime { get { return lastWriteTime; } }
    }

    /// <summary>
    /// Handler types for the events of the clients and connection components; each takes the sender
    /// and its own argument class.
    /// </summary>
    public delegate void FTPTaskEventHandler(object sender, FTPTaskEventArgs e);
    public delegate void FTPLoadSaveEventHandler(object sender, FTPLoadSaveEventArgs e);
    public delegate void FTPSyncEventHandler(object sender, FTPSyncEventArgs e);
    public delegate void FTPSyncFileEventHandler(object sender, FTPSyncFileEventArgs e);
    public delegate void FTPErrorEventHandler(object sender, FTPErrorEventArgs e);
    public delegate void FTPConnectionEventHandler(object sender, FTPConnectionEventArgs e);
    public delegate void FTPLogInEventHandler(object sender, FTPLogInEventArgs e);
    public delegate void FTPDirectoryEventHandler(object sender, FTPDirectoryEventArgs e);
    public delegate void FTPDirectoryListEventHandler(object sender, FTPDirectoryListEventArgs e);
    public delegate void FTPFileTransferEventHandler(object sender, FTPFileTransferEventArgs e);
    public delegate void FTPFileRenameEventHandler(object sender, FTPFileRenameEventArgs e);
    public delegate void FTPFileChangeEventHandler(object sender, FTPFileChangeEventArgs e);
    public delegate void FTPMessageHandler(object sender, FTPMessageEventArgs e);
    public delegate void TransferHandler(object sender, TransferEventArgs e);
    public delegate void BytesTransferredHandler(object sender, BytesTransferredEventArgs e);

    /// <summary>Called for each file as a listing is parsed.</summary>
    public delegate void FTPFileCallback(FTPFile file);

    /// <summary>Accepts or rejects a file.</summary>
    public delegate bool FileFilter(FTPFile file);

    /// <summary>Matches file names against a wildcard with '*' and '?'.</summary>
    public class WildcardFilter
    {
        /// <summary>The wildcard characters.</summary>
        public static readonly char[] WILDCARDS = { '*', '?' };

        private string wildcard;
        private Regex regex;

        /// <summary>
        /// Builds an anchored pattern. Regex.Escape turns '*' into "\*" and '?' into "\?", which
        /// are then replaced by ".*" and ".", so "*.tx?" becomes "^.*\.tx.$". Every other
        /// character, '.' included, matches literally. Case is ignored, and Singleline lets '*'
        /// also match a newline inside a name.
        /// </summary>
        public WildcardFilter(string wildcard)
        {
            this.wildcard = wildcard;
            regex = new Regex("^" + Regex.Escape(wildcard).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        public string Wildcard { get { return wildcard; } }

        /// <summary>
        /// Matches on the file's Name only, not on its path.
        /// </summary>
        public bool Accept(FTPFile file) { return Accept(file.Name); }

        /// <summary>
        /// A null name is rejected before it reaches Regex.IsMatch, which throws on null.
        /// </summary>
        public bool Accept(string name) { return name != null && regex.IsMatch(name); }
    }

    /// <summary>Slows transfers down to a maximum number of bytes per second.</summary>
    public class BandwidthThrottler
    {
        /// <summary>
        /// start and startCount mark where the current measurement began. cancelled is volatile
        /// because Cancel can run on another thread while ThrottleTransfer waits.
        /// </summary>
        private int threshold;
        private DateTime start;
        private long startCount;
        private volatile bool cancelled;

        public BandwidthThrottler(int threshold)
        {
            this.threshold = threshold;
            // Calls Reset, so the first measurement begins when the throttler is constructed.
            Reset();
        }

        /// <summary>Maximum bytes per second.</summary>
        public int Threshold { get { return threshold; } set { threshold = value; } }

        /// <summary>Starts a new measurement.</summary>
        public void Reset()
        {
            // Restarts timing at this call with a count of 0. It also clears cancelled, so a
            // throttler that was cancelled earlier throttles again.
            start = DateTime.Now;
            startCount = 0;
            cancelled = false;
        }

        /// <summary>Ends a wait in ThrottleTransfer, and any later one until the next Reset.</summary>
        public void Cancel()
        {
            // The flag is set before the lock is taken, so a thread that has not yet started
            // waiting sees it and skips its wait. PulseAll wakes any thread already inside
            // Monitor.Wait.
            cancelled = true;
            lock (this)
                System.Threading.Monitor.PulseAll(this);
        }

        /// <summary>Sleeps as long as the transfer of <paramref name="count"/> bytes so far is ahead of the limit.</summary>
        public void ThrottleTransfer(long count)
        {
            // A threshold of zero or less turns throttling off.
            if (threshold <= 0)
                return;
            // due is the number of milliseconds the bytes since the start should take at the
            // limit. At 1000 bytes per second, 5000 bytes are due after 5000 ms; if only 2000 ms
            // have passed, the thread waits the remaining 3000 ms.
            double due = (count - startCount) * 1000.0 / threshold;
            double elapsed = (DateTime.Now - start).TotalMilliseconds;
            // Waits on the monitor instead of sleeping, so Cancel can end the wait early. Once
            // cancelled is set, the wait is skipped entirely.
            if (due > elapsed)
                lock (this)
                    if (!cancelled)
                        System.Threading.Monitor.Wait(this, (int)(due - elapsed));
        }
    }

    /// <summary>Parameters of an HTTP transfer.</summary>
    public class TransferParameters
    {
        /// <summary>
        /// Defaults to GET with an empty parameter collection, so HttpParameters is not null unless
        /// a caller sets it to null.
        /// </summary>
        private HttpMethod httpMethod = HttpMethod.GET;
        private NameValueCollection httpParameters = new NameValueCollection();

        public HttpMethod HttpMethod { get { return httpMethod; } set { httpMethod = value; } }

        public NameValueCollection HttpParameters { get { return httpParameters; } set { httpParameters = value; } }
    }

    /// <summary>A component that works with a connection component.</summary>
    public interface IFTPComponent
    {
        /// <summary>Links this component with another one, e.g. a connection.</summary>
        void LinkComponent(IFTPComponent component);
    }

    /// <summary>The operations common to the protocol clients (FTP, HTTP, SFTP, SCP).</summary>
    public interface IFileTransferClient
    {
        string RemoteHost { get; set; }
        int ControlPort { get; set; }
        int Timeout { get; set; }
        int TransferBufferSize { get; set; }
        long TransferNotifyInterval { get; set; }
        bool TransferNotifyListings { get; set; }
        bool DeleteOnFailure { get; set; }
        bool CloseStreamsAfterTransfer { get; set; }
        Encoding DataEncoding { get; set; }
        bool ShowHiddenFiles { get; set; }
        FTPTransferType TransferType { get; set; }
        bool IsConnected { get; }
        long LastBytesTransferred { get; }
        string LastFileTransferred { get; }

        event TransferHandler TransferStartedEx;
        event TransferHandler TransferCompleteEx;
        event BytesTransferredHandler BytesTransferred;

        void Connect();
        bool TestConnection();
        void Quit();
        void QuitImmediately();

        /// <summary>
        /// Each transfer comes in stream, local-file and byte-array forms. Only the Put overloads
        /// that take a Stream return a value, a long.
        /// </summary>
        void Get(Stream destStream, string remoteFile);
        void Get(string localPath, string remoteFile);
        byte[] Get(string remoteFile);
        void Put(byte[] bytes, string remoteFile);
        void Put(byte[] bytes, string remoteFile, bool append);
        void Put(string localPath, string remoteFile);
        void Put(string localPath, string remoteFile, bool append);
        long Put(Stream srcStream, string remoteFile);
        long Put(Stream srcStream, string remoteFile, bool append);

        string Pwd();
        void ChDir(string dir);
        void CdUp();
        void MkDir(string dir);
        void RmDir(string dir);
        /// <summary>
        /// Dir returns names as strings. DirDetails returns parsed FTPFile entries and can pass
        /// each one to a callback as the listing is parsed.
        /// </summary>
        string[] Dir();
        string[] Dir(string dirname);
        string[] Dir(string dirname, bool full);
        FTPFile[] DirDetails();
        FTPFile[] DirDetails(string dirname);
        FTPFile[] DirDetails(string dirname, FTPFileCallback dirListCallback);
        void Delete(string remoteFile);
        void Rename(string from, string to);
        long Size(string remoteFile);
        DateTime ModTime(string remoteFile);
        void SetModTime(string remoteFile, DateTime modTime);
        bool Exists(string remoteFile);

        void CancelTransfer();
        void Resume();
        void ResumeDownload(long offset);
        void CancelResume();
    }

    /// <summary>The extended operations of the protocol clients.</summary>
    public interface IExFileTransferClient : IFileTransferClient
    {
        int MaxTransferRate { get; set; }
        EnterpriseDT.Util.Socks.SocksContext SocksContext { get; set; }
        EnterpriseDT.Net.Proxy.ProxySettings ProxySettings { get; set; }
        /// <summary>
        /// The local and remote CRC methods take the same optional offset and length, so both
        /// results can cover the same byte range for comparison.
        /// </summary>
        uint GetLocalCRC(string path, long offset = 0, int length = -1);
        uint GetRemoteCRC(string path, long offset = 0, int length = -1);
        bool DetectTransferMode { get; set; }
        FTPFile[] DirDetails(string directory, bool includeSubdirectories);
        /// <summary>
        /// Each multiple operation takes either a wildcard string or a FileFilter delegate. The
        /// longer overloads add an explicit directory and a recurse flag.
        /// </summary>
        void MultipleDelete(string wildcard);
        void MultipleDelete(FileFilter filter);
        void MultipleDelete(string remoteDir, string wildcard, bool recurse);
        void MultipleDelete(string remoteDir, FileFilter filter, bool recurse);
        void MultipleDeleteDirectories(string remoteDir);
        void MultiplePut(string localDir, string wildcard);
        void MultiplePut(string localDir, FileFilter filter);
        void MultiplePut(string localDir, string remoteDir, string wildcard, bool recurse);
        void MultiplePut(string localDir, string remoteDir, FileFilter filter, bool recurse);
        void MultipleGet(string localDir, string wildcard);
        void MultipleGet(string localDir, FileFilter filter);
        void MultipleGet(string localDir, string remoteDir, string wildcard, bool recurse);
        void MultipleGet(string localDir, string remoteDir, FileFilter filter, bool recurse);
    }
}

namespace EnterpriseDT.Net.Ftp.Http
{
    /// <summary>HTTP request method.</summary>
    public enum HttpMethod { GET, POST }

    /// <summary>Called for each link found in an HTML page listed as a directory.</summary>
    public delegate void ParseHtmlLinkHandler(object sender, ParseHtmlLinkEventArgs e);
}

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>Decides from a file's extension whether it is text (ASCII mode) or binary.</summary>
    internal static class FileTypes
    {
        /// <summary>
        /// Stored lower-case and without the dot, matching how IsASCII normalizes the extension it
        /// looks up.
        /// </summary>
        private static readonly string[] asciiExtensions = {
            "ans", "asc", "asp", "bat", "c", "cfg", "cmd", "conf", "cpp", "cs", "css", "csv", "h", "htm",
            "html", "ini", "java", "js", "json", "log", "md", "php", "pl", "properties", "py", "sh", "sql",
            "txt", "vb", "xml", "xsl", "yml" };

        internal static bool IsASCII(string path)
        {
            // GetExtension keeps the leading dot, so "Notes.TXT" gives ".TXT", which becomes "txt"
            // once the dot is cut and the case lowered. A name without an extension, or a null
            // path, gives an empty or null result and counts as binary.
            string ext = System.IO.Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext))
                return false;
            return Array.IndexOf(asciiExtensions, ext.Substring(1).ToLowerInvariant()) >= 0;
        }

        /// <summary>
        /// Uses only the name, so the file does not need to exist.
        /// </summary>
        internal static bool IsASCII(System.IO.FileInfo file)
        {
            return IsASCII(file.Name);
        }
    }
}
