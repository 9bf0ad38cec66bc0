using System.ComponentModel;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>
    /// The connection component for the secure protocols (FTPS, SFTP, SCP). So far it has only
    /// its constructors; the secure protocols are added by the TLS and SSH layers.
    /// </summary>
    public class SecureFTPConnection : ExFTPConnection
    {
        public SecureFTPConnection()
        {
        }

        public SecureFTPConnection(IContainer container) : this()
        {
            container.Add(this);
        }
    }
}
