/*
 * Exception types for SFTP failures: a base type built from a message, an inner exception or a
 * numeric code, with subclasses for connect, authentication and closed-channel errors.
 * SFTPReadMismatchException derives from IOException, so handlers that catch SFTPException do not
 * catch it.
 */
using System.IO;
using System;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	[Serializable]
	public class SFTPException : FileTransferException
	{
		public SFTPException(string msg) : base(msg) { }
		public SFTPException(string msg, Exception error) : base(msg, error) { }
		public SFTPException(string msg, int code) : base(msg, code) { }
	}

	[Serializable]
	public class SFTPConnectException : SFTPException
	{
		private string serverReply;

		/// <summary>
		/// Keeps the server's reply text, which is exposed through ServerReply.
		/// </summary>
		public SFTPConnectException(string msg, string serverReply) : base(msg)
		{
			this.serverReply = serverReply;
		}

		public string ServerReply
		{
			get {
				return serverReply;
			}
		}
	}

	[Serializable]
	public class SFTPAuthenticationException : SFTPException
	{
		public SFTPAuthenticationException(string msg) : base(msg) { }
	}

	[Serializable]
	public class SFTPClosedException : SFTPException
	{
		public SFTPClosedException(string msg) : base(msg) { }
	}

	[Serializable]
	public class SFTPReadMismatchException : IOException
	{
		public SFTPReadMismatchException(string msg) : base(msg) { }
	}
}
