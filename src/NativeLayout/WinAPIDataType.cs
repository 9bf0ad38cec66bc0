namespace EnterpriseDT.Mentalis.Security
{
    /// <summary>The Win32 API types a native structure field can have.</summary>
    internal enum WinAPIDataType
    {
        DWORD,
        FILETIME,
        LPBYTE,
        LPSTR,
        LPVOID
    }
}
