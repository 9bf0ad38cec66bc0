namespace EnterpriseDT.Util.Debug
{
    /// <summary>
    /// Logging levels, from the least to the most verbose.
    /// </summary>
    public enum LogLevel
    {
        Off = 0,
        Fatal = 1,
        Error = 2,
        Warning = 3,
        Information = 4,
        Debug = 5,
        All = 6
    }
}
