using System;
using System.IO;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;
using Xunit;

namespace ObroVo.Tests
{
    [Collection("Forms")]
    public class UtilTests
    {
        class ListAppender : CustomLogLevelAppender
        {
            public System.Collections.Generic.List<string> Lines = new System.Collections.Generic.List<string>();
            public Level CurrentLevel { get; set; }
            public void Log(string message) { Lines.Add(message); }
            public void Log(Exception ex) { Lines.Add("EX " + ex.Message); }
            public void Close() { }
        }

        [Fact]
        public void LogGoesToRollingFileAtTheSetLevel()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string path = Path.Combine(dir, "ObroVo.log");
            RollingFileAppender appender = new RollingFileAppender(path, 200, 2);
            Level saved = Logger.CurrentLevel;
            Logger.AddAppender(appender);
            try
            {
                Logger.CurrentLevel = Level.GetLevel("info");
                Logger log = Logger.GetLogger("UtilTests");
                log.Debug("hidden {0}", 1);
                for (int i = 0; i < 12; i++)
                    log.Info("line {0}", i);
                log.Error("failed", new InvalidOperationException("boom"));
            }
            finally
            {
                Logger.RemoveAppender(appender);
                appender.Close();
                Logger.CurrentLevel = saved;
            }
            string all = File.ReadAllText(path) + File.ReadAllText(path + ".1") + File.ReadAllText(path + ".2");
            Assert.DoesNotContain("hidden", all);
            Assert.Contains("INFO [UtilTests]", all);
            Assert.Contains("line 11", all);
            Assert.Contains("boom", all);
            Assert.False(File.Exists(path + ".3"));
            Assert.True(new FileInfo(path).Length <= 400);
        }

        [Fact]
        public void LevelsAndCustomAppenderLevel()
        {
            Assert.Null(Level.GetLevel("verbose"));
            Assert.Same(Level.WARN, Level.GetLevel(LogLevel.Warning));
            Assert.Equal(LogLevel.Debug, Level.GetLevel("DEBUG").GetLevel());

            ListAppender appender = new ListAppender { CurrentLevel = Level.ALL };
            Level saved = Logger.CurrentLevel;
            Logger.CurrentLevel = Level.OFF;
            Logger.AddAppender(appender);
            try
            {
                Logger log = Logger.GetLogger(typeof(UtilTests));
                Assert.True(log.IsEnabledFor(Level.ALL));
                Logger.SetTag(new LogTag("conn1"));
                log.Log(Level.ALL, "count {0}", 3);
                Logger.ClearTag();
                appender.CurrentLevel = Level.ERROR;
                log.Debug("no");
                Assert.False(log.DebugEnabled);
                log.Error(new Exception("bad"));
            }
            finally
            {
                Logger.RemoveAppender(appender);
                Logger.CurrentLevel = saved;
            }
            Assert.Equal(3, appender.Lines.Count);
            Assert.Contains("[conn1] : count 3", appender.Lines[0]);
            Assert.Equal("EX bad", appender.Lines[2]);
        }

        [Fact]
        public void RemotePaths()
        {
            Assert.Equal("/a/b/c", PathUtil.Combine("/a/b/", "c"));
            Assert.Equal("/x", PathUtil.Combine("/a", "/x"));
            Assert.Equal("c", PathUtil.GetFileName("/a/b/c/"));
            Assert.Equal("/a/b", PathUtil.GetFolderPath("/a/b/c"));
            Assert.Equal("/", PathUtil.GetFolderPath("/a"));
            Assert.False(PathUtil.IsAbsolute("a/b"));
            Assert.Equal("FTP Server Address", PrettyName.GetPrettyName("FTPServerAddress"));
        }

        [Fact]
        public void CrcOfWholeFileAndOfASegment()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "xx123456789yy");
            Assert.Equal(0xCBF43926u, new CRC32().CalculateCRC(path, 2, 9));
            Assert.Equal(new CRC32().CalculateCRC(path, 0, 13), new CRC32().CalculateCRC(path));
            File.Delete(path);
        }

        [Fact]
        public void ByteSizeUnitsArePowersOf1024()
        {
            ByteSize size = 3L * 1024 * 1024;
            Assert.Equal(ByteUnits.KB, size.Units);
            Assert.Equal("3 MB", size.ToString(ByteUnits.MB));
            Assert.Equal("3,072 KB", size.ToString(ByteUnits.KB));
        }
    }
}
