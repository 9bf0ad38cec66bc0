/*
 * Takes one file out of the user's shares and then deletes it on the server, as an iterator that
 * yields while each remote call runs. The RemoveFile command is skipped when the status is already
 * DeletingFile, so a rerun after share removal succeeded goes straight to deletion. Not-found
 * replies from SFTP or FTP count as already deleted, and in those cases the host still drops the
 * file and the job finishes.
 */
using System.Collections.Generic;

using EnterpriseDT.Net.Ftp;
using System.IO;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Json;

namespace EnterpriseDT.Net.ObroVo
{
    public class RemoveFileJob : FileJob
    {
        public RemoveFileJob(Host host)
            : base(host)
        {
        }

        public RemoveFileJob(Host host, string remoteFile)
            : base(host, remoteFile)
        {
        }

        public override string MessageDescription
        {
            get { return "Remove file"; }
        }

        public override IEnumerable<bool> Run()
        {
            CheckFilename();
            if (host.GetSharedFile(RemoteFile).FileStatus !=
                SharedFileStatus.DeletingFile)
            {
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.RemovingShare);

                BeginInvokeCommand("RemoveFile", RemoteFile);
                JobStatus = "Sent command";
                yield return true;
                try
                {
                    string result = EndInvokeCommand();
                    JsonRpc.Unmarshall(result);
                    JobStatus = "Received reply";
                    host.SetFileStatus(RemoteFile,
                        SharedFileStatus.DeletingFile);
                }
                catch (JsonRpcRemoteException e)
                {
                    // Code 1001 is ignored and any other remote error goes to the host. Unless
                    // HandleRemoteException throws, the delete below still runs, even though the
                    // status was not moved to DeletingFile.
                    if (e.Code != 1001)
                    {
                        host.HandleRemoteException(e);
                    }
                }
            }
            // The server path is built with Path.Combine from the share directory and the
            // share-relative name after EscapeBackslashes is applied to it.
            asyncResult = Connection.BeginDeleteFile(Path.Combine(Host.
                UserShareDirName, EscapeBackslashes(RemoteFile)),
                OnStep, null);
            JobStatus = "Deleting file";
            yield return true;
            try
            {
                Connection.EndDeleteFile(asyncResult);
                host.SetFileStatus(RemoteFile,
                    SharedFileStatus.DeletedFile);
            }
            catch (SFTPException e)
            {
                // SFTP reply code 3 becomes a RetryableException, code 2 counts as already
                // deleted, and any other code propagates unchanged.
                if (e.ReplyCode == 3)
                {
                    throw new RetryableException(e.Message);
                }
                else if (e.ReplyCode == 2)
                {
                    /* not found.  So it's already deleted */
                }
                else
                {
                    throw;
                }
            }
            catch (FTPException e)
            {
                if (e.ReplyCode == 550)
                {
                    /* not found.  So it's already deleted */
                }
                else
                {
                    throw;
                }
            }

            host.RemoveFile(RemoteFile);
            host.FinishJob(this);
        }
    }
}
