namespace AlternateKeyedBlockCiphers
{
	internal class AlternateKeyedBlockCipher : Crypto.Ciphers.BlockCipher
	{
        KeyedBlockEngines.KeyedBlockEngine recvChaCha;
		public AlternateKeyedBlockCipher(byte[] key,byte[] iv)
		{
            recvChaCha = new KeyedBlockEngines.KeyedBlockEngine();
            recvChaCha.KeyWithIV( iv );
            recvChaCha.Key1( key );
		}

		public void Encrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
            recvChaCha.EncryptBlockAlternate(inbuf, inoff, inLen, outbuf, outoff);
		}
		public void Decrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
            recvChaCha.DecryptBlockAlternate(inbuf, inoff, inLen, outbuf, outoff);
		}

		public int BlockSize
		{
            get { return recvChaCha.GetBlockSize(); }
		}
	}
}
