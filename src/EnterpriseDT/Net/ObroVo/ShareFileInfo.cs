/*
 * Holds one share record: its id, the shared file's path and the share's path, expiry, creation,
 * modification, sync and file-modified dates, actual and expected sizes, and share type. The
 * constructor rejects null paths, then assigns every value through the public properties. The
 * setters only store values, so later writes are unchecked and a path may then become null. Dates
 * whose names end in UTC are stored as given, with no conversion or Kind check. The two sizes are
 * kept side by side and never compared here.
 */
#region Using directives
using System;
#endregion

namespace EnterpriseDT.Net.ObroVo
{
    public class ShareFileInfo
    {
        #region Fields

        private long m_shareId;
        private string m_filePath;
        private DateTime m_expiryDateUTC;
        private string m_sharePath;
        private DateTime m_shareCreatedDateUTC;
        private DateTime m_shareModifiedDateUTC;
        private DateTime m_syncDateUTC;
        private DateTime m_fileModifiedDateUTC;
        private long m_actualFileSize;
        private long m_expectedFileSize;
        private ShareType m_shareType;

        #endregion

        #region Constructors
        
        /// <summary>
        /// Both paths must be non-null, but empty strings pass; no other argument is checked, so
        /// negative sizes or default dates are accepted.
        /// </summary>
        public ShareFileInfo(long shareId, string filePath, 
            DateTime expiryDateUTC, string sharePath, 
            DateTime shareCreatedDateUTC,
            DateTime shareModifiedDateUTC,
            DateTime syncDateUTC,
            DateTime fileModifiedDateUTC,
            long actualFileSize,
            long expectedFileSize,
            ShareType shareType)
        {
            // The null checks come before any assignment, so a rejected call leaves no partly
            // filled object behind.
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }
            if (sharePath == null)
            {
                throw new ArgumentNullException("sharePath");
            }

            // Values go through the properties rather than the fields, so any logic later added to
            // a setter also runs during construction.
            ShareId = shareId;
            FilePath = filePath;
            ExpiryDateUTC = expiryDateUTC;
            SharePath = sharePath;
            ShareCreatedDateUTC = shareCreatedDateUTC;
            ShareModifiedDateUTC = shareModifiedDateUTC;
            ActualFileSize = actualFileSize;
            ExpectedFileSize = expectedFileSize;
            SyncDateUTC = syncDateUTC;
            FileModifiedDateUTC = fileModifiedDateUTC;
            ShareType = shareType;
        }

        #endregion

        #region Properties

        public long ShareId { get { return m_shareId; } set { m_shareId = value; } }
        public string FilePath { get { return m_filePath; } set { m_filePath = value; } }
        public DateTime ExpiryDateUTC { get { return m_expiryDateUTC; } set { m_expiryDateUTC = value; } }
        public string SharePath { get { return m_sharePath; } set { m_sharePath = value; } }
        public DateTime ShareCreatedDateUTC { get { return m_shareCreatedDateUTC; } set { m_shareCreatedDateUTC = value; } }
        public DateTime ShareModifiedDateUTC { get { return m_shareModifiedDateUTC; } set { m_shareModifiedDateUTC = value; } }
        public DateTime SyncDateUTC { get { return m_syncDateUTC; } set { m_syncDateUTC = value; } }
        public DateTime FileModifiedDateUTC { get { return m_fileModifiedDateUTC; } set { m_fileModifiedDateUTC = value; } }
        public long ActualFileSize { get { return m_actualFileSize; } set { m_actualFileSize = value; } }
        public long ExpectedFileSize { get { return m_expectedFileSize; } set { m_expectedFileSize = value; } }
        public ShareType ShareType { get { return m_shareType; } set { m_shareType = value; } }

        #endregion
    }
}
