/*
 * Exercises the connection component over HTTP, and over FTP and SFTP through SOCKS and HTTP
 * CONNECT proxies, against local servers whose ports come from environment variables with fixed
 * defaults. The HTTP test drives one anonymous connection through downloads, a directory listing,
 * uploads in both transfer types, per-transfer request parameters and error responses, then opens
 * a second connection with credentials. The proxy tests build each client with NewThrough and
 * round-trip a random payload. They also check the error text when a proxy rejects the credentials
 * or the destination.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Http;
using EnterpriseDT.Net.Proxy;
using Xunit;

namespace ObroVo.Tests
{
    /// <summary>Jobs L13 (HTTP against nginx) and L14 (FTP through dante and tinyproxy), servers from test.sh.</summary>
    public class NetTests
    {
        /// <summary>
        /// Reads a port from the named environment variable and falls back to def when it is unset;
        /// a value that is not an integer makes int.Parse throw, which fails the test.
        /// </summary>
        static int Port(string name, int def) { string v = Environment.GetEnvironmentVariable(name); return v == null ? def : int.Parse(v); }

        /// <summary>Reaches the HttpClient the component hands its HTTP work to.</summary>
        class HttpConnection : ExFTPConnection
        {
            /// <summary>
            /// Exposes the inherited httpClient member, so the test can set server validation and
            /// subscribe to link parsing on the client the connection actually uses.
            /// </summary>
            public HttpClient Http { get { return httpClient; } }
        }

        /// <summary>
        /// Builds an unconnected HTTP connection to the loopback server. A null user and password
        /// give the anonymous connection; a pair gives the authenticated one used for secure/s.txt.
        /// </summary>
        static HttpConnection NewHttp(string user, string password)
        {
            HttpConnection c = new HttpConnection();
            c.UseGuiThreadIfAvailable = false;
            c.Protocol = FileTransferProtocol.HTTP;
            c.ServerAddress = "127.0.0.1";
            c.ServerPort = Port("HTTP_PORT", 2521);
            c.UserName = user;
            c.Password = password;
            return c;
        }

        /// <summary>
        /// Gives a unique temp path. L13 reuses the same path as the target of every download and
        /// as the upload source, overwriting it each time.
        /// </summary>
        static string Temp() { return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); }

        [Fact]
        public void L13_HttpThroughTheComponent()
        {
            string local = Temp();
            using (HttpConnection c = NewHttp(null, null))
            {
                c.Connect();
                Assert.True(c.IsConnected);
                c.DownloadFile(local, "hello.txt");
                Assert.Equal("hello over http\n", File.ReadAllText(local));
                // no validation is this client's choice, not the whole process's
                c.Http.ServerValidation = SecureFTPServerValidationType.None;
                Assert.Null(System.Net.ServicePointManager.ServerCertificateValidationCallback);
                MemoryStream ms = new MemoryStream();
                c.DownloadStream(ms, "dir/b.bin");
                Assert.Equal("two2", Encoding.ASCII.GetString(ms.ToArray()));

                List<string> texts = new List<string>();
                // Records each parsed link as href=text. GetFileInfos raises this event, so the
                // handler must be attached before the listing call.
                c.Http.ParseHtmlLink += (s, e) => texts.Add(e.Href + "=" + e.Text);
                FTPFile[] files = c.GetFileInfos("/dir/");
                // Ordinal ordering puts "../" first because '.' (0x2E) sorts below any lowercase
                // letter, and "sub/" comes after "b.bin". Directory names keep their trailing
                // slash, which the Single lookups below rely on.
                Assert.Equal(new[] { "../", "a.txt", "b.bin", "sub/" }, files.Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal));
                Assert.True(files.Single(f => f.Name == "sub/").Dir);
                Assert.False(files.Single(f => f.Name == "a.txt").Dir);
                Assert.Contains("a.txt=a.txt", texts);

                // in each mode two new files (201 Created) and one replaced (204 No Content); two responses left open
                // would stall every later request
                File.WriteAllText(local, "uploaded by L13");
                // The transfer type name becomes part of the remote name, so "u" in ASCII mode
                // becomes upload/uASCII.txt, and its second upload replaces the first.
                foreach (FTPTransferType type in new[] { FTPTransferType.ASCII, FTPTransferType.BINARY })
                {
                    c.TransferType = type;
                    foreach (string name in new[] { "u", "v", "u" })
                        c.UploadFile(local, "upload/" + name + type + ".txt");
                }
                // Read straight from the web root under NET_TEST_DIR: the ASCII upload is expected
                // to end with CRLF, while the binary copy read back below has nothing appended.
                Assert.Equal("uploaded by L13\r\n", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("NET_TEST_DIR"), "www/upload/uASCII.txt")));
                ms = new MemoryStream();
                c.DownloadStream(ms, "upload/uBINARY.txt");
                Assert.Equal("uploaded by L13", Encoding.ASCII.GetString(ms.ToArray()));

                // With the default method the parameters are expected under get=, and after
                // switching to POST they appear under post= instead.
                TransferParameters p = new TransferParameters();
                p.HttpParameters.Add("a", "1");
                p.HttpParameters.Add("b", "two");
                c.DownloadFile(local, "echo", p);
                Assert.Equal("get=a=1&b=two post=", File.ReadAllText(local));
                p.HttpMethod = HttpMethod.POST;
                c.DownloadFile(local, "echo", p);
                Assert.Equal("get= post=a=1&b=two", File.ReadAllText(local));
                // the parameters were for that transfer only
                c.DownloadFile(local, "echo");
                Assert.Equal("get= post=", File.ReadAllText(local));

                // A 404 must surface as an FTPException naming the status, and it must not leave a
                // local file behind.
                FTPException missing = Assert.Throws<FTPException>(() => c.DownloadFile(local + ".missing", "missing.txt"));
                Assert.Contains("404", missing.Message);
                Assert.False(File.Exists(local + ".missing"));
                // Without credentials the secure path answers 401; the second connection below
                // supplies them.
                Assert.Contains("401", Assert.Throws<FTPException>(() => c.DownloadFile(local + ".401", "secure/s.txt")).Message);
            }
            using (HttpConnection c = NewHttp("obrovohttp", "Http-Test-5"))
            {
                c.Connect();
                c.DownloadFile(local, "secure/s.txt");
                Assert.Equal("secret\n", File.ReadAllText(local));
            }
        }

        /// <summary>
        /// Builds an unconnected client whose traffic goes through the given proxy. Plain FTP gets
        /// an ExFTPConnection on FTP_PORT; any other protocol gets a SecureFTPConnection on
        /// SSH_PORT. Proxy credentials and password authentication are set only when user is
        /// non-null, so the password argument has no effect when user is null.
        /// </summary>
        static ExFTPConnection NewThrough(FileTransferProtocol protocol, ProxyType type, int proxyPort, string user, string password)
        {
            ExFTPConnection c;
            if (protocol == FileTransferProtocol.FTP)
            {
                c = new ExFTPConnection();
                c.ServerPort = Port("FTP_PORT", 2121);
                c.UserName = "obrovoftp";
                c.Password = "ftp-Test-99";
            }
            else
            {
                c = new SecureFTPConnection();
                c.Protocol = protocol;
                c.ServerPort = Port("SSH_PORT", 2222);
                c.UserName = "obrovossh";
                c.Password = "Sftp-Test-9";
            }
            c.UseGuiThreadIfAvailable = false;
            c.ServerAddress = "127.0.0.1";
            c.ProxySettings.ProxyType = type;
            c.ProxySettings.ProxyAddress = "127.0.0.1";
            c.ProxySettings.ProxyPort = proxyPort;
            if (user != null)
            {
                c.ProxySettings.UserName = user;
                c.ProxySettings.Password = password;
                c.ProxySettings.PasswordAuthenticationEnabled = true;
            }
            return c;
        }

        /// <summary>
        /// Each row pairs a proxy type with the environment variable holding its port, whether
        /// proxy credentials are used, the protocol, and the data connection mode. Both ACTIVE rows
        /// use FTP.
        /// </summary>
        [Theory]
        [InlineData(ProxyType.SOCKS4, "SOCKS_PORT", false, FileTransferProtocol.FTP, FTPConnectMode.PASV)]
        [InlineData(ProxyType.SOCKS4A, "SOCKS_PORT", false, FileTransferProtocol.FTP, FTPConnectMode.ACTIVE)]
        [InlineData(ProxyType.SOCKS5, "SOCKS_PORT", false, FileTransferProtocol.FTP, FTPConnectMode.PASV)]
        [InlineData(ProxyType.SOCKS5, "SOCKS_AUTH_PORT", true, FileTransferProtocol.FTP, FTPConnectMode.PASV)]
        [InlineData(ProxyType.SOCKS5, "SOCKS_AUTH_PORT", true, FileTransferProtocol.FTP, FTPConnectMode.ACTIVE)]
        [InlineData(ProxyType.HttpConnect, "HTTPPROXY_PORT", false, FileTransferProtocol.FTP, FTPConnectMode.PASV)]
        [InlineData(ProxyType.SOCKS4, "SOCKS_PORT", false, FileTransferProtocol.SFTP, FTPConnectMode.PASV)]
        [InlineData(ProxyType.SOCKS5, "SOCKS_PORT", false, FileTransferProtocol.SFTP, FTPConnectMode.PASV)]
        [InlineData(ProxyType.SOCKS5, "SOCKS_AUTH_PORT", true, FileTransferProtocol.SFTP, FTPConnectMode.PASV)]
        [InlineData(ProxyType.HttpConnect, "HTTPPROXY_PORT", false, FileTransferProtocol.SFTP, FTPConnectMode.PASV)]
        public void L14_ThroughProxy(ProxyType type, string portVariable, bool auth, FileTransferProtocol protocol, FTPConnectMode mode)
        {
            // An unset variable gives port 0.
            int proxyPort = Port(portVariable, 0);
            // Each row gets its own remote directory, e.g. l14SOCKS5TrueFTPPASV for the
            // authenticated SOCKS5 FTP row in PASV mode; all ten rows differ in these four values,
            // so no two share a directory.
            string dir = "l14" + type + auth + protocol + mode;
            byte[] data = new byte[70000];
            // The fixed seed 14 gives the same 70000 bytes on every run.
            new Random(14).NextBytes(data);
            using (ExFTPConnection c = NewThrough(protocol, type, proxyPort, auth ? "obrovoproxy" : null, "Proxy-Test-7"))
            {
                c.ConnectMode = mode;
                c.Connect();
                // The directory may remain from an earlier run, so it is created only when
                // missing.
                if (!c.DirectoryExists(dir))
                    c.CreateDirectory(dir);
                c.ChangeWorkingDirectory(dir);
                c.UploadStream(new MemoryStream(data), "p.bin");
                MemoryStream ms = new MemoryStream();
                c.DownloadStream(ms, "p.bin");
                // A byte-for-byte comparison of what went up and came back through the proxy.
                Assert.Equal(data, ms.ToArray());
                Assert.Contains("p.bin", c.GetFiles());
                c.Close();
            }
            // Only rows with proxy credentials also check rejection. The same user with a wrong
            // password must fail, and ToString is searched because it includes inner exceptions,
            // where the text may sit.
            if (auth)
            {
                using (ExFTPConnection c = NewThrough(protocol, type, proxyPort, "obrovoproxy", "wrong"))
                    Assert.Contains("Authentication failure", Assert.ThrowsAny<Exception>(() => c.Connect()).ToString());
            }
        }

        /// <summary>
        /// Each case points an FTP connection at port 1 through one proxy type and expects that
        /// proxy's own refusal text in the exception message.
        /// </summary>
        [Fact]
        public void L14_ProxyRefusesTheDestination()
        {
            // Nothing listens on port 1; tinyproxy allows CONNECT only to the test ports.
            foreach (object[] c in new[] {
                new object[] { ProxyType.SOCKS4, "SOCKS_PORT", "Socks request rejected or failed" },
                new object[] { ProxyType.SOCKS5, "SOCKS_PORT", "SOCKS5 request failed with code 5" },
                new object[] { ProxyType.HttpConnect, "HTTPPROXY_PORT", "HTTP proxy refused CONNECT to 127.0.0.1:1: HTTP/1.1 403" } })
            {
                using (ExFTPConnection conn = NewThrough(FileTransferProtocol.FTP, (ProxyType)c[0], Port((string)c[1], 0), null, null))
                {
                    conn.ServerPort = 1;
                    Assert.Contains((string)c[2], Assert.ThrowsAny<Exception>(() => conn.Connect()).Message);
                }
            }
        }
    }
}
