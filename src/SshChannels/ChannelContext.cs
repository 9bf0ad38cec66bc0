/*
 * Holds the state of one SSH channel and builds its outgoing channel messages (data, EOF, close,
 * window adjust, env, break, request failure) with PacketWriter, passing each finished byte array
 * to the subclass's SendPacket. Subclasses supply how packets are sent, how incoming data is
 * handled, how to disconnect, and when the channel counts as closed. Flow-control waits go to the
 * shared ChannelDataWindow. Close blocks while it polls IsClosed, so that value must change from
 * outside the waiting call, or the loop ends only through the timeout.
 */
using System;

namespace SshChannels
{
	internal abstract class ChannelContext
	{
		private EnterpriseDT.Util.Debug.Logger logger;
		/// <summary>
		/// LocalNumber appears only in log lines here, while RemoteNumber is written as the
		/// recipient in every channel-specific message below.
		/// </summary>
		protected int LocalNumber;
		protected int RemoteNumber;
		/// <summary>
		/// GetRemoteWindow returns this field, but GetRemoteWindowSize asks DataWindow, so the two
		/// can differ.
		/// </summary>
		protected uint RemoteWindow;
		protected SshChannels.ChannelDataWindow DataWindow;
		protected uint LocalWindowSize;
		protected uint MaxPacketSize;
		/// <summary>
		/// Stays 0 unless a subclass assigns it, so GetExitCode reports 0 before then.
		/// </summary>
		protected int ExitCode;
		protected bool EofReceived;
		protected SshTransport.SshAuthConfig Options;
		/// <summary>
		/// Set only by Close here, so a direct SendClose call leaves it false.
		/// </summary>
		protected bool CloseSent;
		protected bool CloseReceived;
		internal int GetLocalNumber()
		{
			return this.LocalNumber;
		}
		internal int GetRemoteNumber()
		{
			return this.RemoteNumber;
		}
		internal uint GetRemoteWindow()
		{
			return this.RemoteWindow;
		}
		internal uint GetRemoteWindowSize()
		{
			return this.DataWindow.GetRemoteWindowSize();
		}
		internal abstract bool IsClosed
		{
			get;
		}
		internal int GetExitCode()
		{
			return this.ExitCode;
		}
		/// <summary>
		/// Hands the wait to DataWindow, and StopWindow can pass an error to the same object.
		/// </summary>
		internal void WaitForWindowSpace(int length)
		{
			this.DataWindow.WaitForWindowSpace(length);
		}
		internal void StopWindow(Exception error = null)
		{
			this.DataWindow.Stop(error);
		}
		internal abstract void SendPacket(byte[] packet);
		internal abstract void HandleData(byte[] data);
		/// <summary>
		/// The writer is sized by length, and the bytes from offset to offset+length go out as one
		/// length-prefixed string inside a single packet.
		/// </summary>
		internal void SendData(byte[] data, int offset, int length)
		{
			using (SshWire.PacketWriter writer = new SshWire.PacketWriter(length))
			{
				writer.WritePacketType(EnterpriseDT.Net.Ssh.Routrek.SSHCV2.PacketType.SSH_MSG_CHANNEL_DATA);
				writer.WriteInt32(this.RemoteNumber);
				writer.WriteAsString(data, offset, length);
				byte[] buffer = writer.ToByteArray();
				this.SendPacket(buffer);
			}
		}
		internal abstract void Disconnect(string msg);
		internal void SendEof()
		{
			// No EOF is sent on a channel that is already closed.
			if (this.IsClosed)
			{
				return;
			}
			SshWire.PacketWriter writer = new SshWire.PacketWriter();
			writer.WritePacketType(EnterpriseDT.Net.Ssh.Routrek.SSHCV2.PacketType.SSH_MSG_CHANNEL_EOF);
			writer.WriteInt32(this.RemoteNumber);
			this.SendPacket(writer.ToByteArray());
			this.logger.Debug("Channel " + this.LocalNumber + ": sent SSH_MSG_CHANNEL_EOF");
		}
		/// <summary>
		/// Sends close at most once, then polls every 50 ms until the subclass reports IsClosed. If
		/// Options.Timeout milliseconds pass first, the connection is dropped instead. For example,
		/// a timeout of 30000 gives about 600 polls.
		/// </summary>
		internal virtual void Close()
		{
			if (this.IsClosed)
			{
				this.logger.Debug("Channel " + this.LocalNumber + " already closed");
				return;
			}
			if (this.CloseSent)
			{
				this.logger.Debug("Closed already sent");
				return;
			}
			// Set before sending so a second call returns early instead of sending another close.
			this.CloseSent = true;
			this.SendClose();
			// Timing starts after the close is sent, so the timeout covers only the wait for the
			// peer.
			DateTime started = DateTime.Now;
			long elapsed = 0L;
			int polls = 0;
			while (!this.IsClosed)
			{
				// Logs on the first poll and every tenth after it, about every 500 ms.
				if (polls++ % 10 == 0)
				{
					this.logger.Debug("Waiting for connection to close ...");
				}
				System.Threading.Thread.Sleep(50);
				// Measured in milliseconds against Options.Timeout. A timeout of 0 disconnects
				// after the first 50 ms sleep if the channel is still open.
				elapsed = (long)(DateTime.Now - started).TotalMilliseconds;
				if (elapsed > this.Options.Timeout)
				{
					this.logger.Info("Timed out waiting for close reply");
					// The loop breaks without checking IsClosed again, so the "closed" debug line
					// below is logged on a timeout too.
					this.Disconnect("Timed out");
					break;
				}
			}
			this.logger.Debug("Channel " + this.LocalNumber + " closed");
		}
		internal void SendClose()
		{
			this.logger.Debug("Closing channel " + this.LocalNumber);
			SshWire.PacketWriter writer = new SshWire.PacketWriter();
			writer.WritePacketType(EnterpriseDT.Net.Ssh.Routrek.SSHCV2.PacketType.SSH_MSG_CHANNEL_CLOSE);
			writer.WriteInt32(this.RemoteNumber);
			this.SendPacket(writer.ToByteArray());
			this.logger.Debug("Channel " + this.LocalNumber + ": sent SSH_MSG_CHANNEL_CLOSE");
		}
		internal void SendRequestFailure()
		{
			SshWire.PacketWriter writer = new SshWire.PacketWriter();
			// Global reply: unlike the other messages here, no channel number is written.
			writer.WritePacketType(EnterpriseDT.Net.Ssh.Routrek.SSHCV2.PacketType.SSH_MSG_REQUEST_FAILURE);
			this.SendPacket(writer.ToByteArray());
			this.logger.Debug("Channel " + this.LocalNumber + ": sent SSH_MSG_REQUEST_FAILURE");
		}
		internal void SendWindowAdjust(int bytesToAdd)
		{
			SshWire.PacketWriter writer = new SshWire.PacketWriter();
			writer.WritePacketType(EnterpriseDT.Net.Ssh.Routrek.SSHCV2.PacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST);
			writer.WriteInt32(this.RemoteNumber);
			// The amount is written as a signed 32-bit value.
			writer.WriteInt32(bytesToAdd);
			this.SendPacket(writer.ToByteArray());
			this.logger.Debug("Channel " + this.LocalNumber + ": sent SSH_MSG_CHANNEL_WINDOW_ADJUST");
		}
		internal void SendEnvironmentVariable(string name, string value)
		{
			SshWire.PacketWriter writer = new SshWire.PacketWriter();
			writer.WritePacketType(EnterpriseDT.Net.Ssh.Routrek.SSHCV2.PacketType.SSH_MSG_CHANNEL_REQUEST);
			writer.WriteInt32(this.RemoteNumber);
			writer.WriteString("env");
			// want_reply is false, so the peer sends no answer to the env request.
			writer.WriteBool(false);
			writer.WriteString(name);
			writer.WriteString(value);
			this.SendPacket(writer.ToByteArray());
			this.logger.Debug("Channel " + this.LocalNumber + ": sent SSH_MSG_CHANNEL_REQUEST (env)");
		}
		internal void SendBreak(int breakLength)
		{
			SshWire.PacketWriter writer = new SshWire.PacketWriter();
			writer.WritePacketType(EnterpriseDT.Net.Ssh.Routrek.SSHCV2.PacketType.SSH_MSG_CHANNEL_REQUEST);
			writer.WriteInt32(this.RemoteNumber);
			writer.WriteString("break");
			// Unlike env, this request asks the peer to reply.
			writer.WriteBool(true);
			// The break length is sent as a 32-bit integer after want_reply.
			writer.WriteInt32(breakLength);
			this.SendPacket(writer.ToByteArray());
			this.logger.Debug("Channel " + this.LocalNumber + ": sent SSH_MSG_CHANNEL_REQUEST (break)");
		}
		/// <summary>
		/// A second abstract overload. Subclasses must implement both this and HandleData(byte[]).
		/// </summary>
		internal abstract void HandleData(byte[] data, int offset, int length);
		/// <summary>
		/// RemoteNumber and the window fields are not set here, so they stay 0 until a subclass
		/// assigns them.
		/// </summary>
		protected ChannelContext(int localNumber, SshTransport.SshAuthConfig options)
		{
			this.logger = EnterpriseDT.Util.Debug.Logger.GetLogger("SSHChannel");
			this.DataWindow = new SshChannels.ChannelDataWindow();
			// 131072 bytes, 128 KiB, is the largest packet size.
			this.MaxPacketSize = 131072u;
			this.LocalNumber = localNumber;
			this.Options = options;
		}
	}
}
