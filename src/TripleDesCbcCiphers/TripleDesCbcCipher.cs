/*
 * Implements triple DES in CBC fashion as encrypt-decrypt-encrypt over three DesEngine instances
 * keyed from offsets 0, 8 and 16 of one key array. It processes 8 bytes at a time. After each
 * block, all three engines take that block's ciphertext as their next IV, so encryption and
 * decryption chain the same way.
 */
namespace TripleDesCbcCiphers
{
	internal class TripleDesCbcCipher : Crypto.Ciphers.BlockCipher
	{
		private DesEngines.DesEngine des1, des2, des3;
		public TripleDesCbcCipher(byte[] key)
		{
			des1 = new DesEngines.DesEngine();
			des2 = new DesEngines.DesEngine();
			des3 = new DesEngines.DesEngine();

			// The key needs at least 24 bytes because the three engines read from offsets 0, 8 and
			// 16.
			des1.setKey(key,0);
			des2.setKey(key,8);
			des3.setKey(key,16);
		}
        public TripleDesCbcCipher(byte[] key,byte[] iv)
		{
			des1 = new DesEngines.DesEngine();
            des1.setIV(iv);
			des2 = new DesEngines.DesEngine();
            des2.setIV(iv);
			des3 = new DesEngines.DesEngine();
            des3.setIV(iv);

			des1.setKey(key,0);
			des2.setKey(key,8);
			des3.setKey(key,16);
		}

		public void Encrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
			byte[] tmp = new byte[8];

			// The loop always works on whole 8-byte blocks, so inLen should be a multiple of 8.
			for(int i=0;i<inLen;i+=8)
			{
				des1.encipher(inbuf,inoff+i,8,outbuf,outoff+i);
				// tmp holds the middle stage, so outbuf is written twice for each block.
				des2.decipher(outbuf,outoff+i,8,tmp,0);
				des3.encipher(tmp,0,8,outbuf,outoff+i);
				//each DES uses its internal iv
				des1.setIV(outbuf,outoff+i);
				des2.setIV(outbuf,outoff+i);
				des3.setIV(outbuf,outoff+i);
			}
		}
		public void Decrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
			byte[] tmp = new byte[8];

			for(int i=0;i<inLen;i+=8)
			{
				// Decryption runs the stages in reverse order: des3 decipher, des2 encipher, des1
				// decipher.
				des3.decipher(inbuf,inoff+i,8,outbuf,outoff+i);
				des2.encipher(outbuf,outoff+i,8,tmp,0);
				des1.decipher(tmp,0,8,outbuf,outoff+i);
				//each DES uses its internal iv
				des3.setIV(inbuf,inoff+i);
				des2.setIV(inbuf,inoff+i);
				des1.setIV(inbuf,inoff+i);
			}
		}
		public int BlockSize
		{
			get{ return 8;}
		}
	}
}
