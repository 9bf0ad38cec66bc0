/*
 * Lets a caller test whether a key byte array is in this format, and decode it.
 */
namespace Crypto.Hashing
{
	internal interface IPublicKeyFormat
	{
		bool IsFormatted(byte[] key);
		byte[] DecodeKey(byte[] key);
	}
}
