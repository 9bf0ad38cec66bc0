namespace KeyedBlockCiphers
{
	internal class KeyedBlockCipher : Crypto.Ciphers.BlockCipher
	{
        KeyedBlockEngines.KeyedBlockEngine recvARCFOUR;
		public KeyedBlockCipher(byte[] key,byte[] iv)
		{
  			recvARCFOUR	= new KeyedBlockEngines.KeyedBlockEngine();
            recvARCFOUR.KeyWithIV( iv );
            recvARCFOUR.Key1(key);
		}

		public void Encrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
			recvARCFOUR.EncryptBlock( inbuf, inoff, inLen, outbuf, outoff );
		}
		public void Decrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
			recvARCFOUR.DecryptBlock( inbuf, inoff, inLen, outbuf, outoff );
		}

		public int BlockSize
		{
			get{ return recvARCFOUR.GetBlockSize();}
		}
	}
}
