using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Debug;
using BlockCipher = Crypto.Ciphers.BlockCipher;

namespace EnterpriseDT.Net.Ssh.Routrek.SSHCV2
{
	/// <summary>
	/// The SSH-2 binary packet protocol (RFC 4253 sections 4.2 and 6): version lines, packet
	/// framing, padding, encryption and MAC, with the per-direction sequence numbers.
	/// </summary>
	internal class SshPacketStream
	{
		private static Logger log = Logger.GetLogger("SSHPacketStream");
		internal const string ClientVersion = "SSH-2.0-EDT_SSH_1.0";
		private const int MaxPacket = 256 * 1024;

		private Socket socket;
		private NetworkStream stream;
		private RandomNumberGenerator random = RandomNumberGenerator.Create();
		private object sendLock = new object();
		private uint sendSeq, recvSeq;
		private BlockCipher sendCipher, recvCipher;
		private HMAC sendMac, recvMac;
		/// <summary>
		/// Both block sizes start at 8, the alignment used while no cipher is set.
		/// </summary>
		private int sendBlock = 8, recvBlock = 8;
		private Compression.Codecs.ICompressor sendCompressor, recvCompressor;
		private string sendCompression = "none", recvCompression = "none";
		private bool authenticated;

		internal SshPacketStream(Socket socket)
		{
			this.socket = socket;
			// ownsSocket is false, so closing the stream leaves the socket open; Close shuts both
			// itself.
			stream = new NetworkStream(socket, false);
		}

		/// <summary>The server's identification line, without its line end.</summary>
		internal string ServerVersion { get; private set; }

		/// <summary>The line end the server used in its identification line.</summary>
		internal string ServerLineTerminator { get; private set; }

		internal object SendLock { get { return sendLock; } }

		internal int ReceiveTimeout
		{
			set { socket.ReceiveTimeout = value; }
		}

		/// <summary>Sends our identification and reads the server's, skipping lines before it.</summary>
		internal void ExchangeVersions()
		{
			byte[] ours = Encoding.ASCII.GetBytes(ClientVersion + "\r\n");
			stream.Write(ours, 0, ours.Length);
			// Up to 50 lines of at most 1025 characters are read, and lines before the
			// identification line are skipped.
			for (int lines = 0; lines < 50; lines++)
			{
				StringBuilder sb = new StringBuilder();
				int b;
				while ((b = stream.ReadByte()) >= 0 && b != '\n')
				{
					if (sb.Length > 1024)
						throw new SshTransportException("Identification line too long", "VERSION");
					sb.Append((char)b);
				}
				if (b < 0)
					throw new SshTransportException("Connection closed during version exchange", "VERSION");
				string line = sb.ToString();
				// Records whether the line ended in CR LF or a bare LF.
				ServerLineTerminator = line.EndsWith("\r") ? "\r\n" : "\n";
				line = line.TrimEnd('\r');
				if (line.StartsWith("SSH-"))
				{
					if (!line.StartsWith("SSH-2.0-") && !line.StartsWith("SSH-1.99-"))
						throw new SshTransportException("Unsupported protocol version: " + line, "VERSION");
					ServerVersion = line;
					log.Debug("Server version: " + line);
					return;
				}
			}
			throw new SshTransportException("No SSH identification from server", "VERSION");
		}

		/// <summary>Switches the outgoing direction to new keys (after our NEWKEYS).</summary>
		internal void SetSendKeys(BlockCipher cipher, HMAC mac, string compression)
		{
			// New keys start a new compression stream, as OpenSSH does.
			sendCompression = compression;
			// Any old compressor is dropped. The delayed form starts here only if authentication
			// already happened; otherwise StartDelayedCompression creates it.
			sendCompressor = CompressionActive(compression) ? NewCompressor() : null;
			sendCipher = cipher;
			sendMac = mac;
			sendBlock = Math.Max(8, cipher.BlockSize);
		}

		/// <summary>Switches the incoming direction to new keys (after the server's NEWKEYS).</summary>
		internal void SetReceiveKeys(BlockCipher cipher, HMAC mac, string compression)
		{
			// New keys start a new compression stream, as OpenSSH does.
			recvCompression = compression;
			recvCompressor = CompressionActive(compression) ? NewCompressor() : null;
			recvCipher = cipher;
			recvMac = mac;
			recvBlock = Math.Max(8, cipher.BlockSize);
		}

		private static Compression.Codecs.ICompressor NewCompressor()
		{
			Compression.Codecs.ICompressor c = new Compression.Codecs.ZlibCompressor();
			c.Init(CompressionType.Zlib, 6);
			return c;
		}

		private bool CompressionActive(string compression)
		{
			return compression == "zlib" || (compression == "zlib@openssh.com" && authenticated);
		}

		/// <summary>Starts "zlib@openssh.com" compression, which waits for authentication to succeed.</summary>
		internal void StartDelayedCompression()
		{
			authenticated = true;
			lock (sendLock)
			{
				// Only a direction that negotiated the delayed form and has no compressor yet gets
				// one, so a second call does not restart the stream.
				if (sendCompression == "zlib@openssh.com" && sendCompressor == null)
					sendCompressor = NewCompressor();
			}
			if (recvCompression == "zlib@openssh.com" && recvCompressor == null)
				recvCompressor = NewCompressor();
		}

