/*
 * Builds a link-resolution request for one path. It has only a sending constructor and no
 * constructor that parses from a reader.
 */
namespace SftpReadLinkMessages
{
	using System;
	using System.Text;
	using SshWire;

	internal class ReadLinkMessage : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
	{
		private String path;
		private System.Text.Encoding encoding;

		public ReadLinkMessage(int requestId, String path, System.Text.Encoding encoding):
			base(SSH_FXP_READLINK)
		{
			addRequestId(requestId);
			this.path=path;
			this.encoding=encoding;
		}

		internal override string Name
		{
			get {return "SSH_FXP_READLINK";}
		}

		internal override byte[] BuildPayload() 
		{
			PacketWriter tw=new PacketWriter();
			byte[] barr=encoding.GetBytes(path);
			// 9 is the type byte, the request id and the path's 4-byte length prefix, so the
			// length follows the encoded byte count rather than the character count.
			tw.WriteUInt32(9+barr.Length); 
			tw.WriteByte(Type); 
			tw.WriteUInt32(getRequestId()); 	    
			tw.WriteString(barr);
			return tw.ToByteArray();
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("path=").Append(path);
			return sb.ToString();
		}

	}
}
