/*
 * Integration tests drive the SSH client library against a local sshd over IPv4 loopback. Each
 * test builds an SshAuthConfig with Config, opens a socket and session with Connect, and runs
 * remote commands through Exec, which polls receiver state via WaitFor. The tests cover password,
 * keyboard-interactive and partial authentication, SCP downloads, negotiation of chosen
 * algorithms, and reading and rewriting private and public key files. SSH_TEST_DIR must be set,
 * and a second sshd is expected on Port + 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh;
using EnterpriseDT.Net.Ssh.Routrek.PKI;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using EnterpriseDT.Net.Ssh.Routrek.SSHCV2;
using EnterpriseDT.Util.Debug;
using SshTransport;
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
        /// <summary>
        /// Null when SSH_TEST_DIR is unset, in which case every Path.Combine(Dir, ...) throws
        /// ArgumentNullException.
        /// </summary>
        static readonly string Dir = Environment.GetEnvironmentVariable("SSH_TEST_DIR");
        const string User = "obrovossh", Password = "Sftp-Test-9";

        /// <summary>
        /// Defaults to password authentication with the shared test password; key and
        /// keyboard-interactive cases pass null so the config itself supplies no password.
        /// </summary>
        static SshAuthConfig Config(AuthenticationType type = AuthenticationType.Password, string password = Password)
        {
            SshAuthConfig c = new SshAuthConfig { UserName = User, Password = password, Timeout = 30000 };
            c.SetAuthentication(type);
            return c;
        }

        /// <summary>
        /// Falls back to 2222 when SSH_PORT is unset; a non-numeric value makes int.Parse throw
        /// during static initialization.
        /// </summary>
        static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("SSH_PORT") ?? "2222");

        /// <summary>
        /// A port of 0 selects Port, and any other value is used as given, e.g. Port + 1 reaches
        /// the partial-auth server. ChannelOpenArgs.Connect runs the handshake and authentication
        /// on the already-connected socket, so a rejected login surfaces here as
        /// SSHAuthenticationException.
        /// </summary>
        static ChannelOpenArgs Connect(SshAuthConfig c, SshConnectionReceiver receiver, int port = 0)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            s.Connect("127.0.0.1", port == 0 ? Port : port);
            return ChannelOpenArgs.Connect(c, receiver, s, new LogTag("test"));
        }

        /// <summary>
        /// Polls every 10 ms and fails the test once 20 seconds of wall-clock time have passed
        /// without ready returning true.
        /// </summary>
        static void WaitFor(Func<bool> ready)
        {
            DateTime start = DateTime.Now;
            while (!ready())
            {
                Assert.True((DateTime.Now - start).TotalSeconds < 20, "timed out");
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Waits for the channel to start before waiting for it to finish, then closes the handle.
        /// The stderr flag is true whenever any error output arrived.
        /// </summary>
        static string Exec(ChannelOpenArgs conn, string command, out bool stderr)
        {
            ExecChannelReceiver r = new ExecChannelReceiver();
            SshCommandHandle h = conn.ExecCommand(r, command);
            WaitFor(r.IsChannelStarted);
            WaitFor(r.IsFinished);
            h.Close();
            stderr = !r.HasNoErrorOutput();
            return r.GetOutputText();
        }

        [Fact]
        public void PasswordKeyboardInteractiveAndPartialAuthentication()
        {
            // A wrong password must fail inside Connect itself rather than later.
            Assert.Throws<SSHAuthenticationException>(() => Connect(Config(password: "wrong"), new SshConnectionReceiver()));

            SshConnectionReceiver prompts = new SshConnectionReceiver();
            // With keyboard-interactive and a null config password, the only source of the
            // password is this prompt answer on the receiver.
            prompts.SetPrompts(new SSHAuthPrompt[] { new SSHPasswordPrompt(Password) });
            ChannelOpenArgs conn = Connect(Config(AuthenticationType.KeyboardInteractive, null), prompts);
            bool stderr;
            // whoami prints the user name followed by a newline.
            Assert.Equal(User + "\n", Exec(conn, "whoami", out stderr));
            // SCP receiving: files come until the stream ends; a missing file is an error, not an end
            foreach (string files in new[] { "/etc/passwd /etc/passwd", "/etc/passwd /missing" })
            {
                ScpReceiving.ScpChannelReceiver r = new ScpReceiving.ScpChannelReceiver(prompts);
                r.SetTransferBuffer(new ChannelBuffer(ChannelBuffer.Direction.Write, 30000));
                ScpChannels.ScpChannel scp = conn.OpenScpChannel(r, "scp -f " + files);
                scp.TransferBuffer = r.GetTransferBuffer();
                WaitFor(r.IsChannelStarted);
                MemoryStream got = new MemoryStream();
                if (files.EndsWith("missing"))
                    Assert.Throws<IOException>(() => scp.ReceiveFiles(got));
                else
                {
                    scp.ReceiveFiles(got);
                    // Both requested files are /etc/passwd, so the stream holds two copies back to
                    // back and its length is twice the file size.
                    Assert.Equal(2 * new FileInfo("/etc/passwd").Length, got.Length);
                }
            }
            conn.Close();

            // The second port wants a key and then the password: the key alone is a partial success.
            SshAuthConfig both = Config(AuthenticationType.PublicKeyAndPassword);
            // Against the second server, key plus password completes the login.
            both.SetPrivateKeyFile(Path.Combine(Dir, "id_rsa_new"));
            Connect(both, new SshConnectionReceiver(), Port + 1).Disconnect("");
            SshAuthConfig keyOnly = Config(AuthenticationType.PublicKey);
            keyOnly.SetPrivateKeyFile(Path.Combine(Dir, "id_rsa_new"));
            // The key alone only partly succeeds there, so without retry Connect throws.
            Assert.Throws<SSHAuthenticationException>(() => Connect(keyOnly, new SshConnectionReceiver(), Port + 1));
            // The config still carries Password from Config, and with retry enabled the same
            // key-only connection succeeds.
            keyOnly.SetRetryAuth(true);
            Connect(keyOnly, new SshConnectionReceiver(), Port + 1).Disconnect("");
        }

        [Fact]
        public void EveryAlgorithmSshdOffersWorks()
        {
            // Each row lists key exchange, host key algorithm, cipher and MAC, with an optional
            // fifth entry for compression.
            string[][] sets = {
                new[] { "ecdh-sha2-nistp256", "rsa-sha2-512", "aes256-ctr", "hmac-sha2-512" },
                new[] { "diffie-hellman-group14-sha256", "rsa-sha2-256", "aes192-ctr", "hmac-sha1" },
                new[] { "curve25519-sha256", "rsa-sha2-256", "aes256-cbc", "hmac-sha2-256" },
                new[] { "curve25519-sha256", "rsa-sha2-512", "3des-cbc", "hmac-sha2-512" },
                new[] { "ecdh-sha2-nistp256", "ecdsa-sha2-nistp256", "aes128-ctr", "hmac-sha2-256", "zlib@openssh.com" },
            };
            foreach (string[] s in sets)
            {
                SshAuthConfig c = Config();
                c.SetPreferredKeyExchange(s[0]);
                c.SetPreferredPublicKeys(s[1]);
                c.SetPreferredCipher(s[2]);
                c.SetPreferredDigest(s[3]);
                // Four-entry rows request no compression.
                c.SetPreferredCompression(s.Length > 4 ? s[4] : "none");
                string seen = null;
                // The validator records the host key algorithm and accepts every key, so the
                // assertion below proves the preferred host key algorithm was the one negotiated.
                c.SetHostKeyValidator(info => { seen = info.Algorithm; return true; });
                ChannelOpenArgs conn = Connect(c, new SshConnectionReceiver());
                Assert.Equal(s[1], seen);
                bool stderr;
                // 200 KB of output: more than the local window, so window adjusts are needed.
                string output = Exec(conn, "head -c 200000 /dev/zero | tr '\\0' x; echo oops >&2; exit 3", out stderr);
                // Output combines stdout and stderr: 200000 'x' characters plus "oops\n" gives
                // 200005. The exit status 3 is not checked.
                Assert.Equal(200000 + 5, output.Length);
                Assert.True(stderr);
                conn.Disconnect("");
            }
        }

        [Fact]
        public void PrivateKeysInEveryFormatLogIn()
        {
            // Key file name and passphrase; null means the file is unencrypted.
            string[][] keys = {
                new[] { "id_rsa_new", null },          // OpenSSH new format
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
                // Connect returned without throwing, and the connection must still be open.
                Assert.False(conn.IsClosed());
                conn.Disconnect("");
            }
            // A wrong passphrase on each encrypted format must raise SFTPException rather than
            // yield a key.
            Assert.Throws<SFTPException>(() => new PrivateKeyFactory().GetKeyPair(Path.Combine(Dir, "key.ppk"), "wrong"));
            Assert.Throws<SFTPException>(() => new PrivateKeyFactory().GetKeyPair(Path.Combine(Dir, "id_rsa_pem"), "wrong"));
            Assert.Throws<SFTPException>(() => new PrivateKeyFactory().GetKeyPair(Path.Combine(Dir, "id_ecdsa_new"), "wrong"));

            // The same public key read from the one-line and the RFC 4716 format.
            PublicKeyFactory pkf = new PublicKeyFactory();
            PublicKey oneLine = pkf.GeneratePublicKey(Path.Combine(Dir, "id_ecdsa_pem.pub"));
            Assert.Equal(oneLine, pkf.GeneratePublicKey(Path.Combine(Dir, "id_ecdsa_rfc4716.pub")));
            // The public half of the private key must equal the key read from the .pub files.
            Assert.Equal(oneLine, new PrivateKeyFactory().GetKeyPair(Path.Combine(Dir, "id_ecdsa_pem"), null).PublicKey);

            // written again with a passphrase, the PEM key is read by openssl (Proc-Type before DEK-Info)
            PemKeyWriting.PemPrivateKeyWriter pem = new PemKeyWriting.PemPrivateKeyWriter();
            pem.Read(File.ReadAllBytes(Path.Combine(Dir, "id_ecdsa_pem")));
            // Re-encrypts the parsed key data with a new passphrase before writing it back out as
            // PEM.
            pem.EncryptAndWrite(pem.GetKeyData(), "w-pass");
            // A random file name avoids collisions between parallel or repeated runs.
            string written = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            using (StreamWriter w = new StreamWriter(written))
                pem.WritePem(w);
            // Runs openssl pkey -pubout with the given arguments and returns its standard output,
            // read until the process closes it.
            Func<string, string> publicKey = args =>
            {
                using (Process p = Process.Start(new ProcessStartInfo("openssl", "pkey -pubout " + args) { UseShellExecute = false, RedirectStandardOutput = true }))
                    return p.StandardOutput.ReadToEnd();
            };
            // Equal output means openssl decrypted the rewritten file with w-pass and found the
            // same key as in the unencrypted original.
            Assert.Equal(publicKey("-in " + Path.Combine(Dir, "id_ecdsa_pem")), publicKey("-passin pass:w-pass -in " + written));
            // Removes the temporary PEM file after the comparison.
            File.Delete(written);
        }
    }
}
