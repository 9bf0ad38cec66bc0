using System.Net;
using EnterpriseDT.Util.Debug;
using SocksCommon;
using SocksProtocol;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// A SOCKS4 context object.
	/// </summary>
	public class Socks4Context : SocksContext
	{
		internal override SocksHandler CreateHandler()
		{
			return new Socks4Handler(this);
		}

		/// <summary>
		/// Constructs a new instance of the SOCKS4 context object.
		/// </summary>
		public Socks4Context() : base()
		{
			// The defaults give an empty user name and resolve the remote host by name through the
			// proxy.
			this.userName = "";
			this.resolveRemoteHost = true;
			this.userName = "";
			this.resolveRemoteHost = true;
		}

		/// <summary>
		/// Constructs a new instance of the SOCKS4 context object with the specified proxy server.
		/// </summary>
		/// <param name="proxyAddress">The IP address of the proxy server.</param>
		/// <param name="userName">The SOCKS username to send when initiating the SOCKS operation.</param>
		public Socks4Context(string proxyAddress, string userName) : base(proxyAddress)
		{
			// This overload turns client name resolution off, unlike the parameterless
			// constructor, which turns it on.
			this.userName = "";
			this.resolveRemoteHost = true;
			this.userName = userName;
			this.resolveRemoteHost = false;

		}

		/// <summary>
		/// Constructs a new instance of the SOCKS4 context object with the specified proxy server.
		/// </summary>
		/// <param name="proxyAddress">The IP address of the proxy server.</param>
		/// <param name="userName">The SOCKS username to send when initiating the SOCKS operation.</param>
		/// <param name="useClientNameResolution">Specifies whether to use client name resolution.</param>
		public Socks4Context(string proxyAddress, string userName, bool useClientNameResolution) : base(proxyAddress)
		{
			this.userName = "";
			this.resolveRemoteHost = true;
			this.userName = userName;
			this.resolveRemoteHost = useClientNameResolution;
		}

		/// <summary>
		/// Constructs a new instance of the SOCKS4 context object with the specified proxy server.
		/// </summary>
		/// <param name="proxyAddress">The IP address of the proxy server.</param>
		/// <param name="proxyPort">Port where proxy is running.</param>
		/// <param name="userName">The SOCKS username to send when initiating the SOCKS operation.</param>
		public Socks4Context(string proxyAddress, int proxyPort, string userName ) : base(proxyAddress, proxyPort)
		{
			// With an explicit port, client name resolution is still turned off unless the
			// overload taking a flag is used.
			this.userName = "";
			this.resolveRemoteHost = true;
			this.userName = userName;
			this.resolveRemoteHost = false;
		}

		/// <summary>
		/// Constructs a new instance of the SOCKS4 context object with the specified proxy server.
		/// </summary>
		/// <param name="proxyAddress">The IP address of the proxy server.</param>
		/// <param name="proxyPort">Port where proxy is running.</param>
		/// <param name="userName">The SOCKS username to send when initiating the SOCKS operation.</param>
		/// <param name="useClientNameResolution">Specifies whether to use client name resolution.</param>
		public Socks4Context(string proxyAddress, int proxyPort, string userName, bool useClientNameResolution) : base(proxyAddress, proxyPort)
		{
			this.userName = "";
			this.resolveRemoteHost = true;
			this.userName = userName;
			this.resolveRemoteHost = useClientNameResolution;
		}

		/// <summary>
		/// Constructs a new instance of the SOCKS4 context object with the specified proxy server.
		/// </summary>
		/// <param name="proxyAddress">The IP address of the proxy server.</param>
		/// <param name="userName">The SOCKS username to send when initiating the SOCKS operation.</param>
		/// <param name="useClientNameResolution">Specifies whether to use client name resolution.</param>
		public Socks4Context(IPAddress proxyAddress, string userName, bool useClientNameResolution) : base(proxyAddress)
		{
			this.userName = "";
			this.resolveRemoteHost = true;
			this.userName = userName;
			this.resolveRemoteHost = useClientNameResolution;
		}

		/// <summary>
		/// Constructs a new instance of the SOCKS4 context object with the specified proxy server.
		/// </summary>
		/// <param name="proxyAddress">The IP address of the proxy server.</param>
		/// <param name="proxyPort">Port where proxy is running.</param>
		/// <param name="userName">The SOCKS username to send when initiating the SOCKS operation.</param>
		/// <param name="useClientNameResolution">Specifies whether to use client name resolution.</param>
		public Socks4Context(IPAddress proxyAddress, int proxyPort, string userName, bool useClientNameResolution) : base(proxyAddress, proxyPort)
		{
			this.userName = "";
			this.resolveRemoteHost = true;
			this.userName = userName;
			this.resolveRemoteHost = useClientNameResolution;
		}

		private string userName;
		private bool resolveRemoteHost;

		/// <summary>
		/// Gets or sets the SOCKS username to send when initiating the SOCKS operation.
		/// </summary>
		/// <returns>returns socks username</returns>
		public string UserName
		{
			get { return userName; }
			set { userName = value; }
		}

		/// <summary>
		/// Gets or sets the useClientNameResolution 
		/// </summary>
		/// <returns>returns true if client use SOCKS4 Name Resolution</returns>
		public bool UseClientNameResolution
		{
			// When true, a host name that is not an IPv4 literal is sent to the proxy as a SOCKS4A
			// request instead of being resolved locally.
			get { return resolveRemoteHost; }
			set { resolveRemoteHost = value; }
		}


		/// <summary>
		/// Returns a string representation of this SOCKS4 context.
		/// </summary>
		/// <returns>A string representation of this SOCKS4 context.</returns>
		public override string ToString()
		{
			return "SOCKS4 - " + ProxyAddress + ":" + ProxyPort;
		}
	}
}
