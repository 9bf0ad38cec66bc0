/*
 * Bundles an encryptor, a decryptor and two keyed hashers as public fields; the constructor leaves
 * them null and only calls Bootstrapper.Initialize.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
namespace Crypto
{
	internal class HashingContext
	{
		public ICryptoTransform Encryptor;

		public ICryptoTransform Decryptor;

		public KeyedHashAlgorithm KeyedHasher;

		public KeyedHashAlgorithm BackupKeyedHasher;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public HashingContext()
		{
			Bootstrapper.Initialize();
		}
	}
}
