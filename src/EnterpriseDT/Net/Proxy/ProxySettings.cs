using System;
using System.ComponentModel;
using System.Drawing.Design;
namespace EnterpriseDT.Net.Proxy
{
	/// <summary>
	/// ProxySettings encapsulates all properties that are in common for proxy connections<br><br>
	/// The client code is to maintain an instance of this class and its values for use
	/// in operations that use proxy server.
	/// </summary>
	public class ProxySettings
	{
		/// <summary>
		/// Every field starts as null, -1, false or NoProxy, and each constructor resets them all
		/// before applying its arguments.
		/// </summary>
		private string _proxyAddress;
		private string _publicProxyAddress;
		private int _proxyPort;
		/// <summary>
		/// Required for socks5 proxy server.
		/// </summary>
		private string _username;
		/// <summary>
		/// Required for socks5 proxy server.
		/// </summary>
		private string _password;
		private bool _nullAuthEnabled;
		private bool _passwordAuthEnabled;
		/// <summary>
		/// Type of proxy connection. This is to be observed by the client.
		/// If type is PROXY_SOCKS4 only socks4 proxy will be selected for the connection.
		/// </summary>
		private ProxyType _proxyType;
		/// <summary>
		/// Initializes <see cref="ProxySettings"/> class with default settings.<br>
		/// ProxyType = <see cref="ProxyType.NoProxy"/>.<br>
		/// Proxy port = -1.
		/// </summary>
		public ProxySettings()
		{
			// A port of -1 marks the port as not yet set, which matches the DefaultValue attribute
			// on ProxyPort.
			this._proxyAddress = null;
			this._publicProxyAddress = null;
			this._proxyPort = -1;
			this._username = null;
			this._password = null;
			this._nullAuthEnabled = false;
			this._passwordAuthEnabled = false;
			this._proxyType = ProxyType.NoProxy;
		}
		/// <summary>
		/// Initializes <see cref="ProxySettings"/> class with proxy settings specified.
		/// </summary>
		/// <param name="proxyAddress">Address of the proxy server.</param>
		/// <param name="proxyPort">Port of the proxy server to be used for proxy operation.</param>
		public ProxySettings(string proxyAddress,int proxyPort)
		{
			this._proxyAddress = null;
			this._publicProxyAddress = null;
			this._proxyPort = -1;
			this._username = null;
			this._password = null;
			this._nullAuthEnabled = false;
			this._passwordAuthEnabled = false;
			this._proxyType = ProxyType.NoProxy;
			// Constructor arguments are applied after the defaults, so ProxyType stays NoProxy
			// until it is set explicitly.
			this._proxyAddress = proxyAddress;
			this._proxyPort = proxyPort;
		}
		/// <summary>
		/// Initializes <see cref="ProxySettings"/> class with proxy settings specified.
		/// </summary>
		/// <param name="proxyAddress">Address of the proxy server.</param>
		/// <param name="proxyPort">Port of the proxy server to be used for proxy operation.</param>
		/// <param name="userName">Username for the purpose of proxy authentication.</param>
		/// <param name="password">Password for the purpose of proxy authentication.</param>
		public ProxySettings(string proxyAddress,int proxyPort,string userName,string password)
		{
			this._proxyAddress = null;
			this._publicProxyAddress = null;
			this._proxyPort = -1;
			this._username = null;
			this._password = null;
			this._nullAuthEnabled = false;
			this._passwordAuthEnabled = false;
			this._proxyType = ProxyType.NoProxy;
			this._proxyAddress = proxyAddress;
			this._proxyPort = proxyPort;
			this._username = userName;
			this._password = password;
		}
		/// <summary>
		/// Address associated with the proxy server.
		/// </summary>
		/// <returns>Proxy address</returns>
		[DefaultValue(null), Description("Address to be used to connect to the proxy."),RefreshProperties(RefreshProperties.All)]
		public string ProxyAddress
		{
			get { return _proxyAddress; }
			set
			{
				// The notification fires only when the value changes, so setting the same value
				// twice raises one event.
				bool notify = (this.ProxyAddress != value);
				this._proxyAddress = value;
				if (notify) OnPropertyChanged("ProxyAddress");
			}
		}
		[DefaultValue(null), Description("Address that the proxy server presents to the 'outside' network."),RefreshProperties(RefreshProperties.All)]
		public string PublicProxyAddress
		{
			get { return _publicProxyAddress; }
			set
			{
				bool notify = (this.PublicProxyAddress != value);
				this._publicProxyAddress = value;
				if (notify) OnPropertyChanged("PublicProxyAddress");
			}
		}
		/// <summary>
		/// Port of the proxy server to be used for proxy operation.
		/// </summary>
		/// <returns>Proxy port.</returns>
		[DefaultValue(-1), Description("Port to be used to connect to the proxy."),RefreshProperties(RefreshProperties.All)]
		public int ProxyPort
		{
			get { return _proxyPort; }
			set
			{
				bool notify = (this.ProxyPort != value);
				this._proxyPort = value;
				if (notify) OnPropertyChanged("ProxyPort");
			}
		}
		/// <summary>
		/// User Name for the purpose of authentication.
		/// </summary>
		/// <returns>User name for proxy authentication.</returns>
		[DefaultValue(null), Description("User name used to authenticate to the proxy."),RefreshProperties(RefreshProperties.All)]
		public string UserName
		{
			get { return _username; }
			set
			{
				bool notify = (this.UserName != value);
				this._username = value;
				if (notify) OnPropertyChanged("UserName");
			}
		}
		/// <summary>
		/// Password for the purpose of authentication.
		/// </summary>
		/// <returns>Password for proxy authentication.</returns>
		[DefaultValue(null), Description("Password used to authenticate to the proxy."), PasswordPropertyText(true),RefreshProperties(RefreshProperties.All)]
		public string Password
		{
			get { return _password; }
			set
			{
				bool notify = (this.Password != value);
				this._password = value;
				if (notify) OnPropertyChanged("Password");
			}
		}
		/// <summary>
		/// Type of proxy being used.
		/// </summary>
		[DefaultValue(ProxyType.NoProxy), Description("Type of proxy being used."),RefreshProperties(RefreshProperties.All)]
		public ProxyType ProxyType
		{
			get
			{
				return _proxyType;
			}
			set
			{
				// ProxyType is compared before assignment, so an unchanged type raises no
				// PropertyChanged event.
				bool notify = ProxyType != value;
				this._proxyType = value;
				if (notify) OnPropertyChanged("ProxyType");
			}
		}
		/// <summary>
		/// If Proxy type <b>Socks5</b> null authentication should be enabled.
		/// </summary>
		[DefaultValue(false), Description("True if null authentication enabled for SOCKS5."),RefreshProperties(RefreshProperties.All)]
		public bool NullAuthenticationEnabled
		{
			get
			{
				return _nullAuthEnabled;
			}
			set
			{
				bool notify = NullAuthenticationEnabled != value;
				_nullAuthEnabled = value;
				if (notify) OnPropertyChanged("NullAuthenticationEnabled");
			}
		}
		/// <summary>
		/// If Proxy type <b>Socks5</b> password authentication should be enabled.
		/// </summary>
		[DefaultValue(false), Description("True if password authentication enabled for SOCKS5."),RefreshProperties(RefreshProperties.All)]
		public bool PasswordAuthenticationEnabled
		{
			get
			{
				return _passwordAuthEnabled;
			}
			set
			{
				bool notify = (PasswordAuthenticationEnabled != value);
				_passwordAuthEnabled = value;
				if (notify) OnPropertyChanged("PasswordAuthenticationEnabled");
			}
		}
		/// <summary>
		/// The handler is a plain field rather than an event, so SetPropertyChangedHandler replaces
		/// any earlier subscriber instead of adding to it.
		/// </summary>
		private PropertyChangedEventHandler PropertyChanged;
		internal PropertyChangedEventHandler GetPropertyChangedHandler()
		{
			return PropertyChanged;
		}
		internal void SetPropertyChangedHandler(PropertyChangedEventHandler handler)
		{
			PropertyChanged = handler;
		}
		/// <summary>
		/// UserName and Password are not compared, so two settings that differ only in credentials
		/// are equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (GetType() != obj.GetType()) return false;
			ProxySettings other = (ProxySettings)obj;
			if (this.ProxyType != other.ProxyType) return false;
			if (this.ProxyAddress != other.ProxyAddress) return false;
			if (this.PublicProxyAddress != other.PublicProxyAddress) return false;
			if (this.ProxyPort != other.ProxyPort) return false;
			if (this.NullAuthenticationEnabled != other.NullAuthenticationEnabled) return false;
			if (this.PasswordAuthenticationEnabled != other.PasswordAuthenticationEnabled) return false;
			return true;
		}
		/// <summary>
		/// The hash comes from the same values that Equals compares, so the user name and
		/// password do not affect it.
		/// </summary>
		public override int GetHashCode()
		{
			return string.Format("{0} {1} {2}:{3} {4} {5}", _proxyType, _proxyAddress, _publicProxyAddress, _proxyPort, _nullAuthEnabled, _passwordAuthEnabled).GetHashCode();
		}
		public override string ToString()
		{
			// With NoProxy the address, port and credentials are left out, so differing values
			// give the same text.
			if (_proxyType == ProxyType.NoProxy)
			{
				return ProxyType.NoProxy.ToString();
			}
			string str = string.Format("{0} {1}:{2}", _proxyType, _proxyAddress, _proxyPort);
			if (_username != null && _username.Length > 0)
			{
				str = str + " (" + _username;
				if (_password != null && _password.Length > 0)
				{
					// The password is shown as asterisks, one per character, so its length is
					// visible but not its content; "abc" shows as "***".
					str = str + "," + new string('*', _password.Length);
				}
				str = str + ")";
			}
			return str;
		}
		private void OnPropertyChanged(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
	}
}
