using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.ComponentModel;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.ObroVo.Properties;

namespace EnterpriseDT.Net.ObroVo
{

	/// <summary>
	/// Bindable object that represents a shared file on the server.
	/// Holds the upload/download progress and the sharing details of the file.
	/// Optionally, the file can have a local file path, in which case the file can be synchronized.
	/// </summary>
	public class SharedFile : INotifyPropertyChanged
	{

		#region Fields

		internal static string notKnownLabel = "Not known";

		private ShareFileInfo shareFileInfo;
		private SharedFileStatus status;
		private double percentUploaded;
		private int progressDecimalPoints;
		private DateTime lastProgressTime = DateTime.MinValue;
		private double lastProgress;
		private string localFilePath;
		private string password;
		private Host host;
		private Logger logger = Logger.GetLogger(typeof(SharedFile));

		#endregion

		#region Construction

		/// <summary>
		/// Used to create a SharedFile based on information returned from the server
		/// </summary>
		/// <param name="file">Details of the file and how it may be accessed using CompleteFTP</param>
		/// <param name="host">The parent host which connects to CompleteFTP</param>
		internal SharedFile(ShareFileInfo file, Host host)
		{
			this.FileInfo = file;
			this.host = host;
            // A file listed by the server is already complete, so progress starts at 100%.
            this.status = SharedFileStatus.Stored;
            this.PercentTransferred = 100;
		}

        /// <summary>
        /// Used to add an existing local file to the list of SharedFiles for upload.
        /// The local file name is used as the name of the file on the server.
        /// </summary>
        /// <param name="localPath">The path of the local file on the user's system.</param>
        /// <param name="host">Host of the server.</param>
        /// <param name="shareType">The sharing type after uploading.</param>
        /// <param name="password">If set, the password required to unlock the link.</param>
        public SharedFile(string localPath, Host host, ShareType shareType, string password)
            : this(localPath, null, host, shareType, password)
        {
        }

        /// <summary>
        /// Used to add an existing local file to the list of SharedFiles for upload.
        /// </summary>
        /// <param name="localPath">The path of the local file on the user's system.</param>
        /// <param name="remoteName">The path of the file on the server. If set to null, the local file name is used.</param>
        /// <param name="host">Host of the server.</param>
        /// <param name="shareType">The sharing type after uploading.</param>
        /// <param name="password">If set, the password required to unlock the link.</param>
        public SharedFile(string localPath, string remoteName, Host host, ShareType shareType, string password)
        {
            // FileInfo would throw for a null path anyway. This check makes the failure explicit
            // before the host is used.
            if (localPath == null)
            {
                throw new ArgumentNullException("filePath");
            }
            FileInfo fileInfo = new FileInfo(localPath);
            DateTime serverNow = host.ServerUtcNow;

            // A new upload has share id 0 and an empty share path until the server assigns them.
            // Both sizes start at the local file length, so SyncStatus does not report
            // RemoteIncomplete.
            FileInfo = new ShareFileInfo(0, remoteName!=null ? remoteName : fileInfo.Name, serverNow.AddSeconds(Settings.Default.DefaultExpirySecs), "", serverNow, serverNow, DateTime.MinValue, DateTime.MinValue, fileInfo.Length, fileInfo.Length, shareType );

            this.host = host;
            PercentTransferred = 0;
            // GettingShareId keeps Url blank and SyncStatus at Uploading until the share id is
            // known.
            status = SharedFileStatus.GettingShareId;
            this.localFilePath = localPath;
            this.FileInfo.ShareType = shareType;
            this.password = password;
        }

