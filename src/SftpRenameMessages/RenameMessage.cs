/*
 * Carries a rename request holding an old path and a new path. The sending constructor stores both
 * paths. BuildPayload writes them as two length-prefixed strings, old path first. The reader
 * constructor reads them back in that same order with the given encoding.
 */
namespace SftpRenameMessages
{
	using System;
	using System.Text;
	using SshWire;

	internal class RenameMessage : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
	{
		private String oldpath;
		private String newpath;
		private System.Text.Encoding encoding;

		internal override string Name
		{
			get {return "SSH_FXP_RENAME";}
		}

		internal String GetOldPath()
		{
			return oldpath;
		}

		internal String GetNewPath()
		{
			return newpath;
		}

		public RenameMessage(int requestId, String oldpath, String newpath, System.Text.Encoding encoding):
			base(SSH_FXP_RENAME)
		{
			addRequestId(requestId);
			this.oldpath=oldpath;
			this.newpath=newpath;
			this.encoding=encoding;
		}
	
		internal RenameMessage(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHDataReader dr, int length, System.Text.Encoding encoding):
			base(SSH_FXP_RENAME, length)
		{
			addRequestId(dr.ReadInt32());
			this.encoding=encoding;
			// The old path is read before the new one, and swapping the two reads would reverse
			// the direction of the rename.
			oldpath = encoding.GetString(dr.ReadString());
			newpath = encoding.GetString(dr.ReadString());
		}
		
		internal override byte[] BuildPayload() 
		{
			PacketWriter tw=new PacketWriter();
			byte[] tmp=encoding.GetBytes(oldpath);
			byte[] tmp2=encoding.GetBytes(newpath);
			// Each string carries its own 4-byte prefix: 9 covers the type, the id and the first
			// prefix, and the extra 4 covers the second, so paths of 5 and 7 bytes give 9+5+4+7 =
			// 25.
			tw.WriteUInt32(9+tmp.Length+4+tmp2.Length); 
			tw.WriteByte(Type); 
			tw.WriteUInt32(getRequestId()); 	    
			tw.WriteString(tmp);
			tw.WriteString(tmp2);
			return tw.ToByteArray();
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("oldpath=").Append(oldpath);
			sb.Append(Environment.NewLine).Append("newpath=").Append(newpath);
			return sb.ToString();
		}
	}
}
