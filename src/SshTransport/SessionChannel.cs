using System;
using System.IO;
using System.Threading;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using EnterpriseDT.Util.Debug;
using SshWire;
using Ssh.Channels;

namespace EnterpriseDT.Net.Ssh.Routrek.SSHCV2
{
	/// <summary>
	/// A session channel (RFC 4254 section 6): opens, asks for its subsystem or command, keeps
	/// both windows and passes what arrives to its listener.
	/// </summary>
	internal class SessionChannel : SshChannels.ChannelContext
	{
		private static Logger log = Logger.GetLogger("SSHSessionChannel");
		private ChannelOpenArgs connection;
		private ChannelListener listener;
		private string request, argument;
		private volatile bool closed;
		private uint remoteMaxPacket;
		private uint localWindowLeft;
		private bool confirmed;

		internal SessionChannel(ChannelOpenArgs connection, int localNumber, ChannelListener listener, string request, string argument)
			: base(localNumber, connection.Config)
		{
			this.connection = connection;
			this.listener = listener;
			this.request = request;
			this.argument = argument;
			LocalWindowSize = (uint)connection.Config.GetWindowSize();
			MaxPacketSize = (uint)connection.Config.GetMaxPacketSize();
			DataWindow.Timeout = connection.Config.Timeout;
		}

		internal override bool IsClosed { get { return closed; } }

		internal void Open()
		{
			localWindowLeft = LocalWindowSize;
			PacketWriter w = new PacketWriter();
			w.WritePacketType(PacketType.SSH_MSG_CHANNEL_OPEN);
			w.WriteString("session");
			w.WriteInt32(LocalNumber);
			w.WriteUInt32(LocalWindowSize);
			w.WriteUInt32(MaxPacketSize);
			SendPacket(w.ToByteArray());
		}

		internal override void SendPacket(byte[] packet)
		{
			connection.SendPayload(packet);
		}

		/// <summary>Sends data, split to the peer's packet size, waiting for window space.</summary>
		internal void Write(byte[] data, int offset, int length)
		{
			while (length > 0)
			{
				if (closed)
					throw new IOException("Channel " + LocalNumber + " is closed");
				// Before the open is confirmed the peer's packet size is unknown; the window (still
				// 0) holds the data back until then.
				uint max = remoteMaxPacket == 0 ? 32768u : Math.Min(remoteMaxPacket, 32768u);
				int n = (int)Math.Min((uint)length, max);
				DataWindow.ConsumeWindowSpace(n);
				SendData(data, offset, n);
				offset += n;
				length -= n;
			}
		}

		internal void Handle(PacketType type, SSHDataReader r, byte[] packet)
		{
			switch (type)
			{
				case PacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION:
					confirmed = true;
					RemoteNumber = r.ReadInt32();
					RemoteWindow = r.ReadUInt32();
					remoteMaxPacket = r.ReadUInt32();
					DataWindow.SetRemoteWindowSize(RemoteWindow);
					if (Options.SendInitialWindowAdjust)
					{
						SendWindowAdjust((int)LocalWindowSize);
						localWindowLeft += LocalWindowSize;
					}
					PacketWriter w = new PacketWriter();
					w.WritePacketType(PacketType.SSH_MSG_CHANNEL_REQUEST);
					w.WriteInt32(RemoteNumber);
					w.WriteString(request);
					w.WriteBool(true);
					w.WriteString(argument);
					SendPacket(w.ToByteArray());
					break;
				case PacketType.SSH_MSG_CHANNEL_OPEN_FAILURE:
					int reason = r.ReadInt32();
					string text = r.ReadUTF8String();
					Release();
					listener.OnChannelError(new SSHException("Channel open failed: " + text + " (" + reason + ")"), text);
					listener.OnChannelClosed();
					break;
				case PacketType.SSH_MSG_CHANNEL_SUCCESS:
					listener.MarkStarted();
					break;
				case PacketType.SSH_MSG_CHANNEL_FAILURE:
					listener.OnChannelError(new SSHException("Server refused " + request + " " + argument), "Server refused " + request);
					SendCloseOnce();
					break;
				case PacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST:
					DataWindow.IncreaseWindowSpace(r.ReadInt32());
					break;
				case PacketType.SSH_MSG_CHANNEL_DATA:
					int len = r.ReadInt32();
					HandleData(packet, r.Offset, len);
					break;
				case PacketType.SSH_MSG_CHANNEL_EXTENDED_DATA:
					int code = r.ReadInt32();
					byte[] ext = r.ReadString();
					Consume(ext.Length);
					listener.OnExtendedData(code, ext);
					break;
				case PacketType.SSH_MSG_CHANNEL_EOF:
					EofReceived = true;
					listener.OnChannelEof();
					break;
				case PacketType.SSH_MSG_CHANNEL_CLOSE:
					CloseReceived = true;
					SendCloseOnce();
					Release();
					listener.OnChannelClosed();
					break;
				case PacketType.SSH_MSG_CHANNEL_REQUEST:
					string name = r.ReadUTF8String();
					bool wantReply = r.ReadBool();
					if (name == "exit-status")
						ExitCode = r.ReadInt32();
					else if (name == "exit-signal")
						ExitCode = -1;
					else
						listener.OnUnknownMessage(packet[0], packet, 0, packet.Length);
					if (wantReply)
					{
						PacketWriter f = new PacketWriter();
						f.WritePacketType(PacketType.SSH_MSG_CHANNEL_FAILURE);
						f.WriteInt32(RemoteNumber);
						SendPacket(f.ToByteArray());
					}
					break;
			}
		}

