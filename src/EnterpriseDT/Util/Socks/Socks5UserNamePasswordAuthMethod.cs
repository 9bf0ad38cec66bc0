using System;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net;
using SocksCommon;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// SOCKS5 Authentication contract compliance object for the username/password
	/// authentication type.
	/// </summary>
	public class Socks5UserNamePasswordAuthMethod : Socks5AuthMethod
	{
		/// <summary>
		/// The byte code for the username/password method of authentication for SOCKS5
		/// proxy servers.
		/// </summary>
		public const byte CODE = (byte)0x02;
		private static readonly Logger logger = Logger.GetLogger("Socks5UserNamePasswordAuthMethod");


		private string user_name;
		private string password;

		/// <summary>
		/// Constructs a new Socks5UserPassAuth object with no username or password.
		/// </summary>
		public Socks5UserNamePasswordAuthMethod()
		{
			this.user_name = "";
			this.password = "";
		}

		/// <summary>
		/// Constructs a new Socks5UserPassAuth object with the specified username and
		/// password.
		/// </summary>
		/// <param name="userName">The username to use for authentication.</param>
		/// <param name="password">The password to use for authentication.</param>
		public Socks5UserNamePasswordAuthMethod(string userName, string password)
		{
			this.user_name = "";
			this.password = "";
			this.user_name = userName;
			this.password = password;
		}

		/// <summary>
		/// Get or sets the username to use for authentication.
		/// </summary>
		/// <returns>Returns username</returns>
		public string UserName
		{
			get { return user_name; }
			set { user_name = value;}
		}

		/// <summary>
		/// Get or sets the password to use for authentication.
		/// </summary>
		/// <returns>Returns password</returns>
		public string Password
		{
			get { return password; }
			set { password = value; }
		}

		internal override byte Code
		{
			get {return CODE;}
		}

		internal override void Authenticate(BaseSocket socket)
		{
			// Each length is sent in one byte, which caps it at 255 characters.
			if (user_name.Length >= 256 )
				throw new SocksException("SOCKS5 UserName too long - maximum {0} characters.", 256);

			if (password.Length >= 256)
				throw new SocksException("SOCKS5 Password too long - maximum {0} characters.", 256);

			// Layout: version 1, user length, user, password length, password; "ab" and "xyz" give
			// 2+2+1+3 = 8 bytes.
			byte[] bytes = new byte[2 + user_name.Length + 1 + password.Length];
			bytes[0] = 0x01;
			bytes[1] = (byte)user_name.Length;
			System.Array.Copy(SocksHandler.ToAsciiBytes(user_name), 0, bytes, 2, user_name.Length);
			bytes[2 + user_name.Length] = (byte)password.Length;
			System.Array.Copy(SocksHandler.ToAsciiBytes(password), 0, bytes, 2 + user_name.Length + 1, password.Length);

			logger.Debug("Sending request:");
			byte[] masked = (byte[])bytes.Clone();
			// Only the password bytes are masked in the log; the user name and both lengths are
			// logged as sent.
			for (int i = 2 + user_name.Length + 1; i < masked.Length; i++)
				masked[i] = (byte)'*';
			SocksHandler.LogBytes(logger, "  ", masked);
			socket.Send(bytes);

			bytes = new byte[2];
			socket.Receive(bytes);
			logger.Debug("Response received:");
			SocksHandler.LogBytes(logger, "  ", bytes);

			// Success requires version 1 and status 0; any other reply closes the socket.
			if (bytes[0] != 0x01 || bytes[1] != 0x00)
			{
				socket.Close();
				throw new SocksException("SOCKS5 Authentication failure.");
			}
		}
	}
}
