namespace EnterpriseDT.Net.ObroVo
{
    /// <summary>
    /// How the local copy of a shared file compares with the server's.
    /// </summary>
    public enum SyncStatus
    {
        UpToDate,
        LocalUpdated,
        RemoteUpdated,
        Conflict,
        LocalMissing,
        RemoteMissing,
        RemoteIncomplete,
        Uploading,
        Downloading,
        NotSynced
    }
}
