/*
 * Checks the remote-path helpers, name prettifying, and CRC-32 over a whole file and over a byte
 * range. The Forms collection keeps this class from running in parallel with the other classes in
 * that xUnit collection.
 */
using System.IO;
using EnterpriseDT.Util;
using Xunit;

namespace ObroVo.Tests
{
    [Collection("Forms")]
    public class UtilTests
    {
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
            // Offset 2 with length 9 selects "123456789", whose standard CRC-32 check value is
            // 0xCBF43926. Offset 0 with length 13 covers the whole file and must match the
            // single-argument overload.
            Assert.Equal(0xCBF43926u, new CRC32().CalculateCRC(path, 2, 9));
            Assert.Equal(new CRC32().CalculateCRC(path, 0, 13), new CRC32().CalculateCRC(path));
            File.Delete(path);
        }
    }
}
