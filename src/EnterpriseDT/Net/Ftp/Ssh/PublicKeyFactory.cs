using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;

using EnterpriseDT.Net.Ssh.Routrek.SSHCV2;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using Org.BouncyCastle.Crypto.Parameters;
using EnterpriseDT.Net.Ssh.Routrek.PKI;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Asn1.Nist;
using SshPublicKeyFormats;
using SecshKeyFormat;
using Crypto.Hashing;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// Factory that creates public keys from formatted key data.
	/// </summary>
	public class PublicKeyFactory
	{
		private static Logger log = Logger.GetLogger("PublicKeyFactory");

		/// <summary>
		/// Converter for OpenSSH formatted public keys.
		/// </summary>
		private SshPublicKeyFormat RSAPublicKey;
		
		/// <summary>
		/// Converter for ssh.com styled public keys
		/// </summary>
		private SecshPublicKeyFormat sshRSAPublicKey;
		
		/// <summary>
		/// Creates the factory. This will instantiate the converters
		/// </summary>
		public PublicKeyFactory()
		{
			RSAPublicKey = new SshPublicKeyFormat();
			sshRSAPublicKey = new SecshPublicKeyFormat();
		}
			

		/// <summary>
		/// Generate a Public Key from a formatted key
		/// </summary>
		public PublicKey GeneratePublicKey(byte[] formattedKey)
		{
			byte[] decoded = NormalizeKeyBlob(formattedKey);

			return ParsePublicKey(decoded, null);
		}

		/// <summary>
		/// Generate a PublicKey from a Public Key file
		/// </summary>
		/// <param name="publicKeyFile">The path to the public key</param>
		public PublicKey GeneratePublicKey(string publicKeyFile)
		{
		
			FileStream file = null;
			using (MemoryStream contentsStream = new MemoryStream())
			{
				try
				{


					byte[] buffer = new byte[1024];
					file = new FileStream(publicKeyFile, FileMode.Open, FileAccess.Read);
					int retval = 0;
					while ((retval = file.Read(buffer, 0, buffer.Length)) != 0)
					{
						contentsStream.Write(buffer, 0, retval);
					}

					// Closing the memory stream here is allowed because ToArray still works on a
					// closed MemoryStream.
					contentsStream.Close();
					return GeneratePublicKey(contentsStream.ToArray());
				}
				finally
				{
					if (file != null)
					{
						file.Close();
					}
					contentsStream.Close();
				}
			}
		}

		/// <summary>
		/// Transforms a byte array into a PublicKey and validates that
		/// the data is consistent with the algorithm
		/// </summary>
		/// <param name="buffer">the bytes of the public key</param>
		/// <param name="expectedAlgorithm">the expected algorithm of the key or null</param>
		/// <returns>a public key object</returns>
		internal PublicKey ParsePublicKey(byte[] buffer, string expectedAlgorithm)
		{
			SSH2DataReader reader = new SSH2DataReader(buffer);
			String name = Encoding.ASCII.GetString(reader.ReadString());

			PublicKeyAlgorithm algorithm = AlgorithmResolver.FromName(name);
			
			// Names are compared after resolving to an algorithm, so two different names for one
			// algorithm pass this check.
			if(expectedAlgorithm != null && AlgorithmResolver.FromName(name) != 
				AlgorithmResolver.FromName(expectedAlgorithm))
			{
				throw new SFTPException("Mismatching algorithms in known hosts file");
			}
			
			PublicKey key = null;
			// Fields follow the SSH wire order: DSA gives p, q, g, y, and RSA gives two mpints in
			// encoding order. The DSA constructor takes them as p, g, q, y. An algorithm not
			// listed here returns null instead of throwing.
			if(algorithm == PublicKeyAlgorithm.DSA)
			{
				BigInteger p = reader.ReadMPInt();
				BigInteger q = reader.ReadMPInt();
				BigInteger g = reader.ReadMPInt();
				BigInteger y = reader.ReadMPInt();
				key = new DsaPublicKey(p,g,q,y);
			}
			else if(algorithm == PublicKeyAlgorithm.RSA)
			{
				BigInteger e = reader.ReadMPInt();
				BigInteger n = reader.ReadMPInt();
				key = new RsaPublicKey(e,n);
			}
			else if(algorithm == PublicKeyAlgorithm.ECDSAsha2Nistp256 || algorithm == PublicKeyAlgorithm.ECDSAsha2Nistp384 
				|| algorithm == PublicKeyAlgorithm.ECDSAsha2Nistp521)
			{
				X9ECParameters parameters = GetCurveParameters(algorithm);

				// The curve name stored in the blob is read only to move past it. The curve is
				// taken from the algorithm name, so the two are never compared.
				string curveLName = Encoding.ASCII.GetString(reader.ReadString());

				// The point is taken as encoded by the curve, compressed or uncompressed. Bytes
				// that do not lie on that curve make DecodePoint throw.
				Org.BouncyCastle.Math.EC.ECPoint q = parameters.Curve.DecodePoint(reader.ReadString());

				ECDomainParameters domainParameters = new ECDomainParameters(parameters.Curve, parameters.G,
					parameters.N, parameters.H, parameters.GetSeed());

				ECPublicKeyParameters pubKey = new ECPublicKeyParameters(q, domainParameters);
				key = new EcdsaPublicKey(pubKey, algorithm);

			}

			return key;
		}

		/// <summary>
		/// Only the three NIST ECDSA algorithms map to a curve. Any other value throws.
		/// </summary>
		internal static X9ECParameters GetCurveParameters(PublicKeyAlgorithm algorithm)
		{
			if (algorithm == PublicKeyAlgorithm.ECDSAsha2Nistp256)
			{
				return NistNamedCurves.GetByName("P-256");
			}
			else if (algorithm == PublicKeyAlgorithm.ECDSAsha2Nistp384)
			{
				return NistNamedCurves.GetByName("P-384");
			}
			else if (algorithm == PublicKeyAlgorithm.ECDSAsha2Nistp521)
			{
				return NistNamedCurves.GetByName("P-521");
			}
			else
			{
				throw new SSHException("Could not find curve for algorithm " + algorithm.ToString());
			}
		}

		/// <summary>
		/// Converts data in the multi-key format or a single formatted key to an array of Public keys
		/// </summary>
		/// <param name="buffer">the bytes in a multi line format or a single formatted key</param>
		/// <returns>an array of public keys</returns>
		/// <exception cref="IOException">if an error occurs reading the stream</exception>
		internal PublicKey[] ParsePublicKeys(byte[] buffer)
		{
			// Null input gives an empty array rather than an error.
			if (buffer == null)
			{
				return new PublicKey[0];
			}
			String input = Encoding.ASCII.GetString(buffer).Trim();
			ArrayList keys = new ArrayList();

			// After the MULTI line, every later line must hold one key. A blank line inside the
			// list is passed to the line parser like any other.
			if (input.StartsWith("MULTI"))
			{
				
				SshPublicKeyFormat format = new SshPublicKeyFormat();
				StringReader reader = new StringReader(input);
				reader.ReadLine(); //MULTI

				String origLine = null;
				while ((origLine = reader.ReadLine()) != null)
				{
					byte[] line = format.ParsePublicKeyLine(origLine);
					keys.Add(ParsePublicKey(line, null));
				}
			}
			else
			{
				// Without the MULTI marker the whole buffer is treated as one key of any known
				// format.
				byte[] decoded = NormalizeKeyBlob(buffer);
				keys.Add(ParsePublicKey(decoded, null));
			}
			return (PublicKey[])keys.ToArray(typeof(PublicKey));
		}

		/// <summary>
		/// Converts the public keys into a byte array in the multi-key format
		/// </summary>
		/// <param name="keys">the public keys to format</param>
		/// <returns>a formatted byte array</returns>
		/// <exception cref="IOException">if an error occurs whilst writing the stream</exception>
		internal byte[] SerializeMultiple(PublicKey[] keys)
		{
			using (MemoryStream outputs = new MemoryStream())
			{
				// The output starts with MULTI so that ParsePublicKeys reads it back as a list.
				byte[] multiPart = Encoding.ASCII.GetBytes("MULTI\n");
				outputs.Write(multiPart,0,multiPart.Length);
				foreach (PublicKey key in keys)
				{
					key.WriteOpenSSH(outputs, null, false);
				}

				return outputs.ToArray();
			}
		}

		/// <summary>
		/// Converts the public keys to OpenSSH bytes
		/// 
		/// Note: These bytes may need to be
		/// converted to Base64 depending on the required format.
		/// </summary>
		/// <param name="keys">an array of public keys</param>
		/// <returns>an array of byte arrays, one for each key</returns>
		internal List<byte[]> ToByteArrays(PublicKey[] keys)
		{
			List<byte[]> returnedBuffers = new List<byte[]>();

			foreach (PublicKey key in keys)
			{
				// An empty string is passed as the key comment.
				returnedBuffers.Add(key.ToByteArrayOpenSSH(""));
			}
			return returnedBuffers;

		}

		/// <summary>
		/// Converts a public key from a given formatted array of bytes
		/// </summary>
		/// <param name="base64OpenSSH">the public key as a formatted array of bytes</param>
		/// <returns>the decoded public key in raw format</returns>
		/// <exception cref="SFTPException">if the key cannot be converted or decoded</exception>
		internal byte[] NormalizeKeyBlob(byte[] base64OpenSSH)
		{
			IPublicKeyFormat publicKeyFormat = findFormat(base64OpenSSH);

			return publicKeyFormat.DecodeKey(base64OpenSSH);

		}

		/// <summary>
		/// Finds the format of the given key.
		/// </summary>
		/// <param name="cert"> the key in a certain format</param>
		/// <returns> The Public Key converter to convert the key</returns>
		/// <exception cref="SFTPException">if a converter cannot be found</exception>
		private IPublicKeyFormat findFormat(byte[] cert)
		{
			// The OpenSSH check runs first, so data both checks accept is decoded as OpenSSH.
			if(RSAPublicKey.IsFormatted(cert))
			{
				return RSAPublicKey;
			}
			else if(sshRSAPublicKey.IsFormatted(cert))
			{
				return sshRSAPublicKey;
			}
			else 
			{
				String msg = "Failed to recognize public key format";
				log.Error(msg);
				throw new SFTPException(msg);
			}		
		}
	}

}
