/*
 * Applies triple DES as encrypt-decrypt-encrypt over the whole input in one pass, using three
 * DesEngine instances keyed from offsets 0, 8 and 16 of the key. This class never sets an IV.
 */
namespace TripleDesCiphers
{
	internal class TripleDesCipher : Crypto.Ciphers.BlockCipher
	{
		private DesEngines.DesEngine des1, des2, des3;
		public TripleDesCipher(byte[] key)
		{
			des1 = new DesEngines.DesEngine();
			des2 = new DesEngines.DesEngine();
			des3 = new DesEngines.DesEngine();

			des1.setKey(key,0);
			des2.setKey(key,8);
			des3.setKey(key,16);
		}

		public void Encrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
			// tmp holds the middle stage; outbuf first receives the des1 output and is then
			// overwritten by des3.
			byte[] tmp = new byte[inLen];
			des1.encipher(inbuf,inoff,inLen,outbuf,outoff);

			des2.decipher(outbuf,outoff,tmp.Length,tmp,0);
			
			des3.encipher(tmp,0,tmp.Length,outbuf,outoff);
		}
		public void Decrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
			byte[] tmp = new byte[inLen];
			// Decryption reverses the order of the stages and swaps encipher and decipher in each.
			des3.decipher(inbuf,inoff,inLen,outbuf,outoff);

			des2.encipher(outbuf,outoff,tmp.Length,tmp,0);

			des1.decipher(tmp,0,tmp.Length,outbuf,outoff);
		}
		public int BlockSize
		{
			get{ return 8;}
		}
	}
}
