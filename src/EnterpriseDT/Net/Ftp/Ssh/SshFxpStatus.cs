/*
 * Represents an SFTP status reply made of a request id, a status code from the SSH_FX_* table, an
 * optional message and language tag, and any trailing extension strings. The public constructor
 * builds a reply to send, and SerializeStatus turns it into bytes. Message and language are
 * written only for protocol version 3 or later. The reader constructor parses a received body and
 * stops early whenever fewer than four bytes remain, so fields absent on the wire stay unset. IsOk
 * and the getters expose the values to callers.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;

using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// Implementation of SSH_FXP_STATUS carrying the result of a request
	/// </summary>
	public class SshFxpStatus : SFTPMessage
	{
		public const int SSH_FX_OK	= 0;
		public const int SSH_FX_EOF = 1;
		public const int SSH_FX_NO_SUCH_FILE = 2;
		public const int SSH_FX_PERMISSION_DENIED = 3;
		public const int SSH_FX_FAILURE	= 4;
		public const int SSH_FX_BAD_MESSAGE = 5;
		public const int SSH_FX_NO_CONNECTION = 6;
		public const int SSH_FX_CONNECTION_LOST = 7;
		public const int SSH_FX_OP_UNSUPPORTED = 8;
		public const int SSH_FX_INVALID_HANDLE = 9;
		public const int SSH_FX_NO_SUCH_PATH = 10;
		public const int SSH_FX_FILE_ALREADY_EXISTS = 11;
		public const int SSH_FX_WRITE_PROTECT = 12;
		public const int SSH_FX_NO_MEDIA	= 13;
		public const int SSH_FX_NO_SPACE_ON_FILESYSTEM = 14;
		public const int SSH_FX_QUOTA_EXCEEDED = 15;
		public const int SSH_FX_UNKNOWN_PRINCIPAL = 16;
		public const int SSH_FX_LOCK_CONFLICT = 17;
		public const int SSH_FX_DIR_NOT_EMPTY = 18;
		public const int SSH_FX_NOT_A_DIRECTORY = 19;
		public const int SSH_FX_INVALID_FILENAME = 20;
		public const int SSH_FX_LINK_LOOP = 21;
        public const int SSH_FX_CANNOT_DELETE = 22;
        public const int SSH_FX_INVALID_PARAMETER = 23;
        public const int SSH_FX_FILE_IS_A_DIRECTORY = 24;
        public const int SSH_FX_BYTE_RANGE_LOCK_CONFLICT = 25;
        public const int SSH_FX_BYTE_RANGE_LOCK_REFUSED = 26;
        public const int SSH_FX_DELETE_PENDING = 27;
        public const int SSH_FX_FILE_CORRUPT = 28;
        public const int SSH_FX_OWNER_INVALID = 29;
        public const int SSH_FX_GROUP_INVALID = 30;
		
		/// <summary>
		/// Compared against the SSH_FX_* constants; IsOk is true only for SSH_FX_OK (0).
		/// </summary>
		private int	  errorCode;
		private string errorMessage;
		/// <summary>
		/// The sending constructor sets this to empty; when parsing, it stays null unless the body
		/// carries a language string.
		/// </summary>
		private string language;
		/// <summary>
		/// Used only for the message text; the language tag and extensions are always decoded as
		/// ASCII.
		/// </summary>
		Encoding		 _encoding;
		private StringCollection extensions;

		
		internal override string Name 
		{
			get
			{
				return "SSH_FXP_STATUS";
			}
		}
		
		internal bool IsOk()
		{
			return errorCode == SSH_FX_OK;
		}
		
		internal int GetErrorCode()
		{
			return errorCode;
		}
		
		internal string GetErrorMessage()
		{
			return errorMessage;
		}
		
		internal string GetLanguage()
		{
			return language;
		}
		
		internal StringCollection GetExtensions()
		{
			return extensions;
		}

		public SshFxpStatus(int requestId, int errorCode, string msg, Encoding encoding) : base(SSH_FXP_STATUS)
		{
			extensions = new StringCollection();

			RequestId = requestId;
			this.errorCode = errorCode;
			errorMessage = msg;
			language = "";
			_encoding = encoding;
		}

		internal byte[] SerializeStatus(int sftpVersion)
		{
			// 13 bytes = 4-byte length prefix + 1 type byte + 4-byte request id + 4-byte status
			// code.
			int hdrSize = 13;
			byte[] data = null;

			int idx = 0;
			int msgLength = 0;

			// Both strings are encoded even for versions below 3, where neither is written.
			byte[] errorMsg = _encoding.GetBytes(errorMessage);
			byte[] lang = _encoding.GetBytes(language);
			if (3 <= sftpVersion)
			{
				data = new byte[hdrSize + NumBytes4Int + errorMsg.Length + NumBytes4Int + lang.Length];
				// The length excludes its own 4-byte prefix. For message "OK" in ASCII and an
				// empty language, the array is 13+4+2+4+0 = 23 and msgLength is 13+2+4+0 = 19,
				// which is 23 minus 4.
				msgLength = hdrSize + errorMsg.Length + NumBytes4Int + lang.Length;
			}
			else
			{
				data = new byte[hdrSize];
				// Before version 3 the body is only type, id and code, so the length is 9.
				msgLength = hdrSize - NumBytes4Int;
			}

			SshWire.BigEndianWriter.SetInt(data, idx, msgLength);
			idx += NumBytes4Int;

			data[idx++] = SSH_FXP_STATUS;

			SshWire.BigEndianWriter.SetInt(data, idx, RequestId);
			idx += NumBytes4Int;

			SshWire.BigEndianWriter.SetInt(data, idx, errorCode);
			idx += NumBytes4Int;

			if (3 <= sftpVersion)
			{
				SshWire.BigEndianWriter.SetInt(data, idx, errorMsg.Length);
				idx += NumBytes4Int;

				Buffer.BlockCopy(errorMsg, 0, data, idx, errorMsg.Length);
				idx += errorMsg.Length;

				SshWire.BigEndianWriter.SetInt(data, idx, lang.Length);
				idx += NumBytes4Int;

				// This is the last field, so idx is not advanced.
				Buffer.BlockCopy(lang, 0, data, idx, lang.Length);
			}

			return data;
		}

		#region Constructors

		internal SshFxpStatus(SSHDataReader reader, int length, Encoding encoding) : base(SSH_FXP_STATUS, length)
		{
			extensions = new StringCollection();

			RequestId = (int)reader.ReadInt32();
			errorCode = (int)reader.ReadInt32();
			_encoding = encoding;

			log.Debug("ErrorCode|Status=" + errorCode);

			// A reply that ends after the status code leaves errorMessage and language null.
			if (reader.Available < NumBytes4Int)
			{
				return;
			}

			try
			{
				errorMessage = encoding.GetString(reader.ReadString());

				if (reader.Available < NumBytes4Int)
				{
					return;
				}

				language = (string)Encoding.ASCII.GetString(reader.ReadString());

				// Every further string that has at least a four-byte prefix available is kept as
				// an extension entry.
				while (4 <= reader.Available)
				{
					string alg = (string)Encoding.ASCII.GetString(reader.ReadString());
					if (null != alg)
						extensions.Add(alg);
				} 
			}
			catch(IOException e)
			{
				// A malformed tail is logged and dropped, and the fields read before it are kept.
				log.Warn("Corrupt message/data in SSH_FXP_STATUS - ignoring (" + e.Message + ")");
			}
		}
		#endregion

		/// <summary>
		/// Extensions are not included in the text.
		/// </summary>
		public override string ToString()
		{
			StringBuilder s = new StringBuilder(base.ToString());
			s.Append(Environment.NewLine).Append("errorCode=").Append(errorCode);
			s.Append(Environment.NewLine).Append("errorMessage=").Append(errorMessage);
			s.Append(Environment.NewLine).Append("language=").Append(language);
			
			return s.ToString();
		}
	}
}
