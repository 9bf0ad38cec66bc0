using System;
using System.Collections.Generic;

namespace EnterpriseDT.Net.ObroVo
{
    /// <summary>
    /// Event arguments carrying a job.
    /// </summary>
    public class JobEventArgs: EventArgs
    {
        /// <summary>
        /// No constructor sets this, so a freshly created instance carries a null job until
        /// assigned.
        /// </summary>
        private Job m_job;

        /// <summary>
        /// Gets or sets the job carried in these event arguments.
        /// </summary>
        public Job Job
        {
            get { return m_job; }
            set { m_job = value; }
        }
    }

    /// <summary>
    /// Event arguments carring a list of shared files.
    /// </summary>
    public class FileListEventArgs: EventArgs
    {
        /// <summary>
        /// Left null until assigned; handlers should not assume a non-null list.
        /// </summary>
        private List<SharedFile> m_fileList;

        /// <summary>
        /// Gets or sets the list of shared files.
        /// </summary>
        public List<SharedFile> FileList
        {
            get { return m_fileList; }
            set { m_fileList = value; }
        }
    }

}
