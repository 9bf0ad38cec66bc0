using EnterpriseDT.Util;
using Ber.Decoding;
using Ber.Encoding;

namespace DsaKeyCodec
{
	/// <summary>
	/// Represents a DSS (Digital Signature System) private key and provides services to it's owner.
	/// </summary>
	internal class DsaPrivateKey
	{
		/// <summary>
		/// prime number (public)
		/// </summary>
		private BigInteger prime;
		/// <summary>
		/// sub-prime number (public)
		/// </summary>
		private BigInteger subprime;
		/// <summary>
		/// base number (public)
		/// </summary>
		private BigInteger generator;
		/// <summary>
		/// value of X (secret)
		/// </summary>
		private BigInteger privateValue;
		/// <summary>
		/// value of Y (public)
		/// </summary>
		private BigInteger publicValue;
		
		/// <summary>
		/// Nobody else should create this object, except us. The raw DSS parameters
		/// should be provided.
		/// </summary>
		public DsaPrivateKey(BigInteger p, BigInteger q, BigInteger g, BigInteger x, BigInteger y)
		{
			prime = p; subprime = q; generator = g; privateValue = x; publicValue = y;
		}
	
		/// <summary>
		/// Returns the 'G' parameter.
		/// </summary>
		public BigInteger GetGenerator() { return generator; }
	
		/// <summary>
		/// Returns the 'P' parameter.
		/// </summary>
		public BigInteger GetPrime() { return prime; }

		/// <summary>
		/// Returns the 'Q' parameter.
		/// </summary>
		public BigInteger GetSubprime() { return subprime; }
	
		/// <summary>
		/// Returns the 'Y' parameter.
		/// </summary>
		public BigInteger PublicValue {get {return publicValue;}}
	
		/// <summary>
		/// Returns the 'X' parameter.
		/// </summary>
		public BigInteger PrivateValue {get {return privateValue;}}
	

		/// <summary>
		/// generate a SSH2 format DSS(Digital Signature System) private key object
		/// from SSH2-formatted private key blob
		/// </summary>
		/// <param name="dis">the reader holding the key blob</param>
		public static DsaPrivateKey ReadFrom( DerReader dis)
		{
			// The value 8*6 is 48, the same tag value RsaPrivateKey passes, and it must match what
			// WriteTo writes at the start of the blob.
			dis.ExpectByte(8*6);
			// The key type is read and discarded; the caller has already chosen the DSA decoder.
			dis.ReadLength(); //keytype first

			dis.ExpectByte(2);
			// This first value is the one-byte placeholder that WriteTo emits and is discarded.
			dis.ReadPrefixedBytes();
			
			// The order p, q, g, y, x must match WriteTo exactly, because values are read by
			// position, not by name.
			dis.ExpectByte(2);
			byte[] p = dis.ReadPrefixedBytes();

			dis.ExpectByte(2);
			byte[] q = dis.ReadPrefixedBytes();
		
			dis.ExpectByte(2);
			byte[] g = dis.ReadPrefixedBytes();

			dis.ExpectByte(2);
			byte[] y = dis.ReadPrefixedBytes();
	
			dis.ExpectByte(2);
			byte[] x = dis.ReadPrefixedBytes();
						
			return new DsaPrivateKey(new BigInteger(p), new BigInteger(q), new BigInteger(g), new BigInteger(x), new BigInteger(y));			
		}

		/// <summary>
		/// Convert the key in the DSS object into an SSH2 format byte
		/// array and write it to the supplied stream
		/// </summary>
		/// <params name="dos">stream to write</params>
		public static void WriteTo( AsnWriter dos, DsaPrivateKey dss)
		{
			AsnWriter buf = new AsnWriter();

			// A one-byte zero value fills the slot that ReadFrom skips, keeping the field count
			// the same on both sides.
			buf.WriteByte(2); //empty KeyType field
			byte[] array = new byte[1];
			buf.WriteBlock(array);

			buf.WriteByte(2);
			// Signed bytes keep a leading zero when the top bit is set, so a positive value is not
			// read back as negative.
			buf.WriteBlock(dss.GetPrime().getBytes(/* Need the sign! */true));
			
			buf.WriteByte(2);
			buf.WriteBlock(dss.GetSubprime().getBytes(true));
			
			buf.WriteByte(2);
			buf.WriteBlock(dss.GetGenerator().getBytes(true));
			
			buf.WriteByte(2);
			buf.WriteBlock(dss.PublicValue.getBytes(true));

			buf.WriteByte(2);
			buf.WriteBlock(dss.PrivateValue.getBytes(true));

			// The inner fields are built in a separate writer first so the outer value can be
			// written in one piece with its full length.
			byte[] raw = buf.GetBytes();

			dos.WriteByte(8*6);
			dos.WriteBlock(raw);
		}
	} // end of class
} // end of namespace
