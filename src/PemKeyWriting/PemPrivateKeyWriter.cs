/*
 * Serializes a private key as PEM. EncryptAndWrite stores the key bytes, triple-DES encrypting
 * them when a passphrase is given and recording the IV in headers. WritePem then writes the BEGIN
 * line, any headers, the Base64 body and the END line, so it must run after EncryptAndWrite.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

using PemKeyBase;

namespace PemKeyWriting
{
	/// <summary>
	/// Writes a private key in PEM format, optionally encrypted
	/// with DES-EDE3-CBC when a passphrase is given.
	/// </summary>
	internal class PemPrivateKeyWriter: PemKeyBase2
	{
		public void WritePem(StreamWriter writer)
		{
			writer.WriteLine("-----BEGIN " + pemType + "-----");
			if(headers.Count > 0)
			{
				//Have headers 
				foreach (string headerName in headers.Keys)
				{
					string headerValue = (string) headers[headerName];
					writer.Write(headerName + ": ");
					// Long values are split with trailing backslashes; the first piece leaves room
					// for the name and ": ", so an 8-character name gets a 54-character first
					// piece, then 64-character pieces.
					if (headerName.Length + headerValue.Length + 2 > 64)
					{
						int offset = Math.Max((64 - headerName.Length - 2), 0);
						writer.WriteLine(headerValue.Substring(0, offset) + "\\");
						while (offset < headerValue.Length)
						{
							if (offset + 64 >= headerValue.Length)
							{
								writer.WriteLine(headerValue.Substring(offset));
							}
							else
							{
								writer.WriteLine(headerValue.Substring(offset, 64) + "\\");
							}
							offset += 64;
						}
					}
					else
					{
						writer.WriteLine(headerValue);
					}
				}
				writer.WriteLine();
			}

			String encoded = Encoding.ASCII.GetString(SshKeys.Base64Codec.Encode(keyData));
			int position = 0;
			int remaining;
			// Base64 text is wrapped at 64 characters and the final 1 to 64 follow the loop, so
			// 130 characters become lines of 64, 64 and 2.
			for (remaining = encoded.Length; remaining > 64; remaining -= 64)
			{
				writer.Write(encoded.Substring(position, 64));
				writer.Write("\n");
				position += 64;
			}
			writer.Write(encoded.Substring(position));
			writer.Write("\n");
			writer.WriteLine("-----END " + pemType + "-----");
		}

		public void EncryptAndWrite(byte[] privateKey, string passphrase)
		{
			// With no passphrase the key is stored unencrypted and no headers are added.
			if (passphrase == null || passphrase.Length == 0)
			{
				SetKeyData(privateKey);
				return;
			}

			RandomNumberGenerator random = RandomNumberGenerator.Create();
			byte[] iv = new byte[8];
			random.GetBytes(iv);
			StringBuilder ivHex = new StringBuilder();
			for (int i = 0; i < iv.Length; i++)
			{
				ivHex.Append(hexDigits[(iv[i] & 0xff) >> 4]);
				ivHex.Append(hexDigits[iv[i] & 0x0f]);
			}
			headers.Add("Proc-Type", "4,ENCRYPTED");
			headers.Add("DEK-Info", "DES-EDE3-CBC," + ivHex);
			byte[] key = DeriveKey(passphrase, 
				"DES-EDE3-CBC", iv, 24);
			TripleDES tripleDes = TripleDES.Create();
			int blockSize = tripleDes.BlockSize / 8;
			tripleDes.Key = key;
			tripleDes.IV = iv;
			// Padding is added by hand below, so the cipher must not pad again.
			tripleDes.Padding = PaddingMode.None;
			// Always adds 1 to blockSize bytes, each equal to the count: with 8-byte blocks, a
			// 100-byte key gets four 4s and a 96-byte key eight 8s.
			int padLength = blockSize - privateKey.Length % blockSize;
			byte[] padded = new byte[privateKey.Length + padLength];
			Array.Copy(privateKey, padded, privateKey.Length);
			for (int i = privateKey.Length; i < padded.Length; i++)
			{
				padded[i] = (byte)padLength;
			}

			using (MemoryStream output = new MemoryStream())
			{
				using (CryptoStream cryptoStream = new CryptoStream(output, tripleDes.CreateEncryptor(),CryptoStreamMode.Write))
				{
					cryptoStream.Write(padded, 0, padded.Length);
					cryptoStream.Close();
				}
				SetKeyData(output.ToArray());
				output.Close();
			}
		}
	}
}
