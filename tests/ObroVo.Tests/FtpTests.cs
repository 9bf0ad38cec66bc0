using System;
using System.IO;
using System.Linq;
using EnterpriseDT.Net.Ftp;
using Xunit;

namespace ObroVo.Tests
{
    /// <summary>Jobs L1, L2 and L6 against the vsftpd that test.sh starts on 127.0.0.1.</summary>
    public class FtpTests
    {
        static string Env(string name, string def) { return Environment.GetEnvironmentVariable(name) ?? def; }

        /// <summary>
        /// Returns an unconnected connection; a null dir leaves ServerDirectory unset, while L2
        /// passes "l2" and L6 "some/dir".
        /// </summary>
        static ExFTPConnection NewConnection(string dir = null)
        {
            ExFTPConnection c = new ExFTPConnection();
            c.ServerAddress = "127.0.0.1";
            c.ServerPort = int.Parse(Env("FTP_PORT", "2121"));
            c.UserName = Env("FTP_USER", "obrovoftp");
            c.Password = Env("FTP_PASS", "ftp-Test-99");
            // L6 checks that this false value survives Save/Load, Clone and binary serialization.
            c.UseGuiThreadIfAvailable = false;
            c.ServerDirectory = dir;
            return c;
        }

        static string LocalFile(byte[] content)
        {
            // Each call writes to a new GUID-named file in the temp folder; callers do not delete
            // it.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(path, content);
            return path;
        }

        static byte[] Data(int n, int seed = 1)
        {
            byte[] b = new byte[n];
            // The same seed gives the same bytes, so content can be rebuilt for comparison; L2
            // uses seeds 10 to 15 to make six different pooled files.
            new Random(seed).NextBytes(b);
            return b;
        }

        /// <summary>
        /// Each case pairs a mode and the extensions flag with the prefix the data command must
        /// start with: PASV or PORT plainly, EPSV or EPRT when extensions are forced, the EPRT form
        /// naming protocol 1 (IPv4) and the loopback address.
        /// </summary>
        [Theory]
        [InlineData(FTPConnectMode.PASV, false, "PASV")]
        [InlineData(FTPConnectMode.ACTIVE, false, "PORT ")]
        [InlineData(FTPConnectMode.PASV, true, "EPSV")]
        [InlineData(FTPConnectMode.ACTIVE, true, "EPRT |1|127.0.0.1|")]
        public void L1_OperationsThroughTheComponent(FTPConnectMode mode, bool extensions, string dataCommand)
        {
            // Enum and bool names give one directory per case, for example "l1PASVFalse", so the
            // four cases never share files.
            string dir = "l1" + mode + extensions;
            byte[] data = Data(100000);
            using (ExFTPConnection c = NewConnection())
            {
                c.ConnectMode = mode;
                c.ForceConnectModeExtensions = extensions;
                int dataCommands = 0;
                // Counts each sent command starting with the expected prefix; the check at the end
                // proves the chosen mode was really used.
                c.CommandSent += (s, e) => { if (e.Message.StartsWith(dataCommand)) dataCommands++; };
                c.Connect();
                Assert.True(c.IsConnected);
                // A directory left by an earlier run is emptied file by file; GetFiles returns
                // paths, hence GetFileName.
                if (c.DirectoryExists(dir))
                    foreach (string f in c.GetFiles(dir))
                        c.DeleteFile(dir + "/" + Path.GetFileName(f));
                else
                    c.CreateDirectory(dir);
                Assert.True(c.ChangeWorkingDirectory(dir));
                Assert.EndsWith("/" + dir, c.GetWorkingDirectory());
                // ServerDirectory follows the working directory after ChangeWorkingDirectory.
                Assert.Equal(c.GetWorkingDirectory(), c.ServerDirectory);

                string local = LocalFile(data);
                c.UploadFile(local, "file.bin");
                string back = local + ".back";
                c.DownloadFile(back, "file.bin");
                Assert.Equal(data, File.ReadAllBytes(back));

                c.UploadStream(new MemoryStream(data), "stream.bin");
                MemoryStream ms = new MemoryStream();
                c.DownloadStream(ms, "stream.bin");
                Assert.Equal(data, ms.ToArray());

                c.UploadByteArray(new byte[] { 1, 2, 3 }, "bytes.bin");
                // The third argument appends, so the remote file holds 1, 2, 3 then 4, 5.
                c.UploadByteArray(new byte[] { 4, 5 }, "bytes.bin", true);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, c.DownloadByteArray("bytes.bin"));

                // resume an upload and a download that stopped half-way; append a download
                c.UploadByteArray(data.Take(40000).ToArray(), "resume.bin");
                // The server already holds the first 40000 bytes; resuming sends the rest of the
                // 100000-byte local file, and the download must equal the whole data.
                c.UploadFile(local, "resume.bin", WriteMode.Resume);
                Assert.Equal(data, c.DownloadByteArray("resume.bin"));
                File.WriteAllBytes(back, data.Take(30000).ToArray());
                // The local file holds the first 30000 bytes; resuming fetches the remaining
                // 70000.
                c.DownloadFile(back, "resume.bin", WriteMode.Resume);
                Assert.Equal(data, File.ReadAllBytes(back));
                c.DownloadFile(back, "bytes.bin", WriteMode.Append);
                // Appending bytes.bin adds its 5 bytes to the 100000 already there, giving 100005.
                Assert.Equal(data.Length + 5, new FileInfo(back).Length);

                // ASCII mode sends CRLF line ends and gives local ones back
                c.TransferType = FTPTransferType.ASCII;
                // The two local line ends go over as CRLF, so the stored file is 'a', CR, LF, 'b',
                // CR, LF: six bytes, which the binary-mode size check below confirms, while the
                // ASCII download gives the original four.
                c.UploadByteArray(new byte[] { (byte)'a', 10, (byte)'b', 10 }, "text.txt");
                Assert.Equal(new byte[] { (byte)'a', 10, (byte)'b', 10 }, c.DownloadByteArray("text.txt"));
                c.TransferType = FTPTransferType.BINARY;
                Assert.Equal(6, c.GetSize("text.txt"));

                FTPFile[] files = c.GetFileInfos();
                FTPFile info = files.Single(f => f.Name == "file.bin");
                Assert.Equal(data.Length, info.Size);
                Assert.False(info.Dir);
                Assert.Contains("stream.bin", c.GetFiles().Select(Path.GetFileName));
                Assert.True(c.Exists("file.bin"));
                Assert.False(c.Exists("nothing.bin"));
                Assert.Equal(5, c.GetSize("bytes.bin"));
                // A ten-minute window around now accepts the server's timestamp for a file just
                // uploaded.
                Assert.InRange(c.GetLastWriteTime("file.bin"), DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5));

