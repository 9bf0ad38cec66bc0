/*
 * Holds the payload of a data reply together with how many of its bytes are valid, and encodes it
 * by hand into a big-endian byte array.
 */
using System;
using System.Text;

namespace Sftp.Data
{
	/// <summary>
	/// Data from server
	/// </summary>
	internal class DataResponse : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
	{
		internal override string Name
		{
			get
			{
				return "SSH_FXP_DATA";
			}
		}

		private byte[] data; // data
		private int dataLength; // bytes of data actually read
		
		[System.Runtime.CompilerServices.SpecialName]
        internal byte[] GetData()
		{
			return data;
		}

		[System.Runtime.CompilerServices.SpecialName]
        internal int GetDataLength()
		{
			return dataLength;
		}

		/// <summary>
		/// data may be larger than length, and only the first length bytes are sent. data must hold
		/// at least that many bytes or the copy in Encode throws.
		/// </summary>
		public DataResponse(int id, byte[] data, int length) : base(SSH_FXP_DATA)
		{
			addRequestId(id);
			this.data = data;
			this.dataLength = length;
		}

		public DataResponse(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHDataReader reader, int length) : base(SSH_FXP_DATA, length)
		{
			addRequestId(reader.ReadInt32());
			data = reader.ReadString();
			// A parsed reply has no spare bytes, so the valid length is the whole string.
			dataLength = data.Length;
		}


		internal override byte[] Encode()
		{
			// overhead is len of packet, packet type, msg id, len of data field (13)
			byte[] msg = new byte[13 + dataLength];
			int msgOff = 0;

            // The length field excludes its own 4 bytes: for 100 data bytes it holds 109, and the
            // array is 113 bytes.
            SshWire.BigEndianWriter.SetInt(msg, msgOff, 9 + dataLength);
			msgOff += 4;	// length
			msg[msgOff++] = Type;	// type
            SshWire.BigEndianWriter.SetInt(msg, msgOff, getRequestId());	// msg id
			msgOff += 4;
            SshWire.BigEndianWriter.SetInt(msg, msgOff, dataLength);
			msgOff += 4;
			System.Buffer.BlockCopy(data, 0, msg, msgOff, dataLength);
			return msg;
		}



		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("datalen=").Append(dataLength);
			return sb.ToString();
		}
	}
}
