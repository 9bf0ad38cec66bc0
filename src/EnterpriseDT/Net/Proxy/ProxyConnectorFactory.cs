using System;
using EnterpriseDT.Util.Socks;

namespace EnterpriseDT.Net.Proxy
{
    /// <summary>
    /// Makes the proxy configuration that takes a connection through a SOCKS or HTTP proxy. Only
    /// direct connections are made so far: asking for a proxy fails.
    /// </summary>
    internal class ProxyConnectorFactory
    {
        /// <summary>The configuration for a SOCKS context.</summary>
        internal static ProxyConfiguration CreateFromSocks(SocksContext socksContext)
        {
            throw new NotSupportedException("Proxies are not supported yet");
        }

        /// <summary>The configuration for proxy settings.</summary>
        internal static ProxyConfiguration CreateFromSettings(ProxySettings proxySettings)
        {
            throw new NotSupportedException("Proxies are not supported yet (" + proxySettings.ProxyType + ")");
        }
    }
}
