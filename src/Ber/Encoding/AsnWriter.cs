using System.IO;
using System.Net.Sockets;

namespace Ber.Encoding
{
	/// <summary>  A simple ASN encoder that supports a few basic types only.
	/// 
	/// </summary>
	internal class AsnWriter
	{
		private System.IO.MemoryStream stream;

		/// <summary>  Create a new DER encoder.
		/// 
		/// </summary>
		public AsnWriter()
		{
			stream = new System.IO.MemoryStream();
		}

		public void WriteByte(int i)
		{
            // Only the low eight bits of i are written.
            stream.WriteByte((byte) i);
		}

		/// <summary>  Encode an byte sequence (string or octet sequence).
		/// 
		/// </summary>
		/// <param name="array">the byte sequence to encode.
		/// </param>
		public void WriteBlock(byte[] array)
		{
		    // The length goes before the content, which is the layout ReadPrefixedBytes reads
		    // back.
		    WriteLength(array.Length);
            stream.Write(array, 0, array.Length);
		}

		/// <summary>  Add already encoded objects to the sequence.
		/// 
		/// </summary>
		/// <param name="array">the sequnece to add.
		/// </param>
		public void WriteRaw(byte[] array)
		{
			// No length prefix is added, so the caller must pass bytes already in final form.
			stream.Write(array, 0, array.Length);
		}

		/// <summary>  Encode the length of a data block.
		/// 
		/// </summary>
		/// <param name="len">the length of the block follwing.
		/// 
		/// </param>
		public void WriteLength(int len)
		{
			// Lengths under 128 take one byte. Longer ones use 0x81..0x84 and then the length in
			// that many bytes, high byte first, so 300 becomes 0x82 0x01 0x2C.
			if (len < 128)
			{
				stream.WriteByte((byte) len);
				return ;
			}

			if (len < (1 << 8))
			{
                stream.WriteByte((byte)0x81);
                stream.WriteByte((byte)len);
				return ;
			}

			if (len < (1 << 16))
			{
                stream.WriteByte((byte)0x82);
                stream.WriteByte((byte)(len >> 8));
                stream.WriteByte((byte)len);
				return ;
			}

			if (len < (1 << 24))
			{
                stream.WriteByte((byte)0x83);
                stream.WriteByte((byte)(len >> 16));
                stream.WriteByte((byte)(len >> 8));
                stream.WriteByte((byte)len);
				return ;
			}

            stream.WriteByte((byte)0x84);
			stream.WriteByte((byte) (len >> 24));
			stream.WriteByte((byte) (len >> 16));
			stream.WriteByte((byte) (len >> 8));
			stream.WriteByte((byte) len);
		}

		public byte[] GetBytes()
		{
			// ToArray returns a copy, so the writer can keep appending after this call.
			return stream.ToArray();
		}
	}
}
