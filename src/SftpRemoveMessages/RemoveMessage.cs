/*
 * Carries a request to remove one file by name. It is either built from a request id, a filename
 * and an encoding, or parsed from a reader. BuildPayload writes the encoded filename as one
 * length-prefixed string after the type byte and the request id. The same encoding governs both
 * directions.
 */
namespace SftpRemoveMessages
{
	using System;
	using System.Text;
	using SshWire;

	internal class RemoveMessage : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
	{
		private String filename;
		private System.Text.Encoding encoding;

		internal override string Name
		{
			get {return "SSH_FXP_REMOVE";}
		}

		/**
	 * Sets the filename to be removed
	 * @param filename<CODE>String</CODE> the filename
	 */
		public RemoveMessage(int requestId, String filename, System.Text.Encoding encoding):
			base(SSH_FXP_REMOVE)
		{
			addRequestId(requestId);
			this.filename=filename;
			this.encoding=encoding;
		}

		/// <summary>
		/// Reads the request id first and then the filename, the same order in which BuildPayload
		/// writes them.
		/// </summary>
		internal RemoveMessage(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHDataReader dr, int length, System.Text.Encoding encoding):
			base(SSH_FXP_REMOVE,length)
		{
			addRequestId(dr.ReadInt32());
			this.encoding=encoding;
			filename = encoding.GetString(dr.ReadString());
		}


		/**
	 * Gets the filename
	 * @return the filename
	 */
		internal String Filename
		{
			get {return filename;}
		}

		internal override byte[] BuildPayload() 
		{
			PacketWriter tw=new PacketWriter();
			byte[] barr=encoding.GetBytes(filename);
			// 9 counts the type byte, the request id and the filename's length prefix, so a 6-byte
			// encoded name gives 15.
			tw.WriteUInt32(9+barr.Length); 
			tw.WriteByte(Type);
			tw.WriteUInt32(getRequestId()); 	    
			tw.WriteString(barr);
			return tw.ToByteArray();
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("filename=").Append(filename);
			return sb.ToString();
		}

	}
}
