using System;
using System.IO;
using System.Net.Security;
using System.Reflection;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using EnterpriseDT.Net;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Mentalis.Security.Certificates;
using EnterpriseDT.Mentalis.Security.Ssl.Shared;

namespace EnterpriseDT.Mentalis.Security.Ssl
{
    /// <summary>
    /// A TCP socket that starts plain and can be secured with TLS (.NET's SslStream) at any time,
    /// as FTPS needs (AUTH TLS, implicit FTPS, PROT P data connections); back to plain after CCC.
    /// </summary>
    public class SslBaseSocket : StandardSocket
    {
        private SslCertificateSource secureSocket;

        public SslBaseSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, SslContext context, ILogTag logTag)
            : base(addressFamily, socketType, protocolType, logTag)
        {
            secureSocket = new SslCertificateSource(this, context);
        }

        private SslBaseSocket(Socket accepted, SslContext context, ILogTag logTag)
            : base(accepted, logTag)
        {
            secureSocket = new SslCertificateSource(this, context);
        }

        /// <summary>The TLS layer of this socket.</summary>
        public SslCertificateSource SecureSocket { get { return secureSocket; } }

        /// <summary>Accepted sockets get a copy of this socket's policy.</summary>
        protected override BaseSocket NewAcceptedSocket(Socket accepted)
        {
            return new SslBaseSocket(accepted, (SslContext)secureSocket.Context.Clone(), logTag);
        }

        /// <summary>The TLS stream once secured, else the plain one.</summary>
        public override Stream GetStream()
        {
            return secureSocket.IsSecure ? secureSocket.Stream : base.GetStream();
        }

        internal Stream PlainStream { get { return base.GetStream(); } }

        public override int Send(byte[] buffer, int offset, int size)
        {
            if (!secureSocket.IsSecure)
                return base.Send(buffer, offset, size);
            secureSocket.Stream.Write(buffer, offset, size);
            return size;
        }

