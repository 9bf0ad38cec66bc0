/*
 * Encrypt and Decrypt read inLen bytes from inbuf starting at inoff and write the result into
 * outbuf starting at outoff, and BlockSize reports the cipher's block size.
 */
namespace Crypto.Ciphers
{
	internal interface BlockCipher
	{
		void Encrypt(byte[] inbuf, int inoff, int inLen, byte[] outbuf, int outoff);
		void Decrypt(byte[] inbuf, int inoff, int inLen, byte[] outbuf, int outoff);
		int BlockSize { get; }
	}
}
