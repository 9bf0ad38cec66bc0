/*
 * Carries a file-open request made of a path, an integer of open flags and an attribute block. The
 * sending constructor stores these fields. BuildPayload writes the type, the request id, the path
 * string, the flags and the attributes in that order, and the reader constructor reads the same
 * fields in the same order. The flags pass through unchanged in both directions.
 */
namespace SftpOpenMessages
{
	using System;
	using System.Text;
	using SftpPlumbing;
	using SshWire;

	internal class OpenMessage : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
	{
		private String pathName;
		private int pFlags;
		private FileAttributes2 attributes;
		private System.Text.Encoding encoding;

		public OpenMessage(int requestId, String path, int flags, FileAttributes2 attributes, System.Text.Encoding encoding):
			base(SSH_FXP_OPEN)
		{
			addRequestId(requestId);
			pathName=path;
			pFlags=flags;
			this.attributes=attributes;
			this.encoding=encoding;
		}	

		public OpenMessage(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHDataReader dr, 
				int length, System.Text.Encoding encoding):
			base(SSH_FXP_OPEN,length)
		{
			addRequestId(dr.ReadInt32());
			this.encoding=encoding;
			pathName = encoding.GetString(dr.ReadString());
			pFlags = dr.ReadInt32();
			// The attribute block is read last, after the flags word, to mirror the write order in
			// BuildPayload.
			attributes=new FileAttributes2(dr);
		}

		internal override byte[] BuildPayload() 
		{
			PacketWriter tw=new PacketWriter();
			byte[] filename = encoding.GetBytes(pathName);
			byte[] atts = new byte[4];
			// With no attributes, a block holding only a zero flags word (4 bytes) is sent.
			if (attributes != null)
				atts = attributes.ToByteArray();

			// The length adds 9 for the type, the id and the path prefix, 4 for the flags, and
			// then the attribute bytes, so a 10-byte path with no attributes gives 9+10+4+4 = 27.
			tw.WriteUInt32(9+filename.Length+4+atts.Length); 
			tw.WriteByte(Type); 
			tw.WriteUInt32(getRequestId()); 	    
			tw.WriteString(filename);
			tw.WriteUInt32(pFlags);
			tw.WriteBytes(atts);
			return tw.ToByteArray();
		}

		internal override string Name
		{
			get {return "SSH_FXP_OPEN";	}
		}

		internal String Path 
		{
			get {return pathName;}
		}

		internal int GetFlags()
		{
			return pFlags;
		}

		internal FileAttributes2 GetAttributes()
		{
			return attributes;
		}
		
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("absolutePath=").Append(pathName);
			sb.Append(Environment.NewLine).Append("flags=").Append(pFlags);
			// attributes can be null on outgoing messages, and StringBuilder appends nothing for a
			// null object.
			sb.Append(Environment.NewLine).Append("attributes=").Append(attributes);
			return sb.ToString();
		}
	}
}
