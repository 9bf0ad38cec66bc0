/*
 * Declares a codec that Init sets up with a compression type and level, and that maps whole byte
 * arrays in both directions.
 */
namespace Compression.Codecs
{
	internal interface ICompressor
	{
		void Init(EnterpriseDT.Net.Ftp.Ssh.CompressionType type, int level);
		byte[] Compress(byte[] data);
		byte[] Decompress(byte[] data);
	}
}
