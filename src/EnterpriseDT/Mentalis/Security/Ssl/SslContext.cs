using System;
using EnterpriseDT.Mentalis.Security.Certificates;
using Net.Callbacks.Certificates;

namespace EnterpriseDT.Mentalis.Security.Ssl
{
    /// <summary>The TLS/SSL versions a connection may negotiate (combinable).</summary>
    [Flags]
    public enum SecureProtocol { None = 0, Ssl3 = 1, Tls1 = 2, Tls11 = 4, Tls12 = 8 }

    /// <summary>The side of the connection this end plays in the handshake.</summary>
    public enum ConnectionEnd { Client, Server }

    /// <summary>How the peer's certificate is verified.</summary>
    public enum CredentialVerification
    {
        /// <summary>Chain and name are checked.</summary>
        Auto,
        /// <summary>The chain is checked, the name isn't.</summary>
        AutoWithoutCName,
        /// <summary>The ValidateCertificate listeners decide.</summary>
        Manual,
        /// <summary>Every certificate is accepted.</summary>
        None
    }

    /// <summary>Cipher suites (combinable).</summary>
    [Flags]
    public enum SslAlgorithms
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

    /// <summary>Handshake options (combinable).</summary>
    [Flags]
    public enum SecurityFlags
    {
        None = 0,
        DisableSessionResumption = 1,
        DisableExtendedMasterSecretSessionResumption = 2,
        DisableClientHelloExtension = 4
    }

    /// <summary>The security policy of a TLS connection: versions, verification and certificates.</summary>
    public class SslContext : ICloneable
    {
        private SecureProtocol protocol;
        private ConnectionEnd connectionEnd = ConnectionEnd.Client;
        private string commonName;
        private bool allowChainValidation = true;
        private SslAlgorithms allowedAlgorithms;
        private SecurityFlags securityFlags;
        private CredentialVerification verification = CredentialVerification.Auto;
        private NativeCertificate certificate;
        private NativeCertificate serverCertificate;

        public SslContext(SecureProtocol protocol)
        {
            this.protocol = protocol;
        }

        /// <summary>The versions allowed; None means a plain connection.</summary>
        public SecureProtocol Protocol { get { return protocol; } set { protocol = value; } }

        public ConnectionEnd ConnectionEnd { get { return connectionEnd; } set { connectionEnd = value; } }

        /// <summary>The name expected in the peer's certificate.</summary>
        public string CommonName { get { return commonName; } set { commonName = value; } }

        /// <summary>Whether the peer's chain is built and checked.</summary>
        public bool AllowChainValidation { get { return allowChainValidation; } set { allowChainValidation = value; } }

        public SslAlgorithms AllowedAlgorithms { get { return allowedAlgorithms; } set { allowedAlgorithms = value; } }

        public SecurityFlags SecurityFlags { get { return securityFlags; } set { securityFlags = value; } }

        public CredentialVerification Verification { get { return verification; } set { verification = value; } }

        /// <summary>This end's own certificate (with its private key), sent when the peer asks.</summary>
        public NativeCertificate Certificate { get { return certificate; } set { certificate = value; } }

        /// <summary>A certificate trusted for this connection: a peer certificate equal to it, or issued by it, passes the chain check.</summary>
        public NativeCertificate ServerCertificate { get { return serverCertificate; } set { serverCertificate = value; } }

        /// <summary>Raised with the peer's certificate when Verification is Manual.</summary>
        internal event ServerValidationCallback ValidateCertificate;

        internal void OnValidateCertificate(SslCertificateSource source, NativeCertificate remote, CertificateChain chain, ValidationResponder responder, CertificateStatus status)
        {
            if (ValidateCertificate != null)
                ValidateCertificate(source, remote, chain, responder, status);
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>Carries a validation listener's verdict back to the handshake.</summary>
    public class ValidationResponder
    {
        private bool valid;

        internal ValidationResponder(bool valid)
        {
            this.valid = valid;
        }

        public bool Valid { get { return valid; } set { valid = value; } }
    }
}

namespace EnterpriseDT.Mentalis.Security.Ssl.Shared
{
    using EnterpriseDT.Mentalis.Security.Certificates;

    /// <summary>A TLS handshake failed; carries the peer's certificate chain if one was received.</summary>
    [Serializable]
    public class SslHandshakeException : Exception
    {
        [NonSerialized]
        private CertificateChain chain;

        public SslHandshakeException(string message, CertificateChain chain, Exception innerException)
            : base(message, innerException)
        {
            this.chain = chain ?? new CertificateChain(null);
        }

        public CertificateChain CertificateChain { get { return chain; } }
    }
}
