using EnterpriseDT.Net;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Complies with the SOCKS5 contract - No Authentication required.
	/// </summary>
	public class Socks5NoAuthMethod : Socks5AuthMethod
	{
		/// <summary>
		/// The byte code for the NO AUTH method of authentication for SOCKS5
		/// proxy servers.
		/// </summary>
		public const byte CODE = (byte)0x00;

		internal override byte Code
		{
			// Code 0 is offered during SOCKS5 method negotiation; no further exchange follows.
			get {return CODE;}
		}

		/// <summary>
		/// This method is empty since the client performs no authenication
		/// to the SOCKS5 server for this method (according to the SOCKS5
		/// protocol).
		/// </summary>
		/// <param name="socket">The socket object to use.</param>
		internal override void Authenticate(BaseSocket socket)
		{
		}
	}
}
