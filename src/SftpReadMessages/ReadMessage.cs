/*
 * Carries a request to read up to a given number of bytes at a 64-bit offset from an open file
 * handle. Both constructors fill the same handle, offset and length fields. BuildPayload writes
 * them back in the order the reader constructor reads them.
 */
namespace SftpReadMessages
{
	using System;
	using System.Text;
	using SshWire;
	using HexConversion;

	internal class ReadMessage : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
	{
		private byte[] handle;
		private long offset;
		/// <summary>
		/// Holds the requested byte count. In the reader constructor, the length parameter goes to
		/// the base class and this field takes the value read from the data.
		/// </summary>
		private int length;

		internal override string Name
		{
			get {return "SSH_FXP_READ";}
		}

		internal byte[] GetHandle()
		{
			return handle;
		}

		internal long GetOffset()
		{
			return offset;
		}

		/// <summary>
		/// Returns the requested read size held in this class's own field.
		/// </summary>
		internal override int Length
		{
			get {return length;}
		}

		public ReadMessage(int requestId, byte[] handle, long offset, int length):
			base(SSH_FXP_READ)
		{
			addRequestId(requestId);
			this.handle=handle;
			this.offset=offset;
			this.length=length;
		}

		internal ReadMessage(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHDataReader dr, int length):
			base(SSH_FXP_READ, length)
		{
			addRequestId(dr.ReadInt32());
			handle=dr.ReadString();
			offset=dr.ReadInt64();
			// this.length is required here, because the bare name refers to the constructor
			// parameter that was passed to the base.
			this.length=dr.ReadInt32();
		}

		internal override byte[] BuildPayload() 
		{
            // The writer is disposed once ToByteArray has returned its bytes.
            using (PacketWriter tw = new PacketWriter())
            {
                // 9 covers the type, the id and the handle prefix, 8 the offset and 4 the count,
                // so a 4-byte handle gives 25.
                tw.WriteUInt32(9 + handle.Length + 8 + 4);
                tw.WriteByte(Type);
                tw.WriteUInt32(getRequestId());
                tw.WriteString(handle);
                tw.WriteUInt64(offset);
                tw.WriteUInt32(length);
                return tw.ToByteArray();
            }
        }

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("handle=")
                .Append(HandleFormatter.ToHexString(handle));
			sb.Append(",offset=").Append(offset).Append(",len=").Append(length);
			return sb.ToString();
		}
	}
}
