/*
 * Exercises FTPS through SecureFTPConnection against local TLS test servers, checking handshake
 * events, server certificate validation, client certificates, TLS version ranges and data-channel
 * protection. Every test gets its connections from NewConnection, which reads the port, user and
 * password from environment variables with fallbacks and leaves the connection unconnected. Each
 * test then applies the settings that shape the handshake and only afterwards calls Connect,
 * because certificates, validation mode and version bounds must be in place before TLS begins.
 * Connections are created and disposed per scenario, and remote names made from GUIDs keep runs
 * from colliding.
 */
using System;
using System.IO;
using System.Linq;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssl;
using Xunit;

namespace ObroVo.Tests
{
    /// <summary>
    /// Job L7 through SecureFTPConnection: FTPS against the vsftpd instances with TLS that test.sh
    /// starts on 127.0.0.1 (explicit FTPS_PORT, implicit FTPS_IMPLICIT_PORT, client certificate
    /// required on FTPS_CERT_PORT; the server's certificate is self-signed for CN=localhost).
    /// </summary>
    [Collection("AppData")]
    public class FtpsTests
    {
        /// <summary>
        /// Returns def only when the variable is unset; a variable set to an empty string is
        /// returned as empty, since ?? tests for null alone.
        /// </summary>
        static string Env(string name, string def) { return Environment.GetEnvironmentVariable(name) ?? def; }

        /// <summary>
        /// Certificate files live in FTPS_CERT_DIR, or /tmp when it is unset; if name were rooted,
        /// Path.Combine would return it unchanged.
        /// </summary>
        internal static string CertFile(string name) { return Path.Combine(Env("FTPS_CERT_DIR", "/tmp"), name); }

        /// <summary>
        /// Builds but does not connect a session whose port comes from portVariable; validation
        /// defaults to None so tests not about validation can reach the self-signed server.
        /// </summary>
        static SecureFTPConnection NewConnection(FileTransferProtocol protocol, string portVariable, SecureFTPServerValidationType validation = SecureFTPServerValidationType.None)
        {
            SecureFTPConnection c = new SecureFTPConnection();
            c.Protocol = protocol;
            // Setting Protocol must already have chosen the default port, 990 for implicit FTPS
            // and 21 otherwise; the check runs before ServerPort is overwritten below.
            Assert.Equal(protocol == FileTransferProtocol.FTPSImplicit ? 990 : 21, c.ServerPort);
            c.ServerAddress = "127.0.0.1";
            // Every port variable falls back to 2421, and int.Parse throws FormatException when
            // the variable holds anything but an integer.
            c.ServerPort = int.Parse(Env(portVariable, "2421"));
            c.UserName = Env("FTP_USER", "obrovoftp");
            c.Password = Env("FTP_PASS", "ftp-Test-99");
            c.ServerValidation = validation;
            // No message loop runs in these tests, so event handlers must not be routed through a
            // GUI thread.
            c.UseGuiThreadIfAvailable = false;
            return c;
        }

        /// <summary>
        /// One round trip of directory and file operations, run for explicit FTPS in passive and
        /// active mode and implicit FTPS in passive mode, so each data-connection path is covered.
        /// </summary>
        [Theory]
        [InlineData(FileTransferProtocol.FTPSExplicit, "FTPS_PORT", FTPConnectMode.PASV)]
        [InlineData(FileTransferProtocol.FTPSExplicit, "FTPS_PORT", FTPConnectMode.ACTIVE)]
        [InlineData(FileTransferProtocol.FTPSImplicit, "FTPS_IMPLICIT_PORT", FTPConnectMode.PASV)]
        public void L7_OperationsOverFtps(FileTransferProtocol protocol, string portVariable, FTPConnectMode mode)
        {
            // The N format gives 32 hex digits without dashes, so the directory name is unique per
            // run and safe to create.
            string dir = "l7-" + Guid.NewGuid().ToString("N");
            byte[] data = new byte[200000];
            // Seed 7 fills the 200000 bytes identically on every run, so a failure can be
            // reproduced.
            new Random(7).NextBytes(data);
            using (SecureFTPConnection c = NewConnection(protocol, portVariable))
            {
                c.ConnectMode = mode;
                string events = "";
                // Handlers append in call order, so the exact string checked after Connect proves
                // securing fired once and before secured.
                c.SecuringConnection += (s, e) => events += "securing ";
                c.SecuredConnection += (s, e) => events += "secured ";
                c.Connect();
                Assert.Equal("securing secured ", events);
                Assert.Equal("localhost", c.ServerCertificate.Name);
                c.CreateDirectory(dir);
                Assert.True(c.ChangeWorkingDirectory(dir));
                c.UploadByteArray(data, "f.bin");
                Assert.Equal(data, c.DownloadByteArray("f.bin"));
                Assert.Equal(data.Length, c.GetSize("f.bin"));
                Assert.True(c.RenameFile("f.bin", "g.bin"));
                // The listing must show the new name with the full 200000-byte size, confirming
                // the rename kept the content.
                Assert.Contains(c.GetFileInfos(), f => f.Name == "g.bin" && f.Size == data.Length);
                Assert.True(c.DeleteFile("g.bin"));
                Assert.False(c.Exists("g.bin"));
                // Moves back to the parent before removing the directory, which is empty by now
                // because its only file was deleted.
                Assert.True(c.ChangeWorkingDirectoryUp());
                c.DeleteDirectory(dir);
                c.Close();
            }
        }

