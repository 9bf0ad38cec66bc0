/*
 * Adapts a KeyedBlockEngine to the BlockCipher interface and sends every Encrypt and Decrypt call
 * through the engine's alternate block methods, passing buffers and offsets through unchanged.
 */
namespace AlternateKeyedBlockCiphers
{
	internal class AlternateKeyedBlockCipher : Crypto.Ciphers.BlockCipher
	{
        KeyedBlockEngines.KeyedBlockEngine aesCtr;
		public AlternateKeyedBlockCipher(byte[] key,byte[] iv)
		{
            aesCtr = new KeyedBlockEngines.KeyedBlockEngine();
            // The IV is set before the key, in the same order KeyedBlockCipher uses.
            aesCtr.SetIV( iv );
            aesCtr.SetKey( key );
		}

		public void Encrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
            aesCtr.EncryptBlockAlternate(inbuf, inoff, inLen, outbuf, outoff);
		}
		public void Decrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
            aesCtr.DecryptBlockAlternate(inbuf, inoff, inLen, outbuf, outoff);
		}

		public int BlockSize
		{
            // Reports whatever the engine returns rather than a fixed size.
            get { return aesCtr.GetBlockSize(); }
		}
	}
}
