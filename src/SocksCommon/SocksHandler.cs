using System;
using System.Net;
using System.Text;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net;
using EnterpriseDT.Util.Socks;
using System.Net.Sockets;

namespace SocksCommon
{
	/// <summary>
	/// A SOCKS helper object.<p>
	/// This defines the operation contract for both the SOCKS4
	/// and SOCKS5 helpers. It is not intended to be used directly, but
	/// the client must implement its logic according to the rules
	/// outlined in the operation contract.
	/// </summary>
	internal abstract class SocksHandler
	{
		/// <summary>
		/// Performs the specific SOCKS operation with the specified IP adress and port.
		/// </summary>
		/// <param name="command">The specific SOCKS operation to perform.</param>
		/// <param name="host">The IP address of the host with which to operate.</param>
		/// <param name="port">The port required to perform the operation.</param>
		internal abstract void SendConnectRequest(SocksCommand command, BaseSocket socket, IPAddress host, int port);
		/// <summary>
		/// Performs the specific SOCKS operation with the specified host name and port.
		/// </summary>
		/// <param name="command">The specific SOCKS operation to perform.</param>
		/// <param name="host">The host name or IP address of the host with which to operate.</param>
		/// <param name="port">The port required to perform the operation.</param>
		internal abstract void SendConnectRequest(SocksCommand command, BaseSocket socket, string host, int port);

		/// <summary>
		/// Performs the final SOCKS operation, with respect to securing a
		/// connection on the proxy, acquiring a port to listen in on, and/or
		/// completing a request.
		/// </summary>
		/// <param name="socket">The underlying Socket object.</param>
		internal abstract void ReceiveResponse(BaseSocket socket);

		/// <summary>
		/// A string representation of the IP address of the remote proxy server.
		/// </summary>
		protected string bindAddress;

		/// <summary>
		/// Integer value of the public port on which the proxy server
		/// is listening for incoming connections.
		/// </summary>
		protected int bindPort;

		protected SocksHandler()
		{
			this.bindAddress = null;
			this.bindPort = -1;
		}

		/// <summary>
		/// Gets the IP address of the remote proxy server.
		/// </summary>
		/// <returns>bindAddress.</returns>
		internal string GetBindAddress()
		{ return bindAddress; }

		/// <summary>
		/// Gets the public port on which the proxy server is listening
		/// for incoming connections.
		/// </summary>
		/// <returns>bindPort</returns>
		internal int GetBindPort()
		{ return bindPort; }

		/// <summary>
		/// Returns a byte-representation of the given string.
		/// </summary>
		/// <param name="str">A string to convert to a byte array.</param>
		/// <returns>Byte array of the given string.</returns>
		internal static byte[] ToAsciiBytes(string str) 
		{
			// Each char is truncated to its low 8 bits, so characters outside ASCII lose their
			// high bits without any error.
			byte[] bytes = new byte[str.Length];
			for(int i = 0; i < str.Length; i++)
			{
				bytes[i] = (byte)(str[i]);
			}
			return bytes;
		}

		/// <summary>
		/// Returns <c>byte</c> containing the most significant byte of the given int.
		/// </summary>
		/// <param name="value">The value from which to retrieve the most significant byte.</param>
		/// <returns>The byte (int) value of the most significant byte in an int.</returns>
		internal static byte HighByte(int value) 
		{
			// Only bits 8 to 15 are kept; for 8080 (0x1F90) this gives 0x1F.
			return (byte)((value & 0xff00) >> 8);
		}

		/// <summary>
		/// Returns a <c>byte</c> containing the least significant byte of the given int.
		/// </summary>
		/// <param name="value">The value from which to retrieve the least significant byte.</param>
		/// <returns>The byte (int) value of the least significant byte in an int.</returns>
		internal static byte LowByte(int value) 
		{
			// For 8080 (0x1F90) this gives 0x90.
			return (byte)(value & 0x00ff);
		}

		/// <summary>
		/// Returns a single <c>int</c> containing the value of the two specified bytes.
		/// </summary>
		/// <param name="msb">The most significant byte.</param>
		/// <param name="lsb">The least significant byte.</param>
		/// <returns>An int composed of the least and the most significant bytes.</returns>
		internal static int MakeWord(byte msb, byte lsb) 
		{
			// This is the inverse of HighByte and LowByte: 0x1F and 0x90 give 8080.
			return msb << 8 | lsb;
		}


		/// <summary>
		/// Prints each byte in the given byte array on a new line, in hex.
		/// </summary>
		/// <param name="msg">A message to print at the beginning of each line.</param>
		/// <param name="b">The byte array to print out.</param>
		internal static void LogBytes(Logger logger, string msg, byte[] b)
		{
			if (logger.DebugEnabled)
			{
				// When the length is an exact multiple of 8, the last pass is empty and logs the
				// message alone; 16 bytes give three lines.
				for( int j = 0; j <= (b.Length / 8); j++ )
				{
					StringBuilder sb = new StringBuilder();
					for( int i = j*8; i < (j+1) * 8 && i < b.Length; i++ )
					{
						if( i > j * 8 ) sb.Append( ' ' );
						string s = ((int)(b[i])).ToString("X");
						sb.Append( ( s.Length == 1 ? "0" : "" ) + s );
					}
					logger.Debug(msg + sb.ToString());
				}
			}
		}

		internal static bool IsIpv4Literal(string s)
		{
			// The pattern has no anchors, so any string that contains a dotted quad matches, and
			// octets above 255 still match.
			return System.Text.RegularExpressions.Regex.IsMatch(s, "[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}");
		}

		internal static string FormatAddress(byte[] bytes)
		{
			return FormatAddressAt(bytes, 0);
		}
		internal static string FormatAddressAt(byte[] bytes, int start)
		{
			// Four bytes from start are read, so the array must hold at least start+4 bytes.
			return string.Format("{0}.{1}.{2}.{3}", (int) bytes[start], (int) bytes[start+1], (int) bytes[start+2], (int) bytes[start+3]);
		}
	}
}