		public SharedFile(IDictionary<string,object> fileProperties, Host host)
		{
			this.host = host;
			DateTime modifiedDate = DateTime.Parse((string)fileProperties["modifiedDate"]);
			// If syncDate or fileModifiedDate is missing, modifiedDate is used. This avoids a
			// spurious local or remote update being reported when there is no sync record.
			DateTime syncDate = fileProperties.ContainsKey("syncDate") ? DateTime.Parse((string)fileProperties["syncDate"]) : modifiedDate;
			DateTime fileModifiedDate = fileProperties.ContainsKey("fileModifiedDate") ? DateTime.Parse((string)fileProperties["fileModifiedDate"]) : modifiedDate;
            // Newer servers nest sharing under shares/link. This flattens it into the top-level
            // "shareType" key that the parse below expects. An "enabled" flag takes precedence
            // over a named share type.
            if (fileProperties.ContainsKey("shares"))
            {
                IDictionary<string, object> sa = (IDictionary<string,object>) fileProperties["shares"];
                IDictionary<string, object> linkShare = (IDictionary<string, object>)sa["link"];
                ShareType saType;
                if (linkShare.ContainsKey("enabled"))
                {
                    saType = (bool)linkShare["enabled"] ? ShareType.Share : ShareType.NoShare;
                }
                else if (linkShare.ContainsKey("shareType"))
                {
                    saType = (ShareType)Enum.Parse(typeof(ShareType), (string)linkShare["shareType"]);
                }
                else
                {
                    saType = ShareType.NoShare;
                }
                fileProperties["shareType"] = saType.ToString();
            }
            // Handle older, "fileSize"-only server
            if (fileProperties.ContainsKey("fileSize"))
            {
                fileProperties["actualFileSize"] = fileProperties["expectedFileSize"] = fileProperties["fileSize"];
                fileProperties.Remove("fileSize");
            }
            ShareType shareType = (ShareType) Enum.Parse(typeof(ShareType), (string) fileProperties["shareType"]);
			// The casts to long require the dictionary to hold boxed longs. Any other numeric type
			// throws InvalidCastException.
			FileInfo = new ShareFileInfo((long)fileProperties["shareId"],
				(string)fileProperties["filePath"],
				DateTime.Parse((string)fileProperties["expiryDate"]),
				(string)fileProperties["sharePath"],
                DateTime.Parse((string)fileProperties["createdDate"]),
				modifiedDate,
				syncDate,
                fileModifiedDate,
                (long)fileProperties["actualFileSize"],
                (long)fileProperties["expectedFileSize"],
                shareType
				);
            // The server's "Expired" and "Shared" states both map to Stored. The actual sharing
            // state is then derived from ShareType and the expiry date.
            status = (SharedFileStatus)Enum.Parse(typeof(SharedFileStatus), getServerStatus((string)fileProperties["status"]));
			localFilePath = (string)fileProperties["localFilePath"];
            // A transfer in progress cannot be resumed from saved properties, so its state is
            // queried again.
            if (status == SharedFileStatus.Uploading || status == SharedFileStatus.Downloading)
            {
                status = SharedFileStatus.CheckingProgress; // To get results
            }
        }

        private string getServerStatus(string serverStatus)
        {
            if (serverStatus == "Expired" || serverStatus == "Shared")
            {
                return SharedFileStatus.Stored.ToString(); // Show as Stored
            }
            return serverStatus;
        }

		#endregion

		#region Public interface

        /// <summary>
        /// Get/set the status of this file's transfer operation
        /// </summary>
        public SharedFileStatus FileStatus
        {
            get { return status; }
            set
            {
                SharedFileStatus oldStatus = status;
                status = value;
                if (PropertyChanged != null)
                {
                    // The event is named "Status", not "FileStatus", so bindings must listen for
                    // that name.
                    PropertyChanged(this, new PropertyChangedEventArgs("Status"));
                    // Url depends on status. Leaving GettingShareId is the point where it changes
                    // from blank to a link, so bound views need a second notification.
                    if (oldStatus == SharedFileStatus.GettingShareId) // Url may become non-blank once the share id is known
                        PropertyChanged(this, new PropertyChangedEventArgs("Url"));
                }
            }
        }

