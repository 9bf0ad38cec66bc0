/*
 * Exercises option parsing, list joining, size formatting, file-segment streams, a cross-thread
 * byte buffer, glob matching and a countdown latch. Each check uses small fixed inputs and expects
 * exact results. The buffer and latch tests start real threads and join them before the final
 * assertions, so those assertions see the finished state.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using EnterpriseDT.Util;
using Globbing;
using Synchronization.Countdown;
using Xunit;

namespace ObroVo.Tests
{
    /// <summary>Job L16: the utilities on input of our own.</summary>
    public class UtilityJobTests
    {
        [Fact]
        public void GetOptParsesGroupedFlagsValuesAndErrors()
        {
            // In "abo:v:", a and b take no value while o and v need one. "-ab" yields two options,
            // "-ofile" carries its value attached, and "-v" takes the next word "x1". The unknown
            // "-z" and the bare word "plain" each yield '?'.
            GetOpt opt = new GetOpt("prog", new[] { "-ab", "-ofile", "-v", "x1", "-z", "plain" }, "abo:v:");
            opt.Opterr = false;
            Assert.Equal('a', opt.Getopt());
            Assert.Equal('b', opt.Getopt());
            Assert.Equal('o', opt.Getopt());
            Assert.Equal("file", opt.OptArg);
            Assert.Equal('v', opt.Getopt());
            Assert.Equal("x1", opt.OptArg);
            Assert.Equal('?', opt.Getopt());
            Assert.Equal('?', opt.Getopt());
            Assert.Contains("Invalid syntax 'plain'", opt.ErrorMessages);
            Assert.Equal(-1, opt.Getopt());

            // "-o" is the last word and has nothing after it, so its required value is missing.
            // With Opterr false, the message still lands in ErrorMessages.
            GetOpt missing = new GetOpt("prog", new[] { "-o" }, "o:");
            missing.Opterr = false;
            Assert.Equal('?', missing.Getopt());
            Assert.Contains("Argument required", missing.ErrorMessages);
        }

        [Fact]
        public void CommaSeparatedListRoundTrip()
        {
            // Items are sorted, wrapped in the quote strings and joined with ";". FromString
            // strips the quotes again, giving back the sorted list.
            string s = CommaSeparatedList.ToString(new[] { "b", "A", "c" }, ";", "'", "'", CommaSeparatedList.SortOrder.Ascending, null);
            Assert.Equal("'A';'b';'c'", s);
            Assert.Equal(new[] { "A", "b", "c" }, CommaSeparatedList.FromString(s, ";", "'", "'"));
            // Empty fields are dropped, so "1,,2," parses to just 1 and 2.
            Assert.Equal(new[] { 1, 2 }, CommaSeparatedList.FromString("1,,2,", int.Parse, ",", null, null));
            Assert.Equal("2|1", CommaSeparatedList.ToString(new[] { 1, 2 }, "|", CommaSeparatedList.SortOrder.Descending, i => i.ToString()));
            // An empty separator is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => CommaSeparatedList.FromString("a", ""));
        }

        [Fact]
        public void ByteSizesFormatted()
        {
            // 1536 bytes, which is 1.5 KB, prints as "2 KB" by default. With false passed,
            // 10240000 bytes (about 9.77 MB) prints as "9 MB", and 9999 stays in bytes with digit
            // grouping. -1 prints "?".
            Assert.Equal("2 KB", ByteSizeFormatter.Format(1536));
            Assert.Equal("?", ByteSizeFormatter.Format(-1, false));
            Assert.Equal("9,999 B", ByteSizeFormatter.Format(9999, false));
            Assert.Equal("9 MB", ByteSizeFormatter.Format(10240000, false));
            // Ten bytes already shows as "1 KB". 200L << 20 is 200 MB in bytes, so the chosen unit
            // is MB.
            Assert.Equal("1 KB", new ByteSize(10).ToString());
            Assert.Equal(ByteUnits.MB, new ByteSize(200L << 20).Units);
        }

        [Fact]
        public void FileSegmentStreamReadsOnlyItsSegment()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "0123456789");
            byte[] buf = new byte[10];
            // The segment covers offsets 3 to 6. Position reports the absolute file offset. A
            // 10-byte read returns only the 4 bytes of the segment, the next read returns 0, and
            // resizing the open segment throws IOException.
            using (FileSegmentStream s = new FileSegmentStream(path, 3, 4, FileMode.Open))
            {
                Assert.Equal(3, s.Position);
                Assert.Equal(4, s.Read(buf, 0, 10));
                Assert.Equal(0, s.Read(buf, 4, 6));
                Assert.Throws<IOException>(() => s.SegmentLength = 2);
            }
            Assert.Equal("3456", Encoding.ASCII.GetString(buf, 0, 4));
            File.Delete(path);
        }

        [Fact]
        public void FastTransferBufferPassesDataBetweenThreads()
        {
            // The buffer's capacity of 5000 is far smaller than either write of 200000 or 100000
            // bytes.
            FastTransferBuffer buffer = new FastTransferBuffer(5000);
            byte[] data = new byte[300000];
            new Random(1).NextBytes(data);
            Thread writer = new Thread(() => { buffer.Write(data, 0, 200000); buffer.Write(data, 200000, 100000); buffer.Close(); });
            writer.Start();
            MemoryStream got = new MemoryStream();
            byte[] chunk = new byte[70000];
            int n;
            bool unread = false;
            while ((n = buffer.Read(chunk, 0, chunk.Length)) > 0)
            {
                if (!unread)
                {
                    // Everything after the first 10 bytes of the first chunk is pushed back and
                    // kept out of this write. The final array matches the input only if those
                    // bytes come out of later reads in their original order, ahead of newer data.
                    buffer.Unread(chunk, 10, n - 10);
                    n = 10;
                    unread = true;
                }
                got.Write(chunk, 0, n);
            }
            writer.Join();
            Assert.Equal(data, got.ToArray());
        }

        [Fact]
        public void GlobMatching()
        {
            GlobMatcher g = new GlobMatcher();
            Assert.True(g.Match("*.{txt,log}", "a.log"));
            Assert.False(g.Match("*.{txt,log}", "a.cs"));
            Assert.True(g.Match("f?le[0-9]", "file7"));
            Assert.False(g.Match("f?le[0-9]", "file"));
            Assert.True(g.Match("a\\*", "a*"));
            Assert.False(g.Match("a\\*", "ab"));
        }

        [Fact]
        public void CountdownLatchReleasesAtZero()
        {
            // The count starts at 2, so Wait(10) times out and returns false while it is nonzero.
            CountdownLatch latch = new CountdownLatch(2);
            Assert.False(latch.Wait(10));
            // Every waiter is released, not just one.
            bool other = false;
            Thread waiter = new Thread(() => other = latch.Wait(5000));
            waiter.Start();
            // After 200 ms, two decrements bring the count to zero. The main thread and the waiter
            // thread must both return true.
            new Thread(() => { Thread.Sleep(200); latch--; latch--; }).Start();
            Assert.True(latch.Wait(5000));
            waiter.Join();
            Assert.True(other);
            // Decrementing once the count is already zero throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => latch--);
        }
    }
}
