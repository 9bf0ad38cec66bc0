using System.Text;

using Ber.Decoding;

using Ber.Encoding;

using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Parameters;


namespace EcKeyCodec
{
	/// <summary>
	/// Represents an elliptic curve private key and provides services to it's owner.
	/// </summary>
	internal class EcPrivateKey
	{
		/// <summary>
		/// D parameter (private)
		/// </summary>
		private BigInteger privateScalar;
		
		/// <summary>
		/// X9.62 parameters
		/// </summary>
		private X9ECParameters curveParameters;

		/// <summary>
		/// The ASN.1 identifier
		/// </summary>
		private DerObjectIdentifier curveOid;

		/// <summary>
		/// The public key
		/// </summary>
		private ECPoint publicPoint;
		
		/// <summary>
		/// Nobody else should create this object, except us. 
		/// </summary>
		public EcPrivateKey(X9ECParameters x9, DerObjectIdentifier o, ECPoint e, BigInteger d)
		{
			curveParameters = x9; curveOid = o; publicPoint = e; privateScalar = d;
		}
	
		/// <summary>
		/// Returns the 'D' parameter
		/// </summary>
		public BigInteger PrivateScalar {get {return privateScalar;}}
		
		/// <summary>
		/// Returns the public point
		/// </summary>
		public ECPoint GetPublicPoint() { return publicPoint; }

		/// <summary>
		/// Returns the ASN.1 identification
		/// </summary>
		public DerObjectIdentifier GetCurveOid() { return curveOid; }

		/// <summary>
		/// Returns the X9.62 parameters
		/// </summary>
		public X9ECParameters GetCurveParameters() { return curveParameters; }

		/// <summary>
		/// generate an elliptic curve private key object
		/// from an ASN.1-formatted private key blob
		/// </summary>
		/// <param name="dis">the reader holding the key blob</param>
		public static EcPrivateKey ReadFrom( DerReader dis)
		{
			// Create the ASN.1 object
			Asn1Sequence sa = Asn1Sequence.GetInstance(dis.ReadRemaining());
			// The structure must hold a named-curve identifier and a public key; the cast and the
			// point decoding below depend on both being present.
			ECPrivateKeyStructure k = ECPrivateKeyStructure.GetInstance(sa);

			// Obtain the Private Key section
			BigInteger x = k.GetKey();

			// Construct the interface
			DerObjectIdentifier d = (DerObjectIdentifier)k.GetParameters();
	
			// Only curves in the NIST named-curve table are looked up; for any other identifier x9
			// is null and the point decoding below throws.
			X9ECParameters x9 = NistNamedCurves.GetByOid(d);
		
			// Deal with the public key
			DerBitString p = k.GetPublicKey();

			// The public point is decoded from the stored bits rather than recomputed from the
			// private scalar.
			ECPoint q = x9.Curve.DecodePoint(p.GetBytes());
			
			return new EcPrivateKey(x9, d, q, x);			
		}

		/// <summary>
		/// Convert the key in the elliptic curve object into ASN.1 encoded bytes
		/// and write them to the supplied stream
		/// </summary>
		/// <params name="dos">stream to write</params>
		public static void WriteTo( AsnWriter dos, EcPrivateKey ecc)
		{
			DerBitString b = new DerBitString(ecc.GetPublicPoint().GetEncoded());

			// The curve order bit length sets the fixed width of the encoded private scalar; for
			// P-256 that is 256 bits, or 32 bytes.
			ECPrivateKeyStructure structure = new ECPrivateKeyStructure(ecc.GetCurveParameters().N.BitLength,
			  ecc.PrivateScalar, b, ecc.GetCurveOid());
	
			// Output the ASN.1 data we expect
			Asn1Sequence seq = Asn1Sequence.GetInstance(structure.ToAsn1Object());
			
			// Unlike the DSA and RSA writers, this writes the DER sequence directly with no outer
			// tag.
			dos.WriteRaw(seq.GetEncoded());
		}
	} // end of class
} // end of namespace
