using System;
using System.Collections.Generic;
using System.Linq;

using EnterpriseDT.Net.Ftp;

using EnterpriseDT.Util.Debug;
using System.IO;
using EnterpriseDT.Util;
using Launcher;


namespace EnterpriseDT.Net.ObroVo
{
    public class UploadJob : FileJob
    {
        private string localFile;

        public UploadJob(Host host)
            : base(host)
        {
        }

        public UploadJob(Host host, string localFile, string remoteFile)
            : base(host, remoteFile)
        {
            this.localFile = localFile;
            log.Debug("UploadJob(" + localFile + "=>" +
                remoteFile + ")");
        }

        public override string MessageDescription
        {
            get { return "Upload file"; }
        }

        public override void Deserialize(IDictionary<string, object> properties)
        {
            base.Deserialize(properties);
            localFile = (string) properties["localFile"];
        }

        public override void Serialize(IDictionary<string, object> properties)
        {
            base.Serialize(properties);
            properties["localFile"] = localFile;
        }

        /// <summary>
        /// Decides between a fresh upload, overwrite, resume or no-op by checking in turn whether
        /// the remote file exists, the encryption state, the size and a CRC of the remote-length
        /// prefix.
        /// </summary>
        public override IEnumerable<bool> Run()
        {
            log.Debug("UploadJob(" + localFile + "=>" +
                RemoteFile + ") running");

            /* first, make sure that our working directory is correct for
             * the rest of our operations.
             */
            CheckFilename();
            // Changing to "." does not move the working directory; it checks that the connection
            // is usable before the paths below are built from UserShareDirName.
            asyncResult = Connection.BeginChangeWorkingDirectory(".",
                OnStep, null);
            JobStatus = "Checking working directory";
            yield return true;
            Connection.EndChangeWorkingDirectory(asyncResult);

            JobStatus = "Checking sharing";
            SharedFile file = host.GetSharedFile(RemoteFile);
            // The server path is the user's share directory joined directly to RemoteFile, with no
            // separator added here.
            string remoteFile = host.UserShareDirName + RemoteFile;
            if (file == null)
            {
                throw new ReportableException("An error occurred while " +
                    "uploading {0}.  Please share it again.", RemoteFile);
            }
            /* here's the plan: because of the way that Windows Explorer
                * works we may do 2 or more Upload jobs at the same time (it
                * opens several connections and sends a file on each
                * connection, once per connection it would seem).  So the
                * following code tries to handle a few race conditions that
                * could occur from having multiple uploads of the same file
                * pending at once.
                * 
                * First, CheckFileStatus() tests the current status and makes
                * sure that this job is not regarded as a duplicate.  So we
                * will only ever get let through once per file to be
                * uploaded.
                * 
                * Second, now SetFileStatus(RemoteFile..) does 2
                * things: first it updates the status (which, incidentally,
                * makes the whole of the rest of this method uninterruptable)
                * and then it checks to see that it was the only job that
                * could CheckFilename() - this removes a race condition.
                */
            CheckFileStatus(file,
                new SharedFileStatus[]
                {
                    SharedFileStatus.Uploading,
                    default(SharedFileStatus),
                    SharedFileStatus.Synchronizing,
                    SharedFileStatus.CheckingProgress,
                    SharedFileStatus.UploadFailed,
                    SharedFileStatus.ComparingFiles,
                    SharedFileStatus.CheckingExistence,
                    SharedFileStatus.Stored
                });
            SharedFileStatus status = host.GetSharedFile(
                RemoteFile).FileStatus;
            // CheckingExistence is set straight after CheckFileStatus, so a second upload of the
            // same file sees a status that differs from its own starting state.
            host.SetFileStatus(RemoteFile,
                SharedFileStatus.CheckingExistence);
            if (file.IsCurrentlyShared)
            {
                Program.MainApplication.NotifyShareLink(file);
            }

            asyncResult = Connection.BeginExists(remoteFile,
                OnStep, null);
            JobStatus = "Checking existence";
            yield return true;

            // Both sizes are set to the current local length. The comparisons below use this as
            // the size the upload will finish at.
            file.FileInfo.ActualFileSize = file.FileInfo.
                ExpectedFileSize = new FileInfo(localFile).Length;
            WriteMode mode;
            if (!Connection.EndExists(asyncResult))
            {
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.Uploading);

                mode = WriteMode.Overwrite;
            }
            else
            {
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.ComparingFiles);

                bool localEncrypted = false;
                bool remoteEncrypted = false;

