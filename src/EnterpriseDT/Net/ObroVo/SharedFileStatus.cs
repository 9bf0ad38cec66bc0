namespace EnterpriseDT.Net.ObroVo
{
    /// <summary>
    /// What is being done with a shared file. Stored by name in the file cache.
    /// </summary>
    public enum SharedFileStatus
    {
        /// <summary>The file is waiting for the server to give it a share; the default value.</summary>
        GettingShareId = 0,
        Uploading,
        Downloading,
        Stored,
        Synchronizing,
        CheckingProgress,
        CheckingExistence,
        ComparingFiles,
        UploadFailed,
        DownloadFailed,
        UploadCancelled,
        DownloadCancelled,
        ChangingSharing,
        ChangingExpiry,
        RemovingShare,
        DeletingFile,
        DeletedFile
    }
}
