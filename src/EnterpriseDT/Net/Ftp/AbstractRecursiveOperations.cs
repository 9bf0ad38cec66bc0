#pragma warning disable 1591
namespace EnterpriseDT.Net.Ftp	
{
    using System;
    using System.Collections;
    using System.IO;
    using EnterpriseDT.Util.Debug; 

    /// <summary>
    /// Performs recursive file/directory operations. 
    /// </summary>
    public abstract class AbstractRecursiveOperations {

        private static readonly string CUR_DIR = "."; 
        private static readonly string PARENT_DIR = ".."; 

        private Logger log;
        private bool sleepEnabled;
        /// <summary>
        /// Number of remote operations counted in syncCount before SleepIfDue pauses; only applies
        /// while SleepEnabled is true.
        /// </summary>
        private int countBeforeSleep = 100;
        /// <summary>
        /// Pause length in seconds; SleepIfDue multiplies it by 1000, so 60 gives a 60000 ms sleep.
        /// </summary>
        private int sleepTime = 60;
        /// <summary>
        /// Counts listings, transfers and directory checks since the last pause; reset to zero only
        /// after a sleep.
        /// </summary>
        private int syncCount;
        /// <summary>
        /// Set by Cancel on any thread and cleared by the worker once it throws, so one Cancel
        /// aborts exactly one operation.
        /// </summary>
        private bool quitSync;
        /// <summary>
        /// Guards the read-and-clear of quitSync so the flag is consumed by a single check.
        /// </summary>
        private Object quitSyncMonitor = new Object();

        /// <returns> Returns the countBeforeSleep. </returns>
        public int CountBeforeSleep {
            get { return countBeforeSleep; }
            set { this.countBeforeSleep = value; }
        }
        
        /// <returns> Returns the sleepEnabled. </returns>
        public bool SleepEnabled {
            get { return sleepEnabled; }
            set { this.sleepEnabled = value; }
        }
        
        /// <returns> Returns the sleepTime. </returns>
        public int SleepTime {
            get { return sleepTime; }
            set { this.sleepTime = value; }
        }
        
        /// <summary>
        /// Lists the current remote directory; the argument is passed on as a filter, and callers
        /// pass an empty string for everything.
        /// </summary>
        internal abstract FTPFile[] GetDirectoryDetails(string directory); 
        internal abstract String[] GetDirectoryListing(); 
        /// <summary>
        /// Per-file mode switching reads and restores this, so implementations must return the
        /// value last set.
        /// </summary>
        internal abstract FTPTransferType TransferType { get; set; }
        internal abstract void ChangeWorkingDirectoryUp();
        internal abstract String GetWorkingDirectory();
        internal abstract void ChangeWorkingDirectory(string directory);
        internal abstract void DeleteFile(string filename);
        internal abstract void DeleteDirectory(string directory);
        internal abstract void CreateDirectory(string directory);
        internal abstract void DownloadFile(string path, string remotefile);
        internal abstract void UploadFile(string path, string remotefile);

        /// <summary>
        /// Constructor
        /// </summary>
        protected AbstractRecursiveOperations() 
        {
            log = Logger.GetLogger("RecursiveOperations");
        }
        
        /// <summary>
        /// Returns the details of a remote directory. 
        /// </summary>
        /// <param name="remoteDir">Remote directory</param>
        /// <returns>List of FTPFile objects.</returns>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public FTPFile[] DirDetails(String remoteDir) 
        {
            log.Debug("DirDetails(" + remoteDir + ")"); 
            return DirDetails(remoteDir, (string)null); 
        }
        
        /// <summary>
        /// Returns the details of a remote directory.
        /// </summary>
        /// <param name="remoteDir">Remote directory</param>
        /// <param name="wildcard">Wildcard</param>
        /// <returns>List of FTPFile objects.</returns>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public FTPFile[] DirDetails(string remoteDir, string wildcard)
        {
            log.Debug("DirDetails(" + remoteDir + "," + wildcard + ")"); 
            
            // Null, blank or "." means stay in the current remote directory, and then nothing
            // needs restoring afterwards.
            bool changeDir = (remoteDir != null && remoteDir.Trim() != "" && remoteDir != CUR_DIR); 
            // Captured before changing directory so the caller's working directory is back in
            // place on a normal return; an exception partway leaves the server in the
            // subdirectory.
            String prevDir = GetWorkingDirectory(); 
            if (changeDir) {
                ChangeWorkingDirectory(remoteDir); 
            }
            FTPFile[] files = fetchDirDetails(wildcard != null ? wildcard : "");
            foreach (FTPFile file in files) {
                SleepIfDue();
                checkSynchronizerQuit();
                // Skipping "." and ".." stops the walk from looping on itself or climbing to the
                // parent.
                if (file.Dir && isValidDir(file.Name)) {
                    // Recurses by the bare name because the working directory is now the parent,
                    // so each level changes down one step and back.
                    file.Children = DirDetails(file.Name, wildcard);
                    foreach(FTPFile child in file.Children) {
                        // A directory's size becomes the sum of everything under it, e.g. children
                        // of 10 and 25 bytes add 35 to the listed size.
                        file.Size += child.Size; 
                    }           
                } 
            }
            if (changeDir) {
                ChangeWorkingDirectory(prevDir); 
            }
            return files; 
        }
        
