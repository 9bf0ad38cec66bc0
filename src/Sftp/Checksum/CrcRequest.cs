/*
 * Builds an extended checksum request naming a path, a byte offset and a byte count. Its request
 * name is the algorithm name followed by the shared extension domain, and Encode lays these fields
 * out after the type and request id.
 */
using System;
using System.Text;

namespace Sftp.Checksum
{
    /// <summary>
    /// SFTP SSH_FXP_EXTENDED crc request
    /// </summary>
	internal class CrcRequest : Sftp.Extended.OutgoingPacket
	{
		internal static string ChecksumAlgorithm;
		private string path;
		internal string Path
		{
			get
			{
				return path;
			}
				
		}
		private long offset;

		[System.Runtime.CompilerServices.SpecialName]
        internal long GetOffset()
		{
			return offset;
		}

		private int length;
		internal override System.Int32 Length
		{
			get
			{
				return length;
			}
		}


		internal override byte[] Encode()
		{
            SshWire.PacketWriter wtr = new SshWire.PacketWriter();
            byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(GetRequestName());
            byte[] pathBytes = System.Text.Encoding.UTF8.GetBytes(Path);

			// Sizes use UTF-8 byte counts, not character counts. With a 10-byte name and a 5-byte
			// path the length is 9+10+4+5+8+4 = 40, covering type, id, two prefixed strings, the
			// 8-byte offset and the 4-byte count.
			wtr.WriteUInt32(9 + nameBytes.Length + 4 + pathBytes.Length + 8 + 4);	// length
			wtr.WriteByte(Type);				// type
			wtr.WriteUInt32(getRequestId());				// msg id
			wtr.WriteString(nameBytes); // request
			wtr.WriteString(pathBytes); // args
			wtr.WriteUInt64(offset);
			wtr.WriteUInt32(length);
			return wtr.ToByteArray();
		}
		

		public override string ToString()
		{
            StringBuilder sb = new StringBuilder(base.ToString());
            sb.Append(Environment.NewLine).Append("args=").Append(Path);
            sb.Append(",offset=").Append(offset).Append(",len=").Append(length);
			return sb.ToString();
		}

		/// <summary>
		/// ChecksumAlgorithm is read here, at construction, so changing the static field affects
		/// only requests created afterwards.
		/// </summary>
		public CrcRequest(int id, string path, long offset, int length) : base(id, ChecksumAlgorithm + ExtensionDomain)
		{
			this.path = path;
			this.offset = offset;
			this.length = length;
		}

		static CrcRequest()
		{
			ChecksumAlgorithm = "crc";
		}
	}
}
