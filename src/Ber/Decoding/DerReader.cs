using System;
using System.IO;
using System.Net.Sockets;

namespace Ber.Decoding
{
	/// <summary>  A simple ASN decoder that supports a few basic types only.
	/// 
	/// </summary>
	internal class DerReader
	{
		private byte[] buffer; // source buffer
		private int position; // decode position in source buffer

		/// <summary>  Create a new decoder to read from a byte buffer.
		/// 
		/// </summary>
		/// <param name="src">the byte buffer to read from.
		/// </param>
		public DerReader(byte[] src)
		{
			// Keeps a reference to src, not a copy, so later changes to that array show up in
			// later reads.
			this.buffer = src;
			position = 0;
		}

		/// <summary>  Read the next value from buffer and assert a type.
		/// 
		/// </summary>
		/// <param name="typ">the type expected (not a tag but a number).
		/// </param>
		public void ExpectByte(int typ)
		{
			// The byte is consumed even when the check fails, so the position has already moved
			// past it when the exception is thrown.
			int value = ReadByte();
			if (value != typ)
			{
				throw new System.IO.IOException("Assertion failed, next byte value is " + System.Convert.ToString(value, 16) + " instead of asserted " + System.Convert.ToString(typ, 16));
			}
		}

		/// <summary>  Return the the rest of the buffer.
		/// 
		/// This method only works at the beginning of a read as the
		/// decoder pointer is not reset but returns everything from the
		/// pointer to the end of the buffer.
		/// 
		/// </summary>
		/// <returns>  What remains in the ``src'' buffer, starting from our
		/// current position.
		/// </returns>
		public byte[] ReadRemaining()
		{
			// Does not move the position, so the next read starts at the same place.
			int remaining = buffer.Length - position;
			byte[] result = new byte[remaining];
			System.Array.Copy(buffer, position, result, 0, remaining);
			return result;
		}

		/// <summary>  Get the next octet from the buffer. Corresponds to
		/// the TLV's ``T'' part. Simply returns the value of the
		/// next byte in the buffer as an int. This value can
		/// be interpreted as the DER TLV encodings T value, but
		/// that's up to the caller.
		/// 
		/// </summary>
		/// <returns>  integer containing a number 0..255
		/// </returns>
		public int ReadByte()
		{
            byte[] data = buffer;
            int index;
            position = (index = position) + 1;
            // Masking gives 0..255 instead of a negative value for bytes above 0x7F.
            return data[index] & 0xFF;
		}

		/// <summary>  Read a byte sequence preceded by its length. Corresponds to
		/// the TLV's ``L'' and ``V'' parts.
		/// 
		/// </summary>
		/// <returns>  the next byte sequence.
		/// </returns>
		public byte[] ReadPrefixedBytes()
		{
			int i = ReadLength();
			return ReadBytes(i);
		}


		/// <summary>  Returns the length of the next item. Due to the varying lengths
		/// of TLV's ``L'' part, this can be a value stored in multiple
		/// bytes.
		/// 
		/// </summary>
		/// <returns>  decoded length value
		/// </returns>

		public int ReadLength()
		{
            byte[] data = buffer;
            int first, length, count, index;
            position = (index = position) + 1;
            first = data[index] & 0xFF;

            // Below 0x80 the byte is the length itself. With the high bit set, the low seven bits
            // count the length bytes that follow, most significant first. For example 0x82 0x01
            // 0x2C gives 300, and 0x80 alone gives 0.
            if ((first & 0x80) != 0)
			{
				// multiple octet length
				length = 0;

				for (count = first & (~ 0x80); count > 0; count--)
				{
					length <<= 8;

					int previous = length;
                    byte[] source = buffer;
                    int next;
                    position = (next = position) + 1;
                    length = previous | (source[next] & 0xFF);
				}

				return length;
			}

			// it's only a single byte length so return it
			return first;
		}
		
		/// <summary>  Take a part of the buffer. The buffer returned is a
		/// sub-buffer of the portion starting at the current read
		/// position with len characters.
		/// 
		/// This is useful to copy byte sequences or strings from
		/// the source buffer.
		/// 
		/// </summary>
		/// <param name="len">the amount of chars to copy.
		/// </param>
		/// <returns>  a new buffer containing len chars from the current
		/// read position.
		/// </returns>
		internal byte[] ReadBytes(int len)
		{
			// This check runs before copying, so a negative or oversized length throws and leaves
			// the position unchanged.
			if (len < 0 || len > buffer.Length - position)
			{
				throw new System.IO.IOException("Invalid length " + len + ", only " + (buffer.Length - position) + " bytes remaining");
			}
			byte[] result = new byte[len];
			System.Array.Copy(buffer, position, result, 0, len);
			position += len;
			return result;
		}

		/// <summary>  Indicates whether there are more octets to read.
		/// 
		/// </summary>
		/// <returns>  true if there are more, false otherwise
		/// </returns>
		public bool HasMore()
		{
			return position < buffer.Length;
		}
	}
}
