using System;
using System.IO;
using System.Text;

using EnterpriseDT.Net.Ssh.Routrek.PKI;
using EnterpriseDT.Net.Ssh.Routrek.SSHCV2;
using EnterpriseDT.Util.Debug;
using System.Collections.Generic;
using PuttyKeyFormat;
using Crypto.KeyPairs;

namespace EnterpriseDT.Net.Ftp.Ssh
{

	/// <summary>
	/// Factory to get a private key for a given file.
	/// </summary>
	public class PrivateKeyFactory
	{
		private static Logger log = Logger.GetLogger("PrivateKeyFactory");

		/// <summary>
		/// Gets a Keypair from a private key file
		/// </summary>
		/// <param name="formattedKey">formattedKey the key to get the private key from.</param>
		/// <param name="passphrase">passphrase the password to decode it with or null</param>
		/// <returns>the Keypair </returns>
		public KeyPair GetKeyPair(byte[] formattedKey,string passphrase)
		{
			IPrivateKeyFormat keyFormat = GetFormat(formattedKey);
			
			return keyFormat.GetKeyPair(formattedKey, passphrase);
		}

		internal KeyPair[] GetKeyPairs(byte[] formattedKeys, string passphrase)
		{
			List<KeyPair> pairsList = new List<KeyPair>();
			MemoryStream keyFileStream = new MemoryStream();
			MemoryStream lineOutputStream = new MemoryStream();
			using (MemoryStream keyStream = new MemoryStream(formattedKeys))
			{
				int b;
				// Bytes after the last END line are dropped. A key whose END line has no closing
				// newline is never parsed, and input with no complete key gives an empty array.
				while ((b = keyStream.ReadByte()) >= 0)
				{
					keyFileStream.WriteByte((byte)b);
					if (b != 0x0a)
					{
						lineOutputStream.WriteByte((byte)b); // read the line	  

					}
					else
					{
						// got a full line

						String line = Encoding.ASCII.GetString(lineOutputStream.ToArray());
						lineOutputStream.SetLength(0);  // clear the line buffer

						// A key ends at the line holding "-----END ". Everything gathered since
						// the previous end line, blank lines and text before the BEGIN line
						// included, goes to the parser as one key.
						if (line.IndexOf("-----END ") >= 0)
						{
							// Check whether it is the end line of this key
							byte[] theOneKey = keyFileStream.ToArray();
							keyFileStream.SetLength(0); // clear the key buffer
							// If any key fails to parse, the exception ends the whole call and no
							// keys are returned.
							pairsList.Add(this.GetKeyPair(theOneKey, passphrase));
						}
					}

				}					

			}
			return pairsList.ToArray();
		}

		/// <summary>
		/// Gets a Keypair from a private key file
		/// </summary>
		/// <param name="privateKeyFile">privateKeyFile the key to get the private key from.</param>
		/// <param name="passphrase">passphrase the password to decode it with or null</param>
		/// <returns>the Keypair </returns>
		public KeyPair GetKeyPair(string privateKeyFile, string passphrase)
		{
			FileStream file = null;

			using (MemoryStream contentsStream = new MemoryStream())
			{
				try
				{
					byte[] buffer = new byte[1024];
				
					file = new FileStream(privateKeyFile,FileMode.Open,FileAccess.Read);
				
					int retval = 0;
					while((retval = file.Read(buffer,0,buffer.Length)) != 0)
					{
						contentsStream.Write(buffer,0,retval);
					}
					// Parsing happens before the finally block runs, so the file stays open until
					// the key has been decoded.
					return GetKeyPair(contentsStream.ToArray(), passphrase);
				}
				finally
				{
					if(file != null)
					{
						file.Close();
					}
					contentsStream.Close();
                }
            }
		}
		
		/// <summary>
		/// Order matters: the first format whose check accepts the data wins. Data no check accepts
		/// always throws, so callers never get a null format.
		/// </summary>
		private IPrivateKeyFormat GetFormat(byte[] cert)
		{
			if(OpenSSHPrivateKeyFormat.IsFormatted(cert))
			{
				return new OpenSSHPrivateKeyFormat();
			}
			else if(OpenSSHNewPrivateKeyFormat.IsFormatted(cert))
			{
				return new OpenSSHNewPrivateKeyFormat();
			}
			else if(SshComPrivateKeyFormat.IsFormatted(cert))
			{
				return new SshComPrivateKeyFormat();
			}
			else if (PuttyPrivateKeyFormat.IsPuttyKeyData(cert))
			{
				return new PuttyPrivateKeyFormat();
			}
			else
			{
				
				String msg = "Failed to recognize key format.  Supported formats are OpenSSH, SSH.com and PuTTY.";
				log.Error(msg);
				throw new SFTPException(msg);
			}
		}
	}

}
