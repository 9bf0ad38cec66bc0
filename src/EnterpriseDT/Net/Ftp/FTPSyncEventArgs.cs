/*
 * Event data for synchronization events, built either from a local and a remote FTPFile or from
 * two directory paths plus an FTPSyncResults. The cancel flag and exception go to
 * FTPCancelableEventArgs, and Results stays null unless the directory-path constructor was used.
 */
using System;

namespace EnterpriseDT.Net.Ftp
{
	public class FTPSyncEventArgs : FTPCancelableEventArgs
	{
		protected FTPFile remote;
		protected FTPFile local;
		protected FTPSyncResults theResults;


		internal FTPSyncEventArgs(
			FTPFile local,
			FTPFile remote,
			bool canBeCancelled, 
			bool cancel, 
			System.Exception ex) : 
		base(canBeCancelled, cancel, ex)
		{
			this.local = local;
			this.remote = remote;
		}

		internal FTPSyncEventArgs(
			string localDirectory,
			string remoteDirectory,
			bool canBeCancelled,
			bool cancel,
			System.Exception ex,
			FTPSyncResults results) :
		this(new FTPFile(System.IO.Path.GetFileName(localDirectory), 0, true, DateTime.MinValue, localDirectory),
			new FTPFile(EnterpriseDT.Util.PathUtil.GetFileName(remoteDirectory), 0, true, DateTime.MinValue, remoteDirectory),
			canBeCancelled, cancel, ex)
		{
			this.theResults = results;
		}

		public FTPFile LocalDirectory 
		{
			get { return this.local; }
		}

		public FTPFile RemoteDirectory
		{
			get { return this.remote; }
		}

		public FTPSyncResults Results 
		{
			get { return this.theResults; }
		}
		
	}
}
