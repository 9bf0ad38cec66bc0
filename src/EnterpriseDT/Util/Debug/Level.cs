using System;

namespace EnterpriseDT.Util.Debug
{
    /// <summary>
    /// A logging level. A message is logged when its level is at or below the current level.
    /// </summary>
    public class Level
    {
        public static readonly Level OFF = new Level(LogLevel.Off, "OFF");
        public static readonly Level FATAL = new Level(LogLevel.Fatal, "FATAL");
        public static readonly Level ERROR = new Level(LogLevel.Error, "ERROR");
        public static readonly Level WARN = new Level(LogLevel.Warning, "WARN");
        public static readonly Level INFO = new Level(LogLevel.Information, "INFO");
        public static readonly Level DEBUG = new Level(LogLevel.Debug, "DEBUG");
        public static readonly Level ALL = new Level(LogLevel.All, "ALL");

        private static readonly Level[] levels = { OFF, FATAL, ERROR, WARN, INFO, DEBUG, ALL };

        private LogLevel level;
        private string name;

        private Level(LogLevel level, string name)
        {
            this.level = level;
            this.name = name;
        }

        /// <summary>
        /// True if a message at this level is logged when the current level is <c>current</c>.
        /// </summary>
        internal bool IsEnabledAt(Level current)
        {
            return level != LogLevel.Off && level <= current.level;
        }

        public LogLevel GetLevel()
        {
            return level;
        }

        /// <summary>
        /// The level with the given name (OFF, FATAL, ERROR, WARN, INFO, DEBUG, ALL), ignoring
        /// case, or null if there is none.
        /// </summary>
        public static Level GetLevel(string name)
        {
            foreach (Level l in levels)
            {
                if (string.Equals(l.name, name, StringComparison.OrdinalIgnoreCase))
                    return l;
            }
            return null;
        }

        public static Level GetLevel(LogLevel level)
        {
            return levels[(int)level];
        }

        public override string ToString()
        {
            return name;
        }
    }
}
