using System;
using System.Reflection;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// bcrypt_pbkdf, the passphrase key derivation of encrypted OpenSSH private keys: SHA-512 of
	/// the passphrase and salt fed through an expensive Blowfish key schedule ("eksblowfish").
	/// </summary>
	internal static class BcryptPbkdf
	{
		private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("OxychromaticBlowfishSwatDynamite");

		/// <summary>Blowfish's initial P-array and S-boxes (digits of pi), as BouncyCastle holds them.</summary>
		private static uint[] Constant(string name)
		{
			return (uint[])typeof(BlowfishEngine).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		}

		private static readonly uint[] InitialP = Constant("KP");
		private static readonly uint[] InitialS = Join(Constant("KS0"), Constant("KS1"), Constant("KS2"), Constant("KS3"));

		private static uint[] Join(params uint[][] parts)
		{
			uint[] all = new uint[1024];
			for (int i = 0; i < 4; i++)
				Array.Copy(parts[i], 0, all, i * 256, 256);
			return all;
		}

		internal static byte[] DeriveKey(byte[] password, byte[] salt, int keyLength, int rounds)
		{
			byte[] key = new byte[keyLength];
			int stride = (keyLength + 31) / 32;
			int amount = (keyLength + stride - 1) / stride;
			using (SHA512 sha = SHA512.Create())
			{
				byte[] shaPass = sha.ComputeHash(password);
				byte[] countSalt = new byte[salt.Length + 4];
				Buffer.BlockCopy(salt, 0, countSalt, 0, salt.Length);
				int remaining = keyLength;
				for (int count = 1; remaining > 0; count++)
				{
					countSalt[salt.Length] = (byte)(count >> 24);
					countSalt[salt.Length + 1] = (byte)(count >> 16);
					countSalt[salt.Length + 2] = (byte)(count >> 8);
					countSalt[salt.Length + 3] = (byte)count;
					byte[] tmp = Hash(shaPass, sha.ComputeHash(countSalt));
					byte[] output = (byte[])tmp.Clone();
					for (int r = 1; r < rounds; r++)
					{
						tmp = Hash(shaPass, sha.ComputeHash(tmp));
						for (int j = 0; j < output.Length; j++)
							output[j] ^= tmp[j];
					}
					int n = Math.Min(amount, remaining), i;
					for (i = 0; i < n; i++)
					{
						int dest = i * stride + (count - 1);
						if (dest >= keyLength)
							break;
						key[dest] = output[i];
					}
					remaining -= i;
				}
			}
			return key;
		}

		/// <summary>bcrypt_hash: 64 rounds of the expensive key schedule, then the magic text encrypted 64 times.</summary>
		private static byte[] Hash(byte[] shaPass, byte[] shaSalt)
		{
			uint[] p = (uint[])InitialP.Clone(), s = (uint[])InitialS.Clone();
			Expand(p, s, shaSalt, shaPass);
			for (int i = 0; i < 64; i++)
			{
				Expand(p, s, null, shaSalt);
				Expand(p, s, null, shaPass);
			}
			uint[] data = new uint[8];
			int pos = 0;
			for (int i = 0; i < 8; i++)
				data[i] = Word(Magic, ref pos);
			for (int i = 0; i < 64; i++)
				for (int j = 0; j < 8; j += 2)
					Encipher(p, s, ref data[j], ref data[j + 1]);
			byte[] result = new byte[32];
			for (int i = 0; i < 8; i++)
			{
				result[4 * i + 3] = (byte)(data[i] >> 24);
				result[4 * i + 2] = (byte)(data[i] >> 16);
				result[4 * i + 1] = (byte)(data[i] >> 8);
				result[4 * i] = (byte)data[i];
			}
			return result;
		}

		/// <summary>Blowfish_expandstate (data given) or Blowfish_expand0state (data null).</summary>
		private static void Expand(uint[] p, uint[] s, byte[] data, byte[] key)
		{
			int pos = 0;
			for (int i = 0; i < 18; i++)
				p[i] ^= Word(key, ref pos);
			uint l = 0, r = 0;
			pos = 0;
			for (int i = 0; i < 18 + 1024; i += 2)
			{
				if (data != null)
				{
					l ^= Word(data, ref pos);
					r ^= Word(data, ref pos);
				}
				Encipher(p, s, ref l, ref r);
				if (i < 18)
				{
					p[i] = l;
					p[i + 1] = r;
				}
				else
				{
					s[i - 18] = l;
					s[i - 17] = r;
				}
			}
		}

		private static uint Word(byte[] data, ref int pos)
		{
			uint w = 0;
			for (int i = 0; i < 4; i++)
			{
				w = (w << 8) | data[pos];
				pos = (pos + 1) % data.Length;
			}
			return w;
		}

		private static uint F(uint[] s, uint x)
		{
			return ((s[x >> 24] + s[0x100 + ((x >> 16) & 0xff)]) ^ s[0x200 + ((x >> 8) & 0xff)]) + s[0x300 + (x & 0xff)];
		}

		private static void Encipher(uint[] p, uint[] s, ref uint xl, ref uint xr)
		{
			uint l = xl ^ p[0], r = xr;
			for (int i = 1; i <= 16; i += 2)
			{
				r ^= F(s, l) ^ p[i];
				l ^= F(s, r) ^ p[i + 1];
			}
			xl = r ^ p[17];
			xr = l;
		}
	}
}
