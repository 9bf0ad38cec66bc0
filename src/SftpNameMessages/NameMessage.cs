/*
 * Carries the reply that lists file entries: a request id, an entry count, and for each entry a
 * path, a listing line and an attribute block. Outgoing messages are built either from entries the
 * caller supplies or from a single name. BuildPayload frames the body that getBytes produces with
 * a length, the type byte and the request id. Incoming messages are parsed from a reader, and the
 * count is checked against the unread bytes before the entry array is allocated.
 */
namespace SftpNameMessages
{
	using System;
	using System.Text;
	using Ftp.Files;
	using SftpSubsystem;
	using SshWire;
	using SftpPlumbing;

	internal class NameMessage : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
	{
		private SftpSubsystem2 subsystem;
		private SftpFileEntry[] files;
		/// <summary>
		/// Used to encode the path and listing line when building and to decode them when parsing,
		/// so both ends must use the same encoding.
		/// </summary>
		private System.Text.Encoding encoding;

		public NameMessage(int requestId, 
			SftpFileEntry[] files,
			System.Text.Encoding encoding):
			base(SSH_FXP_NAME)
		{
			addRequestId(requestId);
			this.files=files;
			this.encoding=encoding;
		}

		public NameMessage(int requestId, 
			String name,
			System.Text.Encoding encoding):
			base(SSH_FXP_NAME)
		{
			addRequestId(requestId);
			this.files=new SftpFileEntry[1];
			// Single-entry form: one entry with an empty attribute set and no subsystem, so
			// the reply still has the count-plus-entries layout.
			files[0] = new SftpFileEntry(name, new FileAttributes2(), null);
			this.encoding=encoding;
		}

		internal override byte[] BuildPayload() 
		{
			byte[] tmp=getBytes();
			PacketWriter tw=new PacketWriter();
			// The length counts the type byte and the 4-byte request id (5) plus the body, so a
			// 30-byte body gives 35.
			tw.WriteUInt32(5+tmp.Length); 
			tw.WriteByte(SSH_FXP_NAME);
			tw.WriteUInt32(getRequestId()); 	    
			tw.WriteBytes(tmp);
			return tw.ToByteArray();
		}

		private byte[] getBytes()
		{
			PacketWriter tw=new PacketWriter();
			// The entry count comes first, then each entry's path string, listing-line string and
			// raw attribute bytes, in the order the reader constructor reads them back.
			tw.WriteUInt32(files.Length);
			for(int i=0;i<files.Length;i++)
			{
				byte[] barr=encoding.GetBytes(files[i].GetFullPath());
				tw.WriteString(barr);
				barr=encoding.GetBytes(files[i].GetListingLine());
				tw.WriteString(barr);
				tw.WriteBytes(files[i].GetAttributes().ToByteArray());
			}
			return tw.ToByteArray();
		}

		internal override string Name
		{
			get {return "SSH_FXP_NAME";}
		}

		public SftpFileEntry[] GetEntries() 
		{
			return files;
		}

		internal SftpSubsystem2 GetSubsystem()
		{
			return subsystem;
		}

		internal void SetSubsystem(SftpSubsystem2 subsystem)
		{
			this.subsystem = subsystem;
		}

		internal NameMessage(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHDataReader dr, int length, System.Text.Encoding encoding):
			base(SSH_FXP_NAME,length)
		{
			this.encoding=encoding;
			addRequestId(dr.ReadInt32());
			int numFiles = dr.ReadInt32();
			// A count larger than the unread bytes cannot be genuine, because every entry takes at
			// least one byte, so it is rejected before it can size the array.
			if (numFiles < 0 || numFiles > dr.Available)
				throw new System.IO.InvalidDataException("Invalid file count in SSH_FXP_NAME: " + numFiles);
			files = new SftpFileEntry[numFiles];
			log.Debug("SSH_FXP_NAME: requestID={0}, {1} files", new object[] { getRequestId(), numFiles });
			// The loop also stops when the reader runs out, so any entries after that point stay
			// null.
			for(int i = 0; i<numFiles && dr.Available>0; i++)
			{
				string s = encoding.GetString(dr.ReadString());
				log.Log(EnterpriseDT.Util.Debug.Level.ALL, "count={0},short={1}", new object[] { i, s });
				string l = encoding.GetString(dr.ReadString());
				log.Log(EnterpriseDT.Util.Debug.Level.ALL, "count={0},long={1}", new object[] { i, l });
				// FileAttributes2 reads its block from the same reader, so the next iteration
				// starts at the next entry's path.
				files[i] = new SftpFileEntry(s, l, new FileAttributes2(dr), subsystem);
			}
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			for(int i = 0; i<files.Length; i++)
			{
				sb.Append(Environment.NewLine).Append(files[i].ToString());
			}
			return sb.ToString();
		}
	}
}
