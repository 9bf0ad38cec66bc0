/*
 * Runs the SCP exchange over an SSH channel, sending files and receiving them. Outgoing bytes go
 * through SendData. Every incoming byte is read from a ChannelBuffer, which must be assigned
 * through TransferBuffer before any read. A file is sent as a 'C0644 <length> <name>' line, an
 * acknowledgement, the data, a zero byte and a second acknowledgement. Receiving mirrors this,
 * with this side sending zero bytes as its acknowledgements. Line reads and data chunks share one
 * 16384-byte buffer, so calls on one channel must not overlap.
 */
namespace ScpChannels
{
    using System;
    using System.IO;
    using System.Text;
    using EnterpriseDT.Net.Ssh.Routrek.SSHCV2;
    using EnterpriseDT.Util.Debug;

    internal class ScpChannel : SshChannel
    {
        private static Logger log = Logger.GetLogger("SCPChannel");

        public ScpChannel(ChannelOpenArgs args, int localChannelNo)
            : base(args, ChannelType.SCP, localChannelNo)
        {
            // This one buffer caps the length of a response line and the size of each data chunk.
            byteBuf = new byte[BUFSIZE];
        }

        internal override void Close()
        {
            // Closing twice does nothing beyond writing a log line.
            if (this.IsClosed)
            {
                log.Debug("Channel " + localChannelNo + " already closed");
                return;
            }

            SendClose();

            log.Debug("SCP Channel " + localChannelNo + "  closed");
        }

        private ChannelBuffer transferBuffer;

        internal ChannelBuffer TransferBuffer
        {
            set
            {
                transferBuffer = value;
            }
        }

        /// <summary>
        /// The first of three steps that together match SendFile: this sends the header and waits
        /// for the ack. WriteData calls totalling exactly length bytes follow, and SendFileEnd
        /// finishes.
        /// </summary>
        internal void SendFileHeader(string fileName, long length)
        {
            // The mode is fixed at 0644 and the length is decimal; for example, 1234 bytes of
            // a.txt give 'C0644 1234 a.txt\n'.
            string head = "C0644 " + length + " " + fileName + "\n";
            SendString(head);
            ReadAck();
        }

        internal void SendFileEnd()
        {
            // A single zero byte ends the file data, and the remote side then acknowledges it.
            SendNullByte();
            ReadAck();
        }

        internal void WriteData(byte[] buf, int off, int len)
        {
            SendData(buf, off, len);
        }

        private const int BUFSIZE = 16384;
        /// <summary>The end of the stream where a command line or status byte was due.</summary>
        private const string UnexpectedEof = "SCP returned unexpected EOF";
        private byte[] byteBuf;

        internal void SendFile(Stream s, string fileName, long length)
        {
            String head = "C0644 " + length + " " + fileName + "\n";
            SendString(head);
            ReadAck();
            Send(s, length);
            SendNullByte();
            ReadAck();
        }

        internal void ReceiveFiles(Stream s)
        {
            // The initial zero byte tells the remote source to start sending.
            SendNullByte();
            while (true)
            {
                string line;

                try
                {
                    // The end of the stream before the next command ends the loop: the remote
                    // side has sent its last file. An error reply is passed on.
                    line = ReadResponseLine();
                }
                catch (IOException e) when (e.Message == UnexpectedEof)
                {
                    return;
                }

                char ch = line[0];
                switch (ch)
                {
                    // 'E' ends the transfer here: it is acknowledged and the method returns.
                    case 'E':
                        SendNullByte();
                        return;
                    // Time and directory records are rejected rather than skipped.
                    case 'T':
                        throw new IOException("SCP time not supported: " + line);
                    case 'D':
                        throw new IOException("Directory copy not supported");
                    case 'C':
                        string[] result = new string[3];
                        // Splits 'C0644 1234 a.txt' into '0644', '1234' and 'a.txt'. Only the
                        // length is used, and the data goes to s whatever the name.
                        ParseCommandLine(line, result);
                        SendNullByte();
                        // Int64.Parse throws when the length is not numeric.
                        long length = Int64.Parse(result[1]);
                        receive(s, length);
                        // After the data the remote sends a status byte, and this side then acks,
                        // ready for the next command. An end of stream at this point is not caught
                        // above and propagates.
                        ReadAck();
                        SendNullByte();
                        continue;
                    default:
                        // The error is sent to the remote side before the local exception is
                        // thrown.
                        SendErrorMessage("Unexpected cmd: " + line);
                        throw new IOException("SCP unexpected cmd: " + line);
                }
            }
        }

        /// <summary>
        /// Does one ReceiveFiles step for callers that read the data themselves. It returns the
        /// length from a 'C' line, or 0 for 'E'. The caller then uses ReadData and finishes with
        /// AcknowledgeFile.
        /// </summary>
        internal long ReceiveFileHeader()
        {
            String result;
            String[] list = new String[3];

            SendNullByte();
            result = ReadResponseLine();
            char ch = result[0];
            switch (ch)
            {
                case 'E':
                    SendNullByte();
                    return 0;
                case 'T':
                    throw new IOException("SCP time not supported: " + result);
                case 'D':
                    throw new IOException("Directory copy not supported");
                case 'C':
                    ParseCommandLine(result, list);
                    SendNullByte();
                    return Int64.Parse(list[1]);
                default:
                    SendErrorMessage("Unexpected cmd: " + result);
                    throw new IOException("SCP unexpected cmd: " + result);
            }
        }

