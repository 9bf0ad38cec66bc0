using System;

namespace EnterpriseDT.Util.Debug
{
    /// <summary>
    /// Receives the formatted log messages.
    /// </summary>
    public interface Appender
    {
        void Log(string message);

        void Log(Exception ex);

        void Close();
    }

    /// <summary>
    /// An appender with a level of its own, used in place of the logger's current level.
    /// </summary>
    public interface CustomLogLevelAppender : Appender
    {
        Level CurrentLevel { get; set; }
    }
}
