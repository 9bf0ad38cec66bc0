/*
 * Holds a private key with its public half and produces SSH signature blobs for RSA, DSA and
 * ECDSA. Sign writes the name from SignatureAlgorithm and then the bytes from the subclass's
 * RawSign, each as an SSH string. The subclasses build RawSign from the helpers SignWith, Fixed
 * and DsaPublicKey.DigestUtilities. Each subclass builds its public key once in its constructor
 * and returns that same object afterwards.
 */
using System;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Math.EC.Multiplier;
using SshWire;
using BcBigInteger = Org.BouncyCastle.Math.BigInteger;
using BigInteger = EnterpriseDT.Util.BigInteger;

namespace EnterpriseDT.Net.Ssh.Routrek.PKI
{
	/// <summary>A private key with its public half; signs for public key authentication.</summary>
	public abstract class KeyPair
	{
		public abstract PublicKey PublicKey { get; }

		/// <summary>The signature algorithm name used with this key, e.g. "rsa-sha2-256".</summary>
		internal virtual string SignatureAlgorithm
		{
			// The base name comes from the public key's algorithm, so it must match the digest the
			// subclass's RawSign uses; RSAKeyPair overrides it because its RawSign hashes with
			// SHA-256.
			get { return AlgorithmResolver.GetAlgorithmName(PublicKey.Algorithm); }
		}

		/// <summary>Signs data and returns the SSH signature blob (name, then signature).</summary>
		internal byte[] Sign(byte[] data)
		{
			PacketWriter w = new PacketWriter();
			w.WriteString(SignatureAlgorithm);
			w.WriteString(RawSign(data));
			return w.ToByteArray();
		}

		protected abstract byte[] RawSign(byte[] data);

		protected static byte[] SignWith(ISigner signer, ICipherParameters key, byte[] data)
		{
			signer.Init(true, key);
			signer.BlockUpdate(data, 0, data.Length);
			return signer.GenerateSignature();
		}

		/// <summary>
		/// Left-pads the unsigned big-endian bytes of v with zeros to exactly len bytes, e.g. v =
		/// 0x01FF with len 20 gives 18 zero bytes then 01 FF. v must fit in len bytes; a longer
		/// value makes the destination offset negative and BlockCopy throws.
		/// </summary>
		protected static byte[] Fixed(BcBigInteger v, int len)
		{
			byte[] b = v.ToByteArrayUnsigned(), r = new byte[len];
			Buffer.BlockCopy(b, 0, r, len - b.Length, b.Length);
			return r;
		}
	}

	public class RSAKeyPair : KeyPair
	{
		private RsaPublicKey publicKey;
		private BigInteger n, d;

		/// <summary>The public exponent and modulus come in the order of the ssh-rsa blob.</summary>
		public RSAKeyPair(BigInteger e, BigInteger d, BigInteger n, BigInteger q, BigInteger p, BigInteger iqmp)
		{
			// Only the modulus and private exponent are kept for signing; e and n go into the
			// public key, and the remaining parameters are not stored.
			this.n = n;
			this.d = d;
			publicKey = new RsaPublicKey(e, n);
		}

		public override PublicKey PublicKey { get { return publicKey; } }

		internal override string SignatureAlgorithm { get { return "rsa-sha2-256"; } }

		protected override byte[] RawSign(byte[] data)
		{
			// The private operation uses n and d alone, with PKCS#1 v1.5 padding around a SHA-256
			// digest, matching the rsa-sha2-256 name.
			return SignWith(new RsaDigestSigner(new Sha256Digest()), new RsaKeyParameters(true, n.Value, d.Value), data);
		}
	}

	public class DSAKeyPair : KeyPair
	{
		private DsaPublicKey publicKey;
		private BigInteger x;

		public DSAKeyPair(BigInteger p, BigInteger g, BigInteger q, BigInteger y, BigInteger x)
		{
			this.x = x;
			// The public key takes p, g, q, y in that order, while its blob writes them as p, q,
			// g, y.
			publicKey = new DsaPublicKey(p, g, q, y);
		}

		public override PublicKey PublicKey { get { return publicKey; } }

		protected override byte[] RawSign(byte[] data)
		{
			DsaSigner s = new DsaSigner();
			s.Init(true, new DsaPrivateKeyParameters(x.Value, publicKey.Parameters));
			// The data is hashed with SHA-1 first, and the signer works on the 20-byte hash.
			BcBigInteger[] rs = s.GenerateSignature(DsaPublicKey.DigestUtilities(new Sha1Digest(), data));
			// The ssh-dss signature body is r and s, each left-padded to 20 bytes, giving a fixed
			// 40-byte result.
			byte[] sig = new byte[40];
			Buffer.BlockCopy(Fixed(rs[0], 20), 0, sig, 0, 20);
			Buffer.BlockCopy(Fixed(rs[1], 20), 0, sig, 20, 20);
			return sig;
		}
	}

	public class ECDSAKeyPair : KeyPair
	{
		private EcdsaPublicKey publicKey;
		private ECPrivateKeyParameters privateKey;

		public ECDSAKeyPair(string curveName, PublicKeyAlgorithm algorithm, BcBigInteger d)
		{
			// Curve names look like "nistp256"; Curve maps that to the NIST "P-256" parameters.
			X9ECParameters x9 = AlgorithmResolver.Curve(curveName);
			ECDomainParameters dp = new ECDomainParameters(x9.Curve, x9.G, x9.N, x9.H, x9.GetSeed());
			privateKey = new ECPrivateKeyParameters(d, dp);
			// The public point is d times the generator; Normalize converts it to affine
			// coordinates before it is stored.
			ECPoint q = new FixedPointCombMultiplier().Multiply(x9.G, d).Normalize();
			publicKey = new EcdsaPublicKey(new ECPublicKeyParameters(q, dp), algorithm);
		}

		public override PublicKey PublicKey { get { return publicKey; } }

		protected override byte[] RawSign(byte[] data)
		{
			ECDsaSigner s = new ECDsaSigner();
			s.Init(true, privateKey);
			// The digest follows the curve size, SHA-256, SHA-384 or SHA-512, as chosen by
			// AlgorithmResolver.EcDigest.
			BcBigInteger[] rs = s.GenerateSignature(DsaPublicKey.DigestUtilities(AlgorithmResolver.EcDigest(publicKey.Algorithm), data));
			// The signature body is r and s written as two SSH mpints, unlike the fixed-width DSA
			// form.
			PacketWriter w = new PacketWriter();
			w.WriteMPInt(new BigInteger(rs[0]));
			w.WriteMPInt(new BigInteger(rs[1]));
			return w.ToByteArray();
		}
	}
}
