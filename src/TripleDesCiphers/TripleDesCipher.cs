namespace TripleDesCiphers
{
	internal class TripleDesCipher : Crypto.Ciphers.BlockCipher
	{
		private DesEngines.DesEngine cbc, bstoSender, bstoRecver;
		public TripleDesCipher(byte[] key)
		{
			cbc = new DesEngines.DesEngine();
			bstoSender = new DesEngines.DesEngine();
			bstoRecver = new DesEngines.DesEngine();

			cbc.setKey(key,0);
			bstoSender.setKey(key,8);
			bstoRecver.setKey(key,16);
		}

		public void Encrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
			byte[] tmp = new byte[inLen];
			cbc.encipher(inbuf,inoff,inLen,outbuf,outoff);

			bstoSender.decipher(outbuf,outoff,tmp.Length,tmp,0);
			
			bstoRecver.encipher(tmp,0,tmp.Length,outbuf,outoff);
		}
		public void Decrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
			byte[] tmp = new byte[inLen];
			bstoRecver.decipher(inbuf,inoff,inLen,outbuf,outoff);

			bstoSender.encipher(outbuf,outoff,tmp.Length,tmp,0);

			cbc.decipher(tmp,0,tmp.Length,outbuf,outoff);
		}
		public int BlockSize
		{
			get{ return 8;}
		}
	}
}
