/*
 * Builds and parses the SFTP write request, which holds a request id, an opaque file handle, a
 * 64-bit file offset and a block of data. The sending constructor copies the caller's slice into
 * its own array, so the caller's buffer can change afterwards without affecting the message.
 * BuildPayload writes the fields in wire order into a writer sized ahead of time from the data
 * length.
 */
using System;
using System.Text;

using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;

namespace WriteRequests
{
	/// <summary>
	/// Client request message for writing a file.
	/// The payload buffer is sized up front to avoid extra copying
	/// </summary>
	internal class WriteRequest : SFTPMessage
	{
		private byte[] handle;
		/// <summary>
		/// The position in the remote file where the data is written.
		/// </summary>
		private long offset;
		private byte[] data;
		
		internal override string Name 
		{
			get
			{
				return "SSH_FXP_WRITE";
			}
		}

		internal byte[] GetHandle()
		{
			return handle;
		}

		internal long GetOffset()
		{
			return offset;
		}

		internal byte[] GetData()
		{
			return data;
		}

		/// <summary>
		/// off is the file position, while offset and len select the slice of b to copy; because
		/// the parameter offset hides the field, the assignments use this.
		/// </summary>
		public WriteRequest(int id, byte[] h, long off, byte[] b, int offset, int len) : base(SSH_FXP_WRITE)
		{
			this.RequestId = id;
			this.handle = h;
			this.offset = off;
			
			this.data = new byte[len];
			Buffer.BlockCopy(b, offset, this.data, 0, len);
		}
		#region Constructors

		internal WriteRequest(SSHDataReader reader, int length) : base(SSH_FXP_WRITE, length)
		{
			RequestId = (int)reader.ReadInt32();
			handle = (byte[])reader.ReadString();
			offset = (long)reader.ReadInt64();
			data = (byte[])reader.ReadString();
		}
		#endregion

		internal override byte[] BuildPayload()
		{							
			// The starting capacity adds 100 bytes beyond the data for the header fields and
			// handle.
			using(SshWire.PacketWriter io = new SshWire.PacketWriter(data.Length + 100))
			{
				// 9 covers the type, id and handle prefix, 8 the offset and 4 the data prefix. For
				// a 4-byte handle and 10 bytes of data: 9+4+8+4+10 = 35.
				io.WriteUInt32(9 + handle.Length + 8 + NumBytes4Int + data.Length);
				io.WriteByte(Code);
				io.WriteUInt32(RequestId);
				io.WriteString(handle);
				io.WriteUInt64(offset);
				io.WriteString(data);

				return io.ToByteArray();
			}
		}

		public override string ToString()
		{
			StringBuilder s = new StringBuilder(base.ToString());
			// The handle is binary, so it is shown as hex; the data is summarised by its length
			// only.
			s.Append(Environment.NewLine).Append("handle=").Append(HexConversion.HandleFormatter.ToHexString(handle));
			s.Append(",offset=").Append(offset).Append(",datalen=").Append(data.Length);
			
			return s.ToString();
		}
	}
}
