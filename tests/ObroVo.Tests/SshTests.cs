using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh;
using EnterpriseDT.Net.Ssh.Routrek.PKI;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using EnterpriseDT.Net.Ssh.Routrek.SSHCV2;
using EnterpriseDT.Util.Debug;
using eMR56HYXUJR4ScGIhAV2;
using Net.Callbacks.Filters;
using Sftp.Receivers;
using ScpReceiving;
using SshChannels;
using Ssh.Receivers;
using Xunit;

namespace ObroVo.Tests
{
    /// <summary>
    /// SSH jobs L9-L11 against the sshd test.sh starts on 127.0.0.1:SSH_PORT (user obrovossh, keys in
    /// SSH_TEST_DIR).
    /// </summary>
    public class SshTests
    {
        static readonly string Dir = Environment.GetEnvironmentVariable("SSH_TEST_DIR");
        const string User = "obrovossh", Password = "Sftp-Test-9";

        static SshAuthConfig Config(AuthenticationType type = AuthenticationType.Password, string password = Password)
        {
            SshAuthConfig c = new SshAuthConfig { UserName = User, Password = password, Timeout = 30000 };
            c.SetAuthentication(type);
            return c;
        }

        static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("SSH_PORT") ?? "2222");

        static ChannelOpenArgs Connect(SshAuthConfig c, SshConnectionReceiver receiver, int port = 0)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            s.Connect("127.0.0.1", port == 0 ? Port : port);
            return ChannelOpenArgs.Connect(c, receiver, s, new LogTag("test"));
        }

        static void WaitFor(Func<bool> ready)
        {
            DateTime start = DateTime.Now;
            while (!ready())
            {
                Assert.True((DateTime.Now - start).TotalSeconds < 20, "timed out");
                Thread.Sleep(10);
            }
        }

        static string Exec(ChannelOpenArgs conn, string command, out int exitStatus, out bool stderr)
        {
            ExecChannelReceiver r = new ExecChannelReceiver();
            SshCommandHandle h = conn.ExecCommand(r, command);
            WaitFor(r.IsEndOfData);
            WaitFor(r.IsFinished);
            h.Close();
            exitStatus = h.ExitStatus;
            stderr = !r.IsCollectingOutput();
            return r.GetOutputText();
        }

        [Fact]
        public void SftpListPutGetAndMissingFileStatus()
        {
            ISshChannelListener queue = new ISshChannelListener(30000);
            SftpChannelReceiver receiver = new SftpChannelReceiver(queue);
            ChannelOpenArgs conn = Connect(Config(), receiver);
            SftpSubsystem.SftpSubsystem2 sftp = conn.OpenSftpChannel(receiver);
            sftp.SetConnection(queue);
            receiver.SftpSession = sftp;
            WaitFor(receiver.IsChannelClosed);
            sftp.Initialize2();
            string home = sftp.GetCurrentDirectory();
            Assert.Equal("/home/" + User, home);

            // Bigger than the channel window and the packet size, so both are exercised.
            byte[] data = new byte[300000];
            new Random(4).NextBytes(data);
            Ftp.Files.SftpFileEntry f = sftp.OpenFile(home + "/up.bin", 0x1A, null);
            for (int off = 0; off < data.Length; off += 32000)
                sftp.WriteFile(f.GetHandle(), off, data, off, Math.Min(32000, data.Length - off));
            sftp.CloseFile(f.GetHandle());

            ArrayList list = new ArrayList();
            Ftp.Files.SftpFileEntry dir = sftp.OpenDirectory(home);
            while (sftp.ListChildren(dir, list) > 0) { }
            sftp.CloseDirectory(dir);
            Ftp.Files.SftpFileEntry up = null;
            foreach (Ftp.Files.SftpFileEntry e in list)
                if (e.Name == "up.bin") up = e;
            Assert.NotNull(up);
            Assert.Equal(data.Length, up.GetAttributes().Size);

            f = sftp.OpenFile(home + "/up.bin", 1, null);
            MemoryStream got = new MemoryStream();
            byte[] buf = new byte[32768];
            int n;
            while ((n = sftp.ReadFile(f.GetHandle(), got.Length, buf, 0, buf.Length)) > 0)
                got.Write(buf, 0, n);
            sftp.CloseFile(f.GetHandle());
            Assert.Equal(data, got.ToArray());

            SFTPException missing = Assert.Throws<SFTPException>(() => sftp.OpenFile(home + "/no-such-file", 1, null));
            Assert.Equal(SshFxpStatus.SSH_FX_NO_SUCH_FILE, missing.ReplyCode);

            // Directory, rename, chmod, stat and readlink requests.
            sftp.MakeDirectory(home + "/d");
            sftp.RenameFile(home + "/up.bin", home + "/d/moved.bin");
            sftp.ChangePermissions2(home + "/d/moved.bin", Convert.ToInt32("640", 8));
            Assert.Equal("-rw-r-----", sftp.GetAttributes2(home + "/d/moved.bin").GetPermissionString());
            Assert.True(sftp.GetAttributes2(home + "/d").IsDirectory());
            int status;
            bool stderr;
            Exec(conn, "ln -s moved.bin d/link", out status, out stderr);
            Assert.Equal("moved.bin", sftp.ReadLink(home + "/d/link"));
            Assert.Throws<SFTPException>(() => sftp.RemoveDirectory(home + "/d"));
            sftp.RemoveFile(home + "/d/link");
            sftp.RemoveFile(home + "/d/moved.bin");
            sftp.RemoveDirectory(home + "/d");

            // The server's session process dies: the connection reports closed and the next
            // request fails instead of waiting.
            Exec(conn, "kill -9 $PPID", out status, out stderr);
            WaitFor(conn.IsClosed);
            Assert.ThrowsAny<Exception>(() => sftp.GetCurrentDirectory());
        }

        [Fact]
        public void PasswordKeyboardInteractiveAndPartialAuthentication()
        {
            Assert.Throws<SSHAuthenticationException>(() => Connect(Config(password: "wrong"), new SshConnectionReceiver()));

            SshConnectionReceiver prompts = new SshConnectionReceiver();
            prompts.SetPrompts(new SSHAuthPrompt[] { new SSHPasswordPrompt(Password) });
            ChannelOpenArgs conn = Connect(Config(AuthenticationType.KeyboardInteractive, null), prompts);
            int status;
            bool stderr;
            Assert.Equal(User + "\n", Exec(conn, "whoami", out status, out stderr));
            conn.Close();

            // The second port wants a key and then the password: the key alone is a partial success.
            SshAuthConfig both = Config(AuthenticationType.PublicKeyAndPassword);
            both.SetPrivateKeyFile(Path.Combine(Dir, "id_ed25519"));
            Connect(both, new SshConnectionReceiver(), Port + 1).Disconnect("");
            SshAuthConfig keyOnly = Config(AuthenticationType.PublicKey);
            keyOnly.SetPrivateKeyFile(Path.Combine(Dir, "id_ed25519"));
            Assert.Throws<SSHAuthenticationException>(() => Connect(keyOnly, new SshConnectionReceiver(), Port + 1));
            keyOnly.SetRetryAuth(true);
            Connect(keyOnly, new SshConnectionReceiver(), Port + 1).Disconnect("");
        }

        [Fact]
        public void EveryAlgorithmSshdOffersWorks()
        {
            string[][] sets = {
                new[] { "curve25519-sha256", "ssh-ed25519", "aes128-ctr", "hmac-sha2-256" },
                new[] { "ecdh-sha2-nistp256", "rsa-sha2-512", "aes256-ctr", "hmac-sha2-512" },
                new[] { "diffie-hellman-group14-sha256", "rsa-sha2-256", "aes192-ctr", "hmac-sha1" },
                new[] { "curve25519-sha256", "rsa-sha2-256", "aes256-cbc", "hmac-sha2-256" },
                new[] { "curve25519-sha256", "ssh-ed25519", "3des-cbc", "hmac-sha2-512" },
                new[] { "ecdh-sha2-nistp256", "ecdsa-sha2-nistp256", "aes128-ctr", "hmac-sha2-256", "zlib@openssh.com" },
            };
            foreach (string[] s in sets)
            {
                SshAuthConfig c = Config();
                c.SetPreferredKeyExchange(s[0]);
                c.SetPreferredPublicKeys(s[1]);
                c.SetPreferredCipher(s[2]);
                c.SetPreferredDigest(s[3]);
                c.SetPreferredCompression(s.Length > 4 ? s[4] : "none");
                string seen = null;
                c.SetHostKeyValidator(info => { seen = info.Algorithm; return true; });
                ChannelOpenArgs conn = Connect(c, new SshConnectionReceiver());
                Assert.Equal(s[1], seen);
                int status;
                bool stderr;
                // 200 KB of output: more than the local window, so window adjusts are needed.
                string output = Exec(conn, "head -c 200000 /dev/zero | tr '\\0' x; echo oops >&2; exit 3", out status, out stderr);
                Assert.Equal(200000 + 5, output.Length);
                Assert.Equal(3, status);
                Assert.True(stderr);
                conn.Disconnect("");
            }
        }

        [Fact]
        public void ScpPutsAndGetsAFile()
        {
            SshConnectionReceiver receiver = new SshConnectionReceiver();
            ChannelOpenArgs conn = Connect(Config(), receiver);
            byte[] data = Encoding.ASCII.GetBytes("scp payload\n");

            ScpChannelReceiver put = new ScpChannelReceiver(receiver);
            put.SetTransferBuffer(new ChannelBuffer(ChannelBuffer.Direction.Write, 30000));
            ScpChannels.ScpChannel scp = conn.OpenScpChannel(put, "scp -t /home/" + User + "/copy.txt");
            scp.TransferBuffer = put.GetTransferBuffer();
            WaitFor(put.GetEofReceived);
            scp.ReadAck();
            scp.SendFile(new MemoryStream(data), "copy.txt", data.Length);
            scp.Close();

            ScpChannelReceiver get = new ScpChannelReceiver(receiver);
            get.SetTransferBuffer(new ChannelBuffer(ChannelBuffer.Direction.Write, 30000));
            scp = conn.OpenScpChannel(get, "scp -f /home/" + User + "/copy.txt");
            scp.TransferBuffer = get.GetTransferBuffer();
            WaitFor(get.GetEofReceived);
            MemoryStream received = new MemoryStream();
            scp.ReceiveFiles(received);
            Assert.Equal(data, received.ToArray());

            ScpChannelReceiver missing = new ScpChannelReceiver(receiver);
            missing.SetTransferBuffer(new ChannelBuffer(ChannelBuffer.Direction.Write, 30000));
            scp = conn.OpenScpChannel(missing, "scp -f /home/" + User + "/absent.txt");
            scp.TransferBuffer = missing.GetTransferBuffer();
            WaitFor(missing.GetEofReceived);
            Assert.Throws<IOException>(() => scp.ReceiveFileHeader());
            conn.Disconnect("");
        }

        [Fact]
        public void PrivateKeysInEveryFormatLogIn()
        {
            string[][] keys = {
                new[] { "id_ed25519", null },          // OpenSSH new format
                new[] { "id_ecdsa_new", "new-pass" },  // OpenSSH new format, bcrypt + aes256-ctr
                new[] { "id_rsa_pem", "pem-pass" },    // PEM, AES-128-CBC encrypted
                new[] { "id_ecdsa_pem", null },        // PEM EC key
                new[] { "key.ppk", "ppk-pass" },       // PuTTY v2, aes256-cbc
                new[] { "key.sshcom", "ppk-pass" },    // SSH.com, 3des-cbc
            };
            foreach (string[] k in keys)
            {
                SshAuthConfig c = Config(AuthenticationType.PublicKey, null);
                c.SetPrivateKeyFile(Path.Combine(Dir, k[0]));
                c.Passphrase = k[1];
                ChannelOpenArgs conn = Connect(c, new SshConnectionReceiver());
                Assert.False(conn.IsClosed());
                conn.Disconnect("");
            }
            Assert.Throws<SFTPException>(() => new PrivateKeyFactory().GetKeyPair(Path.Combine(Dir, "key.ppk"), "wrong"));
            Assert.Throws<SFTPException>(() => new PrivateKeyFactory().GetKeyPair(Path.Combine(Dir, "id_rsa_pem"), "wrong"));
            Assert.Throws<SFTPException>(() => new PrivateKeyFactory().GetKeyPair(Path.Combine(Dir, "id_ecdsa_new"), "wrong"));

            // The same public key read from the one-line and the RFC 4716 format.
            PublicKeyFactory pkf = new PublicKeyFactory();
            PublicKey oneLine = pkf.GeneratePublicKey(Path.Combine(Dir, "id_ecdsa_pem.pub"));
            Assert.Equal(oneLine, pkf.GeneratePublicKey(Path.Combine(Dir, "id_ecdsa_rfc4716.pub")));
            Assert.Equal(oneLine, new PrivateKeyFactory().GetKeyPair(Path.Combine(Dir, "id_ecdsa_pem"), null).PublicKey);

            // written again with a passphrase, the PEM key is read by openssl (Proc-Type before DEK-Info)
            PemKeyWriting.PemPrivateKeyWriter pem = new PemKeyWriting.PemPrivateKeyWriter();
            pem.Read(File.ReadAllBytes(Path.Combine(Dir, "id_ecdsa_pem")));
            pem.EncryptAndWrite(pem.GetKeyData(), "w-pass");
            string written = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            using (StreamWriter w = new StreamWriter(written))
                pem.WritePem(w);
            Func<string, string> publicKey = args =>
            {
                using (Process p = Process.Start(new ProcessStartInfo("openssl", "pkey -pubout " + args) { UseShellExecute = false, RedirectStandardOutput = true }))
                    return p.StandardOutput.ReadToEnd();
            };
            Assert.Equal(publicKey("-in " + Path.Combine(Dir, "id_ecdsa_pem")), publicKey("-passin pass:w-pass -in " + written));
            File.Delete(written);
        }

        [Fact]
        public void KnownHostsAcceptTheStoredKeyAndRefuseAnother()
        {
            string file = Path.Combine(Dir, "known_hosts");
            File.WriteAllText(file, "# test hosts\nlocalhost,127.0.0.1 " + File.ReadAllText(Path.Combine(Dir, "host_ecdsa.pub"))
                + "127.0.0.1 " + File.ReadAllText(Path.Combine(Dir, "host_ed25519.pub")));
            KnownHostsManager hosts = new KnownHostsManager();
            hosts.LoadKnownHosts(file);
            string written = Path.Combine(Dir, "known_hosts2");
            hosts.WriteKnownHosts(written);
            KnownHostsManager reread = new KnownHostsManager();
            reread.LoadKnownHosts(written);

            HostKeyValidatorCallback check = info =>
            {
                PublicKey known = reread.GetHostKey("127.0.0.1", AlgorithmResolver.GetAlgorithmName(info.GetPublicKey().Algorithm));
                return known != null && known.Equals(info.GetPublicKey());
            };
            SshAuthConfig c = Config();
            c.SetHostKeyValidator(check);
            foreach (string algorithm in new[] { "ssh-ed25519", "ecdsa-sha2-nistp256" })
            {
                c.SetPreferredPublicKeys(algorithm);
                Connect(c, new SshConnectionReceiver()).Disconnect("");
            }
            // No stored RSA key: refused.
            c.SetPreferredPublicKeys("rsa-sha2-256");
            Assert.Throws<SshTransportException>(() => Connect(c, new SshConnectionReceiver()));

            // A different key stored for the host is refused.
            reread.ClearKnownHosts();
            reread.AddKnownHost("127.0.0.1", Path.Combine(Dir, "id_ecdsa_pem.pub"));
            c.SetPreferredPublicKeys("ecdsa-sha2-nistp256");
            SshTransportException refused = Assert.Throws<SshTransportException>(() => Connect(c, new SshConnectionReceiver()));
            Assert.Equal("HOST_KEY_NOT_VERIFIABLE", refused.GetErrorCode());
        }
    }
}