        /// <summary>
        /// Variant that records failures per directory instead of throwing, so one unreadable
        /// folder does not abort the whole listing.
        /// </summary>
        internal FTPFile[] DirDetailsWithErrorLog(String remoteDir,
            string wildcard, Hashtable errorDirs) 
        {
            return CollectDirDetails(remoteDir, remoteDir, wildcard, errorDirs); 
        }

        /// <summary>
        /// origDir is the full path used as the error key, remoteDir the name to change into; they
        /// differ below the top level because the walk changes one level at a time.
        /// </summary>
        internal FTPFile[] CollectDirDetails(string origDir, string remoteDir, 
            string wildcard, Hashtable errorDirs)
        {
            log.Debug("DirDetails(" + origDir + "," + wildcard + ")"); 
            
            // Stays null when no change was made, so the restore at the end is skipped.
            string prevDir = null; 
            try {
                if (remoteDir != null && remoteDir.Trim() != "" && remoteDir != CUR_DIR) {
                    prevDir = GetWorkingDirectory(); 
                    ChangeWorkingDirectory(remoteDir);
                }
            } catch (Exception e) {
                // A directory that cannot be entered is reported with an empty listing, and the
                // working directory is unchanged.
                errorDirs[origDir] = e; 
                return new FTPFile[]{}; 
            }
            FTPFile[] files; 
            try {
                files = fetchDirDetails(wildcard != null ? wildcard : "");
                foreach (FTPFile file in files) {
                    SleepIfDue();
                    checkSynchronizerQuit();
                    if (file.Dir && isValidDir(file.Name)) {
                        // The child key is built from origDir so errors deep in the tree are keyed
                        // by their full path, while the change itself uses only the name.
                        file.Children = CollectDirDetails(EnterpriseDT.Util.PathUtil.Combine(origDir, file.Name), file.Name, wildcard, errorDirs);
                        foreach(FTPFile child in file.Children) {
                            file.Size += child.Size; 
                        }       
                    } 
                }
            } catch (FTPTransferCancelledException) {
                throw;
            } catch (Exception e) {
                // Any other failure while listing or recursing drops the whole level's results,
                // including subdirectories already collected, and keeps only the error.
                errorDirs[origDir] = e; 
                files = new FTPFile[]{}; 
            }
            
            // Runs even after a caught failure, so the parent level resumes from the directory it
            // expects.
            if (prevDir != null) {
                ChangeWorkingDirectory(prevDir); 
            }

            return files; 
        }
    
        /// <summary>
        /// Returns the local directory details 
        /// </summary>
        /// <param name="localDir">Local directory</param>
        /// <returns>List of FTPFile objects</returns>
        public FTPFile[] LocalDirDetails(String localDir, bool includeSubdirectories) 
        {
            log.Debug("LocalDirDetails(" + localDir + "," + includeSubdirectories + ")"); 
            
            ArrayList files = new ArrayList(); 
            
            // A relative path is resolved against the process's current directory, which may
            // differ from the executable's folder.
            if (!Path.IsPathRooted(localDir)) {
                localDir = Path.Combine(System.IO.Directory.GetCurrentDirectory(), localDir); 
            }
            foreach (string file in System.IO.Directory.GetFiles(localDir)) {
                // Directory.GetFiles already returns full paths, and Path.Combine keeps a rooted
                // second argument, so this yields the same path.
                FileInfo f = new FileInfo(Path.Combine(localDir, file)); 
                files.Add(new FTPFile(f.Name, f.Length, false, f.LastWriteTime, f.FullName)); 
            }
                
            if (includeSubdirectories) {
                foreach (string dir in System.IO.Directory.GetDirectories(localDir)) {
                    checkSynchronizerQuit();
                    DirectoryInfo d = new DirectoryInfo(Path.Combine(localDir, dir)); 
                    // Starts at size zero; the loop below adds the subtree total.
                    FTPFile sub = new FTPFile(d.Name, 0, true, d.LastWriteTime, d.FullName); 
                    sub.Children = LocalDirDetails(d.FullName, true); 
                    foreach (FTPFile file in sub.Children) {
                        sub.Size += file.Size; 
                    }
                    files.Add(sub); 
                }
            }
            return (FTPFile[])files.ToArray(typeof(FTPFile)); 
        }
            
