using System;
using System.IO;
using System.Linq;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssl;
using Xunit;

namespace ObroVo.Tests
{
    /// <summary>Job L7: FTPS against the vsftpd instances with TLS that test.sh starts on 127.0.0.1.</summary>
    public class FtpsTests
    {
        static string Env(string name, string def) { return Environment.GetEnvironmentVariable(name) ?? def; }

        internal static string CertFile(string name) { return Path.Combine(Env("FTPS_CERT_DIR", "/tmp"), name); }

        static SSLFTPClient NewClient(string portVariable, bool implicitFtps, SecureFTPServerValidationType validation = SecureFTPServerValidationType.None)
        {
            SSLFTPClient c = new SSLFTPClient();
            c.RemoteHost = "127.0.0.1";
            c.ControlPort = int.Parse(Env(portVariable, "2421"));
            c.IsImplicitFTPS = implicitFtps;
            c.ServerValidation = validation;
            c.Timeout = 20000;
            return c;
        }

        static void Login(SSLFTPClient c)
        {
            c.Login(Env("FTP_USER", "obrovoftp"), Env("FTP_PASS", "ftp-Test-99"));
        }

        [Fact]
        public void L7_ServerValidation()
        {
            // automatic: the test's self-signed certificate is refused, and the chain comes with the error
            SSLFTPClient c = NewClient("FTPS_PORT", false, SecureFTPServerValidationType.Automatic);
            c.Connect();
            SSLFTPException e = Assert.Throws<SSLFTPException>(() => c.Auth(SSLFTPSSLVersion.DETECT));
            Assert.Equal("localhost", e.CertificateChain[0].Name);
            c.QuitImmediately();

            // the callback sees why and accepts it; it is asked again for each protected data connection
            c = NewClient("FTPS_PORT", false, SecureFTPServerValidationType.Callback);
            int calls = 0;
            c.ValidatingServer += (s, a) =>
            {
                calls++;
                Assert.Equal(SSLFTPValidationStatus.UntrustedRoot, a.SSLValidationStatus);
                Assert.Equal("localhost", a.SSLServerCertificateChain[0].Name);
                a.IsValid = true;
            };
            c.Connect();
            c.Auth(SSLFTPSSLVersion.DETECT);
            Login(c);
            c.Dir();
            Assert.Equal(2, calls);
            c.Quit();

            // a callback that says no ends the handshake
            c = NewClient("FTPS_PORT", false, SecureFTPServerValidationType.Callback);
            c.ValidatingServer += (s, a) => a.IsValid = false;
            c.Connect();
            Assert.Throws<SSLFTPException>(() => c.Auth(SSLFTPSSLVersion.DETECT));
            c.QuitImmediately();

            // trusting the server's own certificate: the name is checked unless told not to
            SSLFTPCertificate trusted = SSLFTPCertificate.CreateFromCER(CertFile("server.cer"));
            foreach (var v in new[] { SecureFTPServerValidationType.Automatic, SecureFTPServerValidationType.AutomaticNoNameCheck })
            {
                c = NewClient("FTPS_PORT", false, v);
                c.ServerValidationCertificate = trusted;
                c.Connect();
                if (v == SecureFTPServerValidationType.Automatic)
                    Assert.Throws<SSLFTPException>(() => c.Auth(SSLFTPSSLVersion.DETECT));
                else
                    c.Auth(SSLFTPSSLVersion.DETECT);
                c.QuitImmediately();
            }
            c = NewClient("FTPS_PORT", false, SecureFTPServerValidationType.Automatic);
            c.ServerCommonName = "localhost";
            c.ServerValidationCertificate = trusted;
            c.Connect();
            c.Auth(SSLFTPSSLVersion.DETECT);
            Login(c);
            c.Quit();
        }

        [Fact]
        public void L7_ClientCertificateVersionsAndDataProtection()
        {
            // the server asks for a certificate: without one it turns us away
            SSLFTPClient c = NewClient("FTPS_CERT_PORT", false);
            c.Connect();
            Assert.ThrowsAny<Exception>(() => { c.Auth(SSLFTPSSLVersion.DETECT); Login(c); });
            c.QuitImmediately();
            // from a PKCS#12 file, and from a certificate with a PVK key
            SSLFTPCertificate fromCer = SSLFTPCertificate.CreateFromCER(CertFile("server.cer"));
            SSLFTPCertificate clientCer = SSLFTPCertificate.CreateFromPEM(CertFile("client.pem"));
            clientCer.AssociatePrivateKey(CertFile("client.pvk"), "pvk-pass");
            foreach (SSLFTPCertificate own in new[] { SSLFTPCertificate.CreateFromPFX(CertFile("client.pfx"), "pfx-pass"), clientCer })
            {
                c = NewClient("FTPS_CERT_PORT", false);
                c.ClientCertificate = own;
                c.Connect();
                c.Auth(SSLFTPSSLVersion.DETECT);
                Login(c);
                c.Put(new byte[] { 1, 2, 3 }, "cert.bin");
                Assert.Equal(new byte[] { 1, 2, 3 }, c.Get("cert.bin"));
                c.Quit();
            }

            // the server speaks TLS 1.2 only
            c = NewClient("FTPS_PORT", false);
            c.MaxSSLVersion = SSLFTPSSLVersion.TLS11;
            c.Connect();
            Assert.Throws<SSLFTPException>(() => c.Auth(SSLFTPSSLVersion.TLS1, SSLFTPSSLVersion.TLS11, true));
            c.QuitImmediately();
            c = NewClient("FTPS_PORT", false);
            c.Connect();
            Assert.Throws<SSLFTPException>(() => c.Auth(SSLFTPSSLVersion.TLS12, SSLFTPSSLVersion.TLS11, true));
            c.Auth(SSLFTPSSLVersion.TLS12, SSLFTPSSLVersion.TLS12, false);
            Login(c);

            // without PROT P the server refuses data connections; with it they are encrypted
            Assert.Throws<FTPException>(() => c.Dir());
            c.Pbsz(0);
            c.Prot(SSLFTPDataProtectionType.Private);
            c.Dir();
            c.Quit();
        }

        [Theory]
        [InlineData(false, FTPConnectMode.PASV)]
        [InlineData(false, FTPConnectMode.ACTIVE)]
        [InlineData(true, FTPConnectMode.PASV)]
        public void L7_OperationsOverFtps(bool implicitFtps, FTPConnectMode mode)
        {
            SSLFTPClient c = NewClient(implicitFtps ? "FTPS_IMPLICIT_PORT" : "FTPS_PORT", implicitFtps);
            c.ConnectMode = mode;
            c.Connect();
            if (implicitFtps)
                c.Auth();
            else
                c.Auth(SSLFTPSSLVersion.DETECT);
            Assert.True(c.IsControlChannelSecure);
            Assert.Equal("localhost", c.ServerCertificate.Name);
            Login(c);
            string dir = "l7" + implicitFtps + mode;
            if (!c.Exists(dir + "/x"))
            {
                try { c.MkDir(dir); } catch (FTPException) { }
            }
            c.ChDir(dir);
            byte[] data = new byte[200000];
            new Random(7).NextBytes(data);
            c.Put(data, "f.bin");
            Assert.Equal(data, c.Get("f.bin"));
            Assert.Equal(data.Length, c.Size("f.bin"));
            c.Rename("f.bin", "g.bin");
            Assert.Contains(c.DirDetails(), f => f.Name == "g.bin" && f.Size == data.Length);
            c.Delete("g.bin");
            Assert.False(c.Exists("g.bin"));
            c.Quit();
        }
    }
}
