/*
 * Builds and parses the SFTP stat request, which holds a request id and a single path. The first
 * constructor prepares an outgoing request for BuildPayload to serialise. The reader constructor
 * decodes a received one, and the path goes through the supplied encoding in both directions.
 */
using System;
using System.Text;

using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;

namespace StatRequests
{
	/// <summary>
	/// Class representing a SSH_FXP_STAT SFTP message
	/// </summary>
	internal class StatRequest : SFTPMessage
	{
		private string path;
		private Encoding _encoding;
		
		internal override string Name 
		{
			get
			{
				return "SSH_FXP_STAT";
			}
		}

		internal string Path
		{
			get
			{
				return path;
			}
		}

		internal StatRequest(int id, string p, Encoding pathEncoding) : base(SSH_FXP_STAT)
		{
			RequestId = id;
			path = p;
			_encoding = pathEncoding;
		}
		#region Constructors

		internal StatRequest(SSHDataReader reader, int length, Encoding pathEncoding) : base(SSH_FXP_STAT, length)
		{
			RequestId = (int)reader.ReadInt32();
			_encoding = pathEncoding;
			path = pathEncoding.GetString( reader.ReadString() );			
		}

		#endregion


		internal override byte[] BuildPayload() 
		{
			using(SshWire.PacketWriter io = new SshWire.PacketWriter())
			{
				byte[] pathBytes = _encoding.GetBytes(path);
				// 9 covers the type byte, request id and path length prefix (1+4+4), and the
				// length excludes its own four bytes. A 5-byte path gives 14.
				io.WriteUInt32( 9 + pathBytes.Length );
				io.WriteByte( Code );
				io.WriteUInt32( RequestId );
				io.WriteString( pathBytes );
				return io.ToByteArray();
			}
		}

		/// <summary>
		/// Appends the path to the base description.
		/// </summary>
		public override string ToString()
		{
			StringBuilder s = new StringBuilder(base.ToString());
			s.Append(Environment.NewLine).Append("path=").Append(path);
			
			return s.ToString();
		}
	}
}
