/*
 * Builds and parses the SFTP symlink request, which holds a request id, a link path and a target
 * path, all encoded with the supplied encoding. The public constructor takes the target before the
 * link. The wire format written by BuildPayload and read by the parser puts the link path first.
 */
using System;
using System.Text;

using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;

namespace SymlinkRequests
{
	/// <summary>
	/// Client request message for creating a symlink
	/// </summary>
	internal class SymlinkRequest : SFTPMessage
	{
		private string linkpath;
		private string targetpath;
		private Encoding _encoding;
		
		internal override string Name 
		{
			get
			{
				return "SSH_FXP_SYMLINK";
			}
		}

		internal string GetLinkPath()
		{
			return linkpath;
		}

		internal string GetTargetPath()
		{
			return targetpath;
		}

		/// <summary>
		/// Arguments come as target then link; passing them in the other order reverses the link on
		/// the wire.
		/// </summary>
		public SymlinkRequest(int id, string target, string link, Encoding pathEncoding) : base(SSH_FXP_SYMLINK)
		{
			RequestId = id;
			linkpath = link;			
			targetpath = target;
			_encoding = pathEncoding;
		}
		#region Constructors

		internal SymlinkRequest(SSHDataReader reader, int length, Encoding pathEncoding) : base(SSH_FXP_SYMLINK, length)
		{
			RequestId = (int)reader.ReadInt32();
			_encoding = pathEncoding;
			// The link path is read first, the same order in which BuildPayload writes it.
			linkpath = pathEncoding.GetString( reader.ReadString() );
			targetpath = pathEncoding.GetString( reader.ReadString() );
		}
		#endregion

		internal override byte[] BuildPayload()
		{			
			SshWire.PacketWriter io = new SshWire.PacketWriter();
			byte[] linkBytes = _encoding.GetBytes(linkpath);
			byte[] targetBytes = _encoding.GetBytes(targetpath);
			// 9 covers the type byte, request id and the link's length prefix, and NumBytes4Int
			// adds the target's prefix. For link "a" and target "bc" in ASCII the result is
			// 9+1+4+2 = 16.
			io.WriteUInt32( 9 + linkBytes.Length + NumBytes4Int + targetBytes.Length );
			io.WriteByte( Code );
			io.WriteUInt32( RequestId );
			io.WriteString( linkBytes );
			io.WriteString( targetBytes );

			return io.ToByteArray();
		}

		/// <summary>
		/// Both paths are shown under their own labels.
		/// </summary>
		public override string ToString()
		{
			StringBuilder s = new StringBuilder(base.ToString());
			s.Append(Environment.NewLine).Append("linkpath=").Append(linkpath);
			s.Append(Environment.NewLine).Append("targetpath=").Append(targetpath);
			
			return s.ToString();
		}
	}
}
