#pragma warning disable 1591
using System; 
using EnterpriseDT.Net.Ftp; 

namespace LegacySecure
{
    /// <summary>
    /// Removes the tab page that does not apply to SFTP and SCP connections. 
    /// 
    /// @deprecated This component is no longer supported. 
    /// </summary>
	[Obsolete("This component is no longer supported.")]
	internal class LegacySecureOperations : LegacyFtpConnectionBase  {
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="conn">Secure FTP connection</param>
        public LegacySecureOperations(SecureFTPConnection conn)  : 
            base(conn)
		{
            // Those two protocols have no use for this tab, so it is removed when the connection
            // uses either one.
            if (conn.Protocol == FileTransferProtocol.SFTP || 
                conn.Protocol == FileTransferProtocol.SCP) {
                tabControl.TabPages.Remove(protocolTabPage); 
            }
		}
	}
}
#pragma warning restore 1591