        [Fact]
        public void L7_ServerValidation()
        {
            // automatic: the test's self-signed certificate is refused, and the chain comes with the error
            using (SecureFTPConnection c = NewConnection(FileTransferProtocol.FTPSExplicit, "FTPS_PORT", SecureFTPServerValidationType.Automatic))
            {
                // The untrusted self-signed root makes Connect throw under Automatic validation,
                // and the exception still carries the chain, whose first entry is the server
                // certificate.
                SSLFTPException e = Assert.Throws<SSLFTPException>(() => c.Connect());
                Assert.Equal("localhost", e.CertificateChain[0].Name);
                Assert.False(c.IsConnected);
            }

            // the ValidatingServer callback sees why and accepts it; it is asked again for each
            // protected data connection, and for the pooled connections' ones
            using (SecureFTPConnection c = NewConnection(FileTransferProtocol.FTPSExplicit, "FTPS_PORT", SecureFTPServerValidationType.Callback))
            {
                // Counted with Interlocked because pooled connections may invoke the callback from
                // other threads.
                int calls = 0;
                c.ValidatingServer += (s, a) =>
                {
                    System.Threading.Interlocked.Increment(ref calls);
                    Assert.Equal(SSLFTPValidationStatus.UntrustedRoot, a.SSLValidationStatus);
                    Assert.Equal("localhost", a.SSLServerCertificateChain[0].Name);
                    a.IsValid = true;
                };
                c.ConcurrentTransferSettings.Enabled = true;
                c.ConcurrentTransferSettings.MaxConnections = 3;
                c.Connect();
                c.GetFiles();
                // Exactly two calls: one for the control connection during Connect and one for the
                // listing's protected data connection.
                Assert.Equal(2, calls);
                int secured = 0;
                // Subscribed only now, so it counts the pooled connections secured during the
                // uploads below and not the main one.
                c.SecuredConnection += (s, e) => System.Threading.Interlocked.Increment(ref secured);
                // Four uploads begun together against a pool of at most three connections, each
                // writing a one-byte file named pooled0.bin to pooled3.bin.
                IAsyncResult[] tasks = Enumerable.Range(0, 4).Select(i => c.BeginUploadByteArray(new byte[] { (byte)i }, "pooled" + i + ".bin", null, null)).ToArray();
                foreach (IAsyncResult t in tasks)
                    c.EndUploadByteArray(t);
                Assert.True(secured >= 1, "pooled connections were secured");
                // Each upload adds at least one callback for its data connection and each newly
                // secured pooled connection one more; with secured at 2 the bound is 2 + 4 + 2 =
                // 8, given as a minimum because reuse within the pool is not fixed.
                Assert.True(calls >= 2 + 4 + secured);
                c.Close();
            }

            // a callback that says no ends the handshake
            using (SecureFTPConnection c = NewConnection(FileTransferProtocol.FTPSImplicit, "FTPS_IMPLICIT_PORT", SecureFTPServerValidationType.Callback))
            {
                // Refusing in the callback fails Connect even with implicit FTPS, where TLS starts
                // as soon as the socket opens.
                c.ValidatingServer += (s, a) => a.IsValid = false;
                Assert.Throws<SSLFTPException>(() => c.Connect());
            }

            // trusting the server's own certificate: the name (the address 127.0.0.1) is checked unless told not to
            SSLFTPCertificate trusted = SSLFTPCertificate.CreateFromCER(CertFile("server.cer"));
            // The same trusted certificate is tried twice: plain Automatic must throw on the name
            // mismatch, while AutomaticNoNameCheck must connect.
            foreach (var v in new[] { SecureFTPServerValidationType.Automatic, SecureFTPServerValidationType.AutomaticNoNameCheck })
                using (SecureFTPConnection c = NewConnection(FileTransferProtocol.FTPSExplicit, "FTPS_PORT", v))
                {
                    c.ServerValidationCertificate = trusted;
                    if (v == SecureFTPServerValidationType.Automatic)
                        Assert.Throws<SSLFTPException>(() => c.Connect());
                    else
                        c.Connect();
                }
            using (SecureFTPConnection c = NewConnection(FileTransferProtocol.FTPSExplicit, "FTPS_PORT", SecureFTPServerValidationType.Automatic))
            {
                // Naming the expected common name lets plain Automatic pass the name check for a
                // server reached by address; the working-directory query proves the session is
                // usable.
                c.ServerCommonName = "localhost";
                c.ServerValidationCertificate = trusted;
                c.Connect();
                Assert.NotNull(c.GetWorkingDirectory());
            }
        }

