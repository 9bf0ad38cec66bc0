/*
 * Integration tests that drive ExFTPConnection, ExFTPClient and SecureFTPConnection against local
 * FTP and SFTP servers, covering integrity checks, MODE Z, rate limits, FXP, directory trees,
 * wildcard and filter operations, synchronization and remote watching. Connect builds every FTP
 * connection from environment variables and resets a named remote directory, so each test starts
 * from an empty folder of its own. Tree, Files, Data and LocalFile create the local inputs and
 * read back the results. WatcherTests reuses Connect, opening a second connection with keep: true
 * so that both connections work in the directory the first one emptied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnterpriseDT.Net.Ftp;
using Xunit;

namespace ObroVo.Tests
{
    /// <summary>
    /// Jobs L3 and L4 against the servers test.sh starts on 127.0.0.1: vsftpd (FTP_PORT), a second
    /// vsftpd for FXP (FXP_PORT), ProFTPD for XCRC and MODE Z (PROFTPD_PORT), sshd (SSH_PORT).
    /// </summary>
    public class MultiTests
    {
        /// <summary>
        /// The ?? only replaces an unset variable; a variable set to an empty string is returned as
        /// is.
        /// </summary>
        static string Env(string name, string def) { return Environment.GetEnvironmentVariable(name) ?? def; }

        /// <summary>A connection in the given remote directory, emptied first unless it is kept.</summary>
        internal static ExFTPConnection Connect(string dir, string portVar = "FTP_PORT", bool keep = false, int pooled = 0)
        {
            ExFTPConnection c = new ExFTPConnection();
            c.ServerAddress = "127.0.0.1";
            // Any unset port variable, including PROFTPD_PORT or FXP_PORT, falls back to 2121, and
            // int.Parse throws if the variable holds anything but a number.
            c.ServerPort = int.Parse(Env(portVar, "2121"));
            c.UserName = Env("FTP_USER", "obrovoftp");
            c.Password = Env("FTP_PASS", "ftp-Test-99");
            // Off for every connection made here; the watcher test turns it on for its watched
            // connection so that events come back to the thread that pumps Forms messages.
            c.UseGuiThreadIfAvailable = false;
            // With pooled 0, concurrent transfers are disabled and MaxConnections is still set to
            // 1, never 0; pooled: 3 enables three connections.
            c.ConcurrentTransferSettings.Enabled = pooled > 0;
            c.ConcurrentTransferSettings.MaxConnections = Math.Max(pooled, 1);
            c.Connect();
            // With keep true, neither the delete nor the create runs, so the directory must
            // already exist, as it does in the watcher test once the first Connect has made it.
            if (!keep && c.DirectoryExists(dir))
                c.DeleteDirectoryTree(dir);
            if (!keep)
                c.CreateDirectory(dir);
            // The directory name is relative to the login directory, which lets the ProFTPD test
            // reach another test's folder through "../l4crc".
            c.ChangeWorkingDirectory(dir);
            return c;
        }

        /// <summary>A fresh local directory holding the given files (relative path, content).</summary>
        static string Tree(params string[] files)
        {
            // The "N" format gives 32 hex digits with no dashes, so each call gets a new, empty
            // root under the temp folder.
            string root = Path.Combine(Path.GetTempPath(), "multi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            foreach (string f in files)
            {
                string path = Path.Combine(root, f);
                // Creates the parent folders of nested entries such as "sub/deep/d.txt"; for
                // top-level files it is the root itself, which already exists. Called with no
                // files, Tree returns an empty folder to use as a download target.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each file's text includes its own relative path, so contents differ per file and
                // a download can be checked against its source.
                File.WriteAllText(path, "content of " + f);
            }
            return root;
        }

        /// <summary>Relative paths of all files under a local directory.</summary>
        static string[] Files(string root)
        {
            // Cutting root.Length + 1 characters removes the root and the separator after it, and
            // the sort lets the result be compared with tree.OrderBy.
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(root.Length + 1)).OrderBy(f => f).ToArray();
        }

        /// <summary>Names of the plain files in the remote working directory.</summary>
        static string[] Names(ExFTPConnection c)
        {
            // Directories are left out, so only files sitting directly in the working directory
            // count.
            return c.GetFileInfos().Where(f => !f.Dir).Select(f => f.Name).OrderBy(f => f).ToArray();
        }

        /// <summary>
        /// A fixed seed gives the same bytes on every run, and each test uses its own seed.
        /// </summary>
        static byte[] Data(int n, int seed)
        {
            byte[] b = new byte[n];
            new Random(seed).NextBytes(b);
            return b;
        }

        /// <summary>
        /// Written under a GUID name in the temp folder; the tests never delete it.
        /// </summary>
        static string LocalFile(byte[] content)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// A resumed upload keeps what the server already holds, so a remote start that differs
        /// from the local file gives a corrupt copy of the same size, and a longer one a copy of
        /// another size; the integrity check must catch what it can see.
        /// </summary>
        static void CorruptByResume(ExFTPConnection c, string local, byte[] remoteStart)
        {
            // The planted start is uploaded without the check, and the check is turned back on
            // only for the resumed upload. Resume sends only the local bytes beyond the server's
            // size: a 20000-byte start plus the last 30000 of 50000 local bytes gives 50000 bytes,
            // while a 60000-byte start leaves more than the local length.
            c.IntegrityCheckTransfers = false;
            c.UploadByteArray(remoteStart, "bad.bin");
            c.IntegrityCheckTransfers = true;
            c.EndUploadFile(c.BeginUploadFile(local, "bad.bin", WriteMode.Resume, null, null));
        }

        [Fact]
        public void L4_IntegrityCheckBySizeOnVsftpd()
        {
            byte[] data = Data(50000, 3);
            string local = LocalFile(data);
            using (ExFTPConnection c = Connect("l4size"))
            {
                int xcrc = 0;
                // Counts the XCRC commands sent over the whole test: one upload, one download and
                // one appended download.
                c.CommandSent += (s, e) => { if (e.Message.StartsWith("XCRC")) xcrc++; };
                c.IntegrityCheckTransfers = true;
                c.UploadFile(local, "good.bin");
                c.DownloadFile(local + ".back", "good.bin");
                Assert.Equal(data, File.ReadAllBytes(local + ".back"));
                // appended to what was there, it isn't compared with the server's file
                c.EndDownloadFile(c.BeginDownloadFile(local + ".back", "good.bin", WriteMode.Append, null, null));
                Assert.Equal(data.Concat(data), File.ReadAllBytes(local + ".back"));
                Assert.Equal(1, xcrc);  // tried once, then the size is used

                // a different start of the same size passes the size check; a longer one fails
                CorruptByResume(c, local, new byte[20000]);
                // Passes the size check because both sizes are 50000, but the first 20000 bytes
                // are zeros, not the local data.
                Assert.NotEqual(data, c.DownloadByteArray("bad.bin"));
                // The result is larger than the 50000-byte local file, so the size comparison
                // fails and the resumed upload throws.
                Assert.Throws<FTPIntegrityCheckException>(() => CorruptByResume(c, local, new byte[60000]));
                c.Close();
            }
        }

        [Fact]
        public void L4_IntegrityCheckAndModeZOnProftpd()
        {
            byte[] data = Data(50000, 4);
            string local = LocalFile(data);
            byte[] text;
            using (ExFTPConnection c = Connect("l4crc", "PROFTPD_PORT"))
            {
                string xcrc = null;
                // Keeps only the text of the last XCRC command, so the assertion sees the exact
                // arguments that were sent.
                c.CommandSent += (s, e) => { if (e.Message.StartsWith("XCRC")) xcrc = e.Message; };
                c.IntegrityCheckTransfers = true;
                c.UploadFile(local, "good.bin");
                Assert.Equal("XCRC good.bin 0", xcrc);  // refused (start without end), so the size is used

                // MODE Z both ways: what the server stores and sends back is the plain data
                // (hex digits: proftpd's mod_deflate is slow on uploads and loses some that shrink
                // much more)
                text = System.Text.Encoding.ASCII.GetBytes(BitConverter.ToString(Data(20000, 5)).Replace("-", ""));
                string modeZ = null;
                // modeZ stays null until "MODE Z" is sent, the send sets it to "", and only the
                // first reply that arrives while it is "" is stored. That way the captured text is
                // the server's answer to MODE Z and not to a later command.
                c.ReplyReceived += (s, e) => { if (modeZ == "") modeZ = e.Message; };
                c.CommandSent += (s, e) => { if (e.Message == "MODE Z") modeZ = ""; };
                // The assertion right after shows that setting this property sends MODE Z at once,
                // before any transfer.
                c.CompressionPreferred = true;
                // A 200 reply means the server accepted compressed mode.
                Assert.StartsWith("200", modeZ);
                c.UploadByteArray(text, "z.txt");
                Assert.Equal(text, c.DownloadByteArray("z.txt"));
                c.Close();
            }
            using (ExFTPConnection plain = Connect("l4plain", "PROFTPD_PORT"))
            {
                // A second connection, without compression, sees that the stored size equals the
                // plain length, so the server decompressed the upload before storing it.
                Assert.Equal(text.Length, plain.GetSize("../l4crc/z.txt"));
                plain.Close();
            }
        }

        [Fact]
        public void L4_RateLimitAndFXP()
        {
            byte[] data = Data(150000, 6);
            using (ExFTPConnection src = Connect("l4fxp"))
            using (ExFTPConnection dst = Connect("l4fxp", "FXP_PORT"))
            {
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                src.UploadByteArray(data, "fast.bin");
                // An upload with no rate cap, timed as the baseline.
                long fast = watch.ElapsedMilliseconds;
                // 150000 bytes at a cap of 100000 take about 1.5 s if the cap is per second, hence
                // the 1000 to 5000 ms window below.
                src.MaxTransferRate = 100000;
                watch.Restart();
                src.UploadByteArray(data, "src.bin");
                Assert.InRange(watch.ElapsedMilliseconds, 1000, 5000);
                Assert.True(fast < 1000);
                // -1 lifts the cap, so the FXP copy and the downloads after it run at full speed.
                src.MaxTransferRate = -1;

                // A server-to-server copy from src.bin in the first server's l4fxp folder to
                // copy.bin in the second server's folder of the same name.
                src.TransferFileFXP(dst, "src.bin", "copy.bin");
                Assert.Equal(data, dst.DownloadByteArray("copy.bin"));
                // Checks that the rate-limited upload stored the full data too.
                Assert.Equal(data, src.DownloadByteArray("src.bin"));
                src.Close();
                dst.Close();
            }
        }

        [Fact]
        public void L3_DirectoryTreesAndMultipleFiles()
        {
            // Five files on three levels, mixing .txt and .log, so the wildcards and filters below
            // select different subsets.
            string[] tree = { "a.txt", "b.log", "sub/c.txt", "sub/deep/d.txt", "sub/deep/e.log" };
            string local = Tree(tree);
            using (ExFTPConnection c = Connect("l3"))
            {
                c.UploadDirectory(local, "up");
                Assert.True(c.DirectoryExists("up/sub/deep"));
                Assert.Equal("content of sub/deep/d.txt", System.Text.Encoding.ASCII.GetString(c.DownloadByteArray("up/sub/deep/d.txt")));
                string down = Tree();
                c.DownloadDirectory(down, "up");
                // Every file in the local tree comes back at the same relative path.
                Assert.Equal(tree.OrderBy(f => f), Files(down));
                Assert.Equal(File.ReadAllText(Path.Combine(local, "sub/c.txt")), File.ReadAllText(Path.Combine(down, "sub/c.txt")));
                c.DeleteDirectoryTree("up");
                Assert.False(c.DirectoryExists("up"));

                // a wildcard and a filter, in the working directory and in a tree
                c.UploadMultiple(local, "*.txt");
                Assert.Equal(new[] { "a.txt" }, Names(c));
                c.UploadMultiple(local, f => f.Name.EndsWith(".log"));
                Assert.Equal(new[] { "a.txt", "b.log" }, Names(c));
                // the wildcard applies to folder names too
                c.UploadMultiple(local, "tree", "*.log", true);
                Assert.True(c.Exists("tree/b.log"));
                Assert.False(c.DirectoryExists("tree/sub"));
                // The filter has to accept directories (f.Dir) for the upload to descend; d.txt
                // fails it and stays behind.
                c.UploadMultiple(local, "tree", f => f.Dir || f.Name.EndsWith(".log"), true);
                Assert.True(c.Exists("tree/sub/deep/e.log"));
                Assert.False(c.Exists("tree/sub/deep/d.txt"));

                string got = Tree();
                // A download from l3 without recursion, so the "tree" folder is skipped and only
                // b.log arrives.
                c.DownloadMultiple(got, "*.log");
                Assert.Equal(new[] { "b.log" }, Files(got));
                c.DownloadMultiple(got, f => f.Name == "a.txt");
                Assert.Equal(new[] { "a.txt", "b.log" }, Files(got));
                string gotTree = Tree();
                // Only e.log passes the filter at any depth, and Files lists only files, so the
                // folders created on the way are not checked.
                c.DownloadMultiple(gotTree, "tree", f => f.Dir || f.Name.StartsWith("e"), true);
                Assert.Equal(new[] { "sub/deep/e.log" }, Files(gotTree));

                c.DeleteMultipleFiles("*.txt");
                Assert.Equal(new[] { "b.log" }, Names(c));
                // A filter that accepts everything clears all files in the working directory; the
                // "tree" folder survives because Names ignores directories.
                c.DeleteMultipleFiles(f => true);
                Assert.Empty(Names(c));
                // The recursive delete with "e*" removes tree/sub/deep/e.log and keeps tree/b.log.
                c.DeleteMultipleFiles("tree", "e*", true);
                Assert.False(c.Exists("tree/sub/deep/e.log"));
                Assert.True(c.Exists("tree/b.log"));
                c.Close();
            }
        }

        [Fact]
        public void L3_PooledTreesGoThroughTheSynchronizer()
        {
            // b.log.bak checks that "*.log" matches only names ending in .log.
            string[] tree = { "a.txt", "b.log", "b.log.bak", "sub/c.txt", "sub/deep/d.txt" };
            string local = Tree(tree);
            // Three pooled connections, so tree transfers and Synchronize run concurrently.
            using (ExFTPConnection c = Connect("l3pool", pooled: 3))
            {
                c.UploadDirectory(local, "up");
                c.UploadMultiple(local, "*.log");
                Assert.Equal(new[] { "b.log" }, Names(c));
                string down = Tree();
                c.DownloadDirectory(down, "up");
                Assert.Equal(tree.OrderBy(f => f), Files(down));

                // without StopOnError a failed download is recorded and the others still come
                Assert.Equal("200", c.InvokeSiteCommand("CHMOD", "000", "up/sub/c.txt").ReplyCode);
                FTPSyncRules rules = new FTPSyncRules();
                rules.Direction = TransferDirection.DOWNLOAD;
                rules.StopOnError = false;
                // A sync into an empty local folder. With StopOnError false, the other files still
                // transfer and the exception at the end carries the results: one failure and four
                // successes out of five files.
                FTPSyncException e = Assert.Throws<FTPSyncException>(() => c.Synchronize(Tree(), "up", rules));
                Assert.Equal(1, e.Results.FailureCount);
                Assert.Equal(4, e.Results.SuccessCount);
                Assert.False(e.Results.GetActionSucceeded(e.Results.FilePairs.Single(p => p.Name == "c.txt")));
                c.Close();
            }
        }

        [Fact]
        public void L3_ExFTPClientTrees()
        {
            string[] tree = { "a.txt", "sub/b.txt", "sub/deep/c.log" };
            string local = Tree(tree);
            // Connect is used only to create and empty l3client; the ExFTPClient below opens its
            // own session.
            Connect("l3client").Close();
            ExFTPClient client = new ExFTPClient();
            client.RemoteHost = "127.0.0.1";
            client.ControlPort = int.Parse(Env("FTP_PORT", "2121"));
            client.Connect();
            // ExFTPClient needs an explicit Connect followed by Login, unlike the connection
            // classes.
            client.Login(Env("FTP_USER", "obrovoftp"), Env("FTP_PASS", "ftp-Test-99"));
            client.ChDir("l3client");
            // "*" with true uploads every file and folder in the tree.
            client.MultiplePut(local, "up", "*", true);
            // A recursive DirDetails nests the entries of each folder in Children.
            Assert.Contains(client.DirDetails("up", true), f => f.Name == "sub" && f.Children.Any(g => g.Name == "deep"));
            string down = Tree();
            client.MultipleGet(down, "up", "*", true);
            Assert.Equal(tree.OrderBy(f => f), Files(down));
            client.MultipleDelete("up", "*.log", true);
            Assert.False(client.Exists("up/sub/deep/c.log"));
            // The .log file is already gone, so this removes up and whatever is left in it.
            client.MultipleDeleteDirectories("up");
            Assert.DoesNotContain("up", client.Dir());
            client.Quit();
        }

        [Fact]
        public void L3_TreesAndSynchronizeOverSftp()
        {
            string[] tree = { "a.txt", "sub/b.txt", "sub/deep/c.log" };
            string local = Tree(tree);
            using (SecureFTPConnection c = new SecureFTPConnection())
            {
                c.Protocol = FileTransferProtocol.SFTP;
                c.ServerAddress = "127.0.0.1";
                c.ServerPort = int.Parse(Env("SSH_PORT", "2222"));
                c.UserName = "obrovossh";
                c.Password = "Sftp-Test-9";
                c.UseGuiThreadIfAvailable = false;
                c.Connect();
                // No Connect helper cleans SFTP folders, so a random name keeps runs from meeting
                // each other's trees.
                string dir = "l3-" + Guid.NewGuid().ToString("N");
                c.UploadDirectory(local, dir);
                string down = Tree();
                c.DownloadDirectory(down, dir);
                Assert.Equal(tree.OrderBy(f => f), Files(down));
                File.WriteAllText(Path.Combine(local, "sub/new.txt"), "new");
                FTPSyncRules rules = new FTPSyncRules();
                // With default rules and only sub/new.txt new since the tree was downloaded, the
                // results list that single pair, so unchanged files do not appear in FilePairs.
                FTPSyncResults r = c.Synchronize(local, dir, rules);
                Assert.Equal(new[] { "new.txt" }, r.FilePairs.Select(p => p.Name).ToArray());
                Assert.True(c.Exists(dir + "/sub/new.txt"));
                c.DeleteDirectoryTree(dir);
                Assert.False(c.DirectoryExists(dir));
                c.Close();
            }
        }

        [Fact]
        public void L3_SynchronizeBothWays()
        {
            string local = Tree("a.txt", "b.log", "sub/c.txt");
            using (ExFTPConnection c = Connect("l3sync"))
            {
                List<string> events = new List<string>();
                bool cancel = false;
                // The handler reads cancel when the event fires, so changing the variable between
                // calls decides whether the next run is cancelled.
                c.Synchronizing += (s, e) => { events.Add("start " + e.LocalDirectory.Path); e.Cancel = cancel; };
                c.Synchronized += (s, e) => events.Add("done " + (e.Cancel ? "cancelled" : e.Results.SuccessCount.ToString()));
                // A pair with no local file, such as one that exists only on the server, is named
                // by its remote file.
                c.SynchronizingFile += (s, e) => events.Add(e.Action + " " + (e.LocalFile ?? e.RemoteFile).Name);

                FTPSyncRules rules = new FTPSyncRules();
                rules.Direction = TransferDirection.UPLOAD;
                // With "*.txt", a.txt and sub/c.txt upload (SuccessCount 2), while b.log gets the
                // action None and is not uploaded.
                rules.FileNameFilter = "*.txt";
                FTPSyncResults r = c.Synchronize(local, "mirror", rules);
                Assert.Equal(2, r.SuccessCount);
                Assert.Equal(0, r.FailureCount);
                Assert.Contains("start " + local, events);
                Assert.Contains("Upload a.txt", events);
                Assert.Contains("None b.log", events);
                Assert.Equal("done 2", events.Last());
                Assert.True(c.Exists("mirror/sub/c.txt"));
                Assert.False(c.Exists("mirror/b.log"));
                Assert.Equal(FTPSyncFileAction.Upload, r.GetFileAction(r.FilePairs.Single(p => p.Name == "c.txt")));

                // nothing changed: nothing is transferred
                Assert.Equal(0, c.Synchronize(local, "mirror", rules).TotalCount);
                // a new file, but the Synchronizing handler cancels
                File.WriteAllText(Path.Combine(local, "new.txt"), "new");
                cancel = true;
                Assert.Equal(0, c.Synchronize(local, "mirror", rules).TotalCount);
                Assert.Equal("done cancelled", events.Last());
                Assert.False(c.Exists("mirror/new.txt"));
                // new.txt is removed and cancel reset, so the runs below do not see this step.
                File.Delete(Path.Combine(local, "new.txt"));
                cancel = false;

                // the source lost a file: with DeleteIfSourceAbsent it goes on the target too
                File.Delete(Path.Combine(local, "a.txt"));
                rules.DeleteIfSourceAbsent = true;
                // a.txt is missing locally but still on the server, so its pair gets DeleteRemote.
                r = c.Synchronize(local, "mirror", rules);
                Assert.Equal(FTPSyncFileAction.DeleteRemote, r.GetFileAction(r.FilePairs.Single(p => p.Name == "a.txt")));
                Assert.False(c.Exists("mirror/a.txt"));

                // download: a new remote file comes down, as a task, listing past errors
                c.UploadByteArray(new byte[] { 1, 2, 3 }, "mirror/sub/new.txt");
                rules.Direction = TransferDirection.DOWNLOAD;
                rules.DeleteIfSourceAbsent = false;
                rules.StopOnError = false;
                string back = Tree();
                // The arguments come in a different order from Synchronize: rules first, then
                // local and remote. The two successes are sub/c.txt and sub/new.txt; a.txt was
                // deleted and b.log never reached the mirror.
                r = c.EndSynchronize(c.BeginSynchronize(rules, back, "mirror", null, null));
                Assert.Equal(2, r.SuccessCount);
                Assert.Equal(new[] { "sub/c.txt", "sub/new.txt" }, Files(back));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(back, "sub/new.txt")));

                // excluded by several patterns: what matches any of them stays behind
                rules.Direction = TransferDirection.UPLOAD;
                // With IncludeFilesInFilter false, the comma-separated patterns exclude instead of
                // select, so only b.log is uploaded to "excl", leaving out sub/c.txt and e.dat.
                rules.FileNameFilter = "*.txt,*.dat";
                rules.IncludeFilesInFilter = false;
                File.WriteAllText(Path.Combine(local, "e.dat"), "e");
                c.Synchronize(local, "excl", rules);
                // "excl" is relative to l3sync, the folder Connect moved into.
                c.ChangeWorkingDirectory("excl");
                Assert.Equal(new[] { "b.log" }, Names(c));
                Assert.False(c.Exists("sub/c.txt"));
                c.Close();
            }
        }
    }

    /// <summary>Job L5: the watcher polls with a Forms timer, so it runs alone, as the Forms tests do.</summary>
    [Collection("Forms")]
    public class WatcherTests
    {
        /// <summary>Runs the Windows Forms messages until the condition holds (or 20 s pass).</summary>
        static void Pump(Func<bool> until)
        {
            // Each loop runs the pending Forms messages, including the watcher's timer ticks and
            // the callbacks marshalled to this thread, then sleeps 20 ms. The final assert fails
            // the test if the condition is still false after 20 s.
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            while (!until() && watch.ElapsedMilliseconds < 20000)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            Assert.True(until());
        }

        [Fact]
        public void L5_WatcherReportsRemoteChanges()
        {
            using (System.Windows.Forms.Form gui = new System.Windows.Forms.Form())
            using (ExFTPConnection watched = MultiTests.Connect("l5"))
            using (ExFTPConnection other = MultiTests.Connect("l5", keep: true))
            using (FTPFileSystemWatcher watcher = new FTPFileSystemWatcher())
            {
                // the watcher polls with a Forms timer, so its connection reports to this thread
                IntPtr handle = gui.Handle;
                // Reading gui.Handle above creates the window handle this connection needs as its
                // ParentControl.
                watched.UseGuiThreadIfAvailable = true;
                watched.ParentControl = gui;
                List<string> events = new List<string>();
                watcher.Created += (s, e) => events.Add("created " + e.File.Name);
                watcher.Changed += (s, e) => events.Add("changed " + e.File.Name);
                watcher.Deleted += (s, e) => events.Add("deleted " + e.File.Name);
                watcher.PollingPeriodSecs = 1;
                watcher.Connection = watched;
                int listings = 0;
                // Waiting for a first listing gives the watcher its starting picture before a.bin
                // exists, so its arrival is reported as created.
                watched.DirectoryListed += (s, e) => listings++;
                watched.BeginGetFileInfos(null, null);
                Pump(() => listings > 0);

                other.UploadByteArray(new byte[] { 1, 2, 3 }, "a.bin");
                Pump(() => events.Count == 1);
                // A second upload to the same name through the other connection is seen at the
                // next poll as a change.
                other.UploadByteArray(new byte[] { 4, 5 }, "a.bin", true);
                Pump(() => events.Count == 2);
                watcher.PollingPeriodSecs = 600;  // the listing that finds this is the last
                other.DeleteFile("a.bin");
                Pump(() => events.Count == 3);
                // the watched connection's own upload and delete are reported without a listing
                watched.BeginUploadByteArray(new byte[] { 6 }, "b.bin", null, null);
                // With polling now at 600 s, no listing runs within Pump's 20 s, so this event
                // comes from the watched connection's own upload.
                Pump(() => events.Count == 4);
                watched.BeginDeleteFile("b.bin", null, null);
                Pump(() => events.Count == 5);
                // The order matters: each Pump waited for exactly one more event, so any extra or
                // missing event breaks this comparison.
                Assert.Equal(new[] { "created a.bin", "changed a.bin", "deleted a.bin", "created b.bin", "deleted b.bin" }, events);
                // a listing still running waits for this thread, so the close must not block it
                watcher.EnableRaisingEvents = false;
                IAsyncResult closed = watched.BeginClose(null, null);
                // Pumping while waiting lets a listing that is still running finish on this
                // thread, so the asynchronous close can complete.
                Pump(() => closed.IsCompleted);
                other.Close();
            }
        }
    }
}
