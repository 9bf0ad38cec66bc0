/*
 * Wraps block ciphers for SSH packet encryption in three forms: AES with CBC and CTR chaining done
 * by hand, Blowfish in CBC through the library's mode, and single DES on one block with an IV the
 * caller supplies. KeyedBlockEngine and SingleKeyBlockEngine keep chaining state between calls, so
 * data must pass through them in stream order. For SingleKeyBlockEngine the IV must be set before
 * the key, because setKey hands the IV to the cipher when it initialises it.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using EnterpriseDT.BouncyCastle.Crypto.Engines;

namespace KeyedBlockEngines
{
	/// <summary>
	/// AES on the .NET engine, chained as CBC (EncryptBlock/DecryptBlock) or as CTR (the
	/// Alternate pair, RFC 4344). Chaining state carries over between calls.
	/// </summary>
	internal class KeyedBlockEngine
	{
		private IBlockCipher encryptor, decryptor;
		private byte[] iv, decryptIv, counter, stream;

		public void SetIV(byte[] iv)
		{
			// Three independent copies: the CBC encrypt chain, the CBC decrypt chain and the CTR
			// counter each advance on their own.
			this.iv = (byte[])iv.Clone();
			decryptIv = (byte[])iv.Clone();
			counter = (byte[])iv.Clone();
		}

		public void SetKey(byte[] key)
		{
			encryptor = new AesDotNETEngine();
			encryptor.Init(true, new KeyParameter(key));
			decryptor = new AesDotNETEngine();
			decryptor.Init(false, new KeyParameter(key));
			stream = new byte[16];
		}

		public int GetBlockSize() { return 16; }

		/// <summary>
		/// len must be a multiple of 16; each ciphertext block becomes the IV for the next,
		/// including across calls.
		/// </summary>
		public void EncryptBlock(byte[] input, int inOff, int len, byte[] output, int outOff)
		{
			byte[] block = new byte[16];
			for (int i = 0; i < len; i += 16)
			{
				for (int j = 0; j < 16; j++)
					block[j] = (byte)(input[inOff + i + j] ^ iv[j]);
				encryptor.ProcessBlock(block, 0, output, outOff + i);
				Buffer.BlockCopy(output, outOff + i, iv, 0, 16);
			}
		}

		public void DecryptBlock(byte[] input, int inOff, int len, byte[] output, int outOff)
		{
			byte[] cipherText = new byte[16];
			for (int i = 0; i < len; i += 16)
			{
				// The ciphertext is copied before decrypting, so output may be the same buffer as
				// input and the copy still serves as the next IV.
				Buffer.BlockCopy(input, inOff + i, cipherText, 0, 16);
				decryptor.ProcessBlock(cipherText, 0, output, outOff + i);
				for (int j = 0; j < 16; j++)
					output[outOff + i + j] ^= decryptIv[j];
				Buffer.BlockCopy(cipherText, 0, decryptIv, 0, 16);
			}
		}

		public void EncryptBlockAlternate(byte[] input, int inOff, int len, byte[] output, int outOff)
		{
			for (int i = 0; i < len; i += 16)
			{
				encryptor.ProcessBlock(counter, 0, stream, 0);
				// A final partial block uses only the first len - i keystream bytes; the counter
				// still advances once per 16-byte step.
				for (int j = 0; j < 16 && i + j < len; j++)
					output[outOff + i + j] = (byte)(input[inOff + i + j] ^ stream[j]);
				// Big-endian increment with carry: ...00 FF becomes ...01 00, and the loop stops
				// at the first byte that does not wrap to zero.
				for (int k = 15; k >= 0 && ++counter[k] == 0; k--) { }
			}
		}

		/// <summary>CTR decryption is the same keystream XOR.</summary>
		public void DecryptBlockAlternate(byte[] input, int inOff, int len, byte[] output, int outOff)
		{
			EncryptBlockAlternate(input, inOff, len, output, outOff);
		}
	}
}

namespace SingleKeyBlockEngines
{
	/// <summary>Blowfish in CBC mode (blowfish-cbc).</summary>
	internal class SingleKeyBlockEngine
	{
		private byte[] iv = new byte[8];
		private CbcBlockCipher enc, dec;

		public void setIV(byte[] iv) { this.iv = (byte[])iv.Clone(); }

		public void setKey(byte[] key)
		{
			enc = new CbcBlockCipher(new BlowfishEngine());
			enc.Init(true, new ParametersWithIV(new KeyParameter(key), iv, 0, 8));
			dec = new CbcBlockCipher(new BlowfishEngine());
			dec.Init(false, new ParametersWithIV(new KeyParameter(key), iv, 0, 8));
		}

		public void encrypt(byte[] input, int inOff, int len, byte[] output, int outOff)
		{
			// len must be a multiple of 8; CbcBlockCipher carries the chaining value between
			// calls.
			for (int i = 0; i < len; i += 8)
				enc.ProcessBlock(input, inOff + i, output, outOff + i);
		}

		public void decrypt(byte[] input, int inOff, int len, byte[] output, int outOff)
		{
			for (int i = 0; i < len; i += 8)
				dec.ProcessBlock(input, inOff + i, output, outOff + i);
		}
	}
}

namespace DesEngines
{
	/// <summary>
	/// Single DES on one 8-byte block, XORed with the IV the caller sets: encipher gives
	/// E(in ^ iv), decipher gives D(in) ^ iv. The caller moves the IV along.
	/// </summary>
	internal class DesEngine
	{
		private byte[] iv = new byte[8];
		private DesEngineBlock enc, dec;

		private class DesEngineBlock
		{
			/// <summary>
			/// Fully qualified because this outer class is also named DesEngine.
			/// </summary>
			internal IBlockCipher cipher = new Org.BouncyCastle.Crypto.Engines.DesEngine();
		}

		public void setIV(byte[] iv) { setIV(iv, 0); }

		/// <summary>
		/// Copies exactly 8 bytes from b, starting at off.
		/// </summary>
		public void setIV(byte[] b, int off) { Buffer.BlockCopy(b, off, iv, 0, 8); }

		public void setKey(byte[] key, int off)
		{
			byte[] k = new byte[8];
			Buffer.BlockCopy(key, off, k, 0, 8);
			enc = new DesEngineBlock();
			enc.cipher.Init(true, new KeyParameter(k));
			dec = new DesEngineBlock();
			dec.cipher.Init(false, new KeyParameter(k));
		}

		/// <summary>
		/// Processes exactly one 8-byte block whatever len says; decipher does the same.
		/// </summary>
		public void encipher(byte[] input, int inOff, int len, byte[] output, int outOff)
		{
			byte[] block = new byte[8];
			for (int j = 0; j < 8; j++)
				block[j] = (byte)(input[inOff + j] ^ iv[j]);
			enc.cipher.ProcessBlock(block, 0, output, outOff);
		}

		public void decipher(byte[] input, int inOff, int len, byte[] output, int outOff)
		{
			byte[] block = new byte[8];
			dec.cipher.ProcessBlock(input, inOff, block, 0);
			for (int j = 0; j < 8; j++)
				output[outOff + j] = (byte)(block[j] ^ iv[j]);
		}
	}
}
