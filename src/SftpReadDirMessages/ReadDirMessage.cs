/*
 * Carries a request to read entries from an open directory, which is identified by an opaque
 * handle. The handle bytes are kept and sent exactly as given and are never decoded as text.
 * ToString shows the handle in hex.
 */
namespace SftpReadDirMessages
{
	using System;
	using System.Text;
	using SshWire;
	using HexConversion;

	internal class ReadDirMessage : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
	{
		private byte[] handle;

		internal override string Name
		{
			get {return "SSH_FXP_READDIR";}
		}

		internal byte[] GetHandle()
		{
			return handle;
		}

		public ReadDirMessage(int requestId, byte[] handle)
			:base(SSH_FXP_READDIR)
		{
			addRequestId(requestId);
			this.handle=handle;
		}

		public ReadDirMessage(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHDataReader dr, int length):
			base(SSH_FXP_READDIR, length)
		{
			addRequestId(dr.ReadInt32());
			// The handle stays as raw bytes and is not passed through any encoding.
			handle=dr.ReadString();
		}

		internal override byte[] BuildPayload() 
		{
			PacketWriter tw=new PacketWriter();
			// 9 covers the type byte, the request id and the handle's length prefix, so a 4-byte
			// handle gives 13.
			tw.WriteUInt32(9+handle.Length); 
			tw.WriteByte(Type); 
			tw.WriteUInt32(getRequestId()); 	    
			tw.WriteString(handle);
			return tw.ToByteArray();
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("handle=")
                .Append(HandleFormatter.ToHexString(handle));
			return sb.ToString();
		}
	}
}