		internal void Send(byte[] payload)
		{
			lock (sendLock)
			{
				if (sendCompressor != null)
					payload = sendCompressor.Compress(payload);
				// Padding makes 5 + payload + padding a multiple of the block, with at least 4
				// bytes. Example: a 10-byte payload at block 8 gives 15 % 8 = 7, so padding is 1,
				// raised to 9. That gives packet_length 20 and 24 bytes in all.
				int padding = sendBlock - (5 + payload.Length) % sendBlock;
				if (padding < 4)
					padding += sendBlock;
				int packetLength = 1 + payload.Length + padding;
				byte[] packet = new byte[4 + packetLength];
				SshWire.BigEndianWriter.SetInt(packet, 0, packetLength);
				packet[4] = (byte)padding;
				Buffer.BlockCopy(payload, 0, packet, 5, payload.Length);
				byte[] pad = new byte[padding];
				random.GetBytes(pad);
				Buffer.BlockCopy(pad, 0, packet, 5 + payload.Length, padding);
				byte[] mac = null;
				// The MAC covers the sequence number and the whole unencrypted packet, and it is
				// written after the ciphertext.
				if (sendMac != null)
					mac = ComputeMac(sendMac, sendSeq, packet, packet.Length);
				byte[] wire = packet;
				if (sendCipher != null)
				{
					wire = new byte[packet.Length];
					sendCipher.Encrypt(packet, 0, packet.Length, wire, 0);
				}
				stream.Write(wire, 0, wire.Length);
				if (mac != null)
					stream.Write(mac, 0, mac.Length);
				// Every packet counts, keyed or not; the uint wraps to 0 after 2^32.
				sendSeq++;
			}
		}

		/// <summary>Reads one packet and returns its payload.</summary>
		internal byte[] Receive()
		{
			// Only the first block is read and decrypted at first, to learn the length before
			// reading the rest.
			byte[] first = ReadFully(recvBlock);
			byte[] clearFirst = first;
			if (recvCipher != null)
			{
				clearFirst = new byte[recvBlock];
				recvCipher.Decrypt(first, 0, recvBlock, clearFirst, 0);
			}
			int packetLength = SshWire.BigEndianWriter.GetInt(clearFirst, 0);
			// Rejects lengths under 5, over MaxPacket, or not aligned to the block size.
			if (packetLength < 5 || packetLength > MaxPacket || (packetLength + 4) % recvBlock != 0)
				throw new SshTransportException("Invalid packet length " + packetLength, "PROTOCOL");
			byte[] packet = new byte[4 + packetLength];
			Buffer.BlockCopy(clearFirst, 0, packet, 0, recvBlock);
			int rest = packet.Length - recvBlock;
			if (rest > 0)
			{
				byte[] tail = ReadFully(rest);
				if (recvCipher != null)
					recvCipher.Decrypt(tail, 0, rest, packet, recvBlock);
				else
					Buffer.BlockCopy(tail, 0, packet, recvBlock, rest);
			}
			if (recvMac != null)
			{
				byte[] expected = ComputeMac(recvMac, recvSeq, packet, packet.Length);
				byte[] got = ReadFully(expected.Length);
				// Every byte is compared before failing, so the time taken does not depend on
				// where the bytes differ.
				int diff = 0;
				for (int i = 0; i < got.Length; i++)
					diff |= got[i] ^ expected[i];
				if (diff != 0)
					throw new SshTransportException("MAC error", "MAC_ERROR");
			}
			// recvSeq advances only after the MAC check passes.
			recvSeq++;
			int padding = packet[4];
			byte[] payload = new byte[packetLength - padding - 1];
			Buffer.BlockCopy(packet, 5, payload, 0, payload.Length);
			// Decompression comes after the MAC check, because the MAC covers the compressed
			// bytes.
			return recvCompressor != null ? recvCompressor.Decompress(payload) : payload;
		}

		private static byte[] ComputeMac(HMAC mac, uint seq, byte[] packet, int length)
		{
			byte[] seqBytes = new byte[4];
			SshWire.BigEndianWriter.SetInt(seqBytes, 0, (int)seq);
			// Initialize resets the reused HMAC so each packet's MAC starts fresh.
			mac.Initialize();
			mac.TransformBlock(seqBytes, 0, 4, null, 0);
			mac.TransformFinalBlock(packet, 0, length);
			return mac.Hash;
		}

		private byte[] ReadFully(int n)
		{
			byte[] buf = new byte[n];
			int got = 0;
			while (got < n)
			{
				// A read may return fewer bytes than asked for, so this loops; a return of 0 means
				// the peer closed.
				int r = stream.Read(buf, got, n - got);
				if (r <= 0)
					throw new SshTransportException("Connection closed by server", "CONNECTION_LOST");
				got += r;
			}
			return buf;
		}

		internal void Close()
		{
			try
			{
				stream.Close();
				socket.Close();
			}
			catch (Exception) { }
		}
	}
}
