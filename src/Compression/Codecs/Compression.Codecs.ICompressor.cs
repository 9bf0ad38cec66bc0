namespace Compression.Codecs
{
	/// <summary>
	/// Compress and Decompress hand back an array instead of filling a caller's buffer.
	/// </summary>
	internal interface ICompressor
	{
		void Init(EnterpriseDT.Net.Ftp.Ssh.CompressionType p0, int p1);
		byte[] Compress(byte[] p0);
		byte[] Decompress(byte[] p0);
	}
}
