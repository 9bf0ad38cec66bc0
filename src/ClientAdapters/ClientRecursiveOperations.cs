/*
 * Adapts an IFileTransferClient to the primitives that AbstractRecursiveOperations declares,
 * forwarding each one to a single client call, most after a debug log line. The base class builds
 * its recursive listing, delete, get and put walks from these primitives. It moves the client's
 * working directory into each subdirectory and back to the saved Pwd value afterwards, so every
 * call here acts on whatever directory the walk last set.
 */
#pragma warning disable 1591
namespace ClientAdapters	
{
	using System;
	using EnterpriseDT.Net.Ftp;
	using EnterpriseDT.Util.Debug;
	    
	/// <summary>
	/// Used for peforming operations on a remote directory 
    /// allows things like deleting a whole directory, or getting
    /// or putting a whole directory
	/// </summary>
	internal class ClientRecursiveOperations : AbstractRecursiveOperations 
    {
        private static Logger log = Logger.GetLogger("ClientRecursiveOperations");
		/// <summary>
		/// Shared with the caller: working directory and transfer type changes made during a walk
		/// are made on this client.
		/// </summary>
		private IFileTransferClient client;
    		
        internal ClientRecursiveOperations(IFileTransferClient aclient) 
        {
            client = aclient;
        }

        internal override string GetWorkingDirectory()
        {
            // The base class saves this value before descending and later passes it back to
            // ChangeWorkingDirectory, so ChDir must accept it.
            return client.Pwd(); 
        }
        
        internal override EnterpriseDT.Net.Ftp.FTPFile[] GetDirectoryDetails(string directory)
        {
            log.Debug("ClientDirDetails(" + directory + ")"); 
			// The argument may be a wildcard, an empty string or, from Delete, a directory name;
			// entries come back exactly as the client returns them.
			return client.DirDetails(directory);
        }

        internal override System.String[] GetDirectoryListing()
        {
            log.Debug("ClientDir()"); 
            return client.Dir();
        }
        
        internal override FTPTransferType TransferType {
            get { return client.TransferType; }
            set { client.TransferType = value; }
        }
        
        internal override void ChangeWorkingDirectoryUp()
        {
            log.Debug("ChangeWorkingDirectoryUp()"); 
            client.CdUp();
        }
        
        internal override void ChangeWorkingDirectory(System.String directory)
        {
            log.Debug("ChangeWorkingDirectory(" + directory + ")"); 
            client.ChDir(directory);
        }
        
        internal override void DeleteFile(System.String filename)
        {
            log.Debug("DeleteFile(" + filename + ")"); 
            client.Delete(filename);
        }
        
        internal override void DeleteDirectory(System.String directory)
        {
            log.Debug("DeleteDirectory(" + directory + ")"); 
            client.RmDir(directory);
        }
        
        internal override void CreateDirectory(System.String directory)
        {
            log.Debug("CreateDirectory(" + directory + ")"); 
            client.MkDir(directory);
        }
        
        internal override void DownloadFile(System.String path, System.String remotefile)
        {
            log.Debug("DownloadFile(" + path + "," + remotefile + ")"); 
            client.Get(path, remotefile);
        }
        
        internal override void UploadFile(System.String path, System.String remotefile)
        {
            log.Debug("UploadFile(" + path + "," + remotefile + ")"); 
            client.Put(path, remotefile);
        }
    }
}
#pragma warning restore 1591
