using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Contains information on a server file change.
	/// </summary>
	public class FTPFileChangeEventArgs : EventArgs
	{
		/// <summary>
		/// File details.
		/// </summary>
		public FTPFile File
		{
			get
			{
				return file;
			}
		}

		FTPFile file;

		internal FTPFileChangeEventArgs(FTPFile file)
		{
			// The handler gets the same FTPFile object kept in the watcher state, not a copy.
			this.file = file;
		}
	}
}
