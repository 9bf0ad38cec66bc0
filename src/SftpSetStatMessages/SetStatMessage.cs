/*
 * Carries a request to set attributes on a path. It holds the path, an attribute block and the
 * encoding for the path. The sending constructor and the reader constructor fill the same fields.
 * BuildPayload writes the path string followed directly by the raw attribute bytes, with no flags
 * word in between.
 */
namespace SftpSetStatMessages
{
	using System;
	using System.Text;
	using SftpPlumbing;
	using SshWire;

	internal class SetStatMessage : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
	{
		private String path;
		private FileAttributes2 attributes;
		private System.Text.Encoding encoding;

		internal override string Name
		{
			get {return "SSH_FXP_SETSTAT";}
		}

		internal String Path
		{
			get {return path;}
		}

		internal FileAttributes2 GetAttributes() 
		{
			return attributes;
		}

		public SetStatMessage(int requestId, String path, FileAttributes2 attributes, System.Text.Encoding encoding):
			base(SSH_FXP_SETSTAT)
		{
			addRequestId(requestId);
			this.path=path;
			this.attributes=attributes;
			this.encoding=encoding;
		}

		internal SetStatMessage(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHDataReader dr, int length, System.Text.Encoding encoding):
			base(SSH_FXP_SETSTAT, length)
		{
			addRequestId(dr.ReadInt32());
			this.encoding=encoding;
			path = encoding.GetString(dr.ReadString());
			// The attribute block follows the path directly and is read from the same reader.
			attributes=new FileAttributes2(dr);
		}

		internal override byte[] BuildPayload() 
		{
			PacketWriter tw=new PacketWriter();
			byte[] tmp=encoding.GetBytes(path);
			// There is no fallback for a null block here, so attributes must be set before
			// BuildPayload is called.
			byte[] attribs = attributes.ToByteArray();
			// 9 covers the type, the id and the path prefix, and then the path and attribute bytes
			// are added, so a 4-byte path and a 4-byte attribute block give 17.
			tw.WriteUInt32(9+tmp.Length+attribs.Length); 
			tw.WriteByte(Type); 
			tw.WriteUInt32(getRequestId()); 	    
			tw.WriteString(tmp);
			tw.WriteBytes(attribs);
			return tw.ToByteArray();
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("path=").Append(path);
			// ToString is called on attributes directly, so attributes must also be non-null here.
			sb.Append(Environment.NewLine).Append("attributes=").Append(attributes.ToString());
			return sb.ToString();
		}

	}
}
