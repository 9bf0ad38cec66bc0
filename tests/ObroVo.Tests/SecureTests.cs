/*
 * Exercises the secure-transfer component and its SFTP and SCP clients against live servers whose
 * ports and test folder come from environment variables, so every test needs those servers
 * running. Each test builds its connection with NewConnection, or builds a client directly, and
 * logs in with a password or a key file. It then does real transfers and checks the bytes that
 * come back against the random data it sent. Remote names carry a fresh GUID so repeated runs
 * don't collide. The tests clean up what they create on the server but leave the local temp files
 * in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh;
using EnterpriseDT.Util;
using Xunit;

namespace ObroVo.Tests
{
    /// <summary>
    /// Jobs L9, L10 and L12 through SecureFTPConnection: SFTP and SCP against the sshd test.sh starts
    /// (SSH_PORT, user obrovossh), admin commands against the share server stand-in (SHARE_PORT).
    /// </summary>
    public class SecureTests
    {
        /// <summary>
        /// Folder holding the key files and known_hosts; if SSH_TEST_DIR is unset this is null and
        /// Path.Combine throws in the tests that use it.
        /// </summary>
        static readonly string Dir = Environment.GetEnvironmentVariable("SSH_TEST_DIR");

        static SecureFTPConnection NewConnection(FileTransferProtocol protocol, string portVariable = "SSH_PORT", string user = "obrovossh", string password = "Sftp-Test-9")
        {
            SecureFTPConnection c = new SecureFTPConnection();
            c.Protocol = protocol;
            // Checks the component's default port before it is overwritten; int.Parse on the next
            // lines throws if the named variable is missing.
            Assert.Equal(22, c.ServerPort);
            c.ServerAddress = "127.0.0.1";
            c.ServerPort = int.Parse(Environment.GetEnvironmentVariable(portVariable));
            c.UserName = user;
            c.Password = password;
            c.UseGuiThreadIfAvailable = false;
            return c;
        }

        static string LocalFile(byte[] content)
        {
            // The "N" format gives 32 hex digits with no hyphens, so the name is unique and has no
            // separators.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(path, content);
            return path;
        }

        static byte[] Data(int n)
        {
            byte[] b = new byte[n];
            // Seeding with n makes the content depend only on the length, so a failing run can be
            // repeated with the same bytes.
            new Random(n).NextBytes(b);
            return b;
        }

        [Fact]
        public void L9_SftpThroughTheComponent()
        {
            byte[] data = Data(200000);
            // The remote folder name is unique, so a leftover from an aborted run never makes
            // CreateDirectory fail.
            string local = LocalFile(data), back = local + ".back", dir = "l9-" + Guid.NewGuid().ToString("N");
            using (SecureFTPConnection c = NewConnection(FileTransferProtocol.SFTP))
            {
                // Logged in with a key file (OpenSSH format, passphrase-protected).
                c.AuthenticationMethod = AuthenticationType.PublicKey;
                c.ClientPrivateKeyFile = Path.Combine(Dir, "id_ecdsa_new");
                c.ClientPrivateKeyPassphrase = "new-pass";
                c.Connect();
                // Right after login the working folder is the account's home folder.
                Assert.Equal("/home/obrovossh", c.ServerDirectory);
                c.CreateDirectory(dir);
                Assert.True(c.ChangeWorkingDirectory(dir));

                // Upload resumed from half of the file, download resumed from a local part. The
                // integrity check falls back to the size: OpenSSH's sftp-server has no CRC request.
                c.IntegrityCheckTransfers = true;
                c.UploadByteArray(data.Take(100000).ToArray(), "f.bin");
                // The first call stored 100000 bytes remotely, so the resumed upload sends only
                // bytes 100000 to 199999 and the total must reach 200000.
                c.EndUploadFile(c.BeginUploadFile(local, "f.bin", WriteMode.Resume, null, null));
                Assert.Equal(data.Length, c.GetSize("f.bin"));
                // A four-minute window around local time absorbs clock skew and the time the
                // transfer took.
                Assert.InRange(c.GetLastWriteTime("f.bin"), DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(2));
                // The 5000-byte local part makes the resumed download start at offset 5000; the
                // full comparison then proves the offsets matched.
                File.WriteAllBytes(back, data.Take(5000).ToArray());
                c.DownloadFile(back, "f.bin", WriteMode.Resume);
                Assert.Equal(data, File.ReadAllBytes(back));

                FTPFile[] files = c.GetFileInfos();
                Assert.Equal(data.Length, files.Single(f => f.Name == "f.bin").Size);
                Assert.True(c.RenameFile("f.bin", "g.bin"));
                Assert.True(c.Exists("g.bin"));
                Assert.False(c.Exists("f.bin"));
                // Asking for a CRC explicitly has no size fallback, so the missing server request
                // surfaces as an exception.
                Assert.Throws<SFTPException>(() => c.GetRemoteCrc("g.bin", 0, -1));
                // SFTP has no FTP command channel, so a raw FTP command is refused.
                Assert.Throws<FTPException>(() => c.InvokeFTPCommand("NOOP"));
                c.DeleteFile("g.bin");
                Assert.DoesNotContain("g.bin", c.GetFiles());
                // The folder is the current one, so the test moves to its parent before deleting
                // it.
                c.ChangeWorkingDirectoryUp();
                c.DeleteDirectory(dir);
                Assert.False(c.DirectoryExists(dir));
                c.Close();
            }

            // chmod is the SFTP client's own operation, here with a password login.
            SSHFTPClient client = new SSHFTPClient { RemoteHost = "127.0.0.1", ControlPort = int.Parse(Environment.GetEnvironmentVariable("SSH_PORT")), UserName = "obrovossh", Password = "Sftp-Test-9" };
            client.Connect();
            client.Put(local, "mode.bin");
            // Parsed in base 8, "640" is 416 decimal: owner read and write, group read, others
            // nothing.
            client.ChMod(Convert.ToInt32("640", 8), "mode.bin");
            Assert.Equal("-rw-r-----", client.DirDetails(".").Single(f => f.Name == "mode.bin").Permissions);
            // A wildcard for names directly under the root folder lists the root folder.
            Assert.Contains("home", client.DirDetails("/ho*").Select(f => f.Name));
            // The link target is relative, so it must come back exactly as "mode.bin".
            client.ExecuteCommand("ln -s mode.bin link");
            Assert.Equal("mode.bin", client.GetSymbolicLinkTarget("link"));
            client.Delete("link");
            client.Delete("mode.bin");

            // The server's session process dies: the next request fails instead of waiting.
            Assert.ThrowsAny<Exception>(() => client.ExecuteCommand("kill -9 $PPID"));
            Assert.ThrowsAny<Exception>(() => client.Delete("mode.bin"));
        }

        [Fact]
        public void L9_OwnerGroupAndModificationTimeThroughTheClient()
        {
            SSHFTPClient client = new SSHFTPClient { RemoteHost = "127.0.0.1", ControlPort = int.Parse(Environment.GetEnvironmentVariable("SSH_PORT")), UserName = "obrovossh", Password = "Sftp-Test-9" };
            client.Connect();
            string name = "own-" + Guid.NewGuid().ToString("N");
            client.Put(new byte[] { 1, 2, 3 }, name);
            string onDisk = "/home/obrovossh/" + name;
            // Reading the local /etc/passwd assumes the server runs on this machine; fields 2 and
            // 3 are the account's uid and gid, which the owner may always set on its own file.
            string[] account = File.ReadAllLines("/etc/passwd").Single(l => l.StartsWith("obrovossh:")).Split(':');
            client.ChangeOwner(int.Parse(account[2]), name);
            client.ChangeGroup(int.Parse(account[3]), name);
            // Only root may give a file away: the server's refusal comes back as its status.
            Assert.Equal(3, Assert.Throws<SFTPException>(() => client.ChangeOwner(0, name)).ReplyCode);

            // Whole seconds are used because the round trip keeps only second precision; the local
            // kind makes the conversion below well defined.
            DateTime when = new DateTime(2020, 2, 3, 4, 5, 6, DateTimeKind.Local);
            client.SetModTime(name, when);
            Assert.Equal(when, client.ModTime(name));
            // The time on disk is checked in UTC, so time-zone handling on either side is covered.
            Assert.Equal(when.ToUniversalTime(), File.GetLastWriteTimeUtc(onDisk));
            client.Delete(name);
            client.Quit();
        }

        [Fact]
        public void L10_ScpThroughTheComponentAndACommand()
        {
            byte[] data = Data(70000);
            string local = LocalFile(data), name = "scp-" + Guid.NewGuid().ToString("N");
            using (SecureFTPConnection c = NewConnection(FileTransferProtocol.SCP))
            {
                // No retries, so the failing download below fails at once.
                c.RetryCount = 0;
                c.Connect();
                c.UploadFile(local, name);
                c.DownloadFile(local + ".back", name);
                Assert.Equal(data, File.ReadAllBytes(local + ".back"));
                // A missing remote file in SCP comes back as an IOException.
                Assert.Throws<System.IO.IOException>(() => c.DownloadFile(local + ".missing", name + ".missing"));
                // SCP has no listing operation.
                Assert.Throws<NotSupportedException>(() => c.GetFiles());
                c.Close();
            }
            SSHSCPClient scp = new SSHSCPClient { RemoteHost = "127.0.0.1", ControlPort = int.Parse(Environment.GetEnvironmentVariable("SSH_PORT")), UserName = "obrovossh", Password = "Sftp-Test-9" };
            scp.Connect();
            // A download into a local folder by a relative path lands in that folder, and a
            // relative ChDir right after connecting is taken from the home folder.
            string sub = name + "-d", into = Directory.CreateDirectory(local + ".dir").FullName;
            scp.ExecuteCommand("mkdir " + sub);
            scp.Put(local, sub + "/f");
            scp.Get(into, sub + "/f");
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(into, "f")));
            scp.ChDir(sub);
            scp.Get(local + ".sub", "f");
            Assert.Equal(data, File.ReadAllBytes(local + ".sub"));
            scp.ExecuteCommand("rm -r " + sub);
            // stat prints the size and a newline; the && removes the file only if stat succeeded,
            // and ExecuteCommand returns the command's standard output.
            Assert.Equal(data.Length + "\n", scp.ExecuteCommand("stat -c %s " + name + " && rm " + name));
            // ls on the removed file exits non-zero, which the client raises as an exception.
            Assert.Throws<SFTPException>(() => scp.ExecuteCommand("ls " + name));
            scp.Quit();
        }

        [Fact]
        public void HostKeyValidatedByKnownHostsOrTheCallback()
        {
            KnownHostsManager wrong = new KnownHostsManager();
            wrong.AddKnownHost("127.0.0.1", Path.Combine(Dir, "id_ecdsa_pem.pub"));
            // A known-hosts file (a comment, a blank line, a list of hosts) loaded, written and read back.
            string file = Path.Combine(Dir, "known_hosts");
            File.WriteAllText(file, "# test hosts\n\nlocalhost,127.0.0.1 " + File.ReadAllText(Path.Combine(Dir, "host_ecdsa.pub")));
            KnownHostsManager right = new KnownHostsManager();
            // Loading, writing, clearing and loading again proves the written file can be read
            // back without losing the entry.
            right.LoadKnownHosts(file);
            right.WriteKnownHosts(file);
            right.ClearKnownHosts();
            right.LoadKnownHosts(file);
            using (SecureFTPConnection c = NewConnection(FileTransferProtocol.SFTP))
            {
                c.ServerValidation = SecureFTPServerValidationType.Automatic;
                c.KnownHosts = wrong;
                Assert.ThrowsAny<SFTPException>(() => c.Connect());
                Assert.False(c.IsConnected);

                // The callback sees the key and whether the known hosts hold it, and decides.
                c.ServerValidation = SecureFTPServerValidationType.Callback;
                bool accept = false, known = true;
                // The handler first records whether the known hosts matched, then replaces the
                // verdict with its own.
                c.ValidatingServer += (s, e) => { Assert.NotNull(e.SSHPublicKey); known = e.IsValid; e.IsValid = accept; };
                Assert.ThrowsAny<SFTPException>(() => c.Connect());
                // The known hosts still hold the wrong key, so the handler saw a mismatch.
                Assert.False(known);
                accept = true;
                c.Connect();
                c.Close();

                c.ServerValidation = SecureFTPServerValidationType.Automatic;
                c.KnownHosts = right;
                accept = false;
                // accept is false, but with automatic validation the connection succeeds through
                // the loaded known hosts.
                c.Connect();
                c.Close();
            }
        }

        [Fact]
        public void L12_AdminCommandsReachTheShareServer()
        {
            byte[] data = Data(90000);
            string local = LocalFile(data), name = "admin " + Guid.NewGuid().ToString("N") + ".bin";
            // The share server takes its own port and account.
            using (SecureFTPConnection c = NewConnection(FileTransferProtocol.SFTP, "SHARE_PORT", "obrovoshare", "Share-Test-7"))
            {
                c.IntegrityCheckTransfers = true;
                c.ConcurrentTransferSettings.Enabled = true;
                c.ConcurrentTransferSettings.MaxConnections = 4;
                // With fallback off, the upload must run on a pooled connection rather than the
                // main one.
                c.ConcurrentTransferSettings.FallBackToMainConnection = false;
                c.Connect();
                IAsyncResult r = c.BeginInvokeAdminCommand("ShareApiVersion", new[] { "1.2.0" }, null, null);
                // The reply is the raw JSON-RPC text, compared literally.
                Assert.Equal("{\"result\": \"1.2.0\"}", c.EndInvokeAdminCommand(r));
                Assert.StartsWith("{\"result\": [", c.InvokeAdminCommand("ListShares"));
                // The capture starts and ends with '/', so appending a file name gives a full
                // remote path.
                string shares = Regex.Match(c.InvokeAdminCommand("GetShareDirectoryPaths"), "\"userShareDirectoryPath\": \"(/[^\"]*/)\"").Groups[1].Value;
                Assert.True(c.DirectoryExists(shares));

                // Uploaded on a pooled connection (a copy of this one) with the integrity check
                // (the stand-in's CRC request), then stored.
                c.EndUploadFile(c.BeginUploadFile(local, shares + name, WriteMode.Overwrite, null, null));
                // Both sides use offset 10 and -1 for the length, so the local and remote CRCs
                // cover the same byte range.
                Assert.Equal(new CRC32().CalculateCRC(local, 10, -1), c.GetRemoteCrc(shares + name, 10, -1));
                // The name contains a space, so it is passed as a quoted JSON string.
                string quoted = "\"" + name + "\"";
                // The returned link has the space encoded as %20; the null stands for an argument
                // not given, and the last argument is the size.
                Assert.Matches("^\\{\"result\": \"/s/[0-9a-f]+/" + name.Replace(" ", "%20") + "\"\\}$", c.InvokeAdminCommand("StoreFile", quoted, null, data.Length.ToString()));
                Assert.Contains("\"actualFileSize\": " + data.Length, c.InvokeAdminCommand("ListShares", quoted));
                // xcrc returns the CRC as a decimal number in plain text, here over bytes 0 to
                // 999.
                Assert.Equal(new CRC32().CalculateCRC(local, 0, 1000).ToString(), c.InvokeAdminCommand("xcrc", "\"" + shares + name + "\"", "0", "1000"));

                // Rejected: a JSON-RPC error in the reply text, or the server's SFTP status.
                Assert.Contains("\"code\": 1001", c.EndInvokeAdminCommand(c.BeginInvokeAdminCommand("RemoveFile", new[] { "absent.bin" }, null, null)));
                SFTPException e = Assert.Throws<SFTPException>(() => c.EndInvokeAdminCommand(c.BeginInvokeAdminCommand("xcrc", new[] { shares + "absent.bin" }, null, null)));
                // SFTP status 2 means no such file.
                Assert.Equal(2, e.ReplyCode);
                e = Assert.Throws<SFTPException>(() => c.InvokeAdminCommand("ChangeSharing"));
                // SFTP status 4 is a generic failure, and the server's message is kept in the
                // exception.
                Assert.Equal(4, e.ReplyCode);
                Assert.Contains("Bad arguments", e.Message);

                Assert.Equal("{\"result\": true}", c.InvokeAdminCommand("RemoveFile", quoted));
                // Removing the share entry doesn't delete the uploaded file, so it is deleted
                // separately.
                c.DeleteFile(shares + name);
                c.Close();
            }
        }
    }
}
