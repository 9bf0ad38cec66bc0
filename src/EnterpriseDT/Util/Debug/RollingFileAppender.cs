/*
 * Writes each log line to a file. Once the file grows past the size limit, it moves the older
 * copies up by one number and starts a fresh file. Writes, rolls and Close all run under one lock,
 * so lines from several threads never interleave with a roll.
 */
using System;
using System.IO;

namespace EnterpriseDT.Util.Debug
{
    /// <summary>
    /// Appends to a file; when the file passes maxFileSize it is renamed to path.1 (the older
    /// ones move up to path.2 ...) and a new file is begun. At most maxSizeRollBackups old files
    /// are kept.
    /// </summary>
    public class RollingFileAppender : Appender
    {
        private string path;
        private long maxFileSize;
        private int maxSizeRollBackups;
        private StreamWriter writer;
        private object sync = new object();

        public RollingFileAppender(string path, long maxFileSize, int maxSizeRollBackups)
        {
            this.path = path;
            this.maxFileSize = maxFileSize;
            this.maxSizeRollBackups = maxSizeRollBackups;
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            // CreateDirectory does nothing when the folder already exists. Creating it here lets
            // the first Open succeed for a new folder.
            Directory.CreateDirectory(dir);
            Open();
        }

        private void Open()
        {
            // Append keeps earlier content across restarts. ReadWrite sharing lets other readers
            // and writers open the file while it is in use.
            writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
            // AutoFlush makes BaseStream.Length include each line as soon as it is written. The
            // size check in Log depends on that.
            writer.AutoFlush = true;
        }

        private void Roll()
        {
            writer.Close();
            // Runs from the highest number down, so no file is overwritten before it moves. With 3
            // backups: path.2 replaces path.3, path.1 moves to path.2, then path moves to path.1.
            for (int i = maxSizeRollBackups; i >= 1; i--)
            {
                string from = i == 1 ? path : path + "." + (i - 1);
                string to = path + "." + i;
                if (!File.Exists(from))
                    continue;
                if (File.Exists(to))
                    File.Delete(to);
                File.Move(from, to);
            }
            // Still true only when maxSizeRollBackups is 0 or less, because otherwise the loop has
            // already moved path away.
            if (File.Exists(path))
                File.Delete(path);
            Open();
        }

        public void Log(string message)
        {
            lock (sync)
            {
                // After Close, lines are dropped silently.
                if (writer == null)
                    return;
                writer.WriteLine(message);
                // Checked after writing, so the file can exceed maxFileSize by up to one line
                // before it rolls.
                if (writer.BaseStream.Length > maxFileSize)
                    Roll();
            }
        }

        public void Log(Exception ex)
        {
            // Writes the exception's ToString text, which includes its type, message and stack
            // trace, and may roll the file like any other line.
            Log(ex.ToString());
        }

        public void Close()
        {
            lock (sync)
            {
                if (writer != null)
                    writer.Close();
                writer = null;
            }
        }
    }
}
