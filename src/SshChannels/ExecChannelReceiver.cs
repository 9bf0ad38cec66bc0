using System;
using System.IO;
using System.Text;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ftp.Ssh;
using Ssh.Channels;
using Ssh.Results;

namespace SshChannels
{
	/// <summary>
	/// Simple channel receiver implementation for exec channels
	/// </summary>
	internal class ExecChannelReceiver : ChannelListener
	{
		/// <summary>
		/// The logger for this receiver
		/// </summary>
		private static Logger log;

		/// <summary>
		/// Captures the output
		/// </summary>
		private MemoryStream output;

		/// <summary>
		/// True if the channel has been opened
		/// </summary>
		private bool isStarted = false;

		/// <summary>
		/// True if the channel has been closed
		/// </summary>
		private bool isClosed = false;

		/// <summary>
		/// True if the channel output stream has reached EOF
		/// </summary>
		private bool isEof = false;

		/// <summary>
		/// True if there is no STDERR output
		/// </summary>
		private bool noErrorOutput = true;

		/// <summary>
		/// Static Construct
		/// </summary>
		static ExecChannelReceiver()
		{
			log = Logger.GetLogger("ExecChannelReceiver");
		}

		/// <summary>
		/// The encoding used to read text
		/// </summary>
		private Encoding encoding;

		/// <summary>
		/// Construct the receiver to use the specified encoding to convert
		/// outut to a string.
		/// </summary>
		/// <param name="e">The encoding used by the receiver</param>
		public ExecChannelReceiver( Encoding e )
		{
			// The buffer grows without bound for the life of the command; all output stays in
			// memory until GetOutputText is called.
			output = new System.IO.MemoryStream();
			noErrorOutput = true;
			encoding = e;
		}

		/// <summary>
		/// Default construct. UTF-8 encoding assumed.
		/// </summary>
		public ExecChannelReceiver() : this(Encoding.UTF8)
		{
		}


		/// <summary>
		/// Returns the type name of the receiver.
		/// </summary>
		public string GetChannelName()
		{
			return "SSH";
		}

		/// <summary>
		/// Called when data has been received for this exec session
		/// </summary>
		public void OnData( byte[] buffer, int offset, int length )
		{
			// Standard output is appended in arrival order into the same buffer that extended data
			// goes to, so the two streams are interleaved and cannot be separated afterwards.
			output.Write(buffer, offset, length);
		}

		/// <summary>
		/// It is safe to call Read() on the stream and assume the server will respond with 
		/// either success or failure if and only if this property is true.
		/// </summary>
		internal bool IsChannelStarted()
		{
			lock (this)
			{
				// isStarted is set by MarkStarted once the server has accepted the request, and
				// stays set while the channel is open.
				if (isStarted)
				{
					return true;
				}
				else
				{
					// A close before the exit message is treated as an error rather than as an
					// empty result, so callers polling this method see an exception instead of
					// looping forever.
					if (isClosed)
					{
						throw new SFTPException("Channel closed unexpectedly");
					}

					return false;
				}
			}		
		}

		/// <summary>
		/// True if the data from the channel has all been received 
		/// (the receiver will not receive any more data)
		/// </summary>
		internal bool IsFinished()
		{	
			lock (this)
			{
				// Either end-of-stream or a close counts as finished, because a server may close
				// the channel without sending EOF first.
				return isEof || isClosed;
			}
		}
	
		/// <summary>
		/// True if the STDERR messages received gave rise to no messages
		/// </summary>
		internal bool HasNoErrorOutput()
		{
			lock (this)
			{
				return noErrorOutput;
			}
		}

		/// <summary>
		/// Returns the output received so far as text
		/// </summary>
		internal string GetOutputText()
		{
			// ToArray still works after the MemoryStream has been closed, so the text can be read
			// after OnChannelClosed or OnConnectionClosed.
			byte[] asBytes = output.ToArray();
			// Bytes are decoded in one pass over the whole buffer, so a multi-byte character split
			// across two data packets is still decoded correctly.
			return encoding.GetString(asBytes);
		}


		/// <summary>
		/// Callback when the debugging message is received
		/// </summary>
		/// <param name="display">If false, data should not be displayed</param>
		/// <param name="buffer">the data received server supplied data</param>
		public void OnDebugMessage( bool display, byte[] buffer)
		{
			log.Debug("SSH_MSG_DEBUG message received [" + Encoding.ASCII.GetString(buffer) + "]");
		}

		/// <summary>
		/// Received a ignore message
		/// </summary>
		/// <param name="buffer">the data</param>
		public void OnIgnoreMessage( byte[] buffer)
		{ 
			log.Debug("SSH_MSG_IGNORE message received");
		}

