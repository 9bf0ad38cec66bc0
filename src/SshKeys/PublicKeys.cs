/*
 * Maps SSH algorithm names to key types and back, and represents public keys that can serialise
 * themselves and verify signatures. A key blob is the algorithm name followed by the fields each
 * subclass writes in WriteTo; GetBlob, the OpenSSH text line, Equals and GetHashCode all derive
 * from that blob. Verification splits the signature blob into name and body with SignatureBody,
 * picks a digest through AlgorithmResolver and checks with Bouncy Castle signers.
 * DsaPublicKey.DigestUtilities also hashes data for the key pair classes before DSA and ECDSA
 * signing.
 */
using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using SshWire;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using BcBigInteger = Org.BouncyCastle.Math.BigInteger;
using BigInteger = EnterpriseDT.Util.BigInteger;

namespace EnterpriseDT.Net.Ssh.Routrek.PKI
{
	/// <summary>Public key algorithms.</summary>
	public enum PublicKeyAlgorithm
	{
		DSA,
		RSA,
		ECDSAsha2Nistp256,
		ECDSAsha2Nistp384,
		ECDSAsha2Nistp521
	}

	/// <summary>Maps key algorithms to and from their SSH names.</summary>
	public static class AlgorithmResolver
	{
		/// <summary>
		/// All three RSA names map to the one RSA type because they share the same key format and
		/// differ only in signature hash; any unknown name throws SSHException.
		/// </summary>
		public static PublicKeyAlgorithm FromName(string name)
		{
			switch (name)
			{
				case "ssh-dss": return PublicKeyAlgorithm.DSA;
				case "ssh-rsa":
				case "rsa-sha2-256":
				case "rsa-sha2-512": return PublicKeyAlgorithm.RSA;
				case "ecdsa-sha2-nistp256": return PublicKeyAlgorithm.ECDSAsha2Nistp256;
				case "ecdsa-sha2-nistp384": return PublicKeyAlgorithm.ECDSAsha2Nistp384;
				case "ecdsa-sha2-nistp521": return PublicKeyAlgorithm.ECDSAsha2Nistp521;
			}
			throw new SSHException("Unsupported public key algorithm " + name);
		}

		public static string GetAlgorithmName(PublicKeyAlgorithm a)
		{
			switch (a)
			{
				case PublicKeyAlgorithm.DSA: return "ssh-dss";
				// RSA keys are always named "ssh-rsa" here, even when their signatures use
				// rsa-sha2-256 or rsa-sha2-512.
				case PublicKeyAlgorithm.RSA: return "ssh-rsa";
				case PublicKeyAlgorithm.ECDSAsha2Nistp256: return "ecdsa-sha2-nistp256";
				case PublicKeyAlgorithm.ECDSAsha2Nistp384: return "ecdsa-sha2-nistp384";
				// Any value not matched above falls through to the nistp521 name.
				default: return "ecdsa-sha2-nistp521";
			}
		}

		public static PublicKeyAlgorithm GetPublicKeyAlgorithm(string name) { return FromName(name); }

		internal static string CurveName(PublicKeyAlgorithm a)
		{
			// Any algorithm other than the 256 and 384 ECDSA types yields the nistp521 name.
			return a == PublicKeyAlgorithm.ECDSAsha2Nistp256 ? "nistp256" : a == PublicKeyAlgorithm.ECDSAsha2Nistp384 ? "nistp384" : "nistp521";
		}

		internal static X9ECParameters Curve(string curveName)
		{
			// Drops the five-character "nistp" prefix, so "nistp384" becomes "P-384" for the NIST
			// curve table.
			return NistNamedCurves.GetByName("P-" + curveName.Substring(5));
		}

		internal static IDigest EcDigest(PublicKeyAlgorithm a)
		{
			// The digest grows with the curve: SHA-256 for nistp256, SHA-384 for nistp384 and
			// SHA-512 otherwise.
			return a == PublicKeyAlgorithm.ECDSAsha2Nistp256 ? (IDigest)new Sha256Digest()
				: a == PublicKeyAlgorithm.ECDSAsha2Nistp384 ? (IDigest)new Sha384Digest() : new Sha512Digest();
		}

