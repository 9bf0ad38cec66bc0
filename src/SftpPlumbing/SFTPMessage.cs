using System;
using System.Text;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// Base of every SFTP packet (draft-ietf-secsh-filexfer-02): the type byte, the request id and
	/// the encoder.
	/// </summary>
	public abstract class SFTPMessage
	{
		internal static Logger log = Logger.GetLogger("SFTPMessage");

		public const byte SSH_FXP_INIT = 1;
		public const byte SSH_FXP_VERSION = 2;
		public const byte SSH_FXP_OPEN = 3;
		public const byte SSH_FXP_CLOSE = 4;
		public const byte SSH_FXP_READ = 5;
		public const byte SSH_FXP_WRITE = 6;
		public const byte SSH_FXP_LSTAT = 7;
		public const byte SSH_FXP_FSTAT = 8;
		public const byte SSH_FXP_SETSTAT = 9;
		public const byte SSH_FXP_FSETSTAT = 10;
		public const byte SSH_FXP_OPENDIR = 11;
		public const byte SSH_FXP_READDIR = 12;
		public const byte SSH_FXP_REMOVE = 13;
		public const byte SSH_FXP_MKDIR = 14;
		public const byte SSH_FXP_RMDIR = 15;
		public const byte SSH_FXP_REALPATH = 16;
		public const byte SSH_FXP_STAT = 17;
		public const byte SSH_FXP_RENAME = 18;
		public const byte SSH_FXP_READLINK = 19;
		public const byte SSH_FXP_SYMLINK = 20;
		public const byte SSH_FXP_STATUS = 101;
		public const byte SSH_FXP_HANDLE = 102;
		public const byte SSH_FXP_DATA = 103;
		public const byte SSH_FXP_NAME = 104;
		public const byte SSH_FXP_ATTRS = 105;
		public const byte SSH_FXP_EXTENDED = 200;
		public const byte SSH_FXP_EXTENDED_REPLY = 201;
		public const byte SSH_FXP_UNKNOWN = 255;

		/// <summary>Bytes in an encoded uint32.</summary>
		public const int NumBytes4Int = 4;

		private byte type;
		private int length;
		private int requestId;

		internal SFTPMessage(byte type) { this.type = type; }

		internal SFTPMessage(byte type, int length)
		{
			this.type = type;
			this.length = length;
		}

		internal abstract string Name { get; }

		/// <summary>Length of the received packet, excluding the length field.</summary>
		internal virtual int Length { get { return length; } }

		internal byte Type { get { return type; } }

		internal byte Code { get { return type; } }

		internal int RequestId
		{
			get { return requestId; }
			set { requestId = value; }
		}

		internal void addRequestId(int id) { requestId = id; }

		internal int getRequestId() { return requestId; }

		internal int GetRequestId() { return requestId; }

		/// <summary>The whole packet, length field first. Subclasses override one of the three.</summary>
		internal virtual byte[] BuildPayload() { return ToBytes(); }

		internal virtual byte[] ToBytes() { return Encode(); }

		internal virtual byte[] Encode()
		{
			throw new NotSupportedException(Name + " cannot be encoded");
		}

		internal void Log(string prefix)
		{
			if (log.DebugEnabled)
				log.Debug(prefix + ToString());
		}

		public override string ToString()
		{
			return Name + ": id=" + requestId;
		}
	}
}

namespace SftpPlumbing
{
	/// <summary>SFTP packet type codes.</summary>
	internal static class SSH2_FXP
	{
		public const byte SSH_FXP_INIT = 1;
		public const byte SSH_FXP_LSTAT = 7;
		public const byte SSH_FXP_FSTAT = 8;
		public const byte SSH_FXP_FSETSTAT = 10;
		public const byte SSH_FXP_MKDIR = 14;
		public const byte SSH_FXP_HANDLE = 102;
		public const byte SSH_FXP_EXTENDED = 200;
		public const byte SSH_FXP_EXTENDED_REPLY = 201;
	}
}
