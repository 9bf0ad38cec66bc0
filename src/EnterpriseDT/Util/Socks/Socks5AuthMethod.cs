using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Class representation for the <b>SOCKS5</b> authentication contract. It is design to force
	/// all authenication types to implement logic necessary for completing the proper authentication
	/// to a SOCKS5 proxy server.<br>
	/// The following types of authentication are perfomred by the SOCKS5 server, and hence are
	/// to be implemented by these classes.
	/// </summary>
	public abstract class Socks5AuthMethod
	{
		/// <summary>
		/// Returns the authentication code for the current SOCKS5 method.
		/// </summary>
		/// <value>The authentication code for the current SOCKS5 method.</value>
		internal abstract byte Code { get; }

		/// <summary>
		/// Performs the minimum necessary operation to authenticate the
		/// client to the proxy server.
		/// </summary>
		/// <param name="socket">The socket object to use.</param>
		internal abstract void Authenticate(BaseSocket socket);
	}
}
