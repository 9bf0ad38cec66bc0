using EnterpriseDT.Net.Ftp;

namespace TaskConnectionPairing
{
	/// <summary>
	/// Small class to hold a task and its connection.
	/// </summary>
	internal class ConnectionTaskItem
	{
		private FTPTask _task;
		private ExFTPConnection _connection;

		/// <summary>
		/// Both values are kept as given, with no null check.
		/// </summary>
		public ConnectionTaskItem(FTPTask task, ExFTPConnection connection)
		{
			this._task = task;
			this._connection = connection;
		}

		public FTPTask GetTask() { return _task; }

		public ExFTPConnection GetConnection() { return _connection; }

	}

}
