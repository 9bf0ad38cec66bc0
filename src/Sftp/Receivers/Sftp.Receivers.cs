/*
 * Bridges an SSH channel to the SFTP subsystem: outgoing messages go to the connection listener,
 * incoming channel data goes to a packet reader, and errors, close and EOF are passed on to the
 * subsystem set through SftpSession. That property must be set before messages are decoded or
 * channel events arrive, since those paths call into it without a null check. MarkStarted and
 * IsChannelStarted share the started flag under a lock on this receiver.
 */
using System;

using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ftp.Ssh;
using Ssh.Receivers;
using SftpSubsystem;
using Ssh.Channels;

namespace Sftp.Receivers {
	/// <summary>
	/// SSH Connection interface callback to SFTP
	/// </summary>
	internal class SftpChannelReceiver : SshConnectionReceiver, IChannelReceiver, ChannelListener {

		private static Logger log = Logger.GetLogger("SFTPChannelReceiver");

		private bool started;
		private SftpSubsystem2 fileChannel;
		private SftpPacketReader packetReader;
		private ISshChannelListener connection;

		internal SftpChannelReceiver(ISshChannelListener connection) : base() {

			this.packetReader = new SftpPacketReader(this);
			this.connection = connection;
		}

		public string GetChannelName() { return "SFTP"; }

		/// <summary>
		/// Checks the base class's closed flag first, so once a disconnect has been seen this
		/// throws even if the channel was marked started.
		/// </summary>
		internal bool IsChannelStarted() {
			lock (this) {
				if (IsConnectionClosed()) {
					throw new SFTPException("Channel closed unexpectedly");
				}

				return started;
			}
		}

		internal SftpSubsystem2 SftpSession { set { fileChannel = value; } }

		public SFTPMessage GetMessage(byte[] buffer) {

			return SftpMessageCodec.Load(buffer, fileChannel.GetTextEncoding());
		}

		public SFTPMessage GetMessage(byte[] buffer, int off, int len) {

			return SftpMessageCodec.Load(buffer, off, len, fileChannel.GetTextEncoding());
		}

		public void SendMessage(SFTPMessage message) {

			connection.SendMessage(message);
		}

		// ----------------------------------------------------------------------
		// SSH Connection Listener Methods
		// ----------------------------------------------------------------------

		public override void OnError(Exception ex, string msg) {

			base.OnError(ex, msg);
			
			// Notify listener

			connection.FireEvent(ex);
			// The listener is told first, then the subsystem stops sending with the same
			// exception.
			fileChannel.StopSending(ex);
		}

		public void OnChannelClosed() {

			log.Debug("Channel closed");

			// Stops sending with no exception, unlike OnError, then disconnects the channel with
			// an empty reason.
			fileChannel.StopSending(null);
			fileChannel.GetChannel().Disconnect("");
		}

		public override void OnDisconnected(int reason_code, string reason) {

			base.OnDisconnected(reason_code, reason);

			// Notify listener
			connection.FireEvent(new DisconnectEventArgs(reason_code, reason));
		}

		public void OnChannelEof() {

			fileChannel.Close();

			log.Debug("Channel EOF");
		}

		public void OnData(byte[] data, int offset, int length) {

			packetReader.Write(data, offset, length);
		}

		public void OnExtendedData(int data_type_code, byte[] data) {

			// We don't ever request extended data (SSH_EXTENDED_DATA_STDERR) !

			log.Debug("Extended data received");
		}

		public void MarkStarted() {

			lock (this) {
				started = true;
			}
		}

		public void OnChannelError(Exception ex, string msg) {

			log.Error("Received channel error: " + msg);
		}

		public void OnUnknownMessage(byte request, byte[] data, int off, int len) {

			// Never ask for replys => nothing todo here
		}
	}
}