		/// <summary>
		/// Received a connection level error from the server.
		/// May occur at any time between Connect() and Close()
		/// </summary>
		/// <param name="ex">The exception that provides details
		/// of the error (optional)</param>
		/// <param name="msg">The message associated with the error</param>
		public void OnError( Exception ex, string msg )
		{
			log.Error(msg, ex);
		}

		/// <summary>
		/// Called when the channel has been closed
		/// </summary>
		public void OnChannelClosed()
		{
			lock (this)
			{
				isClosed = true;
				// Closing the stream makes any later OnData or OnExtendedData call throw
				// ObjectDisposedException, so data arriving after a close is not silently kept.
				output.Close();
			}
			log.Debug("Channel closed");
		}

		/// <summary>
		/// Called when the stdout stream has indicated that it has no more data.
		/// </summary>
		public void OnChannelEof()
		{
			// Written outside the lock, unlike isClosed; IsFinished reads it under the lock.
			isEof = true;
			log.Debug("Channel EOF");
		}

		/// <summary>
		/// Called when data has been received on the extended data data stream.<br/>
		/// Unless you are using this for something special, it should be STDERR
		/// </summary>
		/// <param name="type">The type of the extended data. 1=STDERR</param>
		/// <param name="data">The data sent by the server</param>
		public void OnExtendedData(int type, byte[] data)
		{
			log.Debug("Extended data received");
			// Extended data of every type is written into the same buffer as standard output, not
			// only type 1.
			output.Write(data, 0, data.Length);
			// Any extended data at all, even an empty packet, makes HasNoErrorOutput return
			// false.
			noErrorOutput = false;
		}
		
		/// <summary>
		/// Called when this channel has been terminated by the remote host.
		/// </summary>
		/// <param name="exitStatus">The exit status</param>
		/// <param name="signal">The signal causing the error</param>
		public void OnConnectionClosed(int exitStatus, string signal)
		{
			lock (this)
			{
				isClosed = true;
				output.Close();
			}
			log.Debug("Connection closed: " + signal + " (code=" + exitStatus + ")");
		}

		/// <summary>
		/// Called when the server sends a channel message that this client library cannot interpret.
		/// </summary>
		/// <param name="type">The type of the message</param>
		/// <param name="data">The data of the message</param>
		public void OnUnknownMessage( byte type, byte[] data)
		{
			log.Debug("Unknown Message " + type);
		}
		
		/// <summary>
		/// Marks the channel as started.
		/// </summary>
		public void MarkStarted()
		{
			lock (this)
			{
				isStarted = true;
			}
		}

		/// <summary>
		/// Channel data could not be decoded.
		/// <param name="ex">The cause of the error</param>
		/// <param name="reason">The reason for the error</param>
		/// </summary>
		public void OnChannelError( Exception ex, string reason)
		{
			log.Error("Received channel error: " + reason);
			byte[] asBytes = encoding.GetBytes(reason);
			// The reason text is added to the captured output so it appears in GetOutputText
			// alongside the command output.
			output.Write(asBytes, 0, asBytes.Length);
			noErrorOutput = false;
		}
	
		/// <summary>
		/// Called when there is extra data from the channel available
		/// </summary>
		/// <param name="type">The type of the extra data</param>
		/// <param name="buffer">The buffer containing the data</param>
		/// <param name="offset">The offset in the buffer that the data commences</param>
		/// <param name="length">The length of data</param>
		public void OnUnknownMessage(byte type, byte[] buffer, int offset, int length)
		{
		}

		/// <summary>
		/// Returns request information that rejects the request.
		/// </summary>
		/// <param name="localAddress">the local address</param>
		/// <param name="localPort">the local port</param>
		/// <param name="originatorIP">the remote host that made the connection</param>
		/// <param name="originatorPort">the port of the remote host that made the connection</param>
		/// <returns>the request information</returns>
		public ChannelRequestInfo CreateDefaultRequest(string localAddress, int localPort, string originatorIP, int originatorPort)
		{
			ChannelRequestInfo result = new ChannelRequestInfo();
			// Every field is cleared so the returned request carries no address, port or payload.
			result.Reject = false;
			result.MainReceiver = null;
			result.TcpWindowSize = 0;
			result.Factory = null;
			return result;
		}

		/// <summary>
		/// Called when the receiver has been attached to a channel
		/// </summary>
		/// <param name="listener">The listener</param>
		/// <param name="context">The channel context</param>
		public void OnChannelAttached(ChannelListener listener, ChannelContext context)
		{
		}
	} // end of class
} // end of namespace
