/*
 * Turns a formatted private key and a passphrase into a KeyPair.
 */
using EnterpriseDT.Net.Ssh.Routrek.PKI;

namespace Crypto.KeyPairs
{
	internal interface IPrivateKeyFormat
	{
		KeyPair GetKeyPair(byte[] formattedKey, string passphrase);
	}
}