		/// <summary>Sends SSH_MSG_CHANNEL_CLOSE unless it was sent already.</summary>
		internal void SendCloseOnce()
		{
			lock (this)
			{
				if (CloseSent || closed)
					return;
				CloseSent = true;
			}
			SendClose();
		}

		internal override void HandleData(byte[] data)
		{
			HandleData(data, 0, data.Length);
		}

		internal override void HandleData(byte[] data, int offset, int length)
		{
			Consume(length);
			listener.OnData(data, offset, length);
		}

		/// <summary>Counts received bytes against our window and reopens it at half.</summary>
		private void Consume(int length)
		{
			localWindowLeft -= Math.Min((uint)length, localWindowLeft);
			if (localWindowLeft < LocalWindowSize / 2 && !closed)
			{
				uint add = LocalWindowSize - localWindowLeft;
				localWindowLeft += add;
				SendWindowAdjust((int)add);
			}
		}

		internal override void Close()
		{
			if (!confirmed)
			{
				// Never confirmed: nothing to close on the server side.
				Release();
				return;
			}
			base.Close();
		}

		/// <summary>Drops the channel locally.</summary>
		internal override void Disconnect(string msg)
		{
			Release();
		}

		private void Release()
		{
			closed = true;
			DataWindow.Stop(null);
			connection.RemoveChannel(LocalNumber);
		}

		/// <summary>The connection failed or closed: tells the listener once.</summary>
		internal void Fail(Exception error)
		{
			if (closed)
				return;
			closed = true;
			DataWindow.Stop(error);
			if (error != null)
				listener.OnChannelError(error, error.Message);
			listener.OnChannelClosed();
		}
	}

	/// <summary>Base of the SFTP and SCP channels: sends data over the session channel.</summary>
	internal class SshChannel
	{
		protected ChannelOpenArgs connection;
		internal SshChannels.ChannelContext channel;
		internal int localChannelNo;
		private ChannelType type;

		internal SshChannel(ChannelOpenArgs connection, ChannelType type, int localChannelNo)
		{
			this.connection = connection;
			this.type = type;
			this.localChannelNo = localChannelNo;
		}

		internal void Attach(SessionChannel ctx)
		{
			channel = ctx;
			localChannelNo = ctx.GetLocalNumber();
		}

		internal bool IsClosed { get { return channel == null || channel.IsClosed; } }

		internal SshChannels.ChannelContext GetChannel() { return channel; }

		internal void SendData(byte[] data) { SendData(data, 0, data.Length); }

		internal void SendData(byte[] data, int offset, int length)
		{
			((SessionChannel)channel).Write(data, offset, length);
		}

		internal void SendEof() { channel.SendEof(); }

		internal void SendClose() { ((SessionChannel)channel).SendCloseOnce(); }

		/// <summary>Closes the channel and waits for the server's close.</summary>
		internal virtual void Close() { channel.Close(); }

		/// <summary>An error (or null at the end) from the receiver: wakes blocked senders.</summary>
		internal void StopSending(Exception error)
		{
			channel.StopWindow(error);
		}
	}

	/// <summary>
	/// Bytes passed from the reader thread (WriteArray) to a reading thread (Read) through a
	/// FastTransferBuffer; Read returns -1 once closed and drained.
	/// </summary>
	internal class ChannelBuffer
	{
		internal enum Direction { Read, Write }

		private EnterpriseDT.Util.FastTransferBuffer buffer;

		internal ChannelBuffer(Direction direction, int timeout)
		{
			buffer = new EnterpriseDT.Util.FastTransferBuffer(timeout);
		}

		internal Exception Exception { set { buffer.Exception = value; } }

		internal void WriteArray(byte[] data, int offset, int length) { buffer.Write(data, offset, length); }

		internal int Read(byte[] data, int offset, int length)
		{
			int n = buffer.Read(data, offset, length);
			if (n == 0 && buffer.Exception != null)
				throw new IOException(buffer.Exception.Message, buffer.Exception);
			return n == 0 ? -1 : n;
		}

		internal int ReadByte()
		{
			byte[] one = new byte[1];
			return Read(one, 0, 1) < 0 ? -1 : one[0];
		}

		// With an error set, reads already end; FastTransferBuffer.Close would throw it.
		internal void Close()
		{
			if (buffer.Exception == null)
				buffer.Close();
		}
	}
}
