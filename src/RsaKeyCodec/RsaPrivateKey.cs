using EnterpriseDT.Util;
using Jk4WfCYkGRu5JxahVOYM;
using A3ExXQYkPMgB79vUe5yk;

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
			dis.qVfYk0PGQ1b(48);
			dis.BudYkh6jbfL(); //keytype first

			dis.qVfYk0PGQ1b(2);
			// The first value is the one-byte placeholder from WriteTo and is discarded.
			dis.KAdYkJkNedS();
			
			dis.qVfYk0PGQ1b(2);
			byte[] n = dis.KAdYkJkNedS();

			dis.qVfYk0PGQ1b(2);
			byte[] e = dis.KAdYkJkNedS();
		
			dis.qVfYk0PGQ1b(2);
			byte[] d = dis.KAdYkJkNedS();

			dis.qVfYk0PGQ1b(2);
			byte[] p = dis.KAdYkJkNedS();
	
			dis.qVfYk0PGQ1b(2);
			byte[] q = dis.KAdYkJkNedS();
						
			dis.qVfYk0PGQ1b(2);
			byte[] dmp1 = dis.KAdYkJkNedS();
						
			dis.qVfYk0PGQ1b(2);
			byte[] dmq1 = dis.KAdYkJkNedS();
						
			dis.qVfYk0PGQ1b(2);
			byte[] iqmp = dis.KAdYkJkNedS();
						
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

			buf.oTVYk2GDP0C(2);
			byte[] array = new byte[1];
			buf.oavYkDUx2cf(array);

			buf.oTVYk2GDP0C(2);
			// Signed bytes keep a leading zero when the top bit is set, so a large modulus is not
			// read back as negative.
			buf.oavYkDUx2cf(rsa.GetModulus().getBytes(/* Need sign! */true));

			buf.oTVYk2GDP0C(2);
			buf.oavYkDUx2cf(rsa.GetPublicExponent().getBytes(true));

			buf.oTVYk2GDP0C(2);
			buf.oavYkDUx2cf(rsa.GetPrivateExponent().getBytes(true));

			buf.oTVYk2GDP0C(2);
			// GetPrime1 returns the field filled from the fifth stored value, so this writes back
			// the same value in the same position.
			buf.oavYkDUx2cf(rsa.GetPrime1().getBytes(true));

			buf.oTVYk2GDP0C(2);
			buf.oavYkDUx2cf(rsa.GetPrime2().getBytes(true));

			buf.oTVYk2GDP0C(2);
			// GetExponent2 returns the field filled from the seventh stored value, keeping the
			// written order equal to the read order.
			buf.oavYkDUx2cf(rsa.GetExponent2().getBytes(true));

			buf.oTVYk2GDP0C(2);
			buf.oavYkDUx2cf(rsa.GetExponent1().getBytes(true));

			buf.oTVYk2GDP0C(2);
			buf.oavYkDUx2cf(rsa.GetCoefficient().getBytes(true));

			byte[] raw = buf.yWTYiLNZjZV();

			dos.oTVYk2GDP0C(48);
			dos.oavYkDUx2cf(raw);
		}
	} // end of class
} // end of namespace
