namespace EnterpriseDT.Net.Ftp.Ssl {

	/// <summary>
	/// Event arguments supplied to an event handler for the internal call to FTPConnection.SecureSession (in response to an entering / leaving secure session event via FTPConnection.ControlSecurityLevelChanged or FTPConnection.DataSecurityLevelChanged)
	/// </summary>
	public class SSLFTPSecureEventArgs : FTPEventArgs {
		
		private bool isSecure;
				
		/// <summary>
		/// True when the session entered secure mode; set only here.
		/// </summary>
		internal SSLFTPSecureEventArgs(bool isSecure) {
			this.isSecure = isSecure;
		}
	}
}
