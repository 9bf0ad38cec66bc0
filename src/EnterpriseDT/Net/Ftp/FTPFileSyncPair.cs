using System;

using EnterpriseDT.Net.Ftp;

namespace EnterpriseDT.Net.Ftp
{

    /// <summary> Encapsulation of local/remote file information to support recursive
    /// synchronization.
    /// 
    /// </summary>
    public class FTPFileSyncPair : IComparable
    {
        ///<summary>
        ///    Gets/sets the remote file.
        ///</summary>
        public FTPFile RemoteFile
        {
            get
            {
                return remoteFile;
            }
            set
            {
                remoteFile = value;
            }
        }
        ///<summary>
        ///        Gets/sets the local file.
        ///</summary>
        public FTPFile LocalFile
        {
            get
            {
                return localFile;
            }
            set
            {
                localFile = value;
            }
        }
        ///<summary>
        ///    Returns the name of the local or remote file (whichever is defined).
        ///</summary>
        public String Name
        {
            get
            {
                // At least one of the two files must be set, or this throws
                // NullReferenceException.
                if (localFile == null)
                {
                    return remoteFile.Name;
                }
                else
                {
                    return localFile.Name;
                }
            }
        }
        ///<summary>
        ///    Gets the relative path of the file relative to the roots of the 
        ///    synchronized local and remote directories.
        ///</summary>
        public String RelativePath
        {
            get
            {
                return relativePath;
            }
        }

        private String relativePath;
        private FTPFile localFile;
        private FTPFile remoteFile;

        ///<summary>
        ///    Creates a file-pair object.
        ///</summary>
        ///<param name="relativePath">
        ///    Relative path of the files to the synchronized roots of the 
        ///    local and remote directories.
        ///</param>
        ///<param name="localFile">
        ///    Local file info.
        ///</param>
        ///<param name="remoteFile">
        ///    Remote file info.
        ///</param>
        public FTPFileSyncPair( String relativePath, FTPFile localFile, FTPFile remoteFile )
        {
            this.relativePath = relativePath;
            this.localFile = localFile;
            this.remoteFile = remoteFile;
        }

        ///<summary>
        ///    Computes hashcode based on the relative paths
        ///</summary>
        ///<returns>int</returns>
        public override int GetHashCode()
        {
            // Hash and equality use only the relative path, so pairs with different local or
            // remote files still match in hash-based sets.
            return this.relativePath.GetHashCode();
        }

        ///<summary>
        ///    Whether the specified object is the same as this one based on the
        ///    relative paths.
        ///</summary>
        ///<param name="obj">object to compare to</param>
        ///<returns>whether the specified object is the same as this one based on the
        ///    relative paths. </returns>
        public override bool Equals(object obj)
		{ 
            // A non-pair throws InvalidCastException rather than returning false, and null throws
            // NullReferenceException.
            FTPFileSyncPair pair = (FTPFileSyncPair)obj;

		    // Ordinal, case-sensitive comparison, unlike the culture comparison in CompareTo.
		    return relativePath == pair.relativePath;
		}

        #region IComparable Members

        /// <summary>
        /// Compares two sync pairs. Uses the relative path to compare the 
        /// two pairs, but pairs with fewer directory levels come first.
        /// </summary>
        public int CompareTo(object obj)
        {
            FTPFileSyncPair pair = (FTPFileSyncPair)obj;
            // Shallower paths sort first so parent folders are handled before their contents; e.g.
            // "a/b" (level 1) precedes "z" only when both share a level, otherwise "z" (level 0)
            // comes first.
            int level = GetDirectoryLevel();
            int levelToCompare = pair.GetDirectoryLevel();
            
            if (level < levelToCompare)
            {
                return -1;
            }

            if (level > levelToCompare) 
            {
                return 1;
            }

            return String.Compare(this.RelativePath, pair.RelativePath);
        }

        private int GetDirectoryLevel()
        {
            int level = 0;
            // Only '/' counts as a separator; a path using '\' stays at level 0.
            foreach(char c in this.RelativePath)
            {
                if (c == '/')
                {
                    level++;
                }
            }

            return level;
        }


        #endregion

        /// <summary>
        /// Represent as a string
        /// </summary>
        public override string ToString()
        {
            return this.RelativePath;
        }
    }
}
