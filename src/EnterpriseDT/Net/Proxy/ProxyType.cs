namespace EnterpriseDT.Net.Proxy
{
    /// <summary>Kind of proxy a connection goes through.</summary>
    public enum ProxyType
    {
        NoProxy,
        SOCKS4,
        SOCKS4A,
        SOCKS5,
        HttpConnect
    }
}

namespace EnterpriseDT.Util.Socks
{
    /// <summary>SOCKS request commands (RFC 1928 / SOCKS4).</summary>
    internal enum SocksCommand
    {
        Connect = 1,
        Bind = 2
    }
}
