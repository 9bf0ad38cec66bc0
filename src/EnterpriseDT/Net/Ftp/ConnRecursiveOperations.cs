/*
 * Adapts an FTPConnection to the primitives of AbstractRecursiveOperations, forwarding each one to
 * a single connection call after a debug log line. The working directory comes from the
 * connection's ServerDirectory property, which the base class saves before descending into a
 * subdirectory and restores afterwards. Directory listings are not a plain pass-through: each
 * returned entry has its Path rewritten against the current server directory before the base class
 * walks it, sums its size or transfers it.
 */
#pragma warning disable 1591
namespace EnterpriseDT.Net.Ftp	
{
	using System;
	using EnterpriseDT.Util.Debug;
	    
	/// <summary>
	/// Used for peforming operations on a remote directory 
    /// allows things like deleting a whole directory, or getting
    /// or putting a whole directory
	/// </summary>
	public class ConnRecursiveOperations : AbstractRecursiveOperations 
    {
        private static Logger log = Logger.GetLogger("ConnRecursiveOperations");
		private FTPConnection conn;
    		
        /// <summary>
        /// Constructor
        /// </summary>
        public ConnRecursiveOperations(FTPConnection conn) 
        {
            this.conn = conn;
        }

        internal override string GetWorkingDirectory()
        {
            return conn.ServerDirectory; 
        }
        
        internal override EnterpriseDT.Net.Ftp.FTPFile[] GetDirectoryDetails(string directory)
        {
            log.Debug("ClientDirDetails(" + directory + ")"); 
			// The argument is whatever the base class's fetchDirDetails forwards: a wildcard, an
			// empty string or, from Delete, a directory name.
			FTPFile[] files = conn.GetFileInfos(directory);
			// The synchronizer pairs and transfers remote entries by their full paths.
			foreach (FTPFile file in files)
				file.Path = EnterpriseDT.Util.PathUtil.Combine(conn.ServerDirectory, file.Path);
			// The entries are changed in place, so the array returned is the one the connection
			// produced, now carrying the combined paths.
			return files;
        }

        internal override System.String[] GetDirectoryListing()
        {
            log.Debug("ClientDir()"); 
            // The base class's isDirExisting compares each returned name exactly with a directory
            // name to decide whether to create that directory before uploading into it.
            return conn.GetFiles();
        }
        
        internal override FTPTransferType TransferType {
            get { return conn.TransferType; }
            set { conn.TransferType = value; }
        }
        
        internal override void ChangeWorkingDirectoryUp()
        {
            log.Debug("ChangeWorkingDirectoryUp()"); 
            conn.ChangeWorkingDirectoryUp();
        }
        
        internal override void ChangeWorkingDirectory(System.String directory)
        {
            log.Debug("ChangeWorkingDirectory(" + directory + ")"); 
            conn.ChangeWorkingDirectory(directory);
        }
        
        internal override void DeleteFile(System.String filename)
        {
            log.Debug("DeleteFile(" + filename + ")"); 
            conn.DeleteFile(filename);
        }
        
        internal override void DeleteDirectory(System.String directory)
        {
            log.Debug("DeleteDirectory(" + directory + ")"); 
            conn.DeleteDirectory(directory);
        }
        
        internal override void CreateDirectory(System.String directory)
        {
            log.Debug("CreateDirectory(" + directory + ")"); 
            conn.CreateDirectory(directory);
        }
        
        internal override void DownloadFile(System.String path, System.String remotefile)
        {
            log.Debug("DownloadFile(" + path + "," + remotefile + ")"); 
            // The full local path comes first, then the remote name, which is relative to the
            // current server directory.
            conn.DownloadFile(path, remotefile);
        }
        
        internal override void UploadFile(System.String path, System.String remotefile)
        {
            log.Debug("UploadFile(" + path + "," + remotefile + ")"); 
            conn.UploadFile(path, remotefile);
        }
    }
}
#pragma warning restore 1591
