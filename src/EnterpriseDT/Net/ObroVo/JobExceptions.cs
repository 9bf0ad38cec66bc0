using System;

namespace EnterpriseDT.Net.ObroVo
{
    /// <summary>
    /// A job failure whose message is shown to the user; the job is not retried.
    /// </summary>
    public class ReportableException : Exception
    {
        public ReportableException(string format, params object[] args)
            : base(string.Format(format, args))
        {
        }
    }

    /// <summary>
    /// A job failure that is worth retrying after a reconnect.
    /// </summary>
    public class RetryableException : Exception
    {
        public RetryableException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The host has no share for the given file.
    /// </summary>
    public class MissingShareException : Exception
    {
        public MissingShareException(string format, params object[] args)
            : base(string.Format(format, args))
        {
        }
    }
}
