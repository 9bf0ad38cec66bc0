/*
 * A static logging hub. Logger instances are cached by name, while the level threshold, the
 * appender list and a per-thread tag are shared by all of them. Log first asks IsEnabledFor
 * whether the global level or any custom-level appender would accept the message. It then formats
 * one line with the level, name, timestamp and tag. Finally it passes that line, and any
 * exception, to each appender whose own threshold accepts the level.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace EnterpriseDT.Util.Debug
{
    /// <summary>
    /// A named logger. Messages at or below the current level go to every appender; an appender
    /// with a level of its own (CustomLogLevelAppender) uses that level instead.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// The threshold used by every appender that is not a CustomLogLevelAppender.
        /// </summary>
        private static Level currentLevel = Level.OFF;
        private static List<Appender> appenders = new List<Appender>();
        private static Dictionary<string, Logger> loggers = new Dictionary<string, Logger>();

        /// <summary>
        /// ThreadStatic gives each thread its own tag, starting as null. A reused pool thread keeps
        /// a tag set by earlier work until ClearTag runs.
        /// </summary>
        [ThreadStatic]
        private static ILogTag threadTag;

        private string name;

        private Logger(string name)
        {
            this.name = name;
        }

        public static Logger GetLogger(string name)
        {
            // Locked because the dictionary is shared. A name requested before returns the same
            // instance, and a null name makes the dictionary throw ArgumentNullException.
            lock (loggers)
            {
                Logger logger;
                if (!loggers.TryGetValue(name, out logger))
                    loggers[name] = logger = new Logger(name);
                return logger;
            }
        }

        public static Logger GetLogger(Type type)
        {
            // Keyed by the type's full name, so this and GetLogger with that name string return
            // one shared logger.
            return GetLogger(type.FullName);
        }

        public static Level CurrentLevel
        {
            get { return currentLevel; }
            // Read on every IsEnabledFor and Log call, so a change affects messages logged after
            // it.
            set { currentLevel = value; }
        }

        public static void AddAppender(Appender appender)
        {
            lock (appenders)
                appenders.Add(appender);
        }

        public static void RemoveAppender(Appender appender)
        {
            lock (appenders)
                appenders.Remove(appender);
        }

        /// <summary>
        /// Tags the messages this thread logs from now on.
        /// </summary>
        public static void SetTag(ILogTag tag)
        {
            threadTag = tag;
        }

        public static void ClearTag()
        {
            threadTag = null;
        }

        public bool DebugEnabled
        {
            get { return IsEnabledFor(Level.DEBUG); }
        }

        public bool IsEnabledFor(Level level)
        {
            // The global threshold is tried first without taking the lock. The appender scan runs
            // only when the global level rejects the message.
            if (level.IsEnabledAt(currentLevel))
                return true;
            lock (appenders)
            {
                foreach (Appender appender in appenders)
                {
                    CustomLogLevelAppender custom = appender as CustomLogLevelAppender;
                    if (custom != null && level.IsEnabledAt(custom.CurrentLevel))
                        return true;
                }
            }
            return false;
        }

        public void Log(Level level, string message, Exception ex, params object[] args)
        {
            if (!IsEnabledFor(level))
                return;
            // Formats only when arguments are given, so a message containing literal braces and no
            // arguments is passed through unchanged.
            if (args != null && args.Length > 0)
                message = string.Format(message, args);
            // Read once so the line carries the tag this thread had when the call began.
            ILogTag tag = threadTag;
            // The line is the level, then the logger name in brackets, then the local time as day,
            // short month name, year and time to milliseconds, then an optional bracketed tag,
            // then " : " and the message. InvariantCulture keeps the month names in English.
            string text = string.Format(CultureInfo.InvariantCulture, "{0} [{1}] {2:d MMM yyyy HH:mm:ss.fff}{3} : {4}",
                level, name, DateTime.Now, tag != null ? " [" + tag.Tag + "]" : "", message);
            Appender[] targets;
            // Copied under the lock and iterated outside it. Appender output therefore does not
            // hold the lock, and AddAppender or RemoveAppender during logging cannot disturb the
            // loop.
            lock (appenders)
                targets = appenders.ToArray();
            foreach (Appender appender in targets)
            {
                CustomLogLevelAppender custom = appender as CustomLogLevelAppender;
                // Repeats the test from IsEnabledFor for each appender. A custom level replaces
                // the global one for that appender, so an appender may skip a level the global
                // threshold allows, and the reverse.
                if (!level.IsEnabledAt(custom != null ? custom.CurrentLevel : currentLevel))
                    continue;
                // The text line is skipped when message is null, while an exception is still
                // written.
                if (message != null)
                    appender.Log(text);
                if (ex != null)
                    appender.Log(ex);
            }
        }

        public void Log(Level level, string message, params object[] args)
        {
            Log(level, message, null, args);
        }

        public void Fatal(string message, params object[] args) { Log(Level.FATAL, message, null, args); }
        public void Fatal(string message, Exception ex, params object[] args) { Log(Level.FATAL, message, ex, args); }
        public void Error(string message, params object[] args) { Log(Level.ERROR, message, null, args); }
        public void Error(string message, Exception ex, params object[] args) { Log(Level.ERROR, message, ex, args); }
        /// <summary>
        /// Uses the exception's message as the text and also writes the exception itself. The
        /// argument list is empty here, so braces in the message are never treated as placeholders.
        /// </summary>
        public void Error(Exception ex) { Log(Level.ERROR, ex.Message, ex); }
        public void Warn(string message, params object[] args) { Log(Level.WARN, message, null, args); }
        public void Warn(string message, Exception ex, params object[] args) { Log(Level.WARN, message, ex, args); }
        public void Warn(Exception ex) { Log(Level.WARN, ex.Message, ex); }
        public void Info(string message, params object[] args) { Log(Level.INFO, message, null, args); }
        public void Debug(string message, params object[] args) { Log(Level.DEBUG, message, null, args); }
        public void Debug(string message, Exception ex, params object[] args) { Log(Level.DEBUG, message, ex, args); }
    }
}
