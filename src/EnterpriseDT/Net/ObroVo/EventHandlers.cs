namespace EnterpriseDT.Net.ObroVo
{
    /// <summary>
    /// Handles an event carrying a list of shared files.
    /// </summary>
    public delegate void FileListEventHandler(object sender, FileListEventArgs e);

    /// <summary>
    /// Handles an event carrying a job.
    /// </summary>
    public delegate void JobEventHandler(object sender, JobEventArgs e);
}