		internal static IDigest RsaDigest(string signatureAlgorithm)
		{
			// Chosen by the signature's own name: rsa-sha2-512 uses SHA-512, rsa-sha2-256 uses
			// SHA-256, and anything else, such as ssh-rsa, falls back to SHA-1.
			return signatureAlgorithm == "rsa-sha2-512" ? (IDigest)new Sha512Digest()
				: signatureAlgorithm == "rsa-sha2-256" ? (IDigest)new Sha256Digest() : new Sha1Digest();
		}
	}

	/// <summary>An SSH public key: its blob (RFC 4253 section 6.6) and signature check.</summary>
	public abstract class PublicKey
	{
		public abstract PublicKeyAlgorithm Algorithm { get; }

		/// <summary>Writes the key blob after its algorithm name (known_hosts writes the name first).</summary>
		internal abstract void WriteTo(PacketWriter w);

		/// <summary>Checks an SSH signature blob (name, then signature) over data.</summary>
		internal abstract bool Verify(byte[] data, byte[] signatureBlob);

		internal byte[] GetBlob()
		{
			PacketWriter w = new PacketWriter();
			// The algorithm name comes first and the subclass fields follow, so blobs of different
			// key types never compare equal.
			w.WriteString(AlgorithmResolver.GetAlgorithmName(Algorithm));
			WriteTo(w);
			return w.ToByteArray();
		}

		/// <summary>The OpenSSH one-line form: "type base64 comment".</summary>
		internal byte[] ToByteArrayOpenSSH(string comment)
		{
			// For example, an RSA key with comment "backup" gives "ssh-rsa AAAA... backup" and a
			// newline; a null or empty comment leaves off both the space and the field.
			string line = AlgorithmResolver.GetAlgorithmName(Algorithm) + " " + Convert.ToBase64String(GetBlob());
			if (!string.IsNullOrEmpty(comment))
				line += " " + comment;
			return Encoding.ASCII.GetBytes(line + "\n");
		}

		internal void WriteOpenSSH(Stream s, string comment, bool close)
		{
			byte[] b = ToByteArrayOpenSSH(comment);
			s.Write(b, 0, b.Length);
			// The stream is closed only when asked, so callers can keep writing lines to it.
			if (close)
				s.Close();
		}

		public override bool Equals(object o)
		{
			PublicKey k = o as PublicKey;
			if (k == null)
				return false;
			// Keys are equal when their serialised blobs match byte for byte, whatever the
			// concrete objects are.
			byte[] a = GetBlob(), b = k.GetBlob();
			if (a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}

		/// <summary>
		/// Hashes the Base64 text of the same blob Equals compares, so equal keys always hash
		/// alike.
		/// </summary>
		public override int GetHashCode() { return Convert.ToBase64String(GetBlob()).GetHashCode(); }

		/// <summary>Reads a signature blob, checking its name is one of the given.</summary>
		protected static byte[] SignatureBody(byte[] blob, out string name)
		{
			// The blob holds two SSH strings: the signature algorithm name, returned through name,
			// and the signature body, returned as the result.
			SSHDataReader r = new SSHDataReader(blob);
			name = Encoding.ASCII.GetString(r.ReadString());
			return r.ReadString();
		}

		internal static bool VerifyWith(ISigner signer, ICipherParameters key, byte[] data, byte[] sig)
		{
			// false puts the signer in verify mode; the signer hashes data itself, so data is the
			// unhashed message.
			signer.Init(false, key);
			signer.BlockUpdate(data, 0, data.Length);
			return signer.VerifySignature(sig);
		}
	}

	public class RsaPublicKey : PublicKey
	{
		private BigInteger e, n;

		public RsaPublicKey(BigInteger e, BigInteger n)
		{
			this.e = e;
			this.n = n;
		}

		public BigInteger GetModulus() { return n; }

		public override PublicKeyAlgorithm Algorithm { get { return PublicKeyAlgorithm.RSA; } }

