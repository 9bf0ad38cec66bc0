using EnterpriseDT.Net;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// SOCKS5 GSSAPI Authentication contract compliance object.<br>
	/// This SOCKS5 authentication object performs the GSSAPI authentication
	/// operation, regardless of whether it is supported on the SOCKS5 proxy
	/// server or not. A SOCKS exception is thrown since GSSAPI is not
	/// yet supported by this library (even if it is by SOCKS5 server).
	/// </summary>
	public class Socks5GssapiMethod : Socks5AuthMethod
	{
		/// <summary>
		/// The byte code for the GSSAPI method of authentication for SOCKS5
		/// proxy servers.
		/// </summary>
		public const byte CODE = (byte)0x01;

		/// <summary>
		/// Always throws, since GSSAPI authentication is not supported.
		/// </summary>
		public Socks5GssapiMethod()
		{
			// we don't have any GSSAPI support built in, so this should
			// throw a SocksException to let the user know that we haven't
			// implemented it yet
			throw new SocksException("GSSAPI authentication not yet supported.");
		}

		/// <summary>
		/// Since the constructor always throws, this code is never reached through a new instance.
		/// </summary>
		internal override byte Code
		{
			get {return CODE;}
		}

		/// <summary>
		/// The socket is closed before throwing, so the connection cannot be reused afterwards.
		/// </summary>
		internal override void Authenticate(BaseSocket socket)
		{
			// GSSAPI not implemented here
			socket.Close();
			throw new SocksException("GSSAPI authentication not yet supported.");
		}
	}
}
