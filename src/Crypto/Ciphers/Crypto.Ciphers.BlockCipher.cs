namespace Crypto.Ciphers
{
	/// <summary>
	/// Encrypt and Decrypt take an input array plus two ints and an output array plus one int.
	/// </summary>
	internal interface BlockCipher
	{
		void Encrypt(byte[] p0, int p1, int p2, byte[] p3, int p4);
		void Decrypt(byte[] p0, int p1, int p2, byte[] p3, int p4);
		int BlockSize { get; }
	}
}
