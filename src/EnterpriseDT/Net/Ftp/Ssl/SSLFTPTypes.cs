namespace EnterpriseDT.Net.Ftp.Ssl
{
    /// <summary>SSL/TLS versions; DETECT leaves the choice to the client (TLS 1.0 to 1.2).</summary>
    public enum SSLFTPSSLVersion { SSL3 = 0, TLS1 = 1, TLS11 = 2, TLS12 = 3, DETECT = 4 }

    /// <summary>Protection level of the data channels (PROT C or PROT P).</summary>
    public enum SSLFTPDataProtectionType { Clear, Private }

    /// <summary>Certificate store locations.</summary>
    public enum SSLFTPStoreLocation { CurrentUser, CurrentUserGroupPolicy, LocalMachine, LocalMachineEnterprise, LocalMachineGroupPolicy, Services, Users }

    /// <summary>Certificate stores (ROOT, CA, MY, SPC).</summary>
    public enum SSLFTPStoreName { TrustedRootCAs, IntermediateCAs, CurrentUser, SoftwarePublishers }

    /// <summary>Result of the check of the server's certificate (same values as the TLS layer's status).</summary>
    public enum SSLFTPValidationStatus { ValidCertificate = 0, Expired, UntrustedRoot, InvalidChain, Revoked, CNNotMatch }

    /// <summary>Cipher suites (same bits as the TLS layer's algorithms).</summary>
    [System.Flags]
    public enum SSLFTPCipherSuite
    {
        None = 0,
        RSA_AES_128_SHA = 0x1,
        RSA_AES_256_SHA = 0x2,
        RSA_AES_128_SHA256 = 0x4,
        RSA_AES_256_SHA256 = 0x8,
        ECDHE_RSA_3DES_SHA = 0x10,
        DHE_RSA_AES_128_SHA = 0x20,
        DHE_RSA_AES_256_SHA = 0x40,
        DHE_RSA_AES_128_SHA256 = 0x80,
        DHE_RSA_AES_256_SHA256 = 0x100,
        ECDHE_RSA_AES_128_SHA = 0x200,
        ECDHE_RSA_AES_256_SHA = 0x400,
        RSA_AES_128_GCM_SHA256 = 0x800,
        RSA_AES_256_GCM_SHA384 = 0x1000,
        DHE_RSA_AES_128_GCM_SHA256 = 0x2000,
        DHE_RSA_AES_256_GCM_SHA384 = 0x4000,
        ECDHE_RSA_AES_128_GCM_SHA256 = 0x8000,
        ECDHE_RSA_AES_256_GCM_SHA384 = 0x10000
    }

    /// <summary>Before and after a connection is secured.</summary>
    public delegate void SSLFTPSecureEventHandler(object sender, SSLFTPSecureEventArgs e);
}

namespace EnterpriseDT.Net.Ftp
{
    using EnterpriseDT.Net.Ftp.Ssl;

    /// <summary>The TLS side of a server validation: the certificate chain and the automatic check's result.</summary>
    public partial class ServerValidationEventArgs
    {
        private SSLFTPValidationStatus sslValidationStatus;
        private SSLFTPCertificate[] sslServerCertificateChain;

        /// <summary>FTPS: the result of the automatic check of the server's certificate.</summary>
        public SSLFTPValidationStatus SSLValidationStatus { get { return sslValidationStatus; } set { sslValidationStatus = value; } }

        /// <summary>FTPS: the server's certificate chain, the server's certificate first.</summary>
        public SSLFTPCertificate[] SSLServerCertificateChain { get { return sslServerCertificateChain; } set { sslServerCertificateChain = value; } }
    }
}
