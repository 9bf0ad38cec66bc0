/*
 * Builds and sends a SOCKS4 or SOCKS4A connect request over a socket, then parses the server's
 * eight-byte reply, for the context the handler holds. A string host is either sent as four IPv4
 * address bytes (parsed from a dotted literal or resolved locally), or passed as a name for the
 * server to resolve. The name route is taken when the context's UseClientNameResolution is set and
 * the host is not a dotted literal. Both routes end in doOperation, which builds and sends the
 * packet. ReceiveResponse is called after a request; on success it stores the bind address and
 * port that GetBindAddress and GetBindPort return.
 */
using System;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net;
using EnterpriseDT.Util.Socks;
using SocksCommon;
using System.Net;
using System.Net.Sockets;

namespace SocksProtocol
{
	internal class Socks4Handler : SocksHandler
	{
		private static Logger logger = Logger.GetLogger("Socks4Helper");
		private Socks4Context context;

		internal Socks4Handler(Socks4Context context)
		{
			this.context = context;
		}

		internal override void SendConnectRequest(SocksCommand command, BaseSocket socket, string host, int port)
		{
			// The literal test comes first, so a dotted address is always sent as four bytes,
			// whatever the resolution setting.
			if (!context.UseClientNameResolution || IsIpv4Literal(host))
			{
			    if (IsIpv4Literal(host))
				{
					try
					{
						SendConnectRequest(command, socket, IPAddress.Parse(host), port);
					}
					catch (FormatException ex)
					{
						throw new SocksException(ex, "Address is invalid, {0}.", host);
					}
				}
				else
				{
					// The name is resolved on the client here, because the server will only see
					// the four address bytes.
					SendConnectRequest(command, socket, AddressResolver.GetAddress(host), port);
					return;
				}
			}
			else
			{
				logger.Debug("Using SOCKS4A to send address to server - " + host + ".");
				doOperation(command, socket, ToAsciiBytes(host), port, true);
				return;
			}
		}

		internal override void SendConnectRequest(SocksCommand command, BaseSocket socket, IPAddress host, int port)
		{
			// A SOCKS4 request carries exactly four address bytes, so any other address family is
			// refused before the packet is built.
			if (host.AddressFamily.ToString() != ProtocolFamily.InterNetwork.ToString())
			{
				throw new SocksException("SOCKS4 can only be used with IPv4 addresses.");
			}
			byte[] addrBytes = host.GetAddressBytes();
			doOperation(command, socket, addrBytes, port, false);
		}

		private void doOperation(SocksCommand command, BaseSocket socket, byte[] addrBytes, int port, bool suppressResolution)
		{
			if (port < 0 || port >= 65536 * 2)
			{
				throw new SocksException("Invalid port number {0}.", port);
			}

			// A null user name is replaced in the context itself, because its length sizes the
			// packet below.
			if (context.UserName == null)
				context.UserName = string.Empty;

			logger.Debug("Building SOCKS4 request:");
			logger.Debug("  Version  = 4" + (suppressResolution?"A":""));
			logger.Debug("  Command  = " + command);
			logger.Debug("  Address  = " + (suppressResolution ? System.Text.Encoding.ASCII.GetString(addrBytes) : FormatAddress(addrBytes)));
			logger.Debug("  Port     = " + port);
			logger.Debug("  Username = " + context.UserName);

			// Example: user "bob" with SOCKS4A host "example.org" gives len = 8 + 3 + 1 = 12 and
			// ipOffset 12; adding 11 + 1 makes a 24-byte packet that ends with the host name's
			// NUL.
			int len = 8 /* (2 + 2 + 4) */ + context.UserName.Length + 1;
			int ipOffset = len;
			if (suppressResolution)
			{
				len = len + (addrBytes.Length + 1);
			}
			byte[] bytes = new byte[len];
			bytes[0] = (byte)4;
			bytes[1] = (byte)command;
			// The port is written high byte first; 1080 gives 0x04 then 0x38.
			bytes[2] = HighByte(port);
			bytes[3] = LowByte(port);

			// Set target address - if suppressing remote address resolution then
			// the address bytes are set to 0.0.0.1 and the address is set at the
			// end
			if (suppressResolution)
			{
				bytes[4] = (byte)0x00;
				bytes[5] = (byte)0x00;
				bytes[6] = (byte)0x00;
				bytes[7] = (byte)0x01;
			}
			else
			{
				System.Array.Copy(addrBytes, 0, bytes, 4, 4);
			}

			// Set username
			System.Array.Copy(ToAsciiBytes(context.UserName), 0, bytes, 8, context.UserName.Length);
			bytes[8 + context.UserName.Length] = 0x00;

			// Add address if suppressing client resolution
			if (suppressResolution)
			{
				System.Array.Copy(addrBytes, 0, bytes, ipOffset, addrBytes.Length);
				bytes[ipOffset + addrBytes.Length] = 0x00;
			}

			logger.Debug("Sending SOCKS4 request:");
			LogBytes(logger, "  ", bytes);
			socket.Send(bytes);
		}

		internal override void ReceiveResponse(BaseSocket socket)
		{
			byte[] bytes = new byte[8];
			socket.Receive(bytes);
			logger.Debug("SOCKS4 Response received:");
			LogBytes(logger, "  ", bytes);

			// The first reply byte must be zero; every failure path in this method closes the
			// socket before throwing.
			if (bytes[0] != 0x00) 
			{
				socket.Close();
				throw new SocksException("Invalid SOCKS4 server response: byte 0 = {0}", bytes[0]);
			}

			switch (bytes[1]) 
			{
				// Each case treats its two listed byte values as the same reply.
				case (byte) 0x5b:
				case 145:
					socket.Close();
					throw new SocksException("Socks request rejected or failed.");

				case (byte) 0x5c:
				case 146:
					socket.Close();
					throw new SocksException("Socks request rejected because SOCKS server cannot connect to identd on the client.");

				case (byte) 0x5d:
				case 147:
					socket.Close();
					throw new SocksException("Socks request rejected because the client program and identd report different user-ids.");

				default:
					socket.Close();
					throw new SocksException("Invalid SOCKS4 server response: byte 1 = {0}", bytes[1]);

				case (byte) 0x5a:
				case 144:
					bindAddress = FormatAddressAt(bytes, 4);
					// An all-zero address is stored as null and logged as unknown.
					if (bindAddress == "0.0.0.0") bindAddress = null;
					// Reply bytes 2 and 3 hold the port high byte first, so 0x04, 0x38 gives 1080.
					bindPort = MakeWord(bytes[2], bytes[3]);
					if (logger.DebugEnabled)
					{
						logger.Debug("Binding address is " + ((bindAddress != null) ? bindAddress + " " + bindPort : "unknown"));
					}
					return;
			}
		}
	}
}
