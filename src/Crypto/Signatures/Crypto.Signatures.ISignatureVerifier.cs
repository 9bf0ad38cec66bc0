/*
 * Verify takes two byte arrays and returns nothing, so a failed check can only show up as an
 * exception or a side effect.
 */
using System.Net.Sockets;
using System.ComponentModel.Design;
using System.Resources;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Crypto.Signatures
{
	internal interface ISignatureVerifier
	{
		void Verify(byte[] p0, byte[] p1);
	}
}