        /// <summary>
        /// Deletes a directory and all subdirectories and files in it. 
        /// </summary>
        /// <param name="remoteDir">remote directory</param>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public void Delete(String remoteDir) 
        {
            log.Debug("Delete(" + remoteDir + ")"); 
            // The listing is fetched by passing the directory path as the filter before changing
            // into it.
            FTPFile[] files = fetchDirDetails(remoteDir);
            
            String prevDir = GetWorkingDirectory(); 
            ChangeWorkingDirectory(remoteDir); 
            foreach (FTPFile file in files) {
                checkSynchronizerQuit();
                if (isValidDir(file.Name)) {
                    if (file.Dir) {
                        deleteDir(file.Name); 
                    } else {
                        DeleteFile(file.Name); 
                    }
                }
            }
            // Must be back in the parent before removing the directory, since a directory cannot
            // be removed while it is the working one.
            ChangeWorkingDirectory(prevDir); 
            // Runs only after every entry has been deleted, because servers usually refuse to
            // remove a non-empty directory.
            DeleteDirectory(remoteDir); 
        }
        
        /// <summary>
        /// Same steps as Delete for one nested level; recursion removes the deepest directories
        /// first.
        /// </summary>
        private void deleteDir(String remoteDir) 
        {
            FTPFile[] files = fetchDirDetails(remoteDir);
            String prevDir = GetWorkingDirectory(); 
            ChangeWorkingDirectory(remoteDir); 
            foreach (FTPFile file in files) {
                checkSynchronizerQuit();
                if (isValidDir(file.Name)) {
                    if (file.Dir) {
                        deleteDir(file.Name); 
                    } else {
                        DeleteFile(file.Name); 
                    }
                }
            }
            ChangeWorkingDirectory(prevDir); 
            DeleteDirectory(remoteDir); 
        }
        
        /// <summary>
        /// Deletes all the files matching a wildcard in the current remote directory.
        /// </summary>
        /// <param name="wildcard">Wildcard for selecting files</param>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public void DeleteFilesCurrentDir(String wildcard) 
        {
            log.Debug("DeleteFilesCurrentDir(" + wildcard + ")"); 
            WildcardFilter filt = new WildcardFilter(wildcard); 
            DeleteFilesCurrentDir(filt.Accept);
        }
            
        /// <summary>
        /// Deletes all the files matching a filter in the current remote directory.
        /// </summary>
        /// <param name="filter">File filter for selecting files</param>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public void DeleteFilesCurrentDir(FileFilter filter)
        {
            FTPFile[] files = fetchDirDetails(""); 
            foreach (FTPFile file in files) {
                checkSynchronizerQuit();
                // Only plain files are considered; subdirectories are never removed here, whatever
                // the filter says.
                if (!file.Dir && filter(file)) {
                    DeleteFile(file.Name); 
                }               
            }
        }
            
        /// <summary>
        /// Deletes files in a remote directory matching a wildcard
        /// 
        /// </summary>
        /// <param name="remoteDir">Remote directory</param>
        /// <param name="wildcard">Wildcard</param>
        /// <param name="recurse">Whether to recurse into remote directory</param>
        /// <exception cref="FTPException"/>
        /// <exception cref="IOException"/>
        public void DeleteFiles(String remoteDir, String wildcard, bool recurse) 
        {
            log.Debug("DeleteFiles(" + remoteDir + "," + wildcard + "," + recurse + ")"); 
            WildcardFilter filt = new WildcardFilter(wildcard); 
            DeleteFiles(remoteDir, filt.Accept, recurse);
        }
            
        /// <summary>
        /// Deletes files in a remote directory matching a filter
        /// 
        /// </summary>
        /// <param name="remoteDir">Remote directory</param>
        /// <param name="filter">File filter</param>
        /// <param name="recurse">Whether to recurse into remote directory</param>
        /// <exception cref="FTPException"/>
        /// <exception cref="IOException"/>
        public void DeleteFiles(String remoteDir, FileFilter filter, bool recurse)
        {
            // Calling filter.ToString() throws for a null filter even before deletion starts.
            log.Debug("DeleteFiles(" + remoteDir + "," + filter.ToString() + "," + recurse + ")"); 
            
            bool changeDir = (remoteDir != null && remoteDir.Trim() != "" && remoteDir != CUR_DIR); 
            if (!recurse) {
                String prevDir = GetWorkingDirectory(); 
                if (changeDir) {
                    ChangeWorkingDirectory(remoteDir); 
                }
                this.DeleteFilesCurrentDir(filter);
                if (changeDir) {
                    ChangeWorkingDirectory(prevDir); 
                }       
            } else {
                // The recursive overload handles changing into and out of remoteDir itself.
                this.DeleteFiles(remoteDir, filter); 
            }
        }
        
