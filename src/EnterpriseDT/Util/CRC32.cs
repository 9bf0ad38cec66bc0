using System;
using System.IO;

namespace EnterpriseDT.Util
{
    /// <summary>
    /// The CRC-32 (IEEE 802.3) of a file or a part of it.
    /// </summary>
    public class CRC32
    {
        private static readonly uint[] table = MakeTable();

        private static uint[] MakeTable()
        {
            uint[] t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        public uint CalculateCRC(string path)
        {
            return CalculateCRC(path, 0, -1);
        }

        /// <summary>
        /// The CRC of length bytes from offset on, or of all bytes from offset on when length is
        /// negative; a negative offset starts at the beginning.
        /// </summary>
        public uint CalculateCRC(string path, long offset, long length)
        {
            uint crc = 0xFFFFFFFF;
            byte[] buffer = new byte[65536];
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (offset > 0)
                    stream.Seek(offset, SeekOrigin.Begin);
                long remaining = length < 0 ? long.MaxValue : length;
                int count;
                while (remaining > 0 && (count = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining))) > 0)
                {
                    for (int i = 0; i < count; i++)
                        crc = table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                    remaining -= count;
                }
            }
            return crc ^ 0xFFFFFFFF;
        }
    }
}
