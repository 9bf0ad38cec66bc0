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
			zmFYSI1j8QJ(id);
			this.handle = handle;
		}

		public CloseHandleRequest(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHDataReader reader, int length) : base(SSH_FXP_CLOSE, length)
		{
			zmFYSI1j8QJ(reader.ReadInt32());
			// The handle is kept as opaque bytes, not as text.
			handle = reader.ReadString();
		}

		internal override byte[] Encode()
		{			
			F693NRY1eHMUKTtLrJhH.PacketWriter wtr = new F693NRY1eHMUKTtLrJhH.PacketWriter();

			// 9 covers the type byte, the 4-byte id and the 4-byte length prefix of the handle
			// string. The length field does not count itself.
			wtr.tTGY1dXmKks(9 + handle.Length);	// length
			wtr.aB8Y140oMQ7(LjyYS38POAL());				// type
			wtr.tTGY1dXmKks(M8BYSxnLpcb());				// msg id
			wtr.CWiuxR2XL2g(handle);		// handle

			return wtr.fU6Y1OuApx8();
		}


		public override String ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("handle=").Append(HexConversion.HandleFormatter.ToHexString(handle));
			return sb.ToString();
		}
	}
}
