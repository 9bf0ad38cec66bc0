/*
 * Adapts a SingleKeyBlockEngine to BlockCipher and forwards each Encrypt and Decrypt call to it
 * unchanged.
 */
namespace SingleKeyCiphers
{
	internal class SingleKeyCipher : Crypto.Ciphers.BlockCipher
	{
		private SingleKeyBlockEngines.SingleKeyBlockEngine cbc;

		/// <summary>
		/// Only the key is set here; unlike the two-argument constructor, no IV is given to the
		/// engine.
		/// </summary>
		public SingleKeyCipher(byte[] key)
		{
			cbc = new SingleKeyBlockEngines.SingleKeyBlockEngine();
			cbc.setKey(key);
		}

		public SingleKeyCipher(byte[] key,byte[] iv)
		{
			cbc = new SingleKeyBlockEngines.SingleKeyBlockEngine();
			cbc.setIV(iv);
			cbc.setKey(key);
		}

		public void Encrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
			cbc.encrypt(inbuf,inoff,inLen,outbuf,outoff);
		}
		public void Decrypt(byte[] inbuf,int inoff,int inLen,byte[] outbuf,int outoff)
		{
			cbc.decrypt(inbuf,inoff,inLen,outbuf,outoff);
		}
		public int BlockSize
		{
			// Fixed at 8 bytes rather than read from the engine.
			get{ return 8;}
		}
	}
}