                /* see if the file is both encrypted, don't resume 
                    * if not. */
                BeginInvokeCommand("ENCRYPTENABLED");
                JobStatus = "Checking encryption status";
                yield return true;
                string encResult = EndInvokeCommand();
                if (encResult.ToLower() == "true")
                {
                    localEncrypted = true;
                }

                BeginInvokeCommand("ENCRYPTED", remoteFile);
                JobStatus = "Checking encryption status";
                yield return true;
                encResult = EndInvokeCommand();
                if (encResult.ToLower() == "true")
                {
                    remoteEncrypted = true;
                }

                // Resuming across different encryption states would join encrypted and plain
                // bytes, so any mismatch forces a full overwrite.
                if ((remoteEncrypted && !localEncrypted) ||
                    (!remoteEncrypted && localEncrypted))
                {
                    /* overwrite if the encryption status 
		                * is different  */
                    mode = WriteMode.Overwrite;
                    file.SetTransferProgress(0);
                }
                else
                {
                    asyncResult = Connection.BeginGetSize(remoteFile,
                        OnStep, null);
                    JobStatus = "Getting size";
                    yield return true;
                    long actualSize = Connection.EndGetSize(asyncResult);
                    // If the remote copy is longer than the local file, it cannot be a prefix of
                    // it, so it is replaced.
                    if (actualSize > file.FileInfo.ActualFileSize)
                    {
                        mode = WriteMode.Overwrite;
                        file.SetTransferProgress(0);
                    }
                    else
                    {
                        /* for the matching part, ask for the CRC */
                        BeginInvokeCommand("xcrc", remoteFile);
                        JobStatus = "Getting CRC";
                        yield return true;
                        string remoteCrc = EndInvokeCommand();
                        long remoteCheckCrc;
                        if (!long.TryParse(remoteCrc,
                            out remoteCheckCrc))
                        {
                            throw new ShareApiException(
                                "Could not get CRC of file: " + remoteCrc);
                        }

                        // Only the first actualSize bytes are hashed locally to match the server's
                        // CRC of its whole, shorter file. Example: local 1000, remote 600 compares
                        // bytes 0 to 599.
                        long checkCRC = new CRC32().CalculateCRC(
                            localFile, 0, actualSize);
                        if (checkCRC != remoteCheckCrc)
                        {
                            /* checksums do not match so overwrite the 
				                    * file */
                            mode = WriteMode.Overwrite;
                            file.SetTransferProgress(0);
                        }
                        else
                        {
                            // Equal length with a matching CRC means the remote copy is already
                            // complete, so the job ends as Stored without transferring.
                            if (file.FileInfo.ActualFileSize ==
                                actualSize)
                            {
                                /* nothing more to do */
                                file.SyncDateUTC =
                                    host.ServerUtcNow;
                                host.SetFileStatus(RemoteFile,
                                    SharedFileStatus.Stored);
                                host.FinishJob(this);
                                yield break;
                            }

                            // Progress starts at the remote length so the display reflects only
                            // the bytes still to send.
                            mode = WriteMode.Resume;
                            file.SetTransferProgress(actualSize);
                        }
                    }
                }
            }

            host.SetFileStatus(RemoteFile,
                SharedFileStatus.Uploading);
            asyncResult = Connection.BeginUploadFile(localFile,
                remoteFile, mode, OnStep, this);
            JobStatus = "Uploading file";
            yield return true;
            // Stays false when the upload was cancelled, so the modified-time lookup is skipped.
            bool upload = false;
            try
            {
                Connection.EndUploadFile(asyncResult);
                upload = true;
            }
            catch (FTPTaskCancelledException)
            {
                CancelledFile();
            }
            catch (FTPTransferCancelledException)
            {
                CancelledFile();
            }
            catch (Exception ex)
            {
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.UploadFailed);
                throw ex;
            }
            if (!upload)
            {
                yield break;
            }

            /* get the server file modified time */
            asyncResult = Connection.BeginGetLastWriteTime(remoteFile,
                OnStep, this);
            yield return true;

            /* get the file modified time and convert it from the server
                * timezone to UTC time */
            file.SyncDateUTC = host.ServerUtcNow;
            file.FileModifiedDateUTC = Connection.EndGetLastWriteTime(asyncResult)
                .ToUniversalTime();
            host.SetFileStatus(RemoteFile,
                SharedFileStatus.Stored);

            host.FinishJob(this);
        }

        /// <summary>
        /// Marks the file UploadCancelled and ends the job. The caller still has to stop the
        /// iterator itself.
        /// </summary>
        private void CancelledFile()
        {
            log.Info("Upload cancelled: {0}", RemoteFile);
            host.SetFileStatus(RemoteFile, SharedFileStatus.UploadCancelled);

            host.FinishJob(this);
        }
    }
}
