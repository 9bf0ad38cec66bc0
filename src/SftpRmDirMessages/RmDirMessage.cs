/*
 * Carries a request to remove a directory by path. It is either built for sending or parsed from a
 * reader. BuildPayload writes the path encoded with the stored encoding as one length-prefixed
 * string after the type byte and the request id.
 */
namespace SftpRmDirMessages
{
	using System;
	using System.Text;
	using SshWire;

	internal class RmDirMessage : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
	{
		private String path;
		private System.Text.Encoding encoding;

		internal override string Name
		{
			get {return "SSH_FXP_RMDIR";}
		}

		internal String Path 
		{
			get {return path;}
		}

		public RmDirMessage(int requestId, String path, System.Text.Encoding encoding):
			base(SSH_FXP_RMDIR)
		{
			addRequestId(requestId);
			this.path=path;
			this.encoding=encoding;
		}

		internal RmDirMessage(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHDataReader dr, int length, System.Text.Encoding encoding):
			base(SSH_FXP_RMDIR,length)
		{
			addRequestId(dr.ReadInt32());
			this.encoding=encoding;
			// The path is the only field after the request id, so nothing further is read from the
			// reader.
			path = encoding.GetString(dr.ReadString());
		}

		internal override byte[] BuildPayload() 
		{
			PacketWriter tw=new PacketWriter();
			byte[] barr=encoding.GetBytes(path);
			// 9 is the type byte, the request id and the path's length prefix, so an 8-byte
			// encoded path gives 17.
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
