using System;
using System.Collections.Generic;
using System.Threading;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// Queue of SFTP replies: the channel receiver adds each decoded message, and the subsystem
	/// waits for the reply carrying its request id.
	/// </summary>
	internal class ISshChannelListener
	{
		private static Logger log = Logger.GetLogger("SFTPMessageQueue");
		private Dictionary<int, SFTPMessage> replies = new Dictionary<int, SFTPMessage>();
		private Exception error;
		private bool closed;
		private int timeout;

		/// <param name="timeout">Milliseconds to wait for a reply; 0 waits forever.</param>
		internal ISshChannelListener(int timeout)
		{
			this.timeout = timeout;
		}

		internal int Timeout
		{
			get { return timeout; }
			set { timeout = value; }
		}

		/// <summary>Waits until the reply to the request arrives.</summary>
		internal SFTPMessage WaitForReply(int requestId)
		{
			DateTime start = DateTime.Now;
			lock (this)
			{
				while (true)
				{
					SFTPMessage msg = TakeReply(requestId);
					if (msg != null)
						return msg;
					int wait = 1000;
					if (timeout > 0)
					{
						wait = timeout - (int)(DateTime.Now - start).TotalMilliseconds;
						if (wait <= 0)
							throw new SFTPException("Timed out waiting for reply to request " + requestId);
					}
					Monitor.Wait(this, Math.Min(wait, 1000));
				}
			}
		}

		/// <summary>The reply to the request if it has arrived, else null.</summary>
		internal SFTPMessage PollReply(int requestId)
		{
			lock (this)
			{
				return TakeReply(requestId);
			}
		}

		private SFTPMessage TakeReply(int requestId)
		{
			SFTPMessage msg;
			if (replies.TryGetValue(requestId, out msg))
			{
				replies.Remove(requestId);
				return msg;
			}
			if (error != null)
				throw new SFTPException(error.Message, error);
			if (closed)
				throw new SFTPClosedException("SFTP channel closed");
			return null;
		}

		/// <summary>Adds a received message and wakes the waiters.</summary>
		internal void SendMessage(SFTPMessage msg)
		{
			lock (this)
			{
				replies[msg.RequestId] = msg;
				Monitor.PulseAll(this);
			}
		}

		/// <summary>A connection error: every waiter gets it.</summary>
		internal void FireEvent(Exception ex)
		{
			lock (this)
			{
				error = ex != null ? ex : new SFTPException("SFTP channel error");
				Monitor.PulseAll(this);
			}
		}

		internal void FireEvent(DisconnectEventArgs e)
		{
			log.Debug("Disconnected: " + e.Reason + " (" + e.ReasonCode + ")");
			Close();
		}

		internal void Close()
		{
			lock (this)
			{
				closed = true;
				Monitor.PulseAll(this);
			}
		}
	}

	/// <summary>The peer's SSH_MSG_DISCONNECT reason.</summary>
	public class DisconnectEventArgs : EventArgs
	{
		public DisconnectEventArgs(int reasonCode, string reason)
		{
			ReasonCode = reasonCode;
			Reason = reason;
		}

		public int ReasonCode { get; private set; }

		public string Reason { get; private set; }
	}

	/// <summary>
	/// A keyboard-interactive prompt and its answer: a server prompt containing Prompt
	/// (case-insensitive) is answered with Response.
	/// </summary>
	public class SSHAuthPrompt
	{
		public SSHAuthPrompt(string prompt, string response)
		{
			Prompt = prompt;
			Response = response;
		}

		public string Prompt { get; set; }

		public string Response { get; set; }
	}

	/// <summary>Answers the server's password prompt.</summary>
	public class SSHPasswordPrompt : SSHAuthPrompt
	{
		public SSHPasswordPrompt(string password) : base("password", password) { }
	}

	/// <summary>The connection failed below the authentication layer.</summary>
	public class SshTransportException : EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHException
	{
		private string errorCode;

		public SshTransportException(string msg, string errorCode) : base(msg)
		{
			this.errorCode = errorCode;
		}

		/// <summary>The disconnect reason or the step that failed.</summary>
		public string GetErrorCode() { return errorCode; }
	}

	/// <summary>Payload compression of the SSH transport.</summary>
	public enum CompressionType
	{
		None,
		Zlib
	}
}

namespace EnterpriseDT.Net.Ssh.Routrek.SSHC
{
	/// <summary>An error of the SSH layer.</summary>
	public class SSHException : Exception
	{
		public SSHException(string msg) : base(msg) { }
		public SSHException(string msg, Exception inner) : base(msg, inner) { }
	}

	/// <summary>The server refused every authentication attempt.</summary>
	public class SSHAuthenticationException : SSHException
	{
		public SSHAuthenticationException(string msg) : base(msg) { }
	}
}