        public override int Receive(byte[] buffer, int offset, int size)
        {
            return secureSocket.IsSecure ? secureSocket.Stream.Read(buffer, offset, size) : base.Receive(buffer, offset, size);
        }
    }

    /// <summary>
    /// The TLS side of an SslBaseSocket: the handshake as client, the check of the server's
    /// certificate against the policy, and the TLS closure.
    /// </summary>
    public class SslCertificateSource
    {
        private static Logger log = Logger.GetLogger("SslCertificateSource");

        private SslBaseSocket socket;
        private SslContext context;
        private SslStream sslStream;
        private Stream stream;
        private NativeCertificate remoteCertificate;
        private CertificateChain remoteChain;
        private bool waitOnShutdown = true;

        internal SslCertificateSource(SslBaseSocket socket, SslContext context)
        {
            this.socket = socket;
            this.context = context;
        }

        internal SslContext Context { get { return context; } }

        internal bool IsSecure { get { return sslStream != null; } }

        internal Stream Stream { get { return stream; } }

        /// <summary>The peer's certificate after the handshake.</summary>
        public NativeCertificate RemoteCertificate { get { return remoteCertificate; } }

        public int Available { get { return socket.Available; } }

        public bool Connected { get { return socket.Connected; } }

        /// <summary>Adopts <paramref name="context"/> as this socket's policy and runs the handshake with its versions.</summary>
        public void AuthenticateAsClient(SslContext context)
        {
            this.context = context;
            Handshake(context.Protocol);
        }

        /// <summary>Runs the TLS handshake as client, allowing the given versions.</summary>
        public void Handshake(SecureProtocol protocol)
        {
            remoteCertificate = null;
            remoteChain = null;
            SslStream s = new SslStream(socket.PlainStream, true, ValidateServer);
            SendCloseNotify(s);
            X509CertificateCollection own = null;
            if (context.Certificate != null)
                own = new X509CertificateCollection(new X509Certificate[] { context.Certificate.ToX509() });
            string host = context.CommonName ?? "";
            try
            {
                s.AuthenticateAsClient(host, own, ToSslProtocols(protocol), false);
            }
            catch (Exception e)
            {
                if (!(e is AuthenticationException || e is IOException || e is System.ComponentModel.Win32Exception || e is NotSupportedException))
                    throw;
                try { s.Dispose(); } catch (Exception) { }
                string reason = e.Message;
                if (e.InnerException != null)
                    reason += " (" + e.InnerException.Message + ")";
                throw new SslHandshakeException("TLS handshake failed: " + reason, remoteChain, e);
            }
            sslStream = s;
            stream = new UnclosedStream(s);
            log.Debug("Secured with {0}, {1}", s.SslProtocol, s.CipherAlgorithm);
        }

        /// <summary>
        /// Sets the versions of the next handshake; None ends the TLS session (closure alert,
        /// then waiting for the peer's one if so set by Disconnect) and the socket goes on plain.
        /// </summary>
        public void SetupSecurity(SecureProtocol protocol)
        {
            if (protocol != SecureProtocol.None)
            {
                context.Protocol = protocol;
                return;
            }
            if (sslStream == null)
                return;
            SslStream s = sslStream;
            sslStream = null;
            stream = null;
            Shutdown(s, waitOnShutdown);
        }

        /// <summary>Whether ending the session waits for the peer's closure alert.</summary>
        public void Disconnect(bool waitOnShutdown)
        {
            this.waitOnShutdown = waitOnShutdown;
        }

        /// <summary>Starts the TLS closure exchange (sends the closure alert).</summary>
        public IAsyncResult BeginClose(AsyncCallback callback, object state)
        {
            SslStream s = sslStream;
            Task t = Task.Factory.StartNew(delegate(object o) { if (s != null) Shutdown(s, false); }, state);
            if (callback != null)
                t.ContinueWith(delegate(Task done) { callback(done); });
            return t;
        }

        /// <summary>Waits for the closure exchange begun by BeginClose.</summary>
        public void EndClose(IAsyncResult result)
        {
            try
            {
                ((Task)result).Wait();
            }
            catch (AggregateException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>Closes the socket.</summary>
        public void Close()
        {
            sslStream = null;
            stream = null;
            socket.Close();
        }

        private static void Shutdown(SslStream s, bool waitForPeer)
        {
            try
            {
                s.ShutdownAsync().Wait();
                if (waitForPeer)
                {
                    byte[] buf = new byte[1024];
                    while (s.Read(buf, 0, buf.Length) > 0) { }
                }
            }
            catch (Exception e)
            {
                log.Debug("TLS closure: " + e.Message);
            }
        }

        /// <summary>
        /// Mono's TLS (btls) sends no closure alert on shutdown unless its settings say so, and
        /// FTPS servers refuse uploads that end without one; those settings are internal.
        /// </summary>
        private static void SendCloseNotify(SslStream s)
        {
            if (Type.GetType("Mono.Runtime") == null)
                return;
            try
            {
                BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                object impl = typeof(SslStream).GetProperty("Impl", all).GetValue(s, null);
                object settings = impl.GetType().GetProperty("Settings", all).GetValue(impl, null);
                settings.GetType().GetProperty("SendCloseNotify", all).SetValue(settings, true, null);
            }
            catch (Exception e)
            {
                log.Debug("Can't make Mono's TLS send closure alerts: " + e.Message);
            }
        }

        private static SslProtocols ToSslProtocols(SecureProtocol protocol)
        {
            SslProtocols p = SslProtocols.None;
#pragma warning disable 618
            if ((protocol & SecureProtocol.Ssl3) != 0) p |= SslProtocols.Ssl3;
#pragma warning restore 618
            if ((protocol & SecureProtocol.Tls1) != 0) p |= SslProtocols.Tls;
            if ((protocol & SecureProtocol.Tls11) != 0) p |= SslProtocols.Tls11;
            if ((protocol & SecureProtocol.Tls12) != 0) p |= SslProtocols.Tls12;
            return p == SslProtocols.None ? SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 : p;
        }

        /// <summary>Checks the server's certificate as the policy's Verification says.</summary>
        private bool ValidateServer(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (certificate == null)
                return context.Verification == CredentialVerification.None;
            remoteCertificate = new NativeCertificate(new X509Certificate2(certificate));
            remoteChain = new CertificateChain(remoteCertificate.Certificate, context.ServerCertificate);
            if (context.Verification == CredentialVerification.None)
                return true;
            CertificateStatus status = remoteChain.Status;
            if (!context.AllowChainValidation)
                status = CertificateStatus.ValidCertificate;
            if (status == CertificateStatus.ValidCertificate && context.Verification != CredentialVerification.AutoWithoutCName
                && ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0 || !NameMatches(remoteCertificate.Certificate, context.CommonName)))
                status = CertificateStatus.CNNotMatch;
            bool valid = status == CertificateStatus.ValidCertificate;
            if (context.Verification == CredentialVerification.Manual)
            {
                ValidationResponder responder = new ValidationResponder(valid);
                context.OnValidateCertificate(this, remoteCertificate, remoteChain, responder, status);
                valid = responder.Valid;
            }
            if (!valid)
                log.Debug("Server certificate refused: " + status);
            return valid;
        }

        /// <summary>
        /// Whether the certificate is made out for <paramref name="host"/>: its common name or DNS
        /// alternative name, where "*." stands for one label (Mono's TLS doesn't report a mismatch).
        /// </summary>
        private static bool NameMatches(X509Certificate2 cert, string host)
        {
            if (string.IsNullOrEmpty(host))
                return true;
            foreach (X509NameType type in new X509NameType[] { X509NameType.DnsName, X509NameType.DnsFromAlternativeName })
            {
                string name = cert.GetNameInfo(type, false);
                if (string.IsNullOrEmpty(name))
                    continue;
                if (string.Equals(name, host, StringComparison.OrdinalIgnoreCase))
                    return true;
                int dot = host.IndexOf('.');
                if (name.StartsWith("*.") && dot > 0 && string.Equals(name.Substring(1), host.Substring(dot), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>The TLS stream as the FTP code sees it: closing it leaves the TLS session and the socket open.</summary>
        private class UnclosedStream : Stream
        {
            private Stream inner;

            internal UnclosedStream(Stream inner) { this.inner = inner; }

            public override bool CanRead { get { return inner.CanRead; } }
            public override bool CanWrite { get { return inner.CanWrite; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { inner.Flush(); }
            public override int Read(byte[] buffer, int offset, int count) { return inner.Read(buffer, offset, count); }
            public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }

    /// <summary>
    /// The data connection of an active-mode FTPS transfer: the server connects to us, and we
    /// secure the accepted connection as TLS client when the data channel is protected.
    /// </summary>
    internal class ActiveSslDataSocket : FTPActiveDataSocket
    {
        private Logger logger = Logger.GetLogger("SSLFTPActiveDataSocket");
        private SecureProtocol secureProtocol;
        private bool useSSLClosure;
        private bool waitForSSLClosure;
        private bool handshakeCompleted;

        /// <param name="secureProtocol">The versions to secure the connection with; None leaves it plain.</param>
        /// <param name="dataEncoding">The data encoding of the control connection (not used by the socket).</param>
        internal ActiveSslDataSocket(SecureProtocol secureProtocol, Encoding dataEncoding, BaseSocket socket, SecureFTPCompatibilityFlags compatFlags)
            : base(socket)
        {
            this.secureProtocol = secureProtocol;
            useSSLClosure = (compatFlags & SecureFTPCompatibilityFlags.SSLDisableDataClosure) == 0;
            waitForSSLClosure = (compatFlags & SecureFTPCompatibilityFlags.SSLDisableDataWaitOnClose) == 0;
        }

        private SslCertificateSource SecureSocket { get { return ((SslBaseSocket)acceptedSock).SecureSocket; } }

        internal override Stream GetDataStream()
        {
            AcceptConnection();
            if (secureProtocol != SecureProtocol.None && !handshakeCompleted)
            {
                logger.Debug("Beginning " + secureProtocol + " handshake on active data-channel");
                SecureSocket.Handshake(secureProtocol);
                handshakeCompleted = true;
            }
            return acceptedSock.GetStream();
        }

        internal override bool Poll(int microSeconds, System.Net.Sockets.SelectMode mode)
        {
            AcceptConnection();
            return true;
        }

        internal override void Close()
        {
            if (acceptedSock != null && handshakeCompleted && SecureSocket.Connected && useSSLClosure)
            {
                IAsyncResult closeResult = SecureSocket.BeginClose(null, null);
                if (waitForSSLClosure)
                    SecureSocket.EndClose(closeResult);
            }
            base.Close();
        }
    }
}
