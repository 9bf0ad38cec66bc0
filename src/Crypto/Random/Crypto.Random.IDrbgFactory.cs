/*
 * Builds a BouncyCastle SP 800-90 DRBG from the entropy source passed in.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Prng.Drbg;

namespace Crypto.Random
{
	internal interface IDrbgFactory
	{
		ISP80090Drbg Get(IEntropySource p0);
	}
}
