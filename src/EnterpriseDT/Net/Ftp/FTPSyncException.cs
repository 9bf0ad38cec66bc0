/*
 * Exception for a failed synchronization that carries, besides its message, the FTPSyncResults it
 * was given.
 */
using System;

using EnterpriseDT.Net.Ftp;

namespace EnterpriseDT.Net.Ftp
{
	[Serializable()]
	public class FTPSyncException : FTPException
	{
		private FTPSyncResults theResults;

		internal FTPSyncException(string message, FTPSyncResults results) : base(message)
		{
			theResults = results;
		}

		public FTPSyncResults Results
		{
			get { return theResults; }
		}
	}
}
