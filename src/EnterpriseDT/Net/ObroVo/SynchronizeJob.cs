/*
 * Refreshes one shared file's details from the server, then hands the file to a download or an
 * upload according to its sync status, or restores its earlier status when nothing needs
 * transferring. Run checks the file's status and marks it Synchronizing. It then sends a
 * ListShares command, yields while that runs, and passes the decoded JSON list to
 * host.UpdateFileList before reading file.SyncStatus. Remote JSON-RPC errors and SFTP reply code 4
 * are handed to the host instead of being thrown; other SFTP codes propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Json;


namespace EnterpriseDT.Net.ObroVo
{
    public class SynchronizeJob : FileJob
    {
        public SynchronizeJob(Host host)
            : base(host)
        {
        }

        public SynchronizeJob(Host host, string remoteFile)
            : base(host, remoteFile)
        {
        }

        public override string MessageDescription
        {
            get { return "Synchronize"; }
        }

        public override IEnumerable<bool> Run()
        {
            SharedFile file = host.GetSharedFile(RemoteFile);
            if (file == null)
            {
                throw new ReportableException("An error occurred while " +
                    "uploading {0}.  Please share it again.", RemoteFile);
            }
            // The status is captured before it becomes Synchronizing, so the no-change branch can
            // put the file back exactly as it was.
            SharedFileStatus priorFileStatus = file.FileStatus;
            CheckFileStatus(file, new SharedFileStatus[]
                {
                    SharedFileStatus.Synchronizing,
                    SharedFileStatus.Stored
                });

            host.SetFileStatus(RemoteFile, SharedFileStatus.Synchronizing);

            JobStatus = "Checking sharing";

            host.IsListingFiles = true;
            BeginInvokeCommand("ListShares", RemoteFile);
            JobStatus = "Requested file-details";
            yield return true;
            try
            {
                string result = EndInvokeCommand();
                JobStatus = "Received file-details";
                JsonArray sharedFilesJson =
                    (JsonArray)JsonRpc.Unmarshall(result);
                List<ShareFileInfo> files = DeserializeFileList(
                    sharedFilesJson);
                host.UpdateFileList(files, false);

                switch (file.SyncStatus)
                {
                    case SyncStatus.LocalMissing:
                    case SyncStatus.RemoteUpdated:
                        host.FinishJob(this);
                        host.UpdateShare(file);
                        host.BeginDownloading(file);
                        break;
                    case SyncStatus.LocalUpdated:
                    case SyncStatus.RemoteMissing:
                        host.FinishJob(this);
                        host.UpdateShare(file);
                        host.BeginUploading(file);
                        break;
                    case SyncStatus.Uploading:
                    case SyncStatus.Downloading:
                    case SyncStatus.UpToDate:
                    case SyncStatus.Conflict:
                    case SyncStatus.RemoteIncomplete:
                        /* no change */
                        host.SetFileStatus(RemoteFile, priorFileStatus);
                        host.FinishJob(this);
                        break;
                }
            }
            catch (SFTPException ex)
            {
                // Code 4 is reported with a shortened message: the text after the first colon, cut
                // before " (code=". Example: "Failure: Quota full (code=4)" becomes "Quota full".
                if (ex.ReplyCode == 4)
                {
                    /* get the message, in a nicer format */
                    string extraMessage = ex.Message.Contains(":") ?
                        ex.Message.Substring(
                            ex.Message.IndexOf(":") + 1).Trim() : ex.Message;
                    extraMessage = extraMessage.Contains(" (code=") ?
                        extraMessage.Substring(
                            0, extraMessage.IndexOf(" (code=")).Trim()
                            : extraMessage;
                    host.ReportServerError(extraMessage);
                }
                else
                {
                    throw;
                }
            }
            catch (JsonRpcRemoteException ex)
            {
                host.HandleRemoteException(ex);
            }
        }
    }
}
