/*
 * Carries the single path of an SSH_FXP_REALPATH request together with the encoding used for it.
 * It is either built for sending or parsed from a reader. BuildPayload writes the encoded path as
 * one length-prefixed string.
 */
namespace SftpRealPathMessages
{
	using System;
	using System.Text;
	using SshWire;

	internal class RealPathMessage : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
	{
		private String originalPath;
		private System.Text.Encoding encoding;

		public RealPathMessage(int requestId, String originalPath, System.Text.Encoding encoding):
			base(SSH_FXP_REALPATH)
		{
			addRequestId(requestId);
			this.originalPath=originalPath;
			this.encoding=encoding;
		}

		internal RealPathMessage(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHDataReader dr, 
			int length, System.Text.Encoding encoding):
			base(SSH_FXP_REALPATH, length)
		{
			addRequestId(dr.ReadInt32());
			this.encoding=encoding;
			// A mismatch with the sender's encoding changes the decoded path text but not how the
			// message is framed.
			originalPath = encoding.GetString(dr.ReadString());
		}

		internal String Path 
		{
			get {return originalPath;}
		}

		internal override string Name
		{
			get {return "SSH_FXP_REALPATH";}
		}

		internal override byte[] BuildPayload() 
		{
			PacketWriter tw=new PacketWriter();
			byte[] tmp=encoding.GetBytes(originalPath);
			// The length counts encoded bytes: 9 for the type, the id and the string prefix, plus
			// the path's byte length, which can exceed its character count under a multibyte
			// encoding.
			tw.WriteUInt32(9+tmp.Length); 
			tw.WriteByte(Type); 
			tw.WriteUInt32(getRequestId()); 	    
			tw.WriteString(tmp);
			return tw.ToByteArray();
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("originalPath=").Append(originalPath);
			return sb.ToString();
		}
	}
}