        [Fact]
        public void L7_ClientCertificateVersionsAndDataProtection()
        {
            // the server asks for a certificate: without one it turns us away
            using (SecureFTPConnection c = NewConnection(FileTransferProtocol.FTPSExplicit, "FTPS_CERT_PORT"))
                Assert.ThrowsAny<Exception>(() => c.Connect());
            // from a PKCS#12 file, and from a PEM certificate with a PVK key
            SSLFTPCertificate withPvk = SSLFTPCertificate.CreateFromPEM(CertFile("client.pem"));
            // The PVK key, unlocked by its password, is attached to the PEM certificate so it can
            // sign during the handshake like the PFX, which carries its own key.
            withPvk.AssociatePrivateKey(CertFile("client.pvk"), "pvk-pass");
            foreach (SSLFTPCertificate own in new[] { SSLFTPCertificate.CreateFromPFX(CertFile("client.pfx"), "pfx-pass"), withPvk })
                using (SecureFTPConnection c = NewConnection(FileTransferProtocol.FTPSExplicit, "FTPS_CERT_PORT"))
                {
                    // Set before Connect because the server demands the certificate during the
                    // handshake itself.
                    c.ClientCertificate = own;
                    c.Connect();
                    string name = Guid.NewGuid().ToString("N");
                    c.UploadByteArray(new byte[] { 1, 2, 3 }, name);
                    Assert.Equal(new byte[] { 1, 2, 3 }, c.DownloadByteArray(name));
                    c.DeleteFile(name);
                }

            // the server speaks TLS 1.2 only; a minimum above the maximum is refused before any handshake
            foreach (var range in new[] { new[] { SSLFTPSSLVersion.TLS1, SSLFTPSSLVersion.TLS11 }, new[] { SSLFTPSSLVersion.TLS12, SSLFTPSSLVersion.TLS11 } })
                using (SecureFTPConnection c = NewConnection(FileTransferProtocol.FTPSExplicit, "FTPS_PORT"))
                {
                    // The first range, TLS 1.0 to 1.1, leaves out the server's only version; the
                    // second, 1.2 up to 1.1, is empty; both must raise SSLFTPException.
                    c.MinSSLVersion = range[0];
                    c.MaxSSLVersion = range[1];
                    Assert.Throws<SSLFTPException>(() => c.Connect());
                }

            // with clear data connections the server refuses to list; TLS 1.2 exactly is accepted
            using (SecureFTPConnection c = NewConnection(FileTransferProtocol.FTPSExplicit, "FTPS_PORT"))
            {
                // The chained assignment pins both bounds to TLS 1.2, so Connect succeeds and only
                // the data setting below is under test.
                c.MinSSLVersion = c.MaxSSLVersion = SSLFTPSSLVersion.TLS12;
                c.DataProtection = SSLFTPDataProtectionType.Clear;
                c.Connect();
                // Connect succeeds with an encrypted control channel; the refusal appears only
                // once a data connection is needed, and as FTPException rather than
                // SSLFTPException.
                Assert.Throws<FTPException>(() => c.GetFiles());
            }
        }
    }
}
