using System;
using System.IO;
using System.Net;
using System.Text;
using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Net.Proxy.Http;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Socks;
using SocksCommon;

namespace EnterpriseDT.Net
{
    /// <summary>A way through a SOCKS proxy: CONNECT for outgoing connections, BIND for incoming ones.</summary>
    internal class ProxyConnector : ProxyConfiguration
    {
        private Logger log = Logger.GetLogger("ProxyConnector");
        private SocksContext context;
        private SocksHandler handler;
        private string publicAddress;

        internal ProxyConnector(SocksContext context, string publicAddress)
        {
            this.context = context;
            this.publicAddress = publicAddress;
        }

        /// <summary>The address the proxy presents to the server (null: the one it reports on BIND).</summary>
        internal string PublicAddress { get { return publicAddress; } }

        internal override void Connect(BaseSocket socket, string host, int port)
        {
            SocksHandler h = context.CreateHandler();
            h.SendConnectRequest(SocksCommand.Connect, socket, host, port);
            h.ReceiveResponse(socket);
        }

        /// <summary>
        /// Asks the proxy, over the connected socket, to listen for a connection from host; returns the
        /// address and port it listens on. <see cref="Accept"/> then waits for that connection.
        /// </summary>
        internal IPEndPoint Bind(BaseSocket socket, string host, int port)
        {
            handler = context.CreateHandler();
            handler.SendConnectRequest(SocksCommand.Bind, socket, host, port);
            handler.ReceiveResponse(socket);
            string address = handler.GetBindAddress();
            IPAddress ip;
            if (address == null || !IPAddress.TryParse(address, out ip) || ip.Equals(IPAddress.Any))
                ip = GetIPEndPoint().Address;
            log.Debug("Proxy listens on {0}:{1}", ip, handler.GetBindPort());
            return new IPEndPoint(ip, handler.GetBindPort());
        }

        /// <summary>Waits for the proxy's second reply to a BIND: the server has connected.</summary>
        internal void Accept(BaseSocket socket)
        {
            handler.ReceiveResponse(socket);
        }

        public override string ToString()
        {
            return context.ToString();
        }
    }

    /// <summary>A way through an HTTP proxy with the CONNECT method (RFC 7231, 4.3.6).</summary>
    internal class HttpConnectConnector : ProxyConfiguration
    {
        private Logger log = Logger.GetLogger("HttpConnectConnector");
        private string userName;
        private string password;

        internal HttpConnectConnector(string userName, string password)
        {
            this.userName = userName;
            this.password = password;
        }

        internal override void Connect(BaseSocket socket, string host, int port)
        {
            HttpRequest request = new HttpRequest();
            request.SetHeaderBegin("CONNECT " + host + ":" + port + " HTTP/1.1");
            request.SetHeaderField("Host", host + ":" + port);
            if (userName != null && userName.Length > 0)
                request.SetBasicAuthentication(userName, password);
            socket.Send(Encoding.ASCII.GetBytes(request.ToString()));
            string status = ReadLine(socket);
            log.Debug("CONNECT reply: " + status);
            while (ReadLine(socket).Length > 0)
            {
            }
            string[] parts = status.Split(' ');
            if (parts.Length < 2 || !parts[0].StartsWith("HTTP/") || parts[1] != "200")
            {
                socket.Close();
                throw new IOException("HTTP proxy refused CONNECT to " + host + ":" + port + ": " + status);
            }
        }

        /// <summary>Reads one header line byte by byte, so nothing past the header is consumed.</summary>
        private static string ReadLine(BaseSocket socket)
        {
            StringBuilder sb = new StringBuilder();
            byte[] b = new byte[1];
            while (true)
            {
                if (socket.Receive(b) <= 0)
                    throw new IOException("HTTP proxy closed the connection");
                if (b[0] == '\n')
                    break;
                if (b[0] != '\r')
                    sb.Append((char)b[0]);
            }
            return sb.ToString();
        }
    }

    /// <summary>Builds the proxy connector for a SocksContext or ProxySettings.</summary>
    internal static class ProxyConnectorFactory
    {
        internal static ProxyConfiguration CreateFromSocks(SocksContext context)
        {
            return new ProxyConnector(context, context.PublicProxyAddress);
        }

        internal static ProxyConfiguration CreateFromSettings(ProxySettings settings)
        {
            switch (settings.ProxyType)
            {
                case ProxyType.SOCKS4:
                case ProxyType.SOCKS4A:
                    Socks4Context s4 = new Socks4Context(settings.ProxyAddress, settings.ProxyPort, settings.UserName,
                        settings.ProxyType == ProxyType.SOCKS4A);
                    return new ProxyConnector(s4, settings.PublicProxyAddress);
                case ProxyType.SOCKS5:
                    Socks5Context s5 = new Socks5Context(settings.ProxyAddress, settings.ProxyPort);
                    if (settings.NullAuthenticationEnabled)
                        s5.AuthMethods.Add(new Socks5NoAuthMethod());
                    if (settings.PasswordAuthenticationEnabled)
                        s5.AuthMethods.Add(new Socks5UserNamePasswordAuthMethod(settings.UserName ?? "", settings.Password ?? ""));
                    return new ProxyConnector(s5, settings.PublicProxyAddress);
                case ProxyType.HttpConnect:
                    return new HttpConnectConnector(settings.UserName, settings.Password);
                default:
                    throw new ArgumentException("Unknown proxy type " + settings.ProxyType);
            }
        }

        /// <summary>The connector for the SOCKS context if given, else for the settings; null for no proxy.</summary>
        internal static ProxyConfiguration Create(SocksContext socks, ProxySettings settings)
        {
            ProxyConfiguration proxy = null;
            if (socks != null)
            {
                proxy = CreateFromSocks(socks);
                proxy.SetIPEndPoint(new IPEndPoint(socks.ProxyAddress, socks.ProxyPort));
            }
            else if (settings != null && settings.ProxyType != ProxyType.NoProxy)
            {
                proxy = CreateFromSettings(settings);
                proxy.SetIPEndPoint(new IPEndPoint(AddressResolver.GetAddress(settings.ProxyAddress), settings.ProxyPort));
            }
            return proxy;
        }
    }
}

namespace EnterpriseDT.Net.Proxy.Http
{
    /// <summary>The start line and header fields of an HTTP message.</summary>
    public class HttpHeader
    {
        /// <summary>The start line, e.g. "CONNECT host:port HTTP/1.1".</summary>
        protected string begin;

        private System.Collections.Specialized.NameValueCollection fields = new System.Collections.Specialized.NameValueCollection();

        /// <summary>Sets a header field, replacing an earlier value.</summary>
        public void SetHeaderField(string name, string value)
        {
            fields[name] = value;
        }

        protected string Base64Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>The header as sent: start line, fields and the empty line.</summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(begin).Append("\r\n");
            foreach (string name in fields.AllKeys)
                sb.Append(name).Append(": ").Append(fields[name]).Append("\r\n");
            return sb.Append("\r\n").ToString();
        }
    }
}
