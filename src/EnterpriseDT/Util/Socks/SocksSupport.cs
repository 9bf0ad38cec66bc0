/*
 * Implements the client side of a SOCKS5 exchange and the helpers it needs.
 * Socks5Handler.SendConnectRequest builds a request with an IPv4, IPv6 or domain-name address.
 * SendRequest first runs Negotiate, which offers the configured authentication methods and lets
 * the one the server picks authenticate, and only then writes the request. ReceiveResponse reads
 * the server's reply and stores the bound address and port in fields the handler inherits.
 * AddressResolver turns host names into addresses, and SocksException carries every failure in the
 * exchange.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using EnterpriseDT.Net;
using EnterpriseDT.Util.Debug;
using SocksCommon;

namespace EnterpriseDT.Util.Socks
{
    /// <summary>An error in a SOCKS exchange.</summary>
    [Serializable]
    public class SocksException : Exception
    {
        /// <summary>
        /// The message is built with string.Format, so a brace meant literally in format has to be
        /// doubled.
        /// </summary>
        public SocksException(string format, params object[] args) : base(string.Format(format, args)) { }

        public SocksException(Exception innerException, string format, params object[] args)
            : base(string.Format(format, args), innerException) { }
    }

    /// <summary>Resolves host names to addresses.</summary>
    internal static class AddressResolver
    {
        /// <summary>The address of a host, IPv4 preferred.</summary>
        internal static IPAddress GetAddress(string host)
        {
            IPAddress address;
            // A literal address is returned as it is, without a DNS lookup.
            if (IPAddress.TryParse(host, out address))
                return address;
            IPAddress[] all = Dns.GetHostAddresses(host);
            // The first IPv4 address in DNS order wins, so a host with both families resolves to
            // IPv4.
            foreach (IPAddress a in all)
                if (a.AddressFamily == AddressFamily.InterNetwork)
                    return a;
            if (all.Length == 0)
                throw new SocksException("Could not resolve {0}", host);
            // This is reached only when no IPv4 address exists, and it returns the first address
            // of any other family.
            return all[0];
        }

        internal static IPAddress ResolveIpAddress(string host)
        {
            // Gives the same result as GetAddress.
            return GetAddress(host);
        }
    }

    /// <summary>The authentication methods a SOCKS5 client offers, in order.</summary>
    public class Socks5AuthMethodCollection : CollectionBase
    {
        /// <summary>
        /// Negotiate offers the methods in the order they were added.
        /// </summary>
        public void Add(Socks5AuthMethod method) { List.Add(method); }

        public void Remove(Socks5AuthMethod method) { List.Remove(method); }

        public Socks5AuthMethod this[int index] { get { return (Socks5AuthMethod)List[index]; } }
    }

    /// <summary>The SOCKS5 exchange (RFC 1928): method negotiation, authentication and the request.</summary>
    internal class Socks5Handler : SocksHandler
    {
        private Logger log = Logger.GetLogger("Socks5Helper");
        private Socks5Context context;

        internal Socks5Handler(Socks5Context context)
        {
            this.context = context;
        }

        private void Negotiate(BaseSocket socket)
        {
            ArrayList methods = new ArrayList();
            // The methods are copied so that the default can be added without changing the
            // context's collection.
            foreach (Socks5AuthMethod m in context.AuthMethods)
                methods.Add(m);
            // With no methods configured, only the no-authentication method is offered.
            if (methods.Count == 0)
                methods.Add(new Socks5NoAuthMethod());
            // The hello message is VER, NMETHODS, METHODS; with one method it is 3 bytes: 5, 1 and
            // that method's code.
            byte[] hello = new byte[2 + methods.Count];
            hello[0] = 5;
            hello[1] = (byte)methods.Count;
            for (int i = 0; i < methods.Count; i++)
                hello[2 + i] = ((Socks5AuthMethod)methods[i]).Code;
            socket.Send(hello);
            // The reply is VER and the chosen method; a code not in the offered list ends the
            // exchange below.
            byte[] reply = ReadFully(socket, 2);
            if (reply[0] != 5)
                throw new SocksException("Invalid SOCKS5 server response: version {0}", reply[0]);
            foreach (Socks5AuthMethod m in methods)
            {
                if (m.Code == reply[1])
                {
                    // The chosen method runs its own sub-negotiation on the same socket before the
                    // request is sent.
                    m.Authenticate(socket);
                    return;
                }
            }
            socket.Close();
            throw new SocksException("No acceptable SOCKS5 authentication method");
        }

        internal override void SendConnectRequest(SocksCommand command, BaseSocket socket, IPAddress host, int port)
        {
            byte[] addr = host.GetAddressBytes();
            // The ATYP is 1 for a 4-byte IPv4 address and 4 for a 16-byte IPv6 address.
            SendRequest(command, socket, (byte)(addr.Length == 4 ? 1 : 4), addr, port);
        }

        internal override void SendConnectRequest(SocksCommand command, BaseSocket socket, string host, int port)
        {
            // An IPv4 literal is sent as an address rather than as a name.
            if (IsIpv4Literal(host))
            {
                SendConnectRequest(command, socket, IPAddress.Parse(host), port);
                return;
            }
            byte[] name = ToAsciiBytes(host);
            // A domain address is a length byte followed by the name, so a 7-character name gives
            // 8 address bytes.
            byte[] addr = new byte[name.Length + 1];
            addr[0] = (byte)name.Length;
            Array.Copy(name, 0, addr, 1, name.Length);
            SendRequest(command, socket, 3, addr, port);
        }

        private void SendRequest(SocksCommand command, BaseSocket socket, byte addrType, byte[] addr, int port)
        {
            // Negotiation and authentication must finish before the request is written, so every
            // request starts its own negotiation.
            Negotiate(socket);
            // The layout is VER, CMD, RSV, ATYP, address and a 2-byte port. An IPv4 request is 10
            // bytes and the 7-character name above gives 14. The RSV byte at index 2 stays zero
            // from array initialization.
            byte[] req = new byte[6 + addr.Length];
            req[0] = 5;
            req[1] = (byte)command;
            req[3] = addrType;
            Array.Copy(addr, 0, req, 4, addr.Length);
            // The port goes high byte first, in network order.
            req[4 + addr.Length] = HighByte(port);
            req[5 + addr.Length] = LowByte(port);
            LogBytes(log, "Request: ", req);
            socket.Send(req);
        }

        internal override void ReceiveResponse(BaseSocket socket)
        {
            // The fixed head is VER, REP, RSV and ATYP, and REP 0 means success.
            byte[] head = ReadFully(socket, 4);
            if (head[0] != 5)
                throw new SocksException("Invalid SOCKS5 server response: version {0}", head[0]);
            if (head[1] != 0)
            {
                socket.Close();
                throw new SocksException("SOCKS5 request failed with code {0}", head[1]);
            }
            byte[] addr;
            if (head[3] == 1)
                addr = ReadFully(socket, 4);
            else if (head[3] == 4)
                addr = ReadFully(socket, 16);
            else if (head[3] == 3)
                addr = ReadFully(socket, ReadFully(socket, 1)[0]);
            else
                throw new SocksException("Invalid SOCKS5 address type {0}", head[3]);
            byte[] portBytes = ReadFully(socket, 2);
            // A domain-name reply is kept as ASCII text and an address reply in its textual form.
            bindAddress = head[3] == 3 ? System.Text.Encoding.ASCII.GetString(addr) : new IPAddress(addr).ToString();
            bindPort = MakeWord(portBytes[0], portBytes[1]);
        }

        private static byte[] ReadFully(BaseSocket socket, int count)
        {
            byte[] buf = new byte[count];
            int read = 0;
            while (read < count)
            {
                // Receive can return fewer bytes than asked for, so the loop keeps reading until
                // count bytes have arrived. A return of zero or less means the peer closed, and
                // that raises an error rather than returning a short buffer.
                int n = socket.Receive(buf, read, count - read);
                if (n <= 0)
                    throw new SocksException("SOCKS5 server closed the connection");
                read += n;
            }
            return buf;
        }
    }
}
