/*
 * Represents a close request for an opaque handle. It is built either from an id and handle or
 * read from a reader as request id then handle string, and Encode writes the handle back as a
 * single string field.
 */
using System;
using System.Text;

namespace Sftp.Close
{
	/// <summary>
	/// Closes the file handle
	/// </summary>
	internal class CloseHandleRequest : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
	{
		private byte[] handle;

		internal override string Name
		{
			get
			{
				return "SSH_FXP_CLOSE";
			}
		}

		[System.Runtime.CompilerServices.SpecialName]
        internal byte[] GetHandle()
		{
			return handle;
		}

		public CloseHandleRequest(int id, byte[] handle) : base(SSH_FXP_CLOSE)
		{
			addRequestId(id);
			this.handle = handle;
		}

		public CloseHandleRequest(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHDataReader reader, int length) : base(SSH_FXP_CLOSE, length)
		{
			addRequestId(reader.ReadInt32());
			handle = reader.ReadString();
		}

		internal override byte[] Encode()
		{			
			SshWire.PacketWriter wtr = new SshWire.PacketWriter();

			// 9 is the type byte, the 4-byte id and the 4-byte prefix of the handle string; an
			// 8-byte handle gives 17.
			wtr.WriteUInt32(9 + handle.Length);	// length
			wtr.WriteByte(Type);				// type
			wtr.WriteUInt32(getRequestId());				// msg id
			wtr.WriteString(handle);		// handle

			return wtr.ToByteArray();
		}


		public override String ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("handle=").Append(HexConversion.HandleFormatter.ToHexString(handle));
			return sb.ToString();
		}
	}
}
