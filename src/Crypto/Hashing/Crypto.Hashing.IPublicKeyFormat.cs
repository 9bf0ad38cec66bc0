namespace Crypto.Hashing
{
	internal interface IPublicKeyFormat
	{
		/// <summary>
		/// Lets a caller test input before passing it to Process.
		/// </summary>
		bool IsSupported(byte[] p0);
		byte[] Process(byte[] p0);
	}
}
