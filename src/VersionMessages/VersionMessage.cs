/*
 * Builds and parses the SFTP version message, which carries the protocol version and name/data
 * extension pairs. The reader constructor reads the version and then pairs of ASCII strings until
 * no bytes remain. BuildPayload sends only the version and never any extensions.
 */
using System;
using System.Text;
using System.Collections.Specialized;

using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using EnterpriseDT.Util.Debug;

namespace VersionMessages
{

	/// <summary>
	/// Implementation of SSH_FXP_VERSION carrying the SFTP version
	/// </summary>
	internal class VersionMessage : SFTPMessage
	{
		private int version;
		/// <summary>
		/// StringDictionary stores keys in lowercase, and Add throws when a name is already
		/// present.
		/// </summary>
		private StringDictionary extensions;

		internal override string Name 
		{
			get
			{
				return "SSH_FXP_VERSION";
			}
		}

		internal int Version
		{
			get
			{
				return version;
			}
		}
		
		internal StringDictionary Extensions
		{
			get
			{
				return extensions;
			}
		}
	
		public VersionMessage(int v) : base(SSH_FXP_VERSION)
		{
			extensions = new StringDictionary();
			version = v;
		}
		#region Constructors

		internal VersionMessage(SSHDataReader reader, int length) : base(SSH_FXP_VERSION, length)
		{
			extensions = new StringDictionary();
			version = (int)reader.ReadInt32();
			// Each extension is a name string followed by a data string, read as one pair per
			// pass.
			while(0 < reader.Available)
			{
				string name = (string)Encoding.ASCII.GetString( reader.ReadString() );
				string data = (string)Encoding.ASCII.GetString( reader.ReadString() );
				extensions.Add( name, data );
				log.Debug("Read version extension [" + name + "," + data + "]");
			}
		}
		#endregion

		internal override byte[] BuildPayload()
		{	
			SshWire.PacketWriter io = new SshWire.PacketWriter();
			// 5 is the type byte plus the 4-byte version; the length does not count its own
			// prefix.
			io.WriteUInt32(5); // no version extensions present
			io.WriteByte(SSH_FXP_VERSION);
			io.WriteUInt32(version);

			return io.ToByteArray();
		}
		
		public override string ToString()
		{
			StringBuilder s = new StringBuilder(base.ToString());
			s.Append(Environment.NewLine).Append("version=").Append(version);
			// Only the number of extensions is shown, not their contents.
			s.Append(Environment.NewLine).Append("extension count=").Append(extensions.Count);
			
			return s.ToString();
		}
	}
}
