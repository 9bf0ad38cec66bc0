using System;
using System.ComponentModel;
using EnterpriseDT.Net.Ftp.Ssl;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>The FTPS side of SecureFTPConnection: Protocol FTPSExplicit and FTPSImplicit, their settings and events.</summary>
    public partial class SecureFTPConnection
    {
        private SSLFTPDataProtectionType dataProtection = SSLFTPDataProtectionType.Private;

        /// <summary>The FTP client; it is secured after connecting when the protocol is FTPS.</summary>
        private FtpsClient SslClient { get { return (FtpsClient)ftpClient; } }

        private bool IsFtps { get { return ftpType == FileTransferProtocol.FTPSExplicit || ftpType == FileTransferProtocol.FTPSImplicit; } }

        /// <summary>The FTPS branch of the Protocol setter.</summary>
        private void SetFtpsProtocol(FileTransferProtocol value)
        {
            bool changed = ftpType != value;
            SslClient.Owner = this;
            ActiveClient = ftpClient;
            ftpType = value;
            if (changed)
                OnPropertyChanged("Protocol");
        }

        #region FTPS settings

        /// <summary>Certificate (with private key) sent to an FTPS server that asks for one.</summary>
        [Category("FTPS"), DefaultValue(null), Browsable(false), Description("Certificate sent to servers that ask for one.")]
        public SSLFTPCertificate ClientCertificate
        {
            get { return SslClient.ClientCertificate; }
            set { SetSsl("ClientCertificate", () => SslClient.ClientCertificate = value); }
        }

        /// <summary>A certificate trusted for the FTPS server (e.g. its own self-signed one) when ServerValidation is automatic.</summary>
        [Category("FTPS"), DefaultValue(null), Browsable(false), Description("Certificate the server's certificate is validated against.")]
        public SSLFTPCertificate ServerValidationCertificate
        {
            get { return SslClient.ServerValidationCertificate; }
            set { SetSsl("ServerValidationCertificate", () => SslClient.ServerValidationCertificate = value); }
        }

        /// <summary>The name expected in the FTPS server's certificate (by default the server's address).</summary>
        [Category("FTPS"), DefaultValue(null), Description("Common name expected in the server's certificate.")]
        public string ServerCommonName
        {
            get { return SslClient.ServerCommonName; }
            set { SetSsl("ServerCommonName", () => SslClient.ServerCommonName = value); }
        }

        /// <summary>Lowest SSL/TLS version negotiated.</summary>
        [Category("FTPS"), DefaultValue(SSLFTPSSLVersion.DETECT), Description("Lowest SSL/TLS version negotiated.")]
        public SSLFTPSSLVersion MinSSLVersion
        {
            get { return SslClient.MinSSLVersion; }
            set { SetSsl("MinSSLVersion", () => SslClient.MinSSLVersion = value); }
        }

        /// <summary>Highest SSL/TLS version negotiated.</summary>
        [Category("FTPS"), DefaultValue(SSLFTPSSLVersion.DETECT), Description("Highest SSL/TLS version negotiated.")]
        public SSLFTPSSLVersion MaxSSLVersion
        {
            get { return SslClient.MaxSSLVersion; }
            set { SetSsl("MaxSSLVersion", () => SslClient.MaxSSLVersion = value); }
        }

        /// <summary>Cipher suites allowed.</summary>
        [Category("FTPS"), Description("Cipher suites allowed.")]
        public SSLFTPCipherSuite CipherSuites
        {
            get { return SslClient.CipherSuites; }
            set { SetSsl("CipherSuites", () => SslClient.CipherSuites = value); }
        }

        /// <summary>Whether data connections are encrypted (PROT P) or not (PROT C).</summary>
        [Category("FTPS"), DefaultValue(SSLFTPDataProtectionType.Private), Description("Protection of the data connections.")]
        public SSLFTPDataProtectionType DataProtection
        {
            get { return dataProtection; }
            set { SetSsl("DataProtection", () => dataProtection = value); }
        }

        /// <summary>The FTPS server's certificate, once connected.</summary>
        [Browsable(false)]
        public SSLFTPCertificate ServerCertificate
        {
            get { return SslClient.ServerCertificate; }
        }

        private void SetSsl(string name, Action set)
        {
            CheckConnection(false);
            set();
            OnPropertyChanged(name);
        }

        /// <summary>Copies the FTPS settings (for CopyProperties).</summary>
        private void CopySslProperties(SecureFTPConnection s)
        {
            ClientCertificate = s.ClientCertificate;
            ServerValidationCertificate = s.ServerValidationCertificate;
            ServerCommonName = s.ServerCommonName;
            MinSSLVersion = s.MinSSLVersion;
            MaxSSLVersion = s.MaxSSLVersion;
            CipherSuites = s.CipherSuites;
            DataProtection = s.DataProtection;
        }

        #endregion

        #region Securing the connection

        /// <summary>Raised before an FTPS connection is secured.</summary>
        public event SSLFTPSecureEventHandler SecuringConnection;

        /// <summary>Raised after an FTPS connection is secured.</summary>
        public event SSLFTPSecureEventHandler SecuredConnection;

        internal void RaiseSecuringConnection(SSLFTPSecureEventArgs e)
        {
            if (areEventsEnabled && SecuringConnection != null)
                InvokeEventHandler(SecuringConnection, this, e);
        }

        internal void RaiseSecuredConnection(SSLFTPSecureEventArgs e)
        {
            if (areEventsEnabled && SecuredConnection != null)
                InvokeEventHandler(SecuredConnection, this, e);
        }

        /// <summary>Pooled connections' SecuringConnection, SecuredConnection and ValidatingServer are raised on this one too.</summary>
        internal override ConnectionEventBinderBase NewEventAggregator()
        {
            return new SecureFtpEventBridge.SecureFtpEventSubscriber(this);
        }

        /// <summary>
        /// Secures a freshly connected FTPS control connection (AUTH TLS unless implicit) and
        /// sets the data connections' protection (PBSZ 0, PROT P or C).
        /// </summary>
        private void SecureConnection(FtpsClient client)
        {
            RaiseSecuringConnection(new SSLFTPSecureEventArgs(false));
            bool secureData = dataProtection == SSLFTPDataProtectionType.Private;
            if (client.IsImplicitFTPS)
            {
                client.Pbsz(0);
                client.Prot(dataProtection);
            }
            else
                client.Auth(client.MinSSLVersion, client.MaxSSLVersion, secureData);
            RaiseSecuredConnection(new SSLFTPSecureEventArgs(true));
        }

        /// <summary>
        /// The FTP client of a SecureFTPConnection: plain FTP, or FTPS when the connection's
        /// protocol says so; the connection's validation settings are taken on each connect.
        /// </summary>
        private class FtpsClient : SSLFTPClient
        {
            internal SecureFTPConnection Owner;

            internal FtpsClient()
            {
                ValidatingServer += delegate(object sender, ServerValidationEventArgs e)
                {
                    if (Owner != null)
                        Owner.RaiseValidatingServer(e);
                };
            }

            public override void Connect()
            {
                bool ftps = Owner != null && Owner.IsFtps;
                IsImplicitFTPS = ftps && Owner.Protocol == FileTransferProtocol.FTPSImplicit;
                if (ftps)
                {
                    ServerValidation = Owner.ServerValidation;
                    ServerCompatibility = Owner.ServerCompatibility;
                }
                base.Connect();
                if (ftps)
                    Owner.SecureConnection(this);
            }
        }

        #endregion
    }
}
