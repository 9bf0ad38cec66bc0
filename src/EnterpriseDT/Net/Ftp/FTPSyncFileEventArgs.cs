/*
 * Per-file event data holding the rules, the local/remote file pair and an action. The Exists
 * flags only test whether the pair's file is null.
 */
using System;

namespace EnterpriseDT.Net.Ftp
{
	public class FTPSyncFileEventArgs : FTPEventArgs
	{
		FTPSyncRules theRules;
		FTPFileSyncPair thePair;
		FTPSyncFileAction theAction;

		internal FTPSyncFileEventArgs(FTPSyncRules syncRules, FTPFileSyncPair pair, FTPSyncFileAction action)
		{
			theRules = syncRules;
			thePair = pair;
			theAction = action;
		}

		public FTPSyncRules SynchronizationRules
		{
			get { return theRules; }
		}

		public bool LocalFileExists
		{
			get { return this.thePair.LocalFile != null; }
		}

		public FTPFile LocalFile
		{
			get { return this.thePair.LocalFile; }
		}

		public bool RemoteFileExists
		{
			get { return this.thePair.RemoteFile != null; }
		}

		public FTPFile RemoteFile
		{
			get { return this.thePair.RemoteFile; }
		}

		/// <summary>
		/// This is the only settable member, so an event handler can replace the action held here.
		/// </summary>
		public FTPSyncFileAction Action
		{
			get { return this.theAction; }
			set { this.theAction = value; }
		}
	}
}
