using System;
using EnterpriseDT.Net.Ssh.Routrek.PKI;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>Called when a secure server presents its host key (SSH) or certificate (TLS).</summary>
    public delegate void ServerValidationHandler(object sender, ServerValidationEventArgs e);

    /// <summary>
    /// What the server presented for validation. A listener sets IsValid to accept or refuse it;
    /// for SSH, IsValid starts true when the key is already in the known hosts.
    /// </summary>
    public partial class ServerValidationEventArgs : FTPEventArgs
    {
        private bool isValid;
        private PublicKey sshPublicKey;

        /// <summary>Whether the server is accepted.</summary>
        public bool IsValid { get { return isValid; } set { isValid = value; } }

        /// <summary>The SSH server's host key (null for TLS).</summary>
        public PublicKey SSHPublicKey { get { return sshPublicKey; } set { sshPublicKey = value; } }
    }

    /// <summary>Changes of client behaviour for servers that need them.</summary>
    [Flags]
    public enum SecureFTPCompatibilityFlags
    {
        /// <summary>Standard behaviour.</summary>
        Standard = 0,
        /// <summary>Don't wait for the server's close_notify when the control channel's TLS is shut down.</summary>
        SSLDisableControlWaitOnShutdownSSL = 1,
        /// <summary>Don't shut down TLS on the data channel before closing it.</summary>
        SSLDisableDataClosure = 2,
        /// <summary>Don't wait for the server's close_notify when a data channel closes.</summary>
        SSLDisableDataWaitOnClose = 4,
        /// <summary>Don't set an uploaded file's permissions back after an SFTP upload.</summary>
        SSHDisableChmodAfterPut = 8
    }

    /// <summary>The line terminator used for ASCII transfers to and from an SFTP server.</summary>
    public enum LineTerminatorType
    {
        /// <summary>The one the server announces.</summary>
        Automatic,
        /// <summary>CR.</summary>
        OldMac,
        /// <summary>LF.</summary>
        NewMac,
        /// <summary>LF.</summary>
        Unix,
        /// <summary>The Windows terminator.</summary>
        Windows
    }
}