        /// <summary>
        /// Get/set the upload or download progress of this file
        /// </summary>
        public double PercentTransferred
        {
            get { return percentUploaded; }
            set
            {
                // This must run before the updateTime test, because that test reads
                // progressDecimalPoints.
                UpdateProgressDecimalPoints(value);
                // A notification is due on the first update, or when the change is at least one
                // unit at the current precision. Example: with 2 decimals, 45.121 to 45.128 gives
                // 0.007 * 100 = 0.7, so no event is raised.
                bool updateTime = lastProgressTime == DateTime.MinValue
                    || Math.Abs(lastProgress - value) * Math.Pow(10,progressDecimalPoints) >= 1;
                percentUploaded = value;

                // Only notify when the change is visible at the current number of decimal points
                if (updateTime && PropertyChanged != null)
                {
                    // The baseline only moves when an event is actually raised, so small steps add
                    // up until they become visible.
                    lastProgressTime = DateTime.Now;
                    lastProgress = value;

                    // Notify interested parties that the progress has changed
                    PropertyChanged(this, new PropertyChangedEventArgs("PercentUploaded"));
                }
            }
        }

        public string Url
        {
            get
            {
                if (status != SharedFileStatus.GettingShareId)
                    return "https://" + Settings.Default.ServerAddress + FileInfo.SharePath;
                else
                    return "";
            }
        }

        /// <summary>
        /// A string representation of this file's status of transfer and synchronization
        /// </summary>
        public string StatusText
        {
            get
            {
                StringBuilder valueText = new StringBuilder();
                switch (FileStatus)
                {
                    case SharedFileStatus.Uploading: // Uploading status will be overridden by RemoteIncomplete
                        // The localized text's "{0}" placeholder is replaced by a format item
                        // carrying the current precision. It is then filled in by AppendFormat.
                        valueText.AppendFormat(GetFileStatusResource(SharedFileStatus.Uploading).Replace("{0}", ProgressFormat), PercentTransferred);
                        break;
                    case SharedFileStatus.Downloading:
                        valueText.AppendFormat(GetFileStatusResource(SharedFileStatus.Downloading).Replace("{0}", ProgressFormat), PercentTransferred);
                        break;
                    case SharedFileStatus.Stored:
                        // For Stored files the text reflects the sharing state and expiry, not the
                        // transfer state.
                        if (this.ShareType == ShareType.NoShare)
                        {
                            valueText.Append(Resources.fileStatusStored);
                        }
                        else if (!IsExpired)
                        {
                            valueText.Append(this.ShareType == ShareType.Share ? Resources.fileStatusShared : Resources.fileStatusSharedPassword);
                        }
                        else
                        {
                            valueText.Append(Resources.fileStatusExpired);
                        }
                        break;
                    default:
                        valueText.Append(GetFileStatusResource(FileStatus));
                        break;
                }
                // A busy server copy adds a suffix for any status. Other sync text is appended
                // only once the file is Stored.
                if (SyncStatus == SyncStatus.RemoteIncomplete)
                {
                    valueText.Append(" - ").Append(Resources.fileBusy);
                }
                else if (FileStatus == SharedFileStatus.Stored)
                {
                    string syncText = GetSyncStatusResource(SyncStatus);
                    // An empty result means there is no resource for this sync status, so no
                    // suffix is added.
                    if (syncText != "")
                    {
                        valueText.Append(" - ").Append(syncText);
                    }
                }

                return valueText.ToString();
            }
        }

        /// <summary>
        /// The path for this file on the server, starting with / - name equal to server file name
        /// </summary>
        public string RemoteFilePath
        {
            get { return FileInfo.FilePath; }
        }

        /// <summary>
        /// The path for this file on the local filesystem
        /// </summary>
        public string LocalFilePath
        {
            get { return localFilePath; }
            set { localFilePath = value; }
        }

