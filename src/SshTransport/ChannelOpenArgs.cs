/*
 * Runs one SSH-2 client connection from handshake to close and routes incoming packets to session
 * channels. Connect performs the whole handshake on the calling thread, then hands the stream to a
 * background reader thread whose ReadLoop passes each packet to Dispatch. The channels dictionary,
 * locked on itself, maps local channel numbers to SessionChannel objects. Sends go through
 * SendPayload under kexLock so they cannot interleave with a key renewal the server starts. Every
 * shutdown path sets the volatile closed flag first, which lets ReadLoop tell a deliberate close
 * from a lost connection.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Routrek.PKI;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using EnterpriseDT.Util.Debug;
using SshWire;
using Net.Protocols;
using Ssh.Channels;
using SshTransport;

namespace EnterpriseDT.Net.Ssh.Routrek.SSHCV2
{
	/// <summary>The server's text shown at login.</summary>
	internal interface ISshConnectionInfo
	{
		string GetWelcomeMessage();
	}

	/// <summary>
	/// An SSH-2 connection (RFC 4253/4252/4254): transport, user authentication and session
	/// channels. A reader thread dispatches incoming packets to the channels' listeners.
	/// </summary>
	internal class ChannelOpenArgs : ISshConnectionInfo
	{
		private static Logger log = Logger.GetLogger("SSHConnection");

		private SshAuthConfig config;
		private IInteractiveAuthenticator receiver;
		private SshPacketStream stream;
		private SshKeyExchange kex;
		/// <summary>
		/// Keyed by local channel number and always read or changed under lock(channels), since the
		/// reader thread and callers share it.
		/// </summary>
		private Dictionary<int, SessionChannel> channels = new Dictionary<int, SessionChannel>();
		/// <summary>
		/// Incremented under the channels lock; numbers start at 0 and are never reused within a
		/// connection.
		/// </summary>
		private int nextChannel;
		private Thread readerThread;
		private volatile bool closed;
		private bool debugging;
		private string welcome = "";
		/// <summary>
		/// Held by SendPayload around each send and by Rekey for the whole exchange, so a send
		/// waits until the new keys are in place.
		/// </summary>
		private object kexLock = new object();

		private ChannelOpenArgs(SshAuthConfig config, IInteractiveAuthenticator receiver, Socket socket)
		{
			this.config = config;
			this.receiver = receiver;
			stream = new SshPacketStream(socket);
			kex = new SshKeyExchange(stream, config);
		}

		/// <summary>
		/// Connects over the socket: version exchange, key exchange, host key check and user
		/// authentication; then starts reading.
		/// </summary>
		internal static ChannelOpenArgs Connect(SshAuthConfig config, IInteractiveAuthenticator receiver, Socket socket, ILogTag logTag)
		{
			ChannelOpenArgs c = new ChannelOpenArgs(config, receiver, socket);
			try
			{
				// The handshake runs under the configured timeout; it is reset to 0 below, before
				// the reader thread takes over.
				c.stream.ReceiveTimeout = config.Timeout;
				c.stream.ExchangeVersions();
				c.kex.SendKexInit();
				// The server's KEXINIT may come after IGNORE or DEBUG packets, which
				// ReceiveSkippingNoise consumes.
				byte[] serverInit = c.ReceiveSkippingNoise();
				if (serverInit[0] != (byte)PacketType.SSH_MSG_KEXINIT)
					throw new SshTransportException("Expected SSH_MSG_KEXINIT, got " + serverInit[0], "PROTOCOL");
				// ReceiveSkippingNoise is passed as the receive function so noise packets are also
				// skipped during the exchange.
				c.kex.Run(serverInit, c.ReceiveSkippingNoise);
				new SshUserAuth(c, config, receiver).Authenticate();
				// Delayed compression is switched on only after authentication has succeeded.
				c.stream.StartDelayedCompression();
				c.stream.ReceiveTimeout = 0;
			}
			catch (Exception)
			{
				// Any handshake failure closes the stream before rethrowing, and no reader thread
				// is started.
				c.stream.Close();
				throw;
			}
			c.readerThread = new Thread(c.ReadLoop);
			// A background thread does not keep the process alive once the other threads end.
			c.readerThread.IsBackground = true;
			c.readerThread.Name = "SSH reader";
			c.readerThread.Start();
			return c;
		}

		internal int Timeout
		{
			get { return config.Timeout; }
			set { config.Timeout = value; }
		}

		internal SshAuthConfig Config { get { return config; } }

		internal byte[] SessionId { get { return kex.SessionId; } }

		internal string GetServerLineTerminator() { return stream.ServerLineTerminator; }

		public string GetWelcomeMessage() { return welcome; }

		internal void AppendWelcome(string text) { welcome += text; }

		internal void EnableDebugging(bool on) { debugging = on; }

		internal bool IsClosed() { return closed; }

		/// <summary>Sends a packet payload (type byte first), waiting while keys are renewed.</summary>
		internal void SendPayload(byte[] payload)
		{
			// Checked before taking the lock, so a send on a closed connection fails at once with
			// SSHException.
			if (closed)
				throw new SSHException("SSH connection is closed");
			lock (kexLock)
			{
				stream.Send(payload);
			}
		}

		/// <summary>Receives a packet, answering IGNORE/DEBUG/UNIMPLEMENTED and DISCONNECT.</summary>
		internal byte[] ReceiveSkippingNoise()
		{
			while (true)
			{
				byte[] p = stream.Receive();
				// Loops until a packet other than noise arrives; DEBUG goes to the receiver, and
				// DISCONNECT becomes an SshTransportException whose error code is the server's
				// reason code as text.
				switch ((PacketType)p[0])
				{
					case PacketType.SSH_MSG_IGNORE:
					case PacketType.SSH_MSG_UNIMPLEMENTED:
					case PacketType.SSH_MSG_EXT_INFO:
						continue;
					case PacketType.SSH_MSG_DEBUG:
						SSHDataReader d = new SSHDataReader(p, 1, p.Length - 1);
						receiver.OnDebugMessage(d.ReadBool(), d.ReadString());
						continue;
					case PacketType.SSH_MSG_DISCONNECT:
						SSHDataReader r = new SSHDataReader(p, 1, p.Length - 1);
						int code = r.ReadInt32();
						string reason = r.ReadUTF8String();
						throw new SshTransportException("Disconnected by server: " + reason, code.ToString());
				}
				return p;
			}
		}

		internal SftpSubsystem.SftpSubsystem2 OpenSftpChannel(Sftp.Receivers.SftpChannelReceiver listener)
		{
			// Registering the channel before Open lets the reader thread route the server's reply
			// to it, and the handler is attached before Open so it is in place when that reply
			// arrives.
			SessionChannel ctx = CreateChannel(listener, "subsystem", "sftp");
			SftpSubsystem.SftpSubsystem2 sftp = new SftpSubsystem.SftpSubsystem2(this, config.Timeout);
			sftp.Attach(ctx);
			ctx.Open();
			return sftp;
		}

		internal ScpChannels.ScpChannel OpenScpChannel(ScpReceiving.ScpChannelReceiver listener, string command)
		{
			SessionChannel ctx = CreateChannel(listener, "exec", command);
			ScpChannels.ScpChannel scp = new ScpChannels.ScpChannel(this, ctx.GetLocalNumber());
			scp.Attach(ctx);
			ctx.Open();
			return scp;
		}

		internal SshCommandHandle ExecCommand(SshChannels.ExecChannelReceiver listener, string command)
		{
			SessionChannel ctx = CreateChannel(listener, "exec", command);
			ctx.Open();
			return new SshCommandHandle(ctx);
		}

		private SessionChannel CreateChannel(ChannelListener listener, string request, string argument)
		{
			lock (channels)
			{
				SessionChannel ctx = new SessionChannel(this, nextChannel++, listener, request, argument);
				channels[ctx.GetLocalNumber()] = ctx;
				return ctx;
			}
		}

		internal void RemoveChannel(int localNumber)
		{
			lock (channels)
			{
				channels.Remove(localNumber);
			}
		}

		private SessionChannel Channel(int localNumber)
		{
			lock (channels)
			{
				SessionChannel c;
				// TryGetValue leaves c null for an unknown number, which Dispatch treats as a
				// packet to drop.
				channels.TryGetValue(localNumber, out c);
				return c;
			}
		}

		private void ReadLoop()
		{
			try
			{
				while (!closed)
				{
					byte[] p = stream.Receive();
					if (debugging)
						log.Debug("Received message " + (PacketType)p[0]);
					Dispatch(p);
				}
			}
			catch (Exception ex)
			{
				// Close, Disconnect and a dispatched DISCONNECT all set closed first, so the
				// exception their stream close causes here is ignored.
				if (closed)
					return;
				// Otherwise the failure is unexpected: every channel is failed with it, and the
				// receiver hears of a lost connection as a disconnect only and of anything else as
				// an error followed by a disconnect.
				closed = true;
				stream.Close();
				SshTransportException te = ex as SshTransportException;
				foreach (SessionChannel c in AllChannels())
					Notify(delegate { c.Fail(ex); });
				if (te != null && te.GetErrorCode() == "CONNECTION_LOST")
					Notify(delegate { receiver.OnDisconnected(7, ex.Message); });
				else
				{
					Notify(delegate { receiver.OnError(ex, ex.Message); });
					Notify(delegate { receiver.OnDisconnected(2, ex.Message); });
				}
			}
		}

		/// <summary>
		/// Runs a listener callback on the reader thread after a failure; an exception escaping
		/// there would end the process.
		/// </summary>
		private static void Notify(ThreadStart callback)
		{
			try
			{
				callback();
			}
			catch (Exception ex)
			{
				log.Error("Listener failed while closing", ex);
			}
		}

		private List<SessionChannel> AllChannels()
		{
			lock (channels)
			{
				// A copy, so callbacks run over it may remove channels without changing the
				// dictionary mid-enumeration.
				return new List<SessionChannel>(channels.Values);
			}
		}

		private void Dispatch(byte[] p)
		{
			SSHDataReader r = new SSHDataReader(p, 1, p.Length - 1);
			PacketType type = (PacketType)p[0];
			switch (type)
			{
				case PacketType.SSH_MSG_DISCONNECT:
					int code = r.ReadInt32();
					string reason = r.ReadUTF8String();
					// Marks closed before closing the stream, so ReadLoop's loop ends and its
					// failure path stays silent.
					closed = true;
					stream.Close();
					foreach (SessionChannel c in AllChannels())
						Notify(delegate { c.Fail(new SSHException("Disconnected: " + reason)); });
					Notify(delegate { receiver.OnDisconnected(code, reason); });
					return;
				case PacketType.SSH_MSG_IGNORE:
					receiver.OnIgnoreMessage(r.ReadString());
					return;
				case PacketType.SSH_MSG_DEBUG:
					receiver.OnDebugMessage(r.ReadBool(), r.ReadString());
					return;
				case PacketType.SSH_MSG_UNIMPLEMENTED:
				case PacketType.SSH_MSG_EXT_INFO:
				case PacketType.SSH_MSG_REQUEST_SUCCESS:
				case PacketType.SSH_MSG_REQUEST_FAILURE:
					return;
				case PacketType.SSH_MSG_KEXINIT:
					Rekey(p);
					return;
				case PacketType.SSH_MSG_GLOBAL_REQUEST:
					// Skips the request name; when the server wants a reply, every global request
					// is refused.
					r.ReadString();
					if (r.ReadBool())
						SendPayload(new byte[] { (byte)PacketType.SSH_MSG_REQUEST_FAILURE });
					return;
				case PacketType.SSH_MSG_CHANNEL_OPEN:
					RefuseChannelOpen(r);
					return;
			}
			// In these channel messages the first field is the recipient channel, which is our
			// local number; messages for unknown channels are dropped.
			if (type >= PacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION && type <= PacketType.SSH_MSG_CHANNEL_FAILURE)
			{
				SessionChannel c = Channel(r.ReadInt32());
				if (c != null)
					c.Handle(type, r, p);
				return;
			}
			receiver.OnUnknownMessage(p[0], p);
		}

		private void RefuseChannelOpen(SSHDataReader r)
		{
			// Skips the channel type and reads the server's sender channel, which the failure
			// reply must echo.
			r.ReadString();
			int sender = r.ReadInt32();
			PacketWriter w = new PacketWriter();
			w.WritePacketType(PacketType.SSH_MSG_CHANNEL_OPEN_FAILURE);
			w.WriteInt32(sender);
			// A fixed reason code, then a description and an empty language tag.
			w.WriteInt32(1);
			w.WriteString("Channel open refused");
			w.WriteString("");
			SendPayload(w.ToByteArray());
		}

		/// <summary>A key exchange the server started; other senders wait until it is done.</summary>
		private void Rekey(byte[] serverInit)
		{
			// Runs on the reader thread, which reads the exchange's packets itself; other threads
			// calling SendPayload block until the lock is released.
			lock (kexLock)
			{
				kex.SendKexInit();
				kex.Run(serverInit, ReceiveSkippingNoise);
			}
			log.Debug("Re-keyed: " + kex.Description);
		}

		/// <summary>Sends SSH_MSG_DISCONNECT and closes the connection.</summary>
		internal void Disconnect(string message)
		{
			// A second call, or a call after the reader thread failed, returns without sending.
			if (closed)
				return;
			try
			{
				PacketWriter w = new PacketWriter();
				w.WritePacketType(PacketType.SSH_MSG_DISCONNECT);
				w.WriteInt32(11);
				w.WriteString(message ?? "");
				w.WriteString("");
				// Sends straight to the stream rather than through SendPayload; a failure here is
				// only logged so that Close still runs.
				stream.Send(w.ToByteArray());
			}
			catch (Exception ex)
			{
				log.Debug("Disconnect: " + ex.Message);
			}
			Close();
		}

		internal void Close()
		{
			// Set before the stream closes so the reader thread treats the resulting exception as
			// expected; channels are then failed with a null error.
			closed = true;
			stream.Close();
			foreach (SessionChannel c in AllChannels())
				Notify(delegate { c.Fail(null); });
		}
	}

	/// <summary>A running exec command.</summary>
	internal class SshCommandHandle
	{
		private SessionChannel channel;

		internal SshCommandHandle(SessionChannel channel) { this.channel = channel; }

		internal void Close() { channel.Close(); }
	}
}
