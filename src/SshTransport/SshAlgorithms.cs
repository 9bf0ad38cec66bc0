/*
 * Defines the option enums for authentication, compression, host keys, MACs, ciphers and key
 * exchange, plus the SSH-2 message numbers. It also converts the flag enums to and from the
 * comma-separated name-lists used on the wire. Each mapper class holds one static FlagNameMap. Its
 * names array fixes both the spelling and the preference order, and a parallel flags array gives
 * the enum bit each name stands for. Several names can share one bit, so one flag can expand to
 * several wire names, and any of those names maps back to the flag.
 */
using System;
using System.Collections.Generic;

namespace EnterpriseDT.Net.Ssh
{
	/// <summary>How the client authenticates.</summary>
	public enum AuthenticationType
	{
		Password,
		PublicKey,
		PublicKeyAndPassword,
		KeyboardInteractive
	}

	/// <summary>Payload compression algorithms.</summary>
	[Flags]
	public enum SSHCompressionAlgorithm
	{
		/// <summary>
		/// None is a real bit standing for the "none" algorithm. A value of 0 therefore selects
		/// nothing at all, not "no compression".
		/// </summary>
		None = 1,
		Zlib = 2,
		All = None | Zlib
	}

	/// <summary>Host key and client key algorithms.</summary>
	[Flags]
	public enum SSHPublicKeyAlgorithm
	{
		SSH_DSS = 1,
		SSH_RSA = 2,
		ECDSA_SHA2_NISTP256 = 4,
		ECDSA_SHA2_NISTP384 = 8,
		ECDSA_SHA2_NISTP521 = 16,
		/// <summary>
		/// 31 is the OR of the five key bits 1, 2, 4, 8 and 16.
		/// </summary>
		All = 31
	}

	/// <summary>Message authentication codes.</summary>
	[Flags]
	public enum SSHMACAlgorithm
	{
		HMACSHA256 = 1,
		HMACSHA512 = 2,
		HMACSHA1 = 4,
		All = 7
	}

	/// <summary>Ciphers.</summary>
	[Flags]
	public enum SSHCipherAlgorithm
	{
		AES128CTR = 1,
		AES192CTR = 2,
		AES256CTR = 4,
		AES128CBC = 8,
		AES192CBC = 16,
		AES256CBC = 32,
		TripleDESCBC = 64,
		BlowfishCBC = 128,
		All = 255
	}

	/// <summary>Key exchange methods.</summary>
	[Flags]
	public enum SSHKeyExchangeMethod
	{
		Curve25519SHA256 = 1,
		ECDHSHA2Nistp256 = 2,
		DiffieHellmanGroup14SHA256 = 4,
		All = 7
	}

	/// <summary>Converts between a flags value and its comma-separated SSH names.</summary>
	internal class FlagNameMap<T> where T : struct
	{
		/// <summary>
		/// names[i] is the wire name for bit flags[i], and the array order is the order names
		/// appear in a produced list.
		/// </summary>
		private string[] names;
		private int[] flags;

		internal FlagNameMap(string[] names, int[] flags)
		{
			this.names = names;
			this.flags = flags;
		}

		internal string ToNames(T value)
		{
			int v = Convert.ToInt32(value);
			List<string> list = new List<string>();
			for (int i = 0; i < names.Length; i++)
				if ((v & flags[i]) != 0 && !list.Contains(names[i]))
					list.Add(names[i]);
			return string.Join(",", list.ToArray());
		}

		/// <summary>
		/// ORs together the bits of every listed name after trimming spaces. Unknown names add
		/// nothing, so a null, empty or fully unknown list gives 0.
		/// </summary>
		internal T FromNames(string s)
		{
			int v = 0;
			foreach (string n in (s ?? "").Split(','))
				for (int i = 0; i < names.Length; i++)
					if (names[i] == n.Trim())
						v |= flags[i];
			return (T)Enum.ToObject(typeof(T), v);
		}
	}

	public class CompressionAlgorithmMapper
	{
		/// <summary>
		/// Both zlib spellings share bit 2, so Zlib offers the delayed OpenSSH form first.
		/// </summary>
		static FlagNameMap<SSHCompressionAlgorithm> map = new FlagNameMap<SSHCompressionAlgorithm>(
			new string[] { "none", "zlib@openssh.com", "zlib" }, new int[] { 1, 2, 2 });
		public static string ToString(SSHCompressionAlgorithm a) { return map.ToNames(a); }
		public static SSHCompressionAlgorithm FromString(string s) { return map.FromNames(s); }
	}