        internal int ReadData(byte[] buf, int off, int len)
        {
            return transferBuffer.Read(buf, off, len);
        }

        /// <summary>
        /// Reads the status byte that follows the file data, then acknowledges it with a zero byte.
        /// </summary>
        internal void AcknowledgeFile()
        {
            ReadAck();
            SendNullByte();
        }

        internal void SendNullByte()
        {
            // A new one-byte array holds zero, the byte used as the OK reply.
            byte[] resp = new byte[1];
            byte[] o;
            o = resp;
            SendData(o);
        }

        internal void SendString(String data)
        {
            SendData(Encoding.ASCII.GetBytes(data));
        }

        /// <summary>
        /// Sends status byte 1 and then the message text in two separate data calls; no newline is
        /// added.
        /// </summary>
        internal void SendErrorMessage(String err)
        {
            byte[] resp = new byte[1];
            resp[0] = 0x1;
            SendData(resp);
            SendData(Encoding.ASCII.GetBytes(err));
        }

        /// <summary>
        /// Splits at the first two spaces. buf[0] gets the text after the command letter, buf[1]
        /// the next field and buf[2] the rest, so a name containing spaces stays whole. Fewer than
        /// two spaces is reported to the remote side and thrown.
        /// </summary>
        private void ParseCommandLine(string line, string[] buf)
        {
            int index1 = line.IndexOf(' ');
            int index2 = line.IndexOf(' ', index1 + 1);

            if (index1 == -1 || index2 == -1)
            {
                string errorMsg = "Syntax error in scp command";

                log.Error(errorMsg + ": '" + line + "'");

                SendErrorMessage(errorMsg);

                throw new IOException(errorMsg);
            }

            buf[0] = line.Substring(1, index1 - 1);
            buf[1] = line.Substring(index1 + 1, index2 - (index1 + 1));
            buf[2] = line.Substring(index2 + 1);
        }

        internal String ReadResponseLine()
        {
            int readByte = 0;
            int offset = 0;
            // Reads byte by byte until a newline or the end of the stream; the newline is not
            // stored. A line of more than 16384 bytes throws.
            while ((readByte = transferBuffer.ReadByte()) >= 0 && readByte != '\n')
            {
                if (offset >= byteBuf.Length)
                    throw new IOException("SCP response line too long");
                byteBuf[offset++] = (byte)readByte;
            }

            if (readByte == -1)
            {
                throw new IOException(UnexpectedEof);
            }

            if (byteBuf[0] == '\n')
            {
                throw new IOException("Unexpected <NL>");
            }

            // A leading 1 or 2 marks an error whose message is the rest of the line. With 2 the
            // message is thrown as is; with 1 it gets a prefix.
            if (byteBuf[0] == 1 ||
                byteBuf[0] == 2)
            {
                string msg = Encoding.ASCII.GetString(byteBuf, 1, offset - 1);

                if (byteBuf[0] == 2)
                    // non-buffered Error does not have return code
                    throw new IOException(msg);
                else
                    throw new IOException("SCP returned an unexpected error: " + msg);
            }

            return Encoding.ASCII.GetString(byteBuf, 0, offset);
        }

        private void receive(Stream s, long length)
        {
            long n = 0;
            while (n < length)
            {
                // Each read asks for the smaller of the remaining count and the buffer size; for
                // example, 40000 bytes take reads of up to 16384, 16384 and 7232. The int cast is
                // exact because the value is at most 16384.
                int len = transferBuffer.Read(byteBuf, 0, (int)((length - n) < byteBuf.Length ? (length - n) : byteBuf.Length));
                if (len <= 0)
                    throw new IOException("SCP received an unexpected EOF");

                n += len;
                s.Write(byteBuf, 0, len);
            }
        }

        private void Send(Stream s, long length)
        {
            long n = 0;
            while (n < length)
            {
                // Uses the same chunking as receive, but reads from s; if s ends early, it throws.
                int len = s.Read(byteBuf, 0, (int)((length - n) < byteBuf.Length ? (length - n) : byteBuf.Length));
                if (len <= 0)
                    throw new IOException("SCP received an unexpected EOF");

                n += len;
                SendData(byteBuf, 0, len);
            }
        }

        /// <summary>
        /// 0 means success and the end of the stream throws UnexpectedEof. Any other byte means the
        /// rest of the line is an error message, thrown as is for 2 and with a prefix otherwise.
        /// </summary>
        internal void ReadAck()
        {
            int ch = transferBuffer.ReadByte();
            if (ch == 0)
                return;

            if (ch == -1)
                throw new IOException(UnexpectedEof);

            String result = ReadResponseLine();
            if (ch == 0x2)
                throw new IOException(result);
            else
                throw new IOException("SCP returned an unexpected error: " + result);
        }
    }
}