        /// <summary>
        /// Deletes all the files in a remote directory and all remote subdirectories
        /// matching a wildcard.
        /// </summary>
        /// <param name="remoteDir">remote directory</param>
        /// <param name="wildcard">wildcard</param>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public void DeleteFiles(String remoteDir, String wildcard) 
        {
            log.Debug("DeleteFiles(" + remoteDir + "," + wildcard + ")"); 
            WildcardFilter filt = new WildcardFilter(wildcard); 
            DeleteFiles(remoteDir, filt.Accept);
        }
        
        /// <summary>
        /// Deletes all the files in a remote directory and all remote subdirectories
        /// matching a filter.
        /// </summary>
        /// <param name="remoteDir">remote directory</param>
        /// <param name="filter">file filter</param>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public void DeleteFiles(String remoteDir, FileFilter filter)
        {
            log.Debug("DeleteFiles(" + remoteDir + "," + filter.ToString() + ")"); 

            bool changeDir = (remoteDir != null && remoteDir.Trim() != "" && remoteDir != CUR_DIR); 
            String prevDir = GetWorkingDirectory(); 
            if (changeDir) {
                ChangeWorkingDirectory(remoteDir); 
            }
            FTPFile[] files = fetchDirDetails(""); 
            foreach (FTPFile file in files) {
                checkSynchronizerQuit();
                if (isValidDir(file.Name)) {
                    // Directories are always descended into, whatever the filter says; the filter
                    // applies only to files, and no directory is removed.
                    if (file.Dir) {
                        deleteFilesInDir(file.Name, filter); 
                    } else if (filter(file)) { 
                        DeleteFile(file.Name); 
                    }
                }
            }
            if (changeDir) {
                ChangeWorkingDirectory(prevDir); 
            }
        }

        /// <summary>
        /// Changes into the directory before listing, unlike deleteDir, which lists first by
        /// passing the path as a filter.
        /// </summary>
        private void deleteFilesInDir(string remoteDir, FileFilter filter)
        {
            String prevDir = GetWorkingDirectory(); 
            ChangeWorkingDirectory(remoteDir); 
            FTPFile[] files = fetchDirDetails(""); 
            foreach (FTPFile file in files) {
                checkSynchronizerQuit();
                if (isValidDir(file.Name)) {
                    if (file.Dir) {
                        deleteFilesInDir(file.Name, filter); 
                    } else if (filter(file)) {
                        DeleteFile(file.Name); 
                    }
                }
            }
            ChangeWorkingDirectory(prevDir); 
        }
        
        /// <summary>
        /// Gets all the files matching a wildcard from the current remote directory.
        /// </summary>
        /// <param name="localDir">local directory into which files are copied</param>
        /// <param name="wildcard">wildcard</param>
        /// <param name="detectTransferMode">mode</param>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public void GetFilesFromCurrentDir(String localDir, String wildcard, 
            bool detectTransferMode) {
            log.Debug("GetFilesFromCurrentDir(" + localDir + "," + wildcard + "," + detectTransferMode + ")"); 
            WildcardFilter filt = new WildcardFilter(wildcard); 
            GetFilesFromCurrentDir(localDir, filt.Accept, detectTransferMode);
        }
            