                Assert.True(c.RenameFile("file.bin", "renamed.bin"));
                Assert.False(c.Exists("file.bin"));
                Assert.True(c.DeleteFile("renamed.bin"));
                Assert.False(c.Exists("renamed.bin"));

                Assert.Equal("200", c.InvokeSiteCommand("CHMOD", "600", "bytes.bin").ReplyCode);
                // CHMOD 600 must appear in the listing as owner read and write only.
                Assert.StartsWith("-rw-------", c.GetFileInfos().Single(f => f.Name == "bytes.bin").Permissions);
                Assert.Equal("200", c.InvokeFTPCommand("NOOP", "200").ReplyCode);
                Assert.Contains("SIZE", c.GetFeatures());
                Assert.StartsWith("UNIX", c.GetSystemType());

                c.CreateDirectory("sub");
                Assert.Contains(c.GetFileInfos(), f => f.Name == "sub" && f.Dir);
                c.DeleteDirectory("sub");
                Assert.True(c.ChangeWorkingDirectoryUp());
                // After going up one level the server directory no longer ends with the test
                // directory.
                Assert.False(c.ServerDirectory.EndsWith(dir));
                c.Close();
                Assert.False(c.IsConnected);
                // Every upload, download and listing above opens a data connection with the
                // counted command, well over ten in all.
                Assert.True(dataCommands > 10);
            }
        }

        [Fact]
        public void WrongPasswordAndMissingFileGiveFTPException()
        {
            using (ExFTPConnection c = NewConnection())
            {
                c.Password = "wrong";
                // 530 is the server's reply to a refused login; the connection must stay closed.
                FTPException e = Assert.Throws<FTPException>(() => c.Connect());
                Assert.Equal(530, e.ReplyCode);
                Assert.False(c.IsConnected);
            }
            using (ExFTPConnection c = NewConnection())
            {
                c.Connect();
                Assert.Equal(550, Assert.Throws<FTPException>(() => c.DownloadByteArray("missing.bin")).ReplyCode);
                string local = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Assert.Equal(550, Assert.Throws<FTPException>(() => c.DownloadFile(local, "missing.bin")).ReplyCode);
                // A failed download must not leave an empty local file behind.
                Assert.False(File.Exists(local));
                Assert.Equal(550, Assert.Throws<FTPException>(() => c.GetSize("missing.bin")).ReplyCode);
                // the connection is still usable afterwards
                Assert.True(c.TestConnection());
                c.Close();
            }
        }

        [Fact]
        public void L2_TasksCancelledAndConcurrent()
        {
            byte[] data = Data(300000, 2);
            using (ExFTPConnection c = NewConnection())
            {
                // Each Begin call returns an IAsyncResult that its End call waits on; End rethrows
                // a task's failure.
                c.EndConnect(c.BeginConnect(null, null));
                if (!c.DirectoryExists("l2"))
                    c.EndCreateDirectory(c.BeginCreateDirectory("l2", null, null));
                c.EndChangeWorkingDirectory(c.BeginChangeWorkingDirectory("l2", null, null));

                // a slow upload keeps the connection busy, so the next task waits in the queue;
                // NOOPs sent during it keep the control connection alive and its replies in step
                c.MaxTransferRate = 200000;
                // The rate limit makes the 300000-byte upload last long enough for the one-second
                // keep-alive to send at least one NOOP during the transfer.
                c.KeepAlivePeriodSecs = 1;
                c.KeepAliveTransfer = true;
                int noops = 0;
                c.CommandSent += (s, e) => { if (e.Message == "NOOP") noops++; };
                IAsyncResult upload = c.BeginUploadByteArray(data, "slow.bin", null, null);
                // Queued behind the upload, GetSize runs only when the upload ends, so it sees the
                // full length.
                IAsyncResult size = c.BeginGetSize("slow.bin", null, null);
                c.EndUploadByteArray(upload);
                Assert.True(noops > 0);
                Assert.Equal(data.Length, c.EndGetSize(size));
                // a queued task is cancelled, then the running transfer is stopped
                upload = c.BeginUploadByteArray(data, "cancelled.bin", null, null);
                size = c.BeginGetSize("cancelled.bin", null, null);
                Assert.True(c.CancelTask(size));
                Assert.Throws<FTPTaskCancelledException>(() => c.EndGetSize(size));
                // The pause lets the second upload start and move part of the data before it is
                // cancelled.
                System.Threading.Thread.Sleep(300);
                Assert.True(c.CancelTask(upload));
                Assert.Throws<FTPTransferCancelledException>(() => c.EndUploadByteArray(upload));
                // The cancelled upload leaves a partial file, shorter than the data.
                Assert.True(c.EndGetSize(c.BeginGetSize("cancelled.bin", null, null)) < data.Length);
                // -1 lifts the rate limit for the rest of the test.
                c.MaxTransferRate = -1;
                Assert.Equal(data, c.EndDownloadByteArray(c.BeginDownloadByteArray("slow.bin", null, null)));
                Assert.Contains(c.EndGetFileInfos(c.BeginGetFileInfos(null, null)), f => f.Name == "slow.bin");

                // the other operations of L1 as tasks
                c.EndUploadStream(c.BeginUploadStream(new MemoryStream(data), "s.bin", null, null));
                MemoryStream ms = new MemoryStream();
                c.EndDownloadStream(c.BeginDownloadStream(ms, "s.bin", null, null));
                Assert.Equal(data, ms.ToArray());
                string local = LocalFile(data);
                c.EndUploadFile(c.BeginUploadFile(local, "f.bin", WriteMode.Overwrite, null, null));
                c.EndDownloadFile(c.BeginDownloadFile(local + ".back", "f.bin", null, null));
                Assert.Equal(data, File.ReadAllBytes(local + ".back"));
                c.RetryCount = 0;
                c.EndDownloadFile(c.BeginDownloadFile(local + ".back", "f.bin", WriteMode.Append, null, null));
                // The append download adds the file again, so the local file holds the data twice,
                // 600000 bytes.
                Assert.Equal(data.Concat(data), File.ReadAllBytes(local + ".back"));
                Assert.Contains("f.bin", c.EndGetFiles(c.BeginGetFiles(null, null)).Select(Path.GetFileName));
                Assert.True(c.EndExists(c.BeginExists("f.bin", null, null)));
                Assert.InRange(c.EndGetLastWriteTime(c.BeginGetLastWriteTime("f.bin", null, null)), DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5));
                Assert.True(c.EndRenameFile(c.BeginRenameFile("f.bin", "g.bin", null, null)));
                Assert.True(c.EndDeleteFile(c.BeginDeleteFile("g.bin", null, null)));
                Assert.Equal("200", c.EndInvokeFTPCommand(c.BeginInvokeFTPCommand("NOOP", new[] { "200" }, null, null)).ReplyCode);
                Assert.Equal("200", c.EndInvokeSiteCommand(c.BeginInvokeSiteCommand("CHMOD", new[] { "600", "s.bin" }, null, null)).ReplyCode);
                Assert.Contains("MDTM", c.EndGetFeatures(c.BeginGetFeatures(null, null)));
                Assert.StartsWith("UNIX", c.EndGetSystemType(c.BeginGetSystemType(null, null)));
                c.EndCreateDirectory(c.BeginCreateDirectory("sub", null, null));
                Assert.True(c.EndDirectoryExists(c.BeginDirectoryExists("sub", null, null)));
                c.EndDeleteDirectory(c.BeginDeleteDirectory("sub", null, null));
                Assert.True(c.EndChangeWorkingDirectoryUp(c.BeginChangeWorkingDirectoryUp(null, null)));
                Assert.False(c.EndGetWorkingDirectory(c.BeginGetWorkingDirectory(null, null)).EndsWith("/l2"));
                c.EndClose(c.BeginClose(null, null));

                // closing lets the running transfer end and cancels the task still queued
                c.Connect();
                c.MaxTransferRate = 200000;
                upload = c.BeginUploadByteArray(data, "l2/closed.bin", null, null);
                size = c.BeginGetSize("l2/closed.bin", null, null);
                System.Threading.Thread.Sleep(300);
                // Close lets the running upload finish, so its End returns normally, and the
                // queued GetSize ends cancelled.
                c.Close();
                Assert.Throws<FTPTaskCancelledException>(() => c.EndGetSize(size));
                c.EndUploadByteArray(upload);
            }

            using (ExFTPConnection c = NewConnection("l2"))
            {
                c.ConcurrentTransferSettings.Enabled = true;
                c.ConcurrentTransferSettings.MaxConnections = 3;
                // With up to three connections and the main one in the pool, the six uploads share
                // three logins, which the USER count checks.
                c.ConcurrentTransferSettings.PoolMode = PoolMode.UseMainConnection;
                int logins = 0;
                c.CommandSent += (s, e) => { if (e.Message.StartsWith("USER")) logins++; };
                c.Connect();
                string[] locals = Enumerable.Range(0, 6).Select(i => LocalFile(Data(50000, 10 + i))).ToArray();
                IAsyncResult[] tasks = locals.Select((l, i) => c.BeginUploadFile(l, "pooled" + i + ".bin", WriteMode.Overwrite, null, null)).ToArray();
                foreach (IAsyncResult t in tasks)
                    c.EndUploadFile(t);
                for (int i = 0; i < locals.Length; i++)
                    Assert.Equal(File.ReadAllBytes(locals[i]), c.DownloadByteArray("pooled" + i + ".bin"));
                Assert.Equal(3, logins);  // the main connection and two pooled ones
                c.Close();
            }
        }

        [Fact]
        public void L1_ExFTPClientOnItsOwn()
        {
            ExFTPClient client = new ExFTPClient();
            client.RemoteHost = "127.0.0.1";
            client.ControlPort = int.Parse(Env("FTP_PORT", "2121"));
            client.Connect();
            client.Login(Env("FTP_USER", "obrovoftp"), Env("FTP_PASS", "ftp-Test-99"));
            // Setting RemoteHost while connected throws FTPException.
            Assert.Throws<FTPException>(() => client.RemoteHost = "localhost");
            client.Put(new byte[] { 7, 8, 9 }, "client.bin");
            Assert.Equal(new byte[] { 7, 8, 9 }, client.Get("client.bin"));
            Assert.Contains(client.DirDetails(""), f => f.Name == "client.bin" && f.Size == 3);
            Assert.Equal(3, client.Size("client.bin"));
            client.Delete("client.bin");
            Assert.False(client.Exists("client.bin"));
            client.Quit();
            Assert.False(client.IsConnected);
        }

        [Fact]
        public void ListingsOfUnixAndWindowsServersAreParsed()
        {
            // The "total" line and the ".." entry are dropped, leaving three entries; a date with
            // a time instead of a year is given a year that keeps it no later than about now, and
            // a link line is split at " -> " into Name and LinkedName.
            FTPFile[] unix = new FTPFileFactory("UNIX Type: L8").Parse(new[] {
                "total 12",
                "drwxr-xr-x    2 1001     1001         4096 Mar 03  2021 sub dir",
                "-rw-r--r--    1 ftp      ftp        123456 Jan 05 10:20 a file.txt",
                "lrwxrwxrwx    1 0        0               7 Feb 29  2020 link -> target",
                "drwxr-xr-x    2 0        0            4096 Jan 01  2020 .." });
            Assert.Equal(3, unix.Length);
            Assert.True(unix[0].Dir);
            Assert.Equal("sub dir", unix[0].Name);
            Assert.Equal(new DateTime(2021, 3, 3), unix[0].LastModified);
            Assert.Equal(123456, unix[1].Size);
            Assert.Equal(10, unix[1].LastModified.Hour);
            Assert.True(unix[1].LastModified <= DateTime.Now.AddDays(2));
            Assert.True(unix[2].Link);
            Assert.Equal("link", unix[2].Name);
            Assert.Equal("target", unix[2].LinkedName);

            // a Windows server that answers SYST with UNIX is still recognised from its lines
            foreach (string system in new[] { "Windows_NT", "UNIX" })
            {
                // Both the system type Windows_NT and UNIX must parse these lines; two-digit years
                // 21 become 2021, and 01:05PM becomes 13:05.
                FTPFile[] win = new FTPFileFactory(system).Parse(new[] {
                    "03-04-21  01:05PM       <DIR>          Some Dir",
                    "12-31-2020  09:00AM               1024 b.txt" });
                Assert.True(win[0].Dir);
                Assert.Equal("Some Dir", win[0].Name);
                Assert.Equal(new DateTime(2021, 3, 4, 13, 5, 0), win[0].LastModified);
                Assert.Equal(1024, win[1].Size);
                Assert.Equal(new DateTime(2020, 12, 31, 9, 0, 0), win[1].LastModified);
            }
        }

        [Fact]
        public void L6_SaveLoadAndCloneKeepSettings()
        {
            // Every setting changed here is compared below on a loaded copy, a clone and a
            // deserialized copy.
            ExFTPConnection c = NewConnection("some/dir");
            c.ConnectMode = FTPConnectMode.ACTIVE;
            c.TransferType = FTPTransferType.ASCII;
            c.Timeout = 5000;
            c.LocalDirectory = "/tmp";
            c.ActivePortRange.UseOSAssignment = false;
            c.ActivePortRange.LowPort = 45000;
            c.ActivePortRange.HighPort = 45100;
            c.ConcurrentTransferSettings.Enabled = true;
            c.ConcurrentTransferSettings.MaxConnections = 5;
            c.CommandEncoding = System.Text.Encoding.UTF8;
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            c.Save(path);
            ExFTPConnection loaded = new ExFTPConnection();
            loaded.Load(path);
            // binary serialization carries the same XML
            MemoryStream binary = new MemoryStream();
            new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(binary, c);
            binary.Position = 0;
            ExFTPConnection deserialized = (ExFTPConnection)new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(binary);
            foreach (ExFTPConnection copy in new[] { loaded, (ExFTPConnection)c.Clone(), deserialized })
            {
                Assert.Equal(c.ServerAddress, copy.ServerAddress);
                Assert.Equal(c.ServerPort, copy.ServerPort);
                Assert.Equal(c.UserName, copy.UserName);
                Assert.Equal(c.Password, copy.Password);
                Assert.Equal("some/dir", copy.ServerDirectory);
                Assert.Equal(FTPConnectMode.ACTIVE, copy.ConnectMode);
                Assert.Equal(FTPTransferType.ASCII, copy.TransferType);
                Assert.Equal(5000, copy.Timeout);
                Assert.Equal("/tmp", copy.LocalDirectory);
                Assert.False(copy.ActivePortRange.UseOSAssignment);
                Assert.Equal(45000, copy.ActivePortRange.LowPort);
                Assert.Equal(45100, copy.ActivePortRange.HighPort);
                Assert.True(copy.ConcurrentTransferSettings.Enabled);
                Assert.Equal(5, copy.ConcurrentTransferSettings.MaxConnections);
                // WebName is the encoding's lowercase name, "utf-8" for UTF8.
                Assert.Equal("utf-8", copy.CommandEncoding.WebName);
                Assert.False(copy.UseGuiThreadIfAvailable);
                // A copy of an unconnected connection is not transferring.
                Assert.False(copy.IsTransferring);
            }
        }
    }
}
