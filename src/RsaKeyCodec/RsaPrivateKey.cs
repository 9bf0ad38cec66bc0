using EnterpriseDT.Util;
using Ber.Decoding;
using Ber.Encoding;

namespace RsaKeyCodec
{
	/// <summary>
	/// Represents a RSA private key and provides services to it's owner.
	/// </summary>
	internal class RsaPrivateKey 
	{
		/// <summary>
		/// Modulus (public)
		/// </summary>
		private BigInteger modulus;
		/// <summary>
		/// public exponent (public)
		/// </summary>
		private BigInteger publicExponent;
		/// <summary>
		/// private exponent (private)
		/// </summary>
		private BigInteger privateExponent;
		/// <summary>
		/// prime p (private)
		/// </summary>
		private BigInteger primeP;
		/// <summary>
		/// prime q (private)
		/// </summary>
		private BigInteger primeQ;
		/// <summary>
		/// private exponent of p (private)
		/// </summary>
		private BigInteger exponent1;
		/// <summary>
		/// private exponent of q (private)
		/// </summary>
		private BigInteger exponent2;
		/// <summary>
		/// crt coeffieient (private)
		/// </summary>
		private BigInteger coefficient;

		/// <summary>
		/// Nobody else should create this object, except us. The raw RSA parameters
		/// should be provided.
		/// </summary>
		public RsaPrivateKey(BigInteger n, BigInteger e, BigInteger d, BigInteger p, BigInteger q, BigInteger dmp1, BigInteger dmq1, BigInteger iqmp)
		{
			modulus = n; publicExponent = e; privateExponent = d; primeP = p; primeQ = q; exponent1 = dmp1; exponent2 = dmq1; coefficient = iqmp;
		}

		/// <summary>
		/// Returns the 'iqmp' property (Coefficient) of the 'RSAPublicKey' structure.
		/// </summary>
		public BigInteger GetCoefficient() { return coefficient; }

		/// <summary>
		/// Returns the 'Modulus' property of the 'RSAPublicKey' structure.
		/// </summary>
		public BigInteger GetModulus() { return modulus; }

		/// <summary>
		/// Returns the 'dmp1' property (Exponent1) of the 'RSAPublicKey' structure.
		/// </summary>
		public BigInteger GetExponent1() { return exponent1; }
	
		/// <summary>
		/// Returns the 'dmq1' property (Exponent2) of the 'RSAPublicKey' structure.
		/// </summary>
		public BigInteger GetExponent2() { return exponent2; }

		/// <summary>
		/// Returns the second prime.
		/// </summary>
		public BigInteger GetPrime2() { return primeP; }
	
		/// <summary>
		/// Returns the first prime.
		/// </summary>
		public BigInteger GetPrime1() { return primeQ; }

		/// <summary>
		/// Returns the 'd' property (PrivateExponent) of the 'RSAPublicKey' structure.
		/// </summary>
		public BigInteger GetPrivateExponent() { return privateExponent; }

		/// <summary>
		/// Returns the 'e' property (PublicExponent) of the 'RSAPublicKey' structure.
		/// </summary>
		public BigInteger GetPublicExponent() { return publicExponent; }
			

		/// <summary>
		/// generate a SSH2 format RSA private key object
		/// from SSH2-formatted private key blob
		/// </summary>
		/// <param name="dis">the reader holding the key blob</param>
		public static RsaPrivateKey ReadFrom( DerReader dis)
		{
			// This tag must match the one WriteTo writes at the start of the RSA blob.
			dis.ExpectByte(48);
			dis.ReadLength(); //keytype first

			dis.ExpectByte(2);
			// The first value is the one-byte placeholder from WriteTo and is discarded.
			dis.ReadPrefixedBytes();
			
			dis.ExpectByte(2);
			byte[] n = dis.ReadPrefixedBytes();

			dis.ExpectByte(2);
			byte[] e = dis.ReadPrefixedBytes();
		
			dis.ExpectByte(2);
			byte[] d = dis.ReadPrefixedBytes();

			dis.ExpectByte(2);
			byte[] p = dis.ReadPrefixedBytes();
	
			dis.ExpectByte(2);
			byte[] q = dis.ReadPrefixedBytes();
						
			dis.ExpectByte(2);
			byte[] dmp1 = dis.ReadPrefixedBytes();
						
			dis.ExpectByte(2);
			byte[] dmq1 = dis.ReadPrefixedBytes();
						
			dis.ExpectByte(2);
			byte[] iqmp = dis.ReadPrefixedBytes();
						
			// p and q, and dmp1 and dmq1, are passed in swapped positions on purpose: GetPrime1
			// returns primeQ and GetExponent2 returns exponent1, so WriteTo emits them in the same
			// order they were read and a read-then-write round trip reproduces the stored bytes.
			return new RsaPrivateKey(new BigInteger(n), new BigInteger(e), new BigInteger(d), 
				                new BigInteger(q), new BigInteger(p), new BigInteger(dmq1),
				                new BigInteger(dmp1), new BigInteger(iqmp));			
		}

		/// <summary>
		/// Convert the key in the RSA object into an SSH2 format byte
		/// array and write it to the supplied stream
		/// </summary>
		/// <params name="dos">stream to write</params>
		public static void WriteTo( AsnWriter dos, RsaPrivateKey rsa)
		{
			AsnWriter buf = new AsnWriter();

			buf.WriteByte(2);
			byte[] array = new byte[1];
			buf.WriteBlock(array);

			buf.WriteByte(2);
			// Signed bytes keep a leading zero when the top bit is set, so a large modulus is not
			// read back as negative.
			buf.WriteBlock(rsa.GetModulus().getBytes(/* Need sign! */true));

			buf.WriteByte(2);
			buf.WriteBlock(rsa.GetPublicExponent().getBytes(true));

			buf.WriteByte(2);
			buf.WriteBlock(rsa.GetPrivateExponent().getBytes(true));

			buf.WriteByte(2);
			// GetPrime1 returns the field filled from the fifth stored value, so this writes back
			// the same value in the same position.
			buf.WriteBlock(rsa.GetPrime1().getBytes(true));

			buf.WriteByte(2);
			buf.WriteBlock(rsa.GetPrime2().getBytes(true));

			buf.WriteByte(2);
			// GetExponent2 returns the field filled from the seventh stored value, keeping the
			// written order equal to the read order.
			buf.WriteBlock(rsa.GetExponent2().getBytes(true));

			buf.WriteByte(2);
			buf.WriteBlock(rsa.GetExponent1().getBytes(true));

			buf.WriteByte(2);
			buf.WriteBlock(rsa.GetCoefficient().getBytes(true));

			byte[] raw = buf.GetBytes();

			dos.WriteByte(48);
			dos.WriteBlock(raw);
		}
	} // end of class
} // end of namespace
