using System.Net;
using SocksCommon;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// A SOCKS context object for either a SOCKS4 or SOCKS5 proxy server.
	/// </summary>
	public abstract class SocksContext
	{
		internal abstract SocksHandler CreateHandler();

		/// <summary>
		/// The default proxy server TCP port is 1080.
		/// </summary>
		public const int DEFAULT_PROXY_PORT = 1080;


		/// <summary>
		/// Constructs a new SOCKS context with no proxy server set.
		/// </summary>
		protected internal SocksContext()
		{
			// A null address with port -1 means no proxy server has been set.
			this.proxy_addr = null;
			this.proxy_port = -1;
		}

		/// <summary>
		/// Constructs a new SOCKS context with the specified proxy server
		/// address and the default TCP port.
		/// </summary>
		/// <param name="proxyAddress">The IP address of the proxy server.</param>
		protected internal SocksContext(string proxyAddress):this(proxyAddress, DEFAULT_PROXY_PORT ) 
		{
		}

		/// <summary>
		/// Constructs a new SOCKS context with the specified proxy server
		/// IP address and TCP port.
		/// </summary>
		/// <param name="proxyAddress">The IP address of the proxy server.</param>
		/// <param name="proxyPort">TCP port of the proxy server.</param>
		protected internal SocksContext(string proxyAddress, int proxyPort)
		{
			// A host name is turned into an IPAddress here, in the constructor, rather than when
			// connecting.
			this.proxy_addr = AddressResolver.GetAddress(proxyAddress);
			this.proxy_port = proxyPort;
		}

		/// <summary>
		/// Constructs a new SOCKS context with the specified proxy server
		/// IP address and the default TCP port.
		/// </summary>
		/// <param name="proxyAddress">The IP address of the proxy server.</param>
		protected internal SocksContext(IPAddress proxyAddress):this(proxyAddress, DEFAULT_PROXY_PORT )
		{
		}

		/// <summary>
		/// Constructs a new SOCKS context with the specified proxy server
		/// IP address and TCP port.
		/// </summary>
		/// <param name="proxyAddress">The IP address of the proxy server.</param>
		/// <param name="proxyPort">TCP port of the proxy server.</param>
		protected internal SocksContext(IPAddress proxyAddress, int proxyPort)
		{
			this.proxy_addr = proxyAddress;
			this.proxy_port = proxyPort;
		}

		/// <summary>
		/// Gets or sets the proxy address.
		/// </summary>
		/// <returns>returns proxy address(IP)</returns>
		public IPAddress ProxyAddress
		{
			get { return proxy_addr; }
			set { proxy_addr = value; }
		}


		private IPAddress proxy_addr;
		private int proxy_port;

		/// <summary>
		/// Gets or sets the proxy port.
		/// </summary>
		/// <returns>returns proxy port.</returns>
		public int ProxyPort
		{
			get { return proxy_port; }
			set { proxy_port = value; }
		}

		private string publicProxyAddress;
		/// <summary>
		/// Address of the proxy server to initiate connections.
		/// </summary>
		public string PublicProxyAddress
		{
			get
			{
				// With no public address set, the loopback address is returned in place of null,
				// so callers never get null.
				if (publicProxyAddress == null) return IPAddress.Loopback.ToString();
				return publicProxyAddress;
			}
			set
			{
				publicProxyAddress = value;
			}
		}
	}
}
