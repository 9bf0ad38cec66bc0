/*
 * Carries a local and remote file pair from a synchronization comparison, with a proposed action
 * and match text. Action and Match are settable, so a handler can change the outcome the event
 * suggests.
 */
using System;


namespace EnterpriseDT.Net.Ftp.Forms
{
	public class FTPCompareEventArgs : FTPEventArgs
	{			
		FTPFileSyncPair			syncPair;
		FTPSyncAction		action;
		String				match;
		
		internal FTPCompareEventArgs (FTPFileSyncPair syncPair, FTPSyncAction action, string matchText) 
		{
			this.syncPair = syncPair;
			this.action = action;
			match = matchText;
		}
		
		public FTPFile LocalFile
		{
			get { return syncPair.LocalFile; }
		}
		
		public FTPFile RemoteFile
		{
			get { return syncPair.RemoteFile; }
		}
		
		public FTPSyncAction Action
		{
			get { return action; }
			
			// Only this field changes; the sync pair stays as created.
			set { action = value; }
		}		
		
		public string Match
		{
			get { return match; }
			
			set { match = value; }							
		}				
	}
}
