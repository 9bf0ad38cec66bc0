using EnterpriseDT.Net.Ftp.Ssl;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>Work-arounds for servers that deviate from the standards (combinable).</summary>
    [System.Flags]
    public enum SecureFTPCompatibilityFlags
    {
        Standard = 0,
        /// <summary>Don't wait for the server's TLS closure when the control channel is cleared (CCC).</summary>
        SSLDisableControlWaitOnShutdownSSL = 0x1,
        /// <summary>Close data connections without the TLS closure exchange.</summary>
        SSLDisableDataClosure = 0x2,
        /// <summary>Send the TLS closure on data connections without waiting for its end.</summary>
        SSLDisableDataWaitOnClose = 0x4,
        /// <summary>Don't set the permissions of a file after it is uploaded over SFTP.</summary>
        SSHDisableChmodAfterPut = 0x100
    }

    /// <summary>Called to decide whether a server is trusted.</summary>
    public delegate void ServerValidationHandler(object sender, ServerValidationEventArgs e);

    /// <summary>The server to validate and the listener's verdict.</summary>
    public partial class ServerValidationEventArgs : System.EventArgs
    {
        private bool isValid;
        private SSLFTPValidationStatus sslValidationStatus;
        private SSLFTPCertificate[] sslServerCertificateChain;

        /// <summary>Set by the listener: true to accept the server.</summary>
        public bool IsValid { get { return isValid; } set { isValid = value; } }

        /// <summary>FTPS: the result of the automatic check of the server's certificate.</summary>
        public SSLFTPValidationStatus SSLValidationStatus { get { return sslValidationStatus; } set { sslValidationStatus = value; } }

        /// <summary>FTPS: the server's certificate chain, the server's certificate first.</summary>
        public SSLFTPCertificate[] SSLServerCertificateChain { get { return sslServerCertificateChain; } set { sslServerCertificateChain = value; } }
    }
}
