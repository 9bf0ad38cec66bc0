using System;
using ConnectionSettingsCapture;
using EnterpriseDT.Net.Ftp;

namespace FtpSync
{
	internal partial class FtpSynchronizer
	{
		private partial class SyncTask
		{
			/// <summary>A synchronization task of the given connection; it is run by the synchronizer, not the task processor.</summary>
			internal SyncTask(FtpSynchronizer synchronizer, ExFTPConnection connection, AsyncCallback callback, object state,
				MethodIdentifier methodIdentifier, object[] arguments)
				: base(synchronizer, connection.NextTaskID(), false, new AsyncTaskContext(connection), callback, state, methodIdentifier, arguments)
			{
				this.conn = connection;
			}
		}
	}
}
