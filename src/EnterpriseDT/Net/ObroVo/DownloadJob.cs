/*
 * Brings a local copy of one shared file in line with the server, as a job whose Run iterator
 * yields each time it starts an asynchronous FTP call and is stepped again afterwards. Run stops
 * with an error if the host no longer lists the file. Otherwise it takes one of four paths: a full
 * download when there is no local file, when the local file is larger than the remote one, or when
 * the CRCs differ; a timestamp-only refresh when sizes and CRC agree; or a resumed download of the
 * missing tail. Each successful or cancelled path ends with host.FinishJob, while a failed
 * transfer marks DownloadFailed and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using EnterpriseDT.Net.Ftp;
using System.IO;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.ObroVo
{
    public class DownloadJob : FileJob
    {
        /// <summary>
        /// Local destination path. Only the three-argument constructor or Deserialize sets it, so a
        /// job built with the host-only constructor must be deserialized before Run.
        /// </summary>
        private string localFile;

        /// <summary>
        /// Used when rebuilding a saved job, where localFile and the remote name arrive through a
        /// later Deserialize call.
        /// </summary>
        public DownloadJob(Host host)
            : base(host)
        {
        }

        public DownloadJob(Host host, string localFile, string remoteFile)
            : base(host, remoteFile)
        {
            this.localFile = localFile;
            log.Debug("DownloadJob(" + localFile + "=>" +
                remoteFile + ")");
        }

        public override string MessageDescription
        {
            get { return "Download file"; }
        }

        /// <summary>
        /// Restores the base properties first, then reads the local path from the "localFile" key.
        /// The key must match the one Serialize writes, and the stored value must be a string for
        /// the cast to succeed.
        /// </summary>
        public override void Deserialize(IDictionary<string, object> properties)
        {
            base.Deserialize(properties);
            localFile = (string)properties["localFile"];
        }

        public override void Serialize(IDictionary<string, object> properties)
        {
            base.Serialize(properties);
            properties["localFile"] = localFile;
        }

        public override IEnumerable<bool> Run()
        {
            log.Debug("DownloadJob(" + localFile + "=>" +
                RemoteFile + ") running");

            JobStatus = "Checking sharing";
            // RemoteFile stays the share-relative key for every host call, while remoteFile below
            // is the server path for FTP calls, built by plain string concatenation with
            // UserShareDirName.
            SharedFile file = host.GetSharedFile(RemoteFile);
            string remoteFile = host.UserShareDirName + RemoteFile;
            if (file == null)
            {
                throw new ReportableException("An error occurred while " +
                    "Downloading {0}.  Please share it again.", RemoteFile);
            }

            /* here's the plan: because of the way that Windows Explorer
             * works we may do 2 or more Download jobs at the same time (it
             * opens several connections and sends a file on each
             * connection, once per connection it would seem).  So the
             * following code tries to handle a few race conditions that
             * could occur from having multiple Downloads of the same file
             * pending at once.
             * 
             * First, CheckFileStatus() tests the current status and makes
             * sure that this job is not regarded as a duplicate.  So we
             * will only ever get let through once per file to be
             * Downloaded.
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
                    SharedFileStatus.Downloading,
                    default(SharedFileStatus),
                    SharedFileStatus.Synchronizing,
                    SharedFileStatus.CheckingProgress,
                    SharedFileStatus.DownloadFailed,
                    SharedFileStatus.Stored,
                    SharedFileStatus.ComparingFiles,
                    SharedFileStatus.CheckingExistence
                });
            SharedFileStatus status = host.GetSharedFile(
                RemoteFile).FileStatus;
            host.SetFileStatus(RemoteFile,
                SharedFileStatus.CheckingExistence);

            /* if we don't have the file Download it */
            if (!File.Exists(localFile))
            {
                // First path: there is no local copy, so the whole remote file is fetched in
                // Overwrite mode.
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.Downloading);

                WriteMode mode = WriteMode.Overwrite;
                // OnStep is the completion callback and this job is the state object. The yield
                // below hands control back to whatever drives the iterator, and EndDownloadFile
                // afterwards collects the result and raises any transfer error into the catches.
                asyncResult = Connection.BeginDownloadFile(localFile,
                    remoteFile, mode, OnStep, this);
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.Downloading);

                if (mode == WriteMode.Overwrite)
                {
                    // Progress restarts at zero because Overwrite rewrites the local file from its
                    // first byte.
                    file.PercentTransferred = 0;
                }
                JobStatus = "Downloading file";
                yield return true;
                try
                {
                    Connection.EndDownloadFile(asyncResult);
                }
                catch (FTPTransferCancelledException)
                {
                    // A cancelled transfer is not treated as an error: the status becomes
                    // DownloadCancelled and the job finishes without throwing.
                    log.Info("Download cancelled: {0}", RemoteFile);
                    host.SetFileStatus(RemoteFile,
                        SharedFileStatus.DownloadCancelled);

                    host.FinishJob(this);
                    yield break;
                }
                catch (Exception ex)
                {
                    // Any other failure marks DownloadFailed and rethrows without calling
                    // FinishJob, so the caller decides what happens to the job.
                    host.SetFileStatus(RemoteFile,
                        SharedFileStatus.DownloadFailed);
                    throw ex;
                }

                // The sync time comes from the host's server clock rather than the local clock,
                // and it is set before Stored is published.
                file.SyncDateUTC = host.ServerUtcNow;
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.Stored);

                host.FinishJob(this);
                yield break;
            }

            // A local file exists, so the remote size is fetched to choose between overwriting, a
            // CRC check and resuming.
            host.SetFileStatus(RemoteFile,
                SharedFileStatus.ComparingFiles);
            asyncResult = Connection.BeginGetSize(remoteFile,
                OnStep, null);

            JobStatus = "Getting size";
            yield return true;
            long remoteSize = Connection.EndGetSize(asyncResult);
            // FileInfo.Length throws if the local file disappeared after the File.Exists check.
            // The size is also recorded as the file's actual size.
            long clientSize = new FileInfo(localFile).Length;
            file.FileInfo.ActualFileSize = clientSize;

            // A local file larger than the remote one cannot be a prefix of it, so it is replaced.
            // Example: remote 1000 bytes and local 1200 bytes means the download restarts from
            // byte 0.
            if (remoteSize < clientSize)
            {
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.Downloading);

                WriteMode mode = WriteMode.Overwrite;
                asyncResult = Connection.BeginDownloadFile(localFile,
                    remoteFile, mode, OnStep, this);
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.Downloading);

                if (mode == WriteMode.Overwrite)
                {
                    file.PercentTransferred = 0;
                }
                JobStatus = "Downloading file";
                yield return true;
                try
                {
                    Connection.EndDownloadFile(asyncResult);
                }
                catch (FTPTransferCancelledException)
                {
                    log.Info("Download cancelled: {0}", RemoteFile);
                    host.SetFileStatus(RemoteFile,
                        SharedFileStatus.DownloadCancelled);

                    host.FinishJob(this);
                    yield break;
                }
                catch (Exception ex)
                {
                    host.SetFileStatus(RemoteFile,
                        SharedFileStatus.DownloadFailed);
                    throw ex;
                }

                file.SyncDateUTC = host.ServerUtcNow;
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.Stored);

                host.FinishJob(this);
                yield break;
            }

            /* for the matching part, ask for the CRC
             */
            BeginInvokeCommand("xcrc", remoteFile, 0, clientSize);
            JobStatus = "Getting CRC";
            yield return true;
            // The xcrc request covers offset 0 up to clientSize. With a 1000-byte remote file and
            // a 400-byte local one, the server checksums only its first 400 bytes, the same bytes
            // the local CRC covers.
            string remoteCrc = EndInvokeCommand();
            long remoteCheckCrc;
            // A reply that does not parse as a long aborts the job with a ShareApiException that
            // quotes the reply.
            if (!long.TryParse(remoteCrc, out remoteCheckCrc))
            {
                throw new ShareApiException("Could not get CRC of file: " +
                    remoteCrc);
            }

            // The CRC covers the whole local file, which at this point is no longer than the
            // remote one.
            long checkCRC = new CRC32().CalculateCRC(localFile);
            // Differing checksums mean the local bytes are not a prefix of the remote file, so
            // appending to them would not give a correct copy.
            if (checkCRC != remoteCheckCrc)
            {
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.Downloading);

                /* checksums do not match so overwrite the file */
                WriteMode mode = WriteMode.Overwrite;
                asyncResult = Connection.BeginDownloadFile(localFile,
                    remoteFile, mode, OnStep, this);
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.Downloading);

                if (mode == WriteMode.Overwrite)
                {
                    file.PercentTransferred = 0;
                }
                JobStatus = "Downloading file";
                yield return true;
                try
                {
                    Connection.EndDownloadFile(asyncResult);
                }
                catch (FTPTransferCancelledException)
                {
                    log.Info("Download cancelled: {0}", RemoteFile);
                    host.SetFileStatus(RemoteFile,
                        SharedFileStatus.DownloadCancelled);

                    host.FinishJob(this);
                    yield break;
                }
                catch (Exception ex)
                {
                    host.SetFileStatus(RemoteFile,
                        SharedFileStatus.DownloadFailed);
                    throw ex;
                }

                file.SyncDateUTC = host.ServerUtcNow;
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.Stored);

                host.FinishJob(this);
                yield break;
            }

            /* get the file modified time and convert it from the server
             * timezone to UTC time
             */
            if (clientSize == remoteSize)
            {
                // Equal sizes and a matching CRC mean the copy is complete, so no data moves; only
                // the server's last-write time is fetched and stored as UTC.
                asyncResult = Connection.BeginGetLastWriteTime(remoteFile,
                    OnStep, this);
                yield return true;

                file.SyncDateUTC = host.ServerUtcNow;
                file.FileModifiedDateUTC = Connection.EndGetLastWriteTime(asyncResult)
                    .ToUniversalTime();
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.Stored);

                host.FinishJob(this);
                yield break;
            }

            /* the local part matches, so resume the rest of the file */
            host.SetFileStatus(RemoteFile,
                SharedFileStatus.Downloading);

            // Remaining case: the remote file is longer and its first clientSize bytes match, so
            // Resume fetches only the tail. Example: a local copy holding 400 of 1000 bytes
            // continues from byte 400.
            WriteMode resumeMode = WriteMode.Resume;
            asyncResult = Connection.BeginDownloadFile(localFile,
                remoteFile, resumeMode, OnStep, this);
            host.SetFileStatus(RemoteFile,
                SharedFileStatus.Downloading);

            if (resumeMode == WriteMode.Overwrite)
            {
                file.PercentTransferred = 0;
            }
            JobStatus = "Downloading file";
            yield return true;
            try
            {
                Connection.EndDownloadFile(asyncResult);
            }
            catch (FTPTransferCancelledException)
            {
                log.Info("Download cancelled: {0}", RemoteFile);
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.DownloadCancelled);

                host.FinishJob(this);
                yield break;
            }
            catch (Exception ex)
            {
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.DownloadFailed);
                throw ex;
            }

            // These are the same completion steps as the full-download paths: server sync time,
            // Stored status, then FinishJob.
            file.SyncDateUTC = host.ServerUtcNow;
            host.SetFileStatus(RemoteFile,
                SharedFileStatus.Stored);

            host.FinishJob(this);
        }
    }
}
