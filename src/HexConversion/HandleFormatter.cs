/*
 * Converts between byte arrays and uppercase hex strings, two digits per byte, parsing digits of
 * either case through HexDigitValue.
 */
using System;
using System.Text;

namespace HexConversion
{
	internal class HandleFormatter
    {
        public static string ToHexString(byte[] bytes)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                stringBuilder.Append(bytes[i].ToString("X2"));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Encodes count bytes starting at offset; the caller must keep offset+count within the
        /// array.
        /// </summary>
        public static string ToHexRange(byte[] bytes, int offset, int count)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = offset; i < offset + count; i++)
            {
                stringBuilder.Append(bytes[i].ToString("X2"));
            }
            return stringBuilder.ToString();
        }

        public static byte[] FromHexString(string hex)
        {
			int length = hex.Length;
			byte[] array = new byte[(length + 1) / 2];
			int hexPos = 0;
			int bytePos = 0;
			// An odd-length string reads as if left-padded with 0: "ABC" yields 0x0A, 0xBC,
			// filling (3+1)/2 = 2 bytes.
			if (length % 2 == 1)
			{
				array[bytePos++] = (byte)HexDigitValue(hex[hexPos++]);
			}
			while (hexPos < length)
			{
				// Each pair gives high nibble then low nibble, e.g. "3F" -> (3<<4)|15 = 0x3F.
				array[bytePos++] = (byte)((HexDigitValue(hex[hexPos++]) << 4) | HexDigitValue(hex[hexPos++]));
			}
			return array;
		}

		public static int HexDigitValue(char digit)
        {
            if (digit >= '0' && digit <= '9')
            {
                return digit - 48;
            }
            if (digit >= 'A' && digit <= 'F')
            {
                return digit - 65 + 10;
            }
            if (digit >= 'a' && digit <= 'f')
            {
                return digit - 97 + 10;
            }
            // Any other character, including whitespace or a "0x" prefix, aborts the whole
            // conversion.
            throw new ArgumentException("invalid hex digit '" + digit + "'");
        }
    }
}
