using System;
using System.IO;
using EnterpriseDT.Net.Ftp.Ssh;
using Org.BouncyCastle.Utilities.Zlib;

namespace Compression.Codecs
{
	/// <summary>
	/// zlib compression of SSH payloads (RFC 4253 section 6.2): one stream per direction, each
	/// packet ended with a partial flush so the peer can inflate it at once.
	/// </summary>
	internal class ZlibCompressor : ICompressor
	{
		private ZStream deflater, inflater;
		private byte[] buffer = new byte[65536];

		public void Init(CompressionType type, int level)
		{
			deflater = new ZStream();
			deflater.deflateInit(level);
			inflater = new ZStream();
			inflater.inflateInit();
		}

		public byte[] Compress(byte[] data)
		{
			return Run(deflater, data, true);
		}

		public byte[] Decompress(byte[] data)
		{
			return Run(inflater, data, false);
		}

		private byte[] Run(ZStream z, byte[] data, bool compress)
		{
			MemoryStream result = new MemoryStream();
			z.next_in = data;
			z.next_in_index = 0;
			z.avail_in = data.Length;
			do
			{
				z.next_out = buffer;
				z.next_out_index = 0;
				z.avail_out = buffer.Length;
				int status = compress ? z.deflate(JZlib.Z_PARTIAL_FLUSH) : z.inflate(JZlib.Z_PARTIAL_FLUSH);
				if (status != JZlib.Z_OK && status != JZlib.Z_BUF_ERROR)
					throw new IOException("zlib error " + status + (z.msg != null ? ": " + z.msg : ""));
				result.Write(buffer, 0, buffer.Length - z.avail_out);
			} while (z.avail_out == 0 || z.avail_in > 0);
			return result.ToArray();
		}
	}
}