	public class PublicKeyAlgorithmMapper
	{
		/// <summary>
		/// The three RSA names all map to SSH_RSA, so that bit offers the SHA-2 signature forms
		/// ahead of ssh-rsa.
		/// </summary>
		static FlagNameMap<SSHPublicKeyAlgorithm> map = new FlagNameMap<SSHPublicKeyAlgorithm>(
			new string[] { "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521", "rsa-sha2-512",
				"rsa-sha2-256", "ssh-rsa", "ssh-dss" },
			new int[] { 4, 8, 16, 2, 2, 2, 1 });
		public static string ToString(SSHPublicKeyAlgorithm a) { return map.ToNames(a); }
		public static SSHPublicKeyAlgorithm FromString(string s) { return map.FromNames(s); }
	}

	public class MacAlgorithmMapper
	{
		static FlagNameMap<SSHMACAlgorithm> map = new FlagNameMap<SSHMACAlgorithm>(
			new string[] { "hmac-sha2-256", "hmac-sha2-512", "hmac-sha1" }, new int[] { 1, 2, 4 });
		public static string ToString(SSHMACAlgorithm a) { return map.ToNames(a); }
		public static SSHMACAlgorithm FromString(string s) { return map.FromNames(s); }
	}

	public class CipherAlgorithmMapper
	{
		static FlagNameMap<SSHCipherAlgorithm> map = new FlagNameMap<SSHCipherAlgorithm>(
			new string[] { "aes128-ctr", "aes192-ctr", "aes256-ctr", "aes128-cbc", "aes192-cbc", "aes256-cbc",
				"3des-cbc", "blowfish-cbc" },
			new int[] { 1, 2, 4, 8, 16, 32, 64, 128 });
		public static string ToString(SSHCipherAlgorithm a) { return map.ToNames(a); }
		public static SSHCipherAlgorithm FromString(string s) { return map.FromNames(s); }
	}

	public class KeyExchangeMethodMapper
	{
		/// <summary>
		/// Curve25519SHA256 expands to both its plain and its libssh.org name.
		/// </summary>
		static FlagNameMap<SSHKeyExchangeMethod> map = new FlagNameMap<SSHKeyExchangeMethod>(
			new string[] { "curve25519-sha256", "curve25519-sha256@libssh.org", "ecdh-sha2-nistp256",
				"diffie-hellman-group14-sha256" },
			new int[] { 1, 1, 2, 4 });
		public static string ToString(SSHKeyExchangeMethod a) { return map.ToNames(a); }
		public static SSHKeyExchangeMethod FromString(string s) { return map.FromNames(s); }
	}
}

namespace EnterpriseDT.Net.Ssh.Routrek.SSHCV2
{
	/// <summary>What a session channel runs.</summary>
	internal enum ChannelType
	{
		SFTP,
		SCP,
		Exec
	}

	/// <summary>SSH-2 message numbers (RFC 4250 section 4.1).</summary>
	internal enum PacketType : byte
	{
		SSH_MSG_DISCONNECT = 1,
		SSH_MSG_IGNORE = 2,
		SSH_MSG_UNIMPLEMENTED = 3,
		SSH_MSG_DEBUG = 4,
		SSH_MSG_SERVICE_REQUEST = 5,
		SSH_MSG_SERVICE_ACCEPT = 6,
		SSH_MSG_EXT_INFO = 7,
		SSH_MSG_KEXINIT = 20,
		SSH_MSG_NEWKEYS = 21,
		SSH_MSG_KEX_ECDH_INIT = 30,
		SSH_MSG_KEX_ECDH_REPLY = 31,
		SSH_MSG_USERAUTH_REQUEST = 50,
		SSH_MSG_USERAUTH_FAILURE = 51,
		SSH_MSG_USERAUTH_SUCCESS = 52,
		SSH_MSG_USERAUTH_BANNER = 53,
		SSH_MSG_USERAUTH_INFO_REQUEST = 60,
		SSH_MSG_USERAUTH_INFO_RESPONSE = 61,
		SSH_MSG_GLOBAL_REQUEST = 80,
		SSH_MSG_REQUEST_SUCCESS = 81,
		SSH_MSG_REQUEST_FAILURE = 82,
		SSH_MSG_CHANNEL_OPEN = 90,
		SSH_MSG_CHANNEL_OPEN_CONFIRMATION = 91,
		SSH_MSG_CHANNEL_OPEN_FAILURE = 92,
		SSH_MSG_CHANNEL_WINDOW_ADJUST = 93,
		SSH_MSG_CHANNEL_DATA = 94,
		SSH_MSG_CHANNEL_EXTENDED_DATA = 95,
		SSH_MSG_CHANNEL_EOF = 96,
		SSH_MSG_CHANNEL_CLOSE = 97,
		SSH_MSG_CHANNEL_REQUEST = 98,
		SSH_MSG_CHANNEL_SUCCESS = 99,
		SSH_MSG_CHANNEL_FAILURE = 100
	}
}
