namespace Crypto.Hashing
{
	internal interface IPublicKeyFormat
	{
		/// <summary>
		/// Lets a caller test input before passing it to Process.
		/// </summary>
		bool IsFormatted(byte[] p0);
		byte[] DecodeKey(byte[] p0);
	}
}
