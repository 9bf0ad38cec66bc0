/*
 * Single writer contract that takes either a BigInteger or raw bytes.
 */
using EnterpriseDT.Util;

namespace Crypto.BigIntegers
{
	internal interface IBigIntegerWriter
	{
		void Write(BigInteger p0);
		void WriteBytes(byte[] p0);
	}
}
