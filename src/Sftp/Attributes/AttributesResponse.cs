/*
 * Carries the file attributes of an SSH_FXP_ATTRS reply. It is either parsed from an incoming
 * reader or built from an id and attributes for sending, and Encode turns it back into a
 * length-prefixed packet.
 */
using System;
using System.Text;

namespace Sftp.Attributes
{
	/// <summary>
    /// File attributes returned by the server.
	/// </summary>
	internal class AttributesResponse : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage
	{
		private SftpPlumbing.FileAttributes2 attributes; // attributes
		internal override string Name
		{
			get
			{
				return "SSH_FXP_ATTRS";
			}
		}

		[System.Runtime.CompilerServices.SpecialName]
        internal SftpPlumbing.FileAttributes2 GetAttributes()
		{
			return attributes;
		}

		/// <summary>
		/// Reads in wire order, first the 4-byte request id and then the attribute block, so the
		/// reader must already be positioned at the id.
		/// </summary>
		public AttributesResponse(EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHDataReader reader, int length) : base(SSH_FXP_ATTRS, length)
		{
			addRequestId(reader.ReadInt32());
			attributes = new SftpPlumbing.FileAttributes2(reader);
		}


		public AttributesResponse(int id, SftpPlumbing.FileAttributes2 attrib) : base(SSH_FXP_ATTRS)
		{
			addRequestId(id);
			attributes = attrib;
		}


		internal override byte[] Encode()
		{
			byte[] attr = attributes.ToByteArray();
            
			SshWire.PacketWriter wtr = new SshWire.PacketWriter();

			// The length counts the type byte, the 4-byte id and the raw attribute bytes, but not
			// its own 4 bytes; 20 attribute bytes give 25.
			wtr.WriteUInt32(5 + attr.Length);	// length
			wtr.WriteByte(SSH_FXP_ATTRS);				// type
			wtr.WriteUInt32(getRequestId());				// msg id
			wtr.WriteBytes(attr);					// attributes

			return wtr.ToByteArray();
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("attributes=").Append(attributes.ToString());
			return sb.ToString();
		}
	}
}
