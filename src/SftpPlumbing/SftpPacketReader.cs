using System;
using System.IO;
using System.Text;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;

namespace Sftp.Receivers
{
	/// <summary>Turns SFTP packets into messages and passes them on.</summary>
	internal interface IChannelReceiver
	{
		SFTPMessage GetMessage(byte[] buffer);
		SFTPMessage GetMessage(byte[] buffer, int off, int len);
		void SendMessage(SFTPMessage message);
	}

	/// <summary>
	/// Collects channel data into whole SFTP packets (uint32 length, then the body) and hands each
	/// to the receiver.
	/// </summary>
	internal class SftpPacketReader
	{
		private IChannelReceiver receiver;
		private MemoryStream pending = new MemoryStream();

		internal SftpPacketReader(IChannelReceiver receiver)
		{
			this.receiver = receiver;
		}

		internal void Write(byte[] data, int offset, int length)
		{
			pending.Write(data, offset, length);
			byte[] buf = pending.GetBuffer();
			int count = (int)pending.Length, pos = 0;
			while (count - pos >= 4)
			{
				int len = SshWire.BigEndianWriter.GetInt(buf, pos);
				if (len < 1 || len > 1 << 26)
					throw new IOException("Invalid SFTP packet length " + len);
				if (count - pos - 4 < len)
					break;
				SFTPMessage msg = receiver.GetMessage(buf, pos + 4, len);
				pos += 4 + len;
				receiver.SendMessage(msg);
			}
			if (pos > 0)
			{
				byte[] rest = new byte[count - pos];
				Buffer.BlockCopy(buf, pos, rest, 0, rest.Length);
				pending.SetLength(0);
				pending.Write(rest, 0, rest.Length);
			}
		}
	}

	/// <summary>Decodes an SFTP packet body (type byte first) into its message class.</summary>
	internal static class SftpMessageCodec
	{
		internal static SFTPMessage Load(byte[] buffer, Encoding encoding)
		{
			return Load(buffer, 0, buffer.Length, encoding);
		}

		internal static SFTPMessage Load(byte[] buffer, int off, int len, Encoding encoding)
		{
			byte type = buffer[off];
			SSHDataReader r = new SSHDataReader(buffer, off + 1, len - 1);
			int bodyLength = len - 1;
			switch (type)
			{
				case SFTPMessage.SSH_FXP_VERSION:
					return new VersionMessages.VersionMessage(r, bodyLength);
				case SFTPMessage.SSH_FXP_STATUS:
					return new SshFxpStatus(r, bodyLength, encoding);
				case SFTPMessage.SSH_FXP_HANDLE:
					return new HandleMessages.HandleReply(r, bodyLength);
				case SFTPMessage.SSH_FXP_DATA:
					return new Sftp.Data.DataResponse(r, bodyLength);
				case SFTPMessage.SSH_FXP_NAME:
					return new SftpNameMessages.NameMessage(r, bodyLength, encoding);
				case SFTPMessage.SSH_FXP_ATTRS:
					return new Sftp.Attributes.AttributesResponse(r, bodyLength);
				case SFTPMessage.SSH_FXP_EXTENDED_REPLY:
					return new ExtendedMessages.ExtendedReply(r, bodyLength);
				default:
					return new UnknownMessages.UnknownMessage(type, r, bodyLength);
			}
		}
	}
}
