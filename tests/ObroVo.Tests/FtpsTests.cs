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