		internal override void WriteTo(PacketWriter w)
		{
			// ssh-rsa order: exponent before modulus.
			w.WriteMPInt(e);
			w.WriteMPInt(n);
		}

		internal override bool Verify(byte[] data, byte[] signatureBlob)
		{
			string name;
			byte[] sig = SignatureBody(signatureBlob, out name);
			// Taking the digest from the signature's name lets one RSA key verify ssh-rsa,
			// rsa-sha2-256 and rsa-sha2-512 signatures alike.
			return VerifyWith(new RsaDigestSigner(AlgorithmResolver.RsaDigest(name)),
				new RsaKeyParameters(false, n.Value, e.Value), data, sig);
		}
	}

	public class DsaPublicKey : PublicKey
	{
		private BigInteger p, g, q, y;

		public DsaPublicKey(BigInteger p, BigInteger g, BigInteger q, BigInteger y)
		{
			this.p = p; this.g = g; this.q = q; this.y = y;
		}

		public override PublicKeyAlgorithm Algorithm { get { return PublicKeyAlgorithm.DSA; } }

		/// <summary>
		/// A new parameter object is built from p, q and g on every call; y is passed separately
		/// for the public parameters.
		/// </summary>
		internal DsaParameters Parameters { get { return new DsaParameters(p.Value, q.Value, g.Value); } }

		internal override void WriteTo(PacketWriter w)
		{
			// Written as p, q, g, y, the ssh-dss order, although the constructor takes p, g, q, y.
			w.WriteMPInt(p);
			w.WriteMPInt(q);
			w.WriteMPInt(g);
			w.WriteMPInt(y);
		}

		internal override bool Verify(byte[] data, byte[] signatureBlob)
		{
			string name;
			byte[] sig = SignatureBody(signatureBlob, out name);
			DsaSigner s = new DsaSigner();
			s.Init(false, new DsaPublicKeyParameters(y.Value, Parameters));
			byte[] h = DigestUtilities(new Sha1Digest(), data);
			// The body is read as two unsigned 20-byte halves, r from bytes 0 to 19 and s from 20
			// to 39, the layout DSAKeyPair produces.
			return s.VerifySignature(h, new BcBigInteger(1, sig, 0, 20), new BcBigInteger(1, sig, 20, 20));
		}

		internal static byte[] DigestUtilities(IDigest d, byte[] data)
		{
			// Feeds all of data to d and finishes it, returning a hash as long as the digest size,
			// e.g. 20 bytes for SHA-1; DoFinal also resets d.
			d.BlockUpdate(data, 0, data.Length);
			byte[] h = new byte[d.GetDigestSize()];
			d.DoFinal(h, 0);
			return h;
		}
	}

	public class EcdsaPublicKey : PublicKey
	{
		private ECPublicKeyParameters key;
		private PublicKeyAlgorithm algorithm;

		public EcdsaPublicKey(ECPublicKeyParameters key, PublicKeyAlgorithm algorithm)
		{
			this.key = key;
			this.algorithm = algorithm;
		}

		public override PublicKeyAlgorithm Algorithm { get { return algorithm; } }

		public string GetCurveName() { return AlgorithmResolver.CurveName(algorithm); }

		internal ECPublicKeyParameters Parameters { get { return key; } }

		internal override void WriteTo(PacketWriter w)
		{
			w.WriteString(GetCurveName());
			// After the curve name, the point is encoded uncompressed: a 0x04 byte, then X and Y.
			w.WriteString(key.Q.GetEncoded(false));
		}

		internal override bool Verify(byte[] data, byte[] signatureBlob)
		{
			string name;
			// For ECDSA the body is itself SSH-encoded, holding r and s as two mpints that are
			// read in that order below.
			SSHDataReader r = new SSHDataReader(SignatureBody(signatureBlob, out name));
			ECDsaSigner s = new ECDsaSigner();
			s.Init(false, key);
			byte[] h = DsaPublicKey.DigestUtilities(AlgorithmResolver.EcDigest(algorithm), data);
			return s.VerifySignature(h, r.ReadMPInt().Value, r.ReadMPInt().Value);
		}
	}
}
