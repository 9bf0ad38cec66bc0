/*
 * Adapts a KeyedBlockEngine to BlockCipher through the engine's standard EncryptBlock and
 * DecryptBlock calls. It sets the IV before the key and takes its block size from the engine.
 */
namespace KeyedBlockCiphers
{
	internal class KeyedBlockCipher : Crypto.Ciphers.BlockCipher
	{
        KeyedBlockEngines.KeyedBlockEngine aesCbc;
		public KeyedBlockCipher(byte[] key,byte[] iv)
		{
  			aesCbc	= new KeyedBlockEngines.KeyedBlockEngine();
            aesCbc.SetIV( iv );
            aesCbc.SetKey(key);
		}

		public void Encrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
			// Offsets and length go straight to the engine; this class does no blocking or
			// padding.
			aesCbc.EncryptBlock( inbuf, inoff, inLen, outbuf, outoff );
		}
		public void Decrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
			aesCbc.DecryptBlock( inbuf, inoff, inLen, outbuf, outoff );
		}

		public int BlockSize
		{
			get{ return aesCbc.GetBlockSize();}
		}
	}
}
