/*
 * Encodes and decodes the big-endian SSH data types of RFC 4251 section 5. PacketWriter appends to
 * a MemoryStream it owns, and ToByteArray returns what has been written. SSHDataReader walks a
 * byte range with a cursor that each Read call advances, and it throws IOException rather than
 * read past the end of that range. Both sides use four-byte big-endian lengths, so whatever
 * WriteString writes, ReadString reads back. mpints pass through BigInteger, which wraps
 * BouncyCastle's integer and maps zero to an empty body in both directions, while BigEndianWriter
 * does the same four-byte conversion in place on an existing array.
 */
using System;
using System.IO;
using System.Text;

namespace SshWire
{
	/// <summary>
	/// Builds SSH wire data (RFC 4251 section 5): big-endian integers, length-prefixed strings and
	/// mpints.
	/// </summary>
	internal class PacketWriter : IDisposable
	{
		/// <summary>
		/// Owned by this writer and released by Dispose; every Write method appends at the stream's
		/// current end.
		/// </summary>
		private MemoryStream stream;

		public PacketWriter() : this(64) { }

		public PacketWriter(int capacity)
		{
			// The capacity is only a starting size, since MemoryStream grows as writes go past it;
			// the default of 64 gives an initial buffer of 80 bytes.
			stream = new MemoryStream(capacity + 16);
		}

		/// <summary>
		/// Written as one byte, so only enum values up to 255 survive the cast.
		/// </summary>
		public void WritePacketType(EnterpriseDT.Net.Ssh.Routrek.SSHCV2.PacketType type)
		{
			stream.WriteByte((byte)type);
		}

		public void WriteByte(byte b) { stream.WriteByte(b); }

		/// <summary>
		/// Any nonzero byte reads back as true through ReadBool, but this always writes exactly 0
		/// or 1.
		/// </summary>
		public void WriteBool(bool b) { stream.WriteByte(b ? (byte)1 : (byte)0); }

		/// <summary>
		/// The cast keeps the bit pattern, so -1 is written as FF FF FF FF.
		/// </summary>
		public void WriteInt32(int v) { WriteUInt32((uint)v); }

		public void WriteUInt32(int v) { WriteUInt32((uint)v); }

		public void WriteUInt32(uint v)
		{
			// Most significant byte first: 0x01020304 is written as 01 02 03 04.
			stream.WriteByte((byte)(v >> 24));
			stream.WriteByte((byte)(v >> 16));
			stream.WriteByte((byte)(v >> 8));
			stream.WriteByte((byte)v);
		}

		public void WriteUInt64(long v)
		{
			// The high half goes first; 0x100000002 is written as 00 00 00 01 00 00 00 02.
			WriteUInt32((uint)(v >> 32));
			WriteUInt32((uint)v);
		}

		/// <summary>Writes raw bytes without a length.</summary>
		public void WriteBytes(byte[] data) { stream.Write(data, 0, data.Length); }

		/// <summary>
		/// No length prefix is added, so the caller supplies one wherever the format needs it.
		/// </summary>
		public void WriteBytes(byte[] data, int offset, int length) { stream.Write(data, offset, length); }

		/// <summary>Writes a length-prefixed string.</summary>
		public void WriteString(byte[] data) { WriteAsString(data, 0, data.Length); }

		/// <summary>
		/// The prefix counts UTF-8 bytes rather than characters, so "é" gets a length of 2.
		/// </summary>
		public void WriteString(string s) { WriteString(Encoding.UTF8.GetBytes(s)); }

		public void WriteAsString(byte[] data, int offset, int length)
		{
			// The prefix is the length argument, not data.Length, so only the slice is described
			// and sent.
			WriteUInt32(length);
			stream.Write(data, offset, length);
		}

		/// <summary>Writes a multiple precision integer (two's complement, minimal length).</summary>
		public void WriteMPInt(EnterpriseDT.Util.BigInteger v)
		{
			// Zero becomes a bare prefix of 00 00 00 00; 128 becomes 00 00 00 02 00 80, because
			// the sign byte keeps it positive.
			WriteString(v.ToSshBytes());
		}

		/// <summary>
		/// Returns every byte written so far, independent of the stream's position.
		/// </summary>
		public byte[] ToByteArray() { return stream.ToArray(); }

		public int Length { get { return (int)stream.Length; } }

		public void Dispose() { stream.Dispose(); }
	}
}

namespace SshWire
{
	/// <summary>Big-endian integer stores into a byte array.</summary>
	internal static class BigEndianWriter
	{
		/// <summary>
		/// Stores at off through off+3, and needs four bytes of room from off.
		/// </summary>
		public static void SetInt(byte[] buf, int off, int v)
		{
			buf[off] = (byte)(v >> 24);
			buf[off + 1] = (byte)(v >> 16);
			buf[off + 2] = (byte)(v >> 8);
			buf[off + 3] = (byte)v;
		}

		public static int GetInt(byte[] buf, int off)
		{
			// The top byte carries the sign, so FF FF FF FE reads as -2.
			return (buf[off] << 24) | (buf[off + 1] << 16) | (buf[off + 2] << 8) | buf[off + 3];
		}
	}
}

