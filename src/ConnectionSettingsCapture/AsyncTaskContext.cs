using System;
using EnterpriseDT.Net.Ftp;

namespace ConnectionSettingsCapture
{

	/// <summary>
	/// Helper class that captures the server directory, connect mode and
	/// transfer type of a connection so they can be applied to another one.
	/// </summary>
	internal class AsyncTaskContext
	{
		private string serverDir;
		private FTPConnectMode connectMode;
		private FTPTransferType transferType;

		internal AsyncTaskContext(FTPConnection con)
		{
			// Cache some key values
			serverDir = con.ServerDirectory;
			connectMode = con.ConnectMode;
			transferType = con.TransferType;
		}

		public string ServerDirectory { get { return serverDir; } }
		public FTPConnectMode ConnectMode { get { return connectMode; } }
		public FTPTransferType TransferType { get { return transferType; } }

		/// <summary>
		/// Applies the captured settings to the connection where they differ
		/// </summary>
		/// <param name="con"></param>
		public void ApplyTo(ExFTPConnection con)
		{
			// A null captured directory leaves the target's directory unchanged. Each setting is
			// assigned only when it differs, which avoids redundant setter calls.
			if (ServerDirectory != null && con.ServerDirectory != ServerDirectory)
				con.ServerDirectory = ServerDirectory;
			if (!con.ConnectMode.Equals(ConnectMode))
				con.ConnectMode = ConnectMode;
			if (!con.TransferType.Equals(TransferType))
				con.TransferType = TransferType;
		}

	}
}
