/*
 * Stands for an SFTP message whose type code is not recognised. It keeps the raw type byte and the
 * request id so the message can still be reported. Only the request id is read from the reader;
 * the rest of the body is left unread.
 */
using System;
using System.Text;

using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;

namespace UnknownMessages
{
	/// <summary>
	/// Message of a type that is not recognised
	/// </summary>
	internal class UnknownMessage : SFTPMessage
	{
		/// <summary>
		/// The received type code; the base class is always given SSH_FXP_UNKNOWN.
		/// </summary>
		private byte _type;

		internal override string Name 
		{
			get
			{
				return "SSH_FXP_UNKNOWN";
			}
		}

		internal byte GetMessageType()
		{
			return _type;
		}
		
		public UnknownMessage(byte type, SSHDataReader reader, int length) : base(SSH_FXP_UNKNOWN, length)
		{
			_type = type;
			RequestId = (int)reader.ReadInt32();
		}

		public UnknownMessage(byte type, int id, int length) : base(SSH_FXP_UNKNOWN, length)
		{
			_type = type;
			RequestId = id;
		}

		public override string ToString()
		{
			// Unlike the other messages, this builds its text from scratch rather than from the
			// base description.
			StringBuilder s = new StringBuilder("Name=");
			s.Append( this.Name ).Append(",");
			s.Append("Type=").Append( _type ).Append(",");
			s.Append("RequestID=").Append( RequestId );
			
			return s.ToString();
		}
	}
}