namespace EnterpriseDT.Net.Ssh.Routrek.SSHC
{
	/// <summary>
	/// Reads SSH wire data (RFC 4251 section 5) from a byte array.
	/// </summary>
	internal class SSHDataReader
	{
		/// <summary>
		/// The array is shared, not copied, and offset is the cursor that every Read call advances.
		/// </summary>
		protected byte[] data;
		protected int offset;
		/// <summary>
		/// Exclusive bound; nothing at or past it is ever read.
		/// </summary>
		private int end;

		public SSHDataReader(byte[] data) : this(data, 0, data.Length) { }

		public SSHDataReader(byte[] data, int offset, int length)
		{
			this.data = data;
			this.offset = offset;
			// With offset 5 and length 10, reading stops before index 15.
			this.end = offset + length;
		}

		/// <summary>Bytes not yet read.</summary>
		public int Available { get { return end - offset; } }

		public int Offset { get { return offset; } }

		private void Need(int n)
		{
			// A negative n comes from a length field with its top bit set, such as 80 00 00 00.
			// Comparing end - offset avoids the overflow that offset + n could cause, and on
			// failure the cursor does not move.
			if (n < 0 || end - offset < n)
				throw new IOException("Unexpected end of SSH data");
		}

		public byte ReadByte()
		{
			Need(1);
			return data[offset++];
		}

		public bool ReadBool() { return ReadByte() != 0; }

		public int ReadInt32()
		{
			Need(4);
			// Big-endian, the inverse of PacketWriter.WriteUInt32.
			int v = (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
			offset += 4;
			return v;
		}

		public uint ReadUInt32() { return (uint)ReadInt32(); }

		public long ReadInt64()
		{
			// Both halves are zero-extended from uint, so a low half with bit 31 set does not
			// spill sign bits into the high half.
			long hi = ReadUInt32();
			return (hi << 32) | ReadUInt32();
		}

		public byte[] ReadBytes(int n)
		{
			Need(n);
			// A fresh copy, so later changes to the source array do not reach the result.
			byte[] r = new byte[n];
			Buffer.BlockCopy(data, offset, r, 0, n);
			offset += n;
			return r;
		}

		/// <summary>Reads a length-prefixed string.</summary>
		public byte[] ReadString()
		{
			// The four-byte length is consumed first, so the cursor has already moved by 4 if the
			// body is too short.
			return ReadBytes(ReadInt32());
		}

		public string ReadUTF8String() { return Encoding.UTF8.GetString(ReadString()); }

		public EnterpriseDT.Util.BigInteger ReadMPInt()
		{
			// An empty string body gives zero, matching WriteMPInt.
			return new EnterpriseDT.Util.BigInteger(ReadString());
		}
	}
}

namespace EnterpriseDT.Net.Ssh.Routrek.SSHCV2
{
	/// <summary>SSH-2 reader for key blobs and packets.</summary>
	internal class SSH2DataReader : EnterpriseDT.Net.Ssh.Routrek.SSHC.SSHDataReader
	{
		/// <summary>
		/// Both constructors only forward to SSHDataReader.
		/// </summary>
		public SSH2DataReader(byte[] data) : base(data) { }
		public SSH2DataReader(byte[] data, int offset, int length) : base(data, offset, length) { }
	}
}

namespace EnterpriseDT.Util
{
	/// <summary>
	/// Arbitrary-precision integer used by the key codecs; built on BouncyCastle's.
	/// </summary>
	public class BigInteger
	{
		private Org.BouncyCastle.Math.BigInteger value;

		/// <summary>From big-endian two's-complement bytes (an SSH mpint body).</summary>
		public BigInteger(byte[] data)
		{
			// An empty mpint body stands for zero; any other body is read as big-endian two's
			// complement.
			value = data.Length == 0 ? Org.BouncyCastle.Math.BigInteger.Zero : new Org.BouncyCastle.Math.BigInteger(data);
		}

		public BigInteger(Org.BouncyCastle.Math.BigInteger v) { value = v; }

		public Org.BouncyCastle.Math.BigInteger Value { get { return value; } }

		/// <summary>Big-endian bytes; signed keeps a leading zero byte where the top bit is set.</summary>
		public byte[] getBytes(bool signed)
		{
			// 128 gives 00 80 when signed and 80 when unsigned.
			return signed ? value.ToByteArray() : value.ToByteArrayUnsigned();
		}

		public byte[] getBytes() { return value.ToByteArrayUnsigned(); }

		internal byte[] ToSshBytes()
		{
			// The inverse of the byte[] constructor: zero gives an empty body, and any other value
			// gives minimal two's complement.
			return value.SignValue == 0 ? new byte[0] : value.ToByteArray();
		}

		public override bool Equals(object o)
		{
			BigInteger b = o as BigInteger;
			// Compares the wrapped values, so null or an object of another type is never equal.
			return b != null && value.Equals(b.value);
		}

		public override int GetHashCode() { return value.GetHashCode(); }

		public override string ToString() { return value.ToString(); }
	}
}