        /// <summary>
        /// Gets all the files matching a filter from the current remote directory.
        /// </summary>
        /// <param name="localDir">local directory into which files are copied</param>
        /// <param name="filter">filter</param>
        /// <param name="detectTransferMode">mode</param>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public void GetFilesFromCurrentDir(String localDir, FileFilter filter,
            bool detectTransferMode) 
        {
            log.Debug("GetFilesFromCurrentDir(" + localDir + "," + filter.ToString() + "," + detectTransferMode + ")"); 
            DirectoryInfo targetDir = new DirectoryInfo(localDir); 
            // Creates the local target and any missing parents; an existing folder is kept.
            targetDir.Create(); 
            FTPFile[] files = fetchDirDetails(""); 
            foreach (FTPFile file in files) {           
                SleepIfDue();
                checkSynchronizerQuit();
                if (!file.Dir && filter(file)) {
                    getFile(targetDir.FullName, file.Name, detectTransferMode); 
                }
            }           
        }
            
        /// <summary>
        /// Gets all the files in a remote directory.
        /// </summary>
        /// <param name="localDir">local directory</param>
        /// <param name="remoteDir">remote directory</param>
        /// <param name="detectTransferMode">mode</param>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public void Get(String localDir, String remoteDir, 
            bool detectTransferMode) 
        {
            log.Debug("Get(" + localDir + "," + remoteDir + "," + detectTransferMode + ")"); 

            DirectoryInfo targetDir = new DirectoryInfo(localDir); 
            // Parent is null for a root path such as C:\, so such a target throws here.
            string parentDir = targetDir.Parent.FullName; 
            // A null filter means every file and subdirectory is fetched.
            getDir(parentDir, targetDir.Name, remoteDir, null, detectTransferMode); 
        }

        /// <summary>
        /// Gets all the files matching a wildcard in a remote directory.
        /// </summary>
        /// <param name="localDir">local directory</param>
        /// <param name="remoteDir">remote directory</param>
        /// <param name="wildcard">wildcard</param>
        /// <param name="detectTransferMode">mode</param>
        /// <exception cref="FTPException"/>
        /// <exception cref="IOException"/>
        public void Get(String localDir, String remoteDir, 
            String wildcard, bool detectTransferMode) 
        {
            log.Debug("Get(" + localDir + "," + remoteDir + "," + wildcard + "," + detectTransferMode + ")"); 

            WildcardFilter filt = new WildcardFilter(wildcard); 
            Get(localDir, remoteDir, filt.Accept, detectTransferMode); 
        }
        
        /// <summary>
        /// Gets all the files matching a filter in a remote directory.
        /// </summary>
        /// <param name="localDir">local directory</param>
        /// <param name="remoteDir">remote directory</param>
        /// <param name="filter">file filter</param>
        /// <param name="detectTransferMode">mode</param>
        /// <exception cref="FTPException"/>
        /// <exception cref="IOException"/>
        public void Get(String localDir, String remoteDir, 
            FileFilter filter, bool detectTransferMode) 
        {
            log.Debug("Get(" + localDir + "," + remoteDir + "," + filter.ToString() + "," + detectTransferMode + ")"); 
            
            DirectoryInfo targetDir = new DirectoryInfo(localDir); 
            string parentDir = targetDir.Parent.FullName; 
            getDir(parentDir, targetDir.Name, remoteDir, filter, detectTransferMode); 
        }
            
        /// <summary>
        /// Gets all the files matching a wildcard in a remote directory and all remote subdirectories
        /// </summary>
        /// <param name="localDir">local directory</param>
        /// <param name="remoteDir">remote directory</param>
        /// <param name="wildcard">wildcard</param>
        /// <param name="detectTransferMode">mode</param>
        /// <param name="recurse">all subdirectories get traversed if true.</param>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public void Get(String localDir, String remoteDir, String wildcard, 
            bool detectTransferMode, bool recurse) 
        {
            log.Debug("Get(" + localDir + "," + remoteDir + "," + wildcard + "," + detectTransferMode + "," + recurse + ")"); 
            WildcardFilter filt = new WildcardFilter(wildcard); 
            Get(localDir, remoteDir, filt.Accept, detectTransferMode, recurse);
        }
            
        /// <summary>
        /// Gets all the files matching a filter in a remote directory and all remote subdirectories
        /// </summary>
        /// <param name="localDir">local directory</param>
        /// <param name="remoteDir">remote directory</param>
        /// <param name="filter">file filter</param>
        /// <param name="detectTransferMode">mode</param>
        /// <param name="recurse">all subdirectories get traversed if true.</param>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public void Get(String localDir, String remoteDir, FileFilter filter, 
            bool detectTransferMode, bool recurse) 
        {
            log.Debug("Get(" + localDir + "," + remoteDir + "," + filter.ToString() + "," + detectTransferMode + "," + recurse + ")"); 
            // Only used on the non-recursive path; getDir always changes into remoteDir.
            bool changeDir = (remoteDir != null && remoteDir.Trim() != "" && remoteDir != CUR_DIR); 
            if (!recurse) {
                String prevDir = GetWorkingDirectory(); 
                if (changeDir) {
                    ChangeWorkingDirectory(remoteDir); 
                }
                this.GetFilesFromCurrentDir(localDir, filter, detectTransferMode); 
                if (changeDir) {
                    ChangeWorkingDirectory(prevDir); 
                }
            } else {
                this.Get(localDir, remoteDir, filter, detectTransferMode); 
            }
        }
        
        /// <summary>
        /// Puts all the files matching a wildcard from a local into the current remote directory.
        /// </summary>
        /// <param name="localDir">local directory</param>
        /// <param name="wildcard">wildcard</param>
        /// <param name="detectTransferMode">mode</param>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public void PutFilesIntoCurrentDir(String localDir, String wildcard, 
            bool detectTransferMode) 
        {
            log.Debug("PutFilesIntoCurrentDir(" + localDir + "," + wildcard + "," + detectTransferMode + ")"); 
            WildcardFilter filt = new WildcardFilter(wildcard); 
            PutFilesIntoCurrentDir(localDir, filt.Accept, detectTransferMode);
        }
            
        /// <summary>
        /// Puts all the files matching a filter from a local into the current remote directory.
        /// </summary>
        /// <param name="localDir">local directory</param>
        /// <param name="filter">file filter</param>
        /// <param name="detectTransferMode">mode</param>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public void PutFilesIntoCurrentDir(String localDir, FileFilter filter,
            bool detectTransferMode) 
        {
            // No separator before detectTransferMode, so filter text and mode run together in the
            // log.
            log.Debug("PutFilesIntoCurrentDir(" + localDir + "," + filter.ToString() + detectTransferMode + ")"); 
            DirectoryInfo sourceDir = new DirectoryInfo(localDir); 

            foreach (FileInfo file in sourceFiles(sourceDir, filter)) {
                SleepIfDue();
                checkSynchronizerQuit();
                putFile(file, detectTransferMode); 
            }
        }
            
        /// <summary>
        /// Puts all the files in a local directory into a remote directory.
        /// </summary>
        /// <param name="localDir">local directory</param>
        /// <param name="remoteDir">remote directory</param>
        /// <param name="detectTransferMode">mode</param>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public void Put(String localDir, String remoteDir, 
            bool detectTransferMode) 
        {
            log.Debug("Put(" + localDir + "," + remoteDir + "," + detectTransferMode + ")"); 
            DirectoryInfo localDirectory = new DirectoryInfo(localDir); 
            putDir(localDirectory, remoteDir, null, detectTransferMode); 
        }

        /// <summary>
        /// Puts all the files matching a wildcard from a local directory into a remote directory.
        /// </summary>
        /// <param name="localDir">local directory</param>
        /// <param name="remoteDir">remote directory</param>
        /// <param name="wildcard">wildcard</param>
        /// <param name="detectTransferMode">mode</param>
        /// <exception cref="FTPException"/>
        /// <exception cref="IOException"/>
        public void Put(String localDir, String remoteDir, 
            String wildcard, bool detectTransferMode) 
        {
            log.Debug("Put(" + localDir + "," + remoteDir + "," + wildcard + "," + detectTransferMode + ")"); 
            WildcardFilter filt = new WildcardFilter(wildcard); 
            Put(localDir, remoteDir, filt.Accept, detectTransferMode); 
        }
        
        /// <summary>
        /// Puts all the files matching a filter from a local directory into a remote directory.
        /// </summary>
        /// <param name="localDir">local directory</param>
        /// <param name="remoteDir">remote directory</param>
        /// <param name="filter">file filter</param>
        /// <param name="detectTransferMode">mode</param>
        /// <exception cref="FTPException"/>
        /// <exception cref="IOException"/>
        public void Put(String localDir, String remoteDir, 
            FileFilter filter, bool detectTransferMode) 
        {
            log.Debug("Put(" + localDir + "," + remoteDir + "," + filter.ToString() + "," + detectTransferMode + ")"); 
            DirectoryInfo localDirectory = new DirectoryInfo(localDir); 
            putDir(localDirectory, remoteDir, filter, detectTransferMode); 
        }

        /// <summary>
        /// Puts all the files matching a wildcard from a local directory and all local subdirectories into a 
        /// remote directory.
        /// </summary>
        /// <param name="localDir">local directory</param>
        /// <param name="remoteDir">remote directory</param>
        /// <param name="wildcard">wildcard</param>
        /// <param name="detectTransferMode">mode</param>
        /// <param name="recurse">all local subdirectories get traversed if true.</param>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public void Put(String localDir, String remoteDir, String wildcard, 
            bool detectTransferMode, bool recurse) 
        {
            log.Debug("Put(" + localDir + "," + remoteDir + "," + wildcard + "," + detectTransferMode + "," + recurse + ")"); 
            WildcardFilter filt = new WildcardFilter(wildcard); 
            Put(localDir, remoteDir, filt.Accept, detectTransferMode, recurse);
        }
            
        /// <summary>
        /// Puts all the files matching a wildcard from a local directory and all local subdirectories into a 
        /// remote directory.
        /// </summary>
        /// <param name="localDir">local directory</param>
        /// <param name="remoteDir">remote directory</param>
        /// <param name="filter">file filter</param>
        /// <param name="detectTransferMode">mode</param>
        /// <param name="recurse">all local subdirectories get traversed if true.</param>
        /// <exception cref="FTPException"/> 
        /// <exception cref="IOException"/> 
        public void Put(String localDir, String remoteDir, FileFilter filter, 
            bool detectTransferMode, bool recurse) 
        {       
            log.Debug("Put(" + localDir + "," + remoteDir + "," + filter.ToString() + "," + detectTransferMode + "," + recurse + ")"); 
            if (!recurse) {
                bool changeDir = (remoteDir != null && remoteDir.Trim() != "" && remoteDir != CUR_DIR); 
                String prevDir = GetWorkingDirectory(); 
                if (changeDir) {
                    ChangeWorkingDirectory(remoteDir); 
                }
                this.PutFilesIntoCurrentDir(localDir, filter, detectTransferMode);
                if (changeDir) {
                    ChangeWorkingDirectory(prevDir); 
                }
            } else {
                this.Put(localDir, remoteDir, filter, detectTransferMode); 
            }
        }
    
        /// <summary>
        /// Cancel the current operation. The thread that is cancelled is the thread
        /// that is performing the operation, not the thread calling cancel.
        /// </summary>
        public void Cancel() {
            quitSync = true; 
        }

        internal void IncrementOperationCount() {
            syncCount++; 
        }
        
        /*
         * Create the specified directory relative to the current one
         */ 
        private void putDir(DirectoryInfo sourceDir, string remoteDir, 
            FileFilter filter, bool detectTransferMode)
        { 
            // Unlike the other checks, this does not trim, so a blank but non-empty name is
            // treated as a directory to create.
            bool ourDirCreated = (remoteDir != null && remoteDir != "" && remoteDir != CUR_DIR); 
            String prevDir = GetWorkingDirectory(); 
            if (ourDirCreated) {
                // create if not already existing 
                if (!isDirExisting(remoteDir)) {
                    CreateDirectory(remoteDir); 
                } else { 
                    log.Debug("'" + remoteDir + "' already exists - not creating"); 
                }
                ChangeWorkingDirectory(remoteDir); 
            }
                
            // Subdirectories go before the files of this level, and the filter applies to
            // directory names too, so a file wildcard can exclude whole folders.
            foreach (DirectoryInfo dir in sourceDirs(sourceDir, filter)) {
                SleepIfDue();
                checkSynchronizerQuit();
                if (isValidDir(dir.Name)) {
                    // The local folder name becomes the remote name, created under the directory
                    // just entered.
                    putDir(dir, dir.Name, filter, detectTransferMode);
                }
            }
                
            foreach (FileInfo file in sourceFiles(sourceDir, filter)) {
                SleepIfDue();
                checkSynchronizerQuit();
                putFile(file, detectTransferMode); 
            }
            
            if (ourDirCreated) {
                ChangeWorkingDirectory(prevDir); 
            }
        }
        
        /// <summary>
        /// The filter sees an FTPFile built from local data, so the same FileFilter works for
        /// uploads and downloads.
        /// </summary>
        private FileInfo[] sourceFiles(DirectoryInfo ourDir, FileFilter filter)
        {       
            // files 
            ArrayList list = new ArrayList();
            FileInfo[] dirFiles = ourDir.GetFiles();
            for (int i = 0; i < dirFiles.Length; i++) {
                checkSynchronizerQuit();
                FTPFile file = new FTPFile(dirFiles[i].Name, dirFiles[i].Length, 
                    false, dirFiles[i].LastWriteTime);
                if (filter == null || filter(file)) {
                    list.Add(dirFiles[i]);  
                }
            }
            return (FileInfo[])list.ToArray(typeof(FileInfo));  
        }
        
        private DirectoryInfo[] sourceDirs(DirectoryInfo ourDir, FileFilter filter)
        {   
            // subdirectories
            ArrayList list = new ArrayList();
            DirectoryInfo[] dirs = ourDir.GetDirectories();
            for (int i = 0; i < dirs.Length; i++) {
                checkSynchronizerQuit();
                FTPFile file = new FTPFile(dirs[i].Name, 0, 
                    true, dirs[i].LastWriteTime);
                if (filter == null || filter(file)) { 
                    list.Add(dirs[i]);  
                }
            }
            return (DirectoryInfo[])list.ToArray(typeof(DirectoryInfo));    
        }

        private bool isDirExisting(string dir)
        {
            string[] ourDir = GetDirectoryListing(); 
            // Counted as one operation toward the next pause, like any other listing.
            syncCount++; 
            for (int i = 0; i < ourDir.Length; i++) {
                if (dir.Equals(ourDir[i])) {
                    return true;
                }
            }               
            return false;
        }
        
        private void putFile(FileInfo file, bool detectTransferMode) 
        {
            // update the put mode
            FTPTransferType prevType = TransferType; 
            // Binary unless mode detection is on and the file is judged text.
            FTPTransferType newType = FTPTransferType.BINARY; 
            if (detectTransferMode) {
                if (FileTypes.IsASCII(file)) {
                    newType = FTPTransferType.ASCII; 
                }
                // The type is only set when it differs, avoiding a needless mode change per file.
                if (!prevType.Equals(newType))
                    TransferType = newType; 
            }

            UploadFile(file.FullName, file.Name); 
            // Counted after a successful upload; a failed upload leaves the mode switched and
            // uncounted.
            syncCount++; 

            // restore user's put mode 
            if (detectTransferMode) { 
                // Restores the caller's mode so per-file detection does not leak into later
                // transfers.
                if (!prevType.Equals(newType)) {
                    TransferType = prevType; 
                }
            }
        }   
    
        private void getDir(String rootDir, String newDir, string ftpDir, 
            FileFilter filter, bool detectTransferMode)
        {
            log.Debug("GetDir(" + rootDir + "," + newDir + "," + ftpDir + ")"); 
            
            // The top level has no root and uses newDir as given; nested names from the server go
            // through combineWithin so they stay inside the local target.
            DirectoryInfo dir = new DirectoryInfo((rootDir != null ? combineWithin(rootDir, newDir) : newDir)); 
            log.Debug("mkdir=" + dir.FullName); 
            dir.Create(); 

            String prevDir = GetWorkingDirectory(); 
            ChangeWorkingDirectory(ftpDir); 
            FTPFile[] files = fetchDirDetails(""); 
            
            foreach (FTPFile file in files) {
                SleepIfDue();
                checkSynchronizerQuit();
                if (isValidDir(file.Name)) {
                    // For downloads the filter also decides which subdirectories are entered.
                    if (filter == null || filter(file)) {
                        if (file.Dir) {
                            getDir(dir.FullName, file.Name, file.Name, filter, detectTransferMode); 
                        } else { 
                            getFile(dir.FullName, file.Name, detectTransferMode); 
                        }
                    }
                }
            }
            ChangeWorkingDirectory(prevDir); 
        }
    
        private void getFile(String targetDirectory, string filename, bool detectTransferMode)
        {
            log.Debug("GetFile(" + targetDirectory + "," + filename + "," + detectTransferMode + ")"); 
            // A remote name such as "../x" is rejected here before anything is written locally.
            FileInfo file = new FileInfo(combineWithin(targetDirectory, filename)); 
            FTPTransferType prevType = TransferType; 
            FTPTransferType newType = FTPTransferType.BINARY; 
            if (detectTransferMode) {
                // Detection looks at the local target path, so it works from the name even before
                // the file exists.
                if (FileTypes.IsASCII(file)) {
                    newType = FTPTransferType.ASCII; 
                }
                log.Debug("Current type: " + prevType + ". Detected required type: " + newType); 
                if (!prevType.Equals(newType))
                    TransferType = newType; 
            }

            DownloadFile(file.FullName, filename); 

            syncCount++; 

            // restore user's put mode 
            if (detectTransferMode) {
                if (!prevType.Equals(newType))
                    TransferType = prevType; 
            }
        }   
    
        /// <summary>
        /// Returns baseDir/name as a full path, or throws IOException if it resolves elsewhere.
        /// E.g. base "C:\\d" with "..\\e" gives "C:\\e", which lacks the prefix "C:\\d\\".
        /// </summary>
        private static string combineWithin(string baseDir, string name)
        {
            string basePath = Path.GetFullPath(baseDir);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, name));
            // The trailing separator keeps "C:\\dx" from passing as inside "C:\\d".
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? 
                basePath : basePath + Path.DirectorySeparatorChar;
            // Case is ignored, matching Windows file name rules.
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("Remote name '" + name + "' resolves outside of local directory '" + basePath + "'");
            }
            return fullPath;
        }

        private FTPFile[] fetchDirDetails(string wildcard)
        {
            // Null becomes an empty filter so implementations never receive null.
            wildcard = (wildcard == null ? "" : wildcard); 
            FTPFile[] files = GetDirectoryDetails(wildcard); 
            syncCount++; 
            return files; 
        }
        
        private bool isValidDir(string dir) 
        {
            // Trimmed so names like " .. " are also refused.
            string cur = dir.Trim(); 
            if (cur != CUR_DIR && cur != PARENT_DIR) {
                return true; 
            }
            log.Debug("Invalid dir '" + dir + "'"); 
            return false; 
        }

        internal void SleepIfDue()
        {
            // Checked before each item, so a pause happens between operations, never during one.
            if (sleepEnabled && syncCount >= countBeforeSleep) 
            {
                // let the thread sleep for the configured amt of time 
                // to provide the client some room to breathe - helps avoid
                // deadlock when transferring a lot of files 
                    log.Debug("Sleeping for " + sleepTime + " seconds during recursive operation"); 
                    // Blocks the calling thread; Cancel takes effect only after the sleep ends.
                    System.Threading.Thread.Sleep(sleepTime*1000);
                    log.Debug("Resuming recursive operation"); 
                    syncCount = 0; 
            }
            
        }
        
        /// <summary>
        /// Throws FTPTransferCancelledException when Cancel was called; working directory and
        /// transfer mode are left wherever the operation stopped.
        /// </summary>
        private void checkSynchronizerQuit()
        {
            lock (quitSyncMonitor) {
                if (quitSync) {
                    quitSync = false; 
                    throw new FTPTransferCancelledException("Synchronize operation cancelled.", 0); 
                }
            }
        }
    }
}
#pragma warning restore 1591
