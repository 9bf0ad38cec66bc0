using System.Net;
using SocksCommon;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// A SOCKS5 context object.
	/// </summary>
	public class Socks5Context : SocksContext
	{
		internal override SocksHandler CreateHandler()
		{
			return new Socks5Handler(this);
		}

		/// <summary>
		/// Constructs a new SOCKS5 context object with no other initializations.
		/// </summary>
		public Socks5Context() : base()
		{
			// Every constructor starts with an empty collection, so methods must be added before
			// authentication is offered.
			authMethods = new Socks5AuthMethodCollection();
		}

		/// <summary>
		/// Constructs a new SOCKS5 context object with the specified IP address.<br>
		/// Default (Socks Proxy Host Port=1080) Proxy Host and Port will be used. 
		/// </summary>
		/// <param name="proxyAddress">The IP address of the proxy server.</param>
		public Socks5Context(string proxyAddress) : base(proxyAddress)
		{
			authMethods = new Socks5AuthMethodCollection();
		}

		/// <summary>
		/// Constructs a new instance of the SOCKS5 context object with the specified proxy server
		/// IP address and TCP port.
		/// </summary>
		/// <param name="proxyAddress">The IP address of the proxy server.</param>
		/// <param name="proxyPort">The TCP port of the proxy server.</param>
		public Socks5Context(string proxyAddress, int proxyPort) : base(proxyAddress, proxyPort)
		{
			authMethods = new Socks5AuthMethodCollection();
		}

		/// <summary>
		/// Constructs a new instance of the SOCKS5 context object with the specified IP address.<br>
		/// Default (Socks Proxy Host Port=1080) Proxy Host and Port will be used. 
		/// </summary>
		/// <param name="proxyAddress">The IP address of the proxy server.</param>
		public Socks5Context(IPAddress proxyAddress) : base(proxyAddress)
		{
			authMethods = new Socks5AuthMethodCollection();
		}

		/// <summary>
		/// Constructs a new instance of the SOCKS5 context object with the specified proxy server
		/// IP address and TCP port.
		/// </summary>
		/// <param name="proxyAddress">The IP address of the proxy server.</param>
		/// <param name="proxyPort">The TCP port of the proxy server.</param>
		public Socks5Context(IPAddress proxyAddress, int proxyPort) : base(proxyAddress, proxyPort)
		{
			authMethods = new Socks5AuthMethodCollection();
		}

		private Socks5AuthMethodCollection authMethods;
		/// <summary>
		/// Returns the <c>Socks5AuthMethodCollection</c> object associated with this context. The
		/// authentication methods to be offered when performing the SOCKS operation can be modifed
		/// by the user using the returned collection object.
		/// </summary>
		/// <returns>Returns Socks5AuthType Collection</returns>
		public Socks5AuthMethodCollection AuthMethods
		{
			// The property has no setter; callers change the methods through the returned
			// collection itself.
			get { return authMethods; }
		}


		/// <summary>
		/// Returns a string representation of this object.
		/// </summary>
		/// <returns>A string representation of this object.</returns>
		public override string ToString()
		{
			return "SOCKS5 - " + ProxyAddress + ":" + ProxyPort;
		}
	}
}