        /// <summary>
        /// The UTCNow date/time that a local file was last modified
        /// </summary>
        public DateTime LocalFileModifiedDateUTC
        {
            get
            {
                // Returns DateTime.MinValue when there is no local path or no file, which means no
                // local change is detected.
                if (localFilePath != null && File.Exists(localFilePath))
                {
                    // Value of file's modification date - must be converted to server UTC
                    return host.ConvertLocalUtcToServerUtc(new FileInfo(localFilePath).LastWriteTimeUtc);
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// The expiry date/time of this file
        /// </summary>
        public DateTime ExpiryDateUTC
        {
            get { return FileInfo.ExpiryDateUTC; }
        }

        public string ExpiryString
        {
            get
            {
                if (ShareType == ShareType.NoShare)
                {
                    return Resources.ResourceManager.GetString("Never", Resources.Culture);
                }
                else
                {
                    // Uses the local clock's UtcNow, unlike IsExpired, which uses the server's UTC
                    // time. The two can disagree near expiry.
                    TimeSpan expiresIn = ExpiryDateUTC - DateTime.UtcNow;
                    if (expiresIn.TotalSeconds <= 0)
                    {
                        return Resources.ResourceManager.GetString("Expired", Resources.Culture);
                    }
                    else if (expiresIn.TotalHours < 1)
                    {
                        // Counts are truncated toward zero. Example: 1.9 hours shows as "1 hour",
                        // and 90 seconds shows as "1 minute".
                        return (int)expiresIn.TotalMinutes + " " + (expiresIn.TotalMinutes < 2 ? Resources.ResourceManager.GetString("minute", Resources.Culture) : Resources.ResourceManager.GetString("minutes", Resources.Culture));
                    }
                    else if (expiresIn.TotalDays < 1)
                    {
                        return (int)expiresIn.TotalHours + " " + (expiresIn.TotalHours < 2 ? Resources.ResourceManager.GetString("hour", Resources.Culture) : Resources.ResourceManager.GetString("hours", Resources.Culture));
                    }
                    else
                    {
                        return (int)expiresIn.TotalDays + " " + (expiresIn.TotalDays < 2 ? Resources.ResourceManager.GetString("day", Resources.Culture) : Resources.ResourceManager.GetString("days", Resources.Culture));
                    }
                }
            }
        }

        /// <summary>
        /// Details of server file and sharing
        /// </summary>
        public ShareFileInfo FileInfo
        {
            get { return shareFileInfo; }
            private set { shareFileInfo = value; }
        }

        /// <summary>
        /// The size of the file that has been transferred
        /// </summary>
        public ByteSize ProgressSize
        {
            // Truncates to whole bytes. Example: 1000 bytes at 33.3% gives 333.
            get { return (ByteSize)(long)(FileInfo.ActualFileSize * PercentTransferred / 100); }
        }

        /// <summary>
        /// The actual file size of the file as reported by the client
        /// </summary>
        public ByteSize ActualFileSize
        {
            get { return (ByteSize)FileInfo.ActualFileSize; }
        }

        /// <summary>
        /// The expected file size of the file as reported by the client
        /// This can update live as files are uploaded or downloaded
        /// </summary>
        public ByteSize ExpectedFileSize
        {
            get { return (ByteSize)FileInfo.ExpectedFileSize; }
        }

        /// <summary>
        /// The date/time the file was last considered to be in sync, where the server's file, the server's last modified time and the local last modified time are recorded
        /// </summary>
        public DateTime SyncDateUTC
        {
            get { return FileInfo.SyncDateUTC; }
            set { FileInfo.SyncDateUTC = value; }
        }

        /// <summary>
        /// Reflects the value returned from the server by ListFiles()
        /// </summary>
        public DateTime FileModifiedDateUTC
        {
            get { return FileInfo.FileModifiedDateUTC; }
            set
            {
                FileInfo.FileModifiedDateUTC = value;
                // PropertyChanged starts as an empty delegate, so it can be raised without a null
                // check.
                PropertyChanged(this, new PropertyChangedEventArgs("FileModifiedDateUTC"));
            }
        }

        public string FileModifiedDateString
        {
            get
            {
                DateTime fileModifiedDate = FileModifiedDateUTC.ToLocalTime();
                return fileModifiedDate.ToShortDateString() + " " + fileModifiedDate.ToShortTimeString();
            }

        }
		
		public bool IsCurrentlyShared
		{
			get { return FileInfo.ShareType != ShareType.NoShare && !IsExpired; }
		}

		public bool IsExpired
		{
            // Compared against the server's clock so that local clock skew does not affect expiry.
            get { return FileInfo.ExpiryDateUTC < host.ServerUtcNow; }
		}

        /// <summary>
        /// Determines whether or not the file can be synchronized
        /// </summary>
        public bool IsSyncable
        {
            get { return !IsUpToDate && !IsBusy; }
        }

        /// <summary>
        /// Determines whether or not the file is up to date
        /// </summary>
        public bool IsUpToDate
        {
            get { return SyncStatus == SyncStatus.UpToDate; }
        }

        /// <summary>
        /// Determines if the file is busy being downloaded or uploaded
        /// </summary>
        public bool IsBusy
        {
            get { return SyncStatus == SyncStatus.RemoteIncomplete || SyncStatus == SyncStatus.Downloading || SyncStatus == SyncStatus.Uploading; }
        }

        /// <summary>
        /// The checks run in priority order. Transfer state comes first, then an incomplete server
        /// copy, then a missing local file, and only then the timestamps. The timestamp comparison
        /// is only reached when a local file exists.
        /// </summary>
        public SyncStatus SyncStatus
        {
            get
            {
                if (FileStatus == SharedFileStatus.GettingShareId || FileStatus == SharedFileStatus.Uploading)
                {
                    return SyncStatus.Uploading;
                }
                else if (FileStatus == SharedFileStatus.Downloading)
                {
                    return SyncStatus.Downloading;
                }
                else if (FileInfo.ActualFileSize < FileInfo.ExpectedFileSize)
                {
                    return SyncStatus.RemoteIncomplete;
                }
                else if (!File.Exists(LocalFilePath))
                {
                    return SyncStatus.LocalMissing;
                }
                else if (FileInfo.ActualFileSize < 0)
                {
                    return SyncStatus.RemoteMissing;
                }

                bool localUpdated, remoteUpdated;
                // A 2-second tolerance, so that differences in timestamp precision or small clock
                // drift are not reported as changes.
                const double timeThresholdSecs = 2;
                // A missing local file would give DateTime.MinValue here, but the earlier
                // LocalMissing branch has already returned in that case.
                TimeSpan timeChange = LocalFileModifiedDateUTC - FileInfo.SyncDateUTC;

                localUpdated = timeChange.TotalSeconds > timeThresholdSecs;
                // The server side counts as updated when its file modification time is more than 2
                // seconds after the last sync date. If both sides changed, the result is Conflict.
                remoteUpdated = (FileInfo.FileModifiedDateUTC - FileInfo.SyncDateUTC).TotalSeconds > timeThresholdSecs;
                if (localUpdated && remoteUpdated)
                {
                    return SyncStatus.Conflict;
                }
                else if (localUpdated)
                {
                    return SyncStatus.LocalUpdated;
                }
                else if (remoteUpdated)
                {
                    return SyncStatus.RemoteUpdated;
                }

                return SyncStatus.UpToDate;
            }
        }

        /// <summary>
        /// The type of sharing that the file has in progress
        /// </summary>
        public ShareType ShareType
        {
            get { return FileInfo.ShareType; }
        }

        /// <summary>
        /// Called to set the share type and optionally the expiry on this file.
        /// </summary>
        /// <param name="shareType">The new share type</param>
        /// <param name="expiry">If set, the new expiry date/time</param>
        internal void SetShareDetails(ShareType shareType, DateTime? expiry)
        {
            FileInfo.ShareType = shareType;
            if (expiry.HasValue)
            {
                FileInfo.ExpiryDateUTC = expiry.Value;
            }
            PropertyChanged(this, new PropertyChangedEventArgs("ShareType"));
            PropertyChanged(this, new PropertyChangedEventArgs("ExpiryDateUTC"));
        }

        /// <summary>
        /// If set, the password that will be required to access the file once shared.
        /// </summary>
        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                PropertyChanged(this, new PropertyChangedEventArgs("Password"));
            }
        }

        #endregion

        /// <summary>
        /// INotifyPropertyChanged event. This can be bound to DataGridView, FolderTreeView or PropertyGridView to cause viewer classes to refresh files.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { }; // Empty delegate to prevent null checks

		/// <summary>
		/// Get a list of key/value pairs for the server API
		/// </summary>
		public IEnumerable<KeyValuePair<string, object>> GetProperties()
		{
			yield return new KeyValuePair<string, object>("shareId", FileInfo.ShareId);
			yield return new KeyValuePair<string, object>("filePath", FileInfo.FilePath);
			// Dates are written in a fixed invariant-style pattern without a zone. The constructor
			// parses them back with DateTime.Parse.
			yield return new KeyValuePair<string, object>("expiryDate", FileInfo.ExpiryDateUTC.ToString("yyyy-MM-dd HH:mm:ss"));
			yield return new KeyValuePair<string, object>("sharePath", FileInfo.SharePath);
			yield return new KeyValuePair<string, object>("status", status.ToString());
			yield return new KeyValuePair<string, object>("actualFileSize", FileInfo.ActualFileSize);
			yield return new KeyValuePair<string, object>("expectedFileSize", FileInfo.ExpectedFileSize);
			yield return new KeyValuePair<string, object>("localFilePath", localFilePath);
			yield return new KeyValuePair<string, object>("createdDate", FileInfo.ShareCreatedDateUTC.ToString("yyyy-MM-dd HH:mm:ss"));
			yield return new KeyValuePair<string, object>("modifiedDate", FileInfo.ShareModifiedDateUTC.ToString("yyyy-MM-dd HH:mm:ss"));
			yield return new KeyValuePair<string, object>("syncDate", FileInfo.SyncDateUTC.ToString("yyyy-MM-dd HH:mm:ss"));
			yield return new KeyValuePair<string, object>("fileModifiedDate", FileInfo.FileModifiedDateUTC.ToString("yyyy-MM-dd HH:mm:ss"));
			yield return new KeyValuePair<string, object>("shareType", ShareType.ToString());
		}

        /// <summary>
        /// Get the format to use for percentage progress, accounting for the accuracy.
        /// Returned string has non-initialized percentage "{0}" to be filled in by client.
        /// </summary>
        /// <returns>Number format to use, e.g. "0.00"</returns>
        private string ProgressFormat
        {
            get
            {
                // Produces "0" for 0 decimals and "0.00" for 2, then wraps it as a composite
                // format item.
                string format = progressDecimalPoints == 0 ? "0" : "0.";
                for (int i = 1; i <= progressDecimalPoints; i++)
                {
                    format += "0";
                }
                return "{0:" + format + "}";
            }
        }

        private string GetFileStatusResource(SharedFileStatus fileStatus)
        {
            return Resources.ResourceManager.GetString("fileStatus" + fileStatus,Resources.Culture) ?? "";
        }
        private string GetSyncStatusResource(SyncStatus syncStatus)
        {
            return Resources.ResourceManager.GetString("syncStatus" + syncStatus, Resources.Culture) ?? "";
        }

        /// <summary>
        /// Set the share path for this file; a blank path is logged as an error and ignored
        /// </summary>
        /// <param name="sharePath">Share path of the file</param>
        internal void SetSharePath(string sharePath)
        {
            // A blank path is not stored, so an existing share path is kept.
            if (!String.IsNullOrEmpty(sharePath))
            {
                FileInfo.SharePath = sharePath;
            }
            else
            {
                logger.Error(String.Format("Could not get sharePath for file {0}", FileInfo.FilePath));
            }
        }

        public void SetTransferProgress(long bytesTransferred)
        {
            // If ExpectedFileSize is 0, the floating-point division gives NaN or Infinity rather
            // than throwing.
            PercentTransferred = (bytesTransferred * 100.0) / (long)ExpectedFileSize;
        }

        /// <summary>
        /// Update sharing details about this file, but not its remote name
        /// </summary>
        /// <param name="newShareFileInfo">Details returned from the server</param>
        internal void UpdateFromFileInfo(ShareFileInfo newShareFileInfo)
        {
            // Do not set FilePath, in order to maintain the current remote name
            FileInfo.ExpiryDateUTC = newShareFileInfo.ExpiryDateUTC;
            FileInfo.ShareCreatedDateUTC = newShareFileInfo.ShareCreatedDateUTC;
            FileInfo.ShareModifiedDateUTC = newShareFileInfo.ShareModifiedDateUTC;
            FileInfo.FileModifiedDateUTC= newShareFileInfo.FileModifiedDateUTC;
            FileInfo.ActualFileSize = newShareFileInfo.ActualFileSize;
            FileInfo.ExpectedFileSize = newShareFileInfo.ExpectedFileSize;
            FileInfo.ShareType = newShareFileInfo.ShareType;
            // An empty property name tells bindings that all properties may have changed.
            PropertyChanged(this, new PropertyChangedEventArgs(""));
        }

        /// <summary>
        /// Get the links of the shared files in a collection
        /// </summary>
        /// <param name="fileCollection">Files to get the links of</param>
        /// <returns>null if there are no shared files, otherwise string suitable for use in Clipboard.SetText()</returns>
        public static string GetLinkText(ICollection<SharedFile> fileCollection)
        {
            List<SharedFile> sharedFiles = new List<SharedFile>();
            foreach (SharedFile file in fileCollection)
            {
                // Expired shares are still included. Only NoShare files are skipped.
                if (file.ShareType != ShareType.NoShare)
                {
                    sharedFiles.Add(file);
                }
            }
            if (sharedFiles.Count == 0)
            {
                return null;
            }
            else if (sharedFiles.Count > 1)
            {
                // Two or more files give one "path: url" line each, separated by newlines.
                return CommaSeparatedList.ToString(sharedFiles, "\n", delegate(SharedFile f) { return f.RemoteFilePath + ": " + f.Url; });
            }
            else
            {
                // Exactly one shared file: only its bare URL is returned, without the path prefix.
                IEnumerator<SharedFile> e = sharedFiles.GetEnumerator();
                e.MoveNext();
                return e.Current.Url;
            }
        }

        /// <summary>
        /// Adapts the number of decimals shown in progress to the transfer rate, between 0 and 3.
        /// If the value has not moved by one visible unit for more than 2 seconds, one decimal is
        /// added. If it moves by at least one unit within 500 ms, one is removed. Example: at 1
        /// decimal, going from 12.3 to 12.34 is a delta of 0.04 * 10 = 0.4, which is below 1 and so
        /// not visible.
        /// </summary>
        private void UpdateProgressDecimalPoints(double percentTransferred)
        {
            // lastProgressTime stays at DateTime.MinValue until a notification has been sent, so
            // nothing changes before a baseline exists.
            if (lastProgressTime > DateTime.MinValue) // Don't update first time/when a transfer is restarted
            {
                TimeSpan msSinceLastUpdate = DateTime.Now - lastProgressTime;
                bool delta = (Math.Abs(lastProgress - percentTransferred) * Math.Pow(10, progressDecimalPoints)) >= 1;
                if (!delta && msSinceLastUpdate.TotalMilliseconds > 2000 && progressDecimalPoints < 3)
                {
                    progressDecimalPoints++;
                    // No point in firing change; it will be fired anyway due to updateTime
                    // calc being dependent on progressDecimalPoints
                }
                if (delta && msSinceLastUpdate.TotalMilliseconds < 500 && progressDecimalPoints > 0)
                {
                    progressDecimalPoints--;
                    // see above
                }
            }
        }

		public override string ToString()
		{
			return LocalFilePath + " - " + RemoteFilePath + " (" + FileStatus + ")";
		}
    }

}
