/*
 * Runs the FTP control connection. Init connects the socket either directly or through the
 * configured proxy. SendCommand writes CRLF-terminated commands and ReadReply collects single-line
 * or multi-line replies byte by byte. CreateDataSocket sets up each data connection, either by
 * listening and advertising an address with PORT/EPRT (NewActiveDataSocket) or by asking for one
 * with PASV/EPSV and connecting to it (NewPassiveDataSocket). The timeout, buffer size and proxy
 * settings are applied to the control socket and to every data socket created later.
 * CreateActiveDataSocket leaves the proxy's bind endpoint in a field that NewActiveDataSocket
 * reads right afterwards.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using EnterpriseDT.Net;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Socks;

namespace FtpConnections
{
    /// <summary>
    /// The FTP control connection (RFC 959): sends commands, reads replies and sets up the data
    /// connections in active (PORT/EPRT) or passive (PASV/EPSV, RFC 2428) mode.
    /// </summary>
    public class FtpControlConnection
    {
        private Logger log = Logger.GetLogger("FTPControlSocket");

        /// <summary>The socket of the control connection.</summary>
        protected internal BaseSocket controlSock;

        /// <summary>The server's control port.</summary>
        protected internal int controlPort;

        /// <summary>The server's host name or address.</summary>
        protected internal string remoteHost;

        /// <summary>Character encoding of ASCII-mode data.</summary>
        protected internal Encoding dataEncoding;

        /// <summary>Character encoding of commands and replies.</summary>
        protected internal Encoding controlEncoding;

        protected internal ILogTag logTag;

        protected internal int timeout;

        protected internal SocksContext socksContext;

        protected internal ProxySettings proxySettings;

        /// <summary>The proxy the sockets connect through (null: direct).</summary>
        internal ProxyConfiguration proxyConfiguration;

        /// <summary>
        /// Holds the endpoint where a SOCKS proxy listens for the server's data connection, or null
        /// when the socket listens locally. NewActiveDataSocket advertises it in place of the local
        /// port.
        /// </summary>
        private IPEndPoint proxyBindEndPoint;

        /// <summary>
        /// Holds the stream last obtained from the control socket; when the socket hands out a
        /// different one, the line state is reset.
        /// </summary>
        private Stream stream;
        /// <summary>
        /// This buffer is reused for every line and grows on demand; it starts empty, so the first
        /// byte grows it to 256.
        /// </summary>
        private byte[] lineBuf = new byte[0];
        private int lineLen;
        private bool forceConnectModeExtensions;
        private bool strictReturnCodes = true;
        private bool autoPassiveIPSubstitution = true;
        private string activeIPAddress;
        private PortRange activePortRange = new PortRange();
        /// <summary>
        /// Picks the first port tried within ActivePortRange.
        /// </summary>
        private Random portRandom = new Random();
        /// <summary>
        /// A value of zero or less leaves the system's buffer sizes in place.
        /// </summary>
        private int tcpBufferSize;

        /// <summary>Raised after a command is sent (PASS is masked).</summary>
        internal FTPMessageHandler CommandSent;

        /// <summary>Raised after a reply is read.</summary>
        internal FTPMessageHandler ReplyReceived;

        /// <summary>Connects to the server.</summary>
        public FtpControlConnection(SocksContext socks, ProxySettings proxySettings, string remoteHost,
            int controlPort, int timeoutMillis, Encoding encoding, ILogTag logTag)
            : this(logTag)
        {
            // The control socket is always an IPv4 TCP socket.
            Init(new StandardSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, logTag),
                socks, proxySettings, remoteHost, controlPort, timeoutMillis, encoding);
        }

        /// <summary>For subclasses, which call Init with their own socket.</summary>
        protected internal FtpControlConnection(ILogTag logTag)
        {
            this.logTag = logTag;
        }

        /// <summary>Connects the given socket to the server.</summary>
        protected internal void Init(BaseSocket sock, SocksContext socks, ProxySettings proxySettings, string remoteHost,
            int controlPort, int timeoutMillis, Encoding encoding)
        {
            this.controlSock = sock;
            this.socksContext = socks;
            this.proxySettings = proxySettings;
            this.remoteHost = remoteHost;
            this.controlPort = controlPort;
            this.timeout = timeoutMillis;
            // A null encoding falls back to UTF-8 for commands, while the data encoding is reset
            // to ASCII.
            this.controlEncoding = encoding ?? Encoding.UTF8;
            this.dataEncoding = Encoding.ASCII;
            // This has to come before InitConnectingSocket, because a null configuration there
            // means a direct connection.
            proxyConfiguration = ProxyConnectorFactory.Create(socks, proxySettings);
            InitConnectingSocket(remoteHost, controlPort, sock);
        }

        /// <summary>Use EPSV/EPRT even for IPv4.</summary>
        public bool ForceConnectModeExtensions
        {
            get { return forceConnectModeExtensions; }
            set { forceConnectModeExtensions = value; }
        }

        /// <summary>If false only the first digit of a reply code is checked.</summary>
        internal bool StrictReturnCodes { get { return strictReturnCodes; } set { strictReturnCodes = value; } }

        /// <summary>Ignore the address in a PASV reply and use the control connection's server address.</summary>
        internal bool AutoPassiveIPSubstitution { get { return autoPassiveIPSubstitution; } set { autoPassiveIPSubstitution = value; } }

        /// <summary>The address sent in PORT/EPRT (null: the control connection's local address).</summary>
        internal string ActiveIPAddress { get { return activeIPAddress; } set { activeIPAddress = value; } }

        internal PortRange ActivePortRange { get { return activePortRange; } set { activePortRange = value ?? new PortRange(); } }

        internal int Timeout
        {
            get { return timeout; }
            set
            {
                timeout = value;
                // Only a StandardSocket takes the value; data sockets get the timeout when they
                // are created.
                SetTimeout(controlSock, value);
            }
        }

        internal Encoding DataEncoding { get { return dataEncoding; } set { dataEncoding = value ?? Encoding.ASCII; } }

        /// <summary>Size of the TCP buffers of the sockets (0 or less: the system's).</summary>
        internal int TCPBufferSize
        {
            get { return tcpBufferSize; }
            set
            {
                tcpBufferSize = value;
                // The size also applies to every socket created later, because SetBufferSize runs
                // before each Connect or Bind.
                SetBufferSize(controlSock);
            }
        }

        private static void SetTimeout(BaseSocket sock, int millis)
        {
            StandardSocket s = sock as StandardSocket;
            if (s != null)
                s.Timeout = millis;
        }

        private void SetBufferSize(BaseSocket sock)
        {
            StandardSocket s = sock as StandardSocket;
            if (s != null && tcpBufferSize > 0)
                s.TCPBufferSize = tcpBufferSize;
        }

        /// <summary>The server address of the control connection.</summary>
        internal IPAddress RemoteAddress { get { return ((IPEndPoint)controlSock.RemoteEndPoint).Address; } }

        /// <summary>Connects a socket to host:port and calls OnSocketConnected.</summary>
        protected internal void InitConnectingSocket(string host, int port, BaseSocket sock)
        {
            if (proxyConfiguration != null)
            {
                log.Debug("Connecting to {0}:{1} through proxy {2}", host, port, proxyConfiguration.GetIPEndPoint());
                // The buffer size is set before Connect so it is in place when the connection
                // opens.
                SetBufferSize(sock);
                sock.Connect(proxyConfiguration.GetIPEndPoint(), timeout);
                SetTimeout(sock, timeout);
                // After the TCP connection to the proxy, the proxy's own handshake asks it to
                // reach host:port.
                proxyConfiguration.Connect(sock, host, port);
                OnSocketConnected(sock, host, port);
                return;
            }
            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
            {
                address = null;
                // The first IPv4 address is used, so a host with only IPv6 addresses fails with an
                // IOException.
                foreach (IPAddress a in Dns.GetHostAddresses(host))
                {
                    if (a.AddressFamily == AddressFamily.InterNetwork)
                    {
                        address = a;
                        break;
                    }
                }
                if (address == null)
                    throw new IOException("Could not resolve " + host);
            }
            log.Debug("Connecting to {0}:{1}", address, port);
            SetBufferSize(sock);
            sock.Connect(new IPEndPoint(address, port), timeout);
            SetTimeout(sock, timeout);
            OnSocketConnected(sock, host, port);
        }

        /// <summary>Binds a socket for an active-mode data connection and listens on it.</summary>
        protected internal void InitListeningSocket(int port, BaseSocket sock)
        {
            // The listener binds to the local address of the control connection, so it is on the
            // interface that reaches the server. A port of 0 lets the system choose.
            IPAddress local = ((IPEndPoint)controlSock.LocalEndPoint).Address;
            SetBufferSize(sock);
            sock.Bind(new IPEndPoint(local, port));
            // The backlog is one because only the server's single data connection is expected.
            sock.Listen(1);
        }

        /// <summary>Called once a socket has connected.</summary>
        internal virtual void OnSocketConnected(BaseSocket socket, string remoteHost, int port)
        {
        }

        /// <summary>Creates the listening socket of an active-mode data connection.</summary>
        internal virtual FTPDataSocket CreateActiveDataSocket(int port)
        {
            BaseSocket sock = new StandardSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, logTag);
            // Only a ProxyConnector proxy takes the BIND path; any other proxy, or none, gets a
            // local listener.
            ProxyConnector socks = proxyConfiguration as ProxyConnector;
            if (socks != null)
            {
                // SOCKS BIND: the proxy listens for the server and relays onto this socket
                sock.Connect(socks.GetIPEndPoint(), timeout);
                SetTimeout(sock, timeout);
                // The endpoint the proxy reports is kept for the PORT/EPRT that
                // NewActiveDataSocket sends next.
                proxyBindEndPoint = socks.Bind(sock, remoteHost, controlPort);
                return new ActiveDataSockets.ProxiedActiveDataSocket(socks, sock);
            }
            // This is cleared so an endpoint from an earlier proxied call is never advertised for
            // a local listener.
            proxyBindEndPoint = null;
            InitListeningSocket(port, sock);
            return new FTPActiveDataSocket(sock);
        }

        /// <summary>Creates the connected socket of a passive-mode data connection.</summary>
        internal virtual FTPDataSocket CreatePassiveDataSocket(string host, int port)
        {
            BaseSocket sock = new StandardSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, logTag);
            // The data connection goes through the same proxy as the control connection, if there
            // is one.
            InitConnectingSocket(host, port, sock);
            return new DataSocketBase(proxyConfiguration, sock);
        }

        /// <summary>Negotiates a data connection with the server.</summary>
        internal FTPDataSocket CreateDataSocket(FTPConnectMode connectMode)
        {
            // Any mode other than ACTIVE is treated as passive.
            FTPDataSocket dataSock = connectMode == FTPConnectMode.ACTIVE ? NewActiveDataSocket() : NewPassiveDataSocket();
            dataSock.Timeout = timeout;
            return dataSock;
        }

        private FTPDataSocket NewActiveDataSocket()
        {
            FTPDataSocket dataSock = null;
            if (activePortRange.UseOSAssignment)
                dataSock = CreateActiveDataSocket(0);
            else
            {
                // Ports are tried from a random start and wrap around. With LowPort 5000, HighPort
                // 5009 and start 7, the tries are 5007, 5008, 5009, 5000 and so on up to 5006.
                int span = activePortRange.HighPort - activePortRange.LowPort + 1;
                int start = portRandom.Next(span);
                for (int i = 0; dataSock == null; i++)
                {
                    try
                    {
                        dataSock = CreateActiveDataSocket(activePortRange.LowPort + (start + i) % span);
                    }
                    catch (SocketException)
                    {
                        // A SocketException is retried until all span ports have been tried, then
                        // the last one is rethrown; other exceptions propagate at once.
                        if (i + 1 >= span)
                            throw;
                    }
                }
            }
            try
            {
                int port = proxyBindEndPoint != null ? proxyBindEndPoint.Port : dataSock.LocalPort;
                // The address comes from ActiveIPAddress if set, otherwise from the proxy's public
                // address, then the proxy's bind address, and finally the control socket's local
                // address.
                string ip = activeIPAddress ?? (proxyBindEndPoint != null ? ((ProxyConnector)proxyConfiguration).PublicAddress ?? proxyBindEndPoint.Address.ToString()
                    : ((IPEndPoint)controlSock.LocalEndPoint).Address.ToString());
                FTPReply reply;
                IPAddress parsed;
                bool ipv6 = IPAddress.TryParse(ip, out parsed) && parsed.AddressFamily == AddressFamily.InterNetworkV6;
                // EPRT is used for IPv6 addresses or when forced, with family 2 for IPv6 and 1 for
                // IPv4.
                if (forceConnectModeExtensions || ipv6)
                    reply = SendCommand("EPRT |" + (ipv6 ? "2" : "1") + "|" + ip + "|" + port + "|");
                else
                    reply = SendCommand("PORT " + ip.Replace('.', ',') + "," + (port >> 8) + "," + (port & 0xff));
                ValidateReply(reply, "200", "250");
            }
            catch
            {
                // Any failure, including a rejected reply, closes the data socket before
                // rethrowing so the listener is not left open.
                dataSock.Close();
                throw;
            }
            return dataSock;
        }

        private FTPDataSocket NewPassiveDataSocket()
        {
            // Without a proxy the connected peer's address is used. Through a proxy the control
            // socket's peer is the proxy, so remoteHost is resolved instead.
            IPAddress server = proxyConfiguration == null ? RemoteAddress : AddressResolver.GetAddress(remoteHost);
            if (forceConnectModeExtensions || server.AddressFamily == AddressFamily.InterNetworkV6)
            {
                FTPReply reply = ValidateReply(SendCommand("EPSV"), "229");
                // The EPSV reply carries only a port between four repeats of one delimiter
                // character: "(|||6446|)" yields 6446, and the host is always the server address.
                Match m = Regex.Match(reply.ReplyText, @"\((.)\1\1(\d+)\1\)");
                if (!m.Success)
                    throw new MalformedReplyException("Malformed EPSV reply: " + reply.ReplyText);
                return CreatePassiveDataSocket(server.ToString(), int.Parse(m.Groups[2].Value));
            }
            else
            {
                FTPReply reply = ValidateReply(SendCommand("PASV"), "227");
                int[] parts = ParsePasvReply(reply.ReplyText);
                if (parts == null)
                    throw new MalformedReplyException("Malformed PASV reply: " + reply.ReplyText);
                string host = parts[0] + "." + parts[1] + "." + parts[2] + "." + parts[3];
                // When substitution is on, the address in the reply is replaced by the server
                // address, so the reply's own address is used only when it is off.
                if (autoPassiveIPSubstitution)
                    host = server.ToString();
                // The port is p1*256+p2, so 19 and 143 give 5007.
                return CreatePassiveDataSocket(host, (parts[4] << 8) + parts[5]);
            }
        }

        /// <summary>The six numbers h1,h2,h3,h4,p1,p2 of a PASV reply, or null.</summary>
        internal static int[] ParsePasvReply(string text)
        {
            // The pattern finds the first six comma-separated numbers of 1 to 3 digits anywhere in
            // the text, as in "227 Entering Passive Mode (192,168,1,10,19,143)".
            Match m = Regex.Match(text, @"(\d{1,3}),(\d{1,3}),(\d{1,3}),(\d{1,3}),(\d{1,3}),(\d{1,3})");
            if (!m.Success)
                return null;
            int[] parts = new int[6];
            for (int i = 0; i < 6; i++)
            {
                parts[i] = int.Parse(m.Groups[i + 1].Value);
                // At most three digits means int.Parse cannot overflow, but a value like 300 is
                // not a byte, so the whole reply is rejected.
                if (parts[i] > 255)
                    return null;
            }
            return parts;
        }

        /// <summary>Sends a command and reads its reply.</summary>
        public FTPReply SendCommand(string command)
        {
            WriteCommand(command);
            return ReadReply();
        }

        /// <summary>Sends a command without reading a reply.</summary>
        internal void WriteCommand(string command)
        {
            // Only the logged and raised text is masked; the real password is still written to the
            // socket.
            string logged = command.StartsWith("PASS ") ? "PASS ********" : command;
            log.Debug("---> " + logged);
            if (CommandSent != null)
                CommandSent(this, new FTPMessageEventArgs(logged));
            byte[] bytes = controlEncoding.GetBytes(command + "\r\n");
            Stream s = GetStream();
            s.Write(bytes, 0, bytes.Length);
            // The flush makes the command reach the server before ReadReply waits for the answer.
            s.Flush();
        }

        private Stream GetStream()
        {
            Stream s = controlSock.GetStream();
            // Compares by reference, so a new stream object discards any partial line state.
            if (!object.ReferenceEquals(s, stream))
            {
                stream = s;
                lineLen = 0;
            }
            return s;
        }

        private string ReadLine()
        {
            Stream s = GetStream();
            lineLen = 0;
            while (true)
            {
                // Bytes are read one at a time, so nothing after the line's LF is taken from the
                // stream.
                int b = s.ReadByte();
                if (b < 0)
                {
                    // End of stream before any byte returns null; end of stream in mid-line
                    // returns the partial line.
                    if (lineLen == 0)
                        return null;
                    break;
                }
                if (b == '\n')
                    break;
                if (lineLen == lineBuf.Length)
                    Array.Resize(ref lineBuf, Math.Max(256, lineBuf.Length * 2));
                lineBuf[lineLen++] = (byte)b;
            }
            // A trailing CR is dropped, so both CRLF and bare LF endings are accepted.
            if (lineLen > 0 && lineBuf[lineLen - 1] == '\r')
                lineLen--;
            // The bytes are decoded only after the whole line is collected, so multi-byte
            // characters are never split.
            return controlEncoding.GetString(lineBuf, 0, lineLen);
        }

        /// <summary>Reads a (possibly multi-line) reply.</summary>
        internal FTPReply ReadReply()
        {
            string first = ReadLine();
            if (first == null)
                throw new EndOfStreamException("The server closed the control connection");
            log.Debug(first);
            // Every reply must start with three digits, or a MalformedReplyException is raised.
            if (first.Length < 3 || !char.IsDigit(first[0]) || !char.IsDigit(first[1]) || !char.IsDigit(first[2]))
                throw new MalformedReplyException("Malformed reply: " + first);
            string code = first.Substring(0, 3);
            string[] data = null;
            string last = first;
            // A hyphen after the code opens a multi-line reply, as in "211-Features".
            if (first.Length > 3 && first[3] == '-')
            {
                ArrayList lines = new ArrayList();
                lines.Add(first);
                while (true)
                {
                    string line = ReadLine();
                    if (line == null)
                        throw new EndOfStreamException("The server closed the control connection");
                    log.Debug(line);
                    lines.Add(line);
                    // Only a line with the same code followed by a space or by the end of the line
                    // closes the reply; other lines, including "211-more", are kept as content.
                    if (line.Length >= 3 && line.StartsWith(code) && (line.Length == 3 || line[3] == ' '))
                    {
                        last = line;
                        break;
                    }
                }
                // The data holds every line, including the first and the last.
                data = (string[])lines.ToArray(typeof(string));
            }
            // The text is whatever follows "211 " on the last line, and it is empty for a bare
            // "211".
            string text = last.Length > 4 ? last.Substring(4) : "";
            if (ReplyReceived != null)
                ReplyReceived(this, new FTPMessageEventArgs(data == null ? first : string.Join("\r\n", data)));
            return new FTPReply(code, text, data);
        }

        /// <summary>Returns the reply if its code is one of the expected ones, else throws an FTPException.</summary>
        public FTPReply ValidateReply(FTPReply reply, params string[] expectedReplyCodes)
        {
            foreach (string code in expectedReplyCodes)
            {
                // In lax mode only the first digit is compared, so a reply of 202 matches an
                // expected 200.
                if (strictReturnCodes ? reply.ReplyCode == code : reply.ReplyCode[0] == code[0])
                    return reply;
            }
            throw new FTPException(reply);
        }

        /// <summary>Closes the control connection.</summary>
        internal virtual void Logout()
        {
            try
            {
                // Close errors are only logged, so Logout never throws; no QUIT is sent here.
                controlSock.Close();
            }
            catch (Exception e)
            {
                log.Debug("Closing control socket: " + e.Message);
            }
        }
    }
}
