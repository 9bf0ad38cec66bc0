/*
 * Listens on an SCP channel and feeds what arrives into a ChannelBuffer that callers set with
 * SetTransferBuffer. Data is appended to the buffer and a channel error is stored on it. Closing
 * the channel closes the buffer and drops it, and data arriving with no buffer set is logged and
 * lost. MarkStarted sets a started flag and IsChannelStarted reads it under the same lock; a
 * closed connection makes that check throw.
 */
namespace ScpReceiving
{
    using System;
    using Ssh.Receivers;
    using Ssh.Channels;
    using EnterpriseDT.Net.Ssh.Routrek.SSHCV2;
    using EnterpriseDT.Util.Debug;

    internal class ScpChannelReceiver : ChannelListener
    {
        private static Logger log = Logger.GetLogger("SCPChannelReceiver");

        ChannelBuffer transferBuffer;
        bool started;
        SshConnectionReceiver connection;

        public ScpChannelReceiver(SshConnectionReceiver conn)
        {
            connection = conn;
        }

        internal ChannelBuffer GetTransferBuffer()
        {
            return transferBuffer;
        }

        internal void SetTransferBuffer(ChannelBuffer buffer)
        {
            transferBuffer = buffer;
        }

        public string GetChannelName()
        {
            return "SCP";
        }

        public void OnData(byte[] data, int offset, int length)
        {
            log.Debug("OnData(len=" + length + ")");

            if (transferBuffer != null)
                transferBuffer.WriteArray(data, offset, length);
            else
                log.Warn("Null buffer!");
        }

        internal bool IsChannelStarted()
        {
            // Locks on this to pair with MarkStarted; a closed connection is reported as an error
            // rather than as a channel not yet started.
            lock (this)
            {
                if (connection.IsConnectionClosed())
                    throw new EnterpriseDT.Net.Ftp.Ssh.SFTPException("Connection closed unexpectedly");
                return started;
            }
        }

        public void OnChannelClosed()
        {
            log.Debug("Channel closed");
            if (transferBuffer != null)
            {
                // The field is cleared after closing, so data that arrives later is only logged
                // and dropped in OnData.
                transferBuffer.Close();
                transferBuffer = null;
            }
        }


        public void OnChannelEof()
        {
            log.Debug("Channel EOF");
        }


        public void OnExtendedData(int type, byte[] data)
        {
            log.Debug("Extended data received");
        }


        public void MarkStarted()
        {
            lock (this)
                started = true;
        }


        public void OnChannelError(Exception error, string msg)
        {
            log.Error("Received channel error: " + msg);
            if (transferBuffer != null)
                transferBuffer.Exception = error;
        }


        /// <summary>
        /// Unknown messages are ignored.
        /// </summary>
        public void OnUnknownMessage(byte type, byte[] data, int offset, int length)
        {
        }
    }
}
