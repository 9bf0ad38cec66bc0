/*
 * Carries a directory-open request: a request id and one path. It is either built for sending or
 * parsed from a reader. BuildPayload writes the encoded path as a single length-prefixed string
 * after the type byte and the request id.
 */
namespace SftpOpenDirMessages
{
	using System;
	using System.Text;
	using SshWire;

	internal class OpenDirMessage : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
	{
		private String pathname;
		private System.Text.Encoding encoding;


		public OpenDirMessage(int requestId, String pathname, System.Text.Encoding encoding):
			base(SSH_FXP_OPENDIR)
		{
			addRequestId(requestId);
			this.pathname=pathname;
			this.encoding=encoding;
		}

		internal OpenDirMessage(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHDataReader dr,
							 int length, System.Text.Encoding encoding):
			base(SSH_FXP_OPENDIR, length)
		{
			addRequestId(dr.ReadInt32());
			this.encoding=encoding;
			// The path is the only field after the request id, and it is decoded with the encoding
			// passed in, which must match the sender's encoding.
			pathname= encoding.GetString(dr.ReadString());
		}

		internal String Path 
		{
			get {return pathname;}
		}

		internal override byte[] BuildPayload() 
		{
			PacketWriter tw=new PacketWriter();
			byte[] tmp=encoding.GetBytes(pathname);
			// 9 covers the type byte, the request id and the 4-byte prefix that WriteString puts
			// before the path, so a 4-byte encoded path gives 13.
			tw.WriteUInt32(9+tmp.Length); 
			tw.WriteByte(Type); 
			tw.WriteUInt32(getRequestId()); 	    
			tw.WriteString(tmp);
			return tw.ToByteArray();
		}

		internal override string Name
		{
			get {return "SSH_FXP_OPENDIR";}
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("path=").Append(pathname);
			return sb.ToString();
		}
	}
}
