/*
 * Performs one SSH-2 key exchange on an SshPacketStream. SendKexInit sends our KEXINIT and keeps
 * its bytes. Run then takes the server's KEXINIT and a receive delegate, negotiates every
 * algorithm and runs X25519, P-256 ECDH or 2048-bit DH. It hashes the transcript with SHA-256,
 * checks the host key signature and the configured validator, and switches both directions to
 * freshly derived keys. The first run's exchange hash becomes SessionId, which every later re-key
 * and every Derive call reuse.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Routrek.PKI;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using EnterpriseDT.Util.Debug;
using SshWire;
using Net.Callbacks.Filters;
using SshTransport;
using BcBigInteger = Org.BouncyCastle.Math.BigInteger;
using BlockCipher = Crypto.Ciphers.BlockCipher;

namespace EnterpriseDT.Net.Ssh.Routrek.SSHCV2
{
	/// <summary>
	/// One key exchange (RFC 4253 sections 7-8, RFC 5656, RFC 8731): algorithm negotiation,
	/// ECDH/X25519/DH, host key signature and validator check, key derivation and NEWKEYS.
	/// </summary>
	internal class SshKeyExchange
	{
		private static Logger log = Logger.GetLogger("SSHKeyExchange");
		/// <summary>
		/// Our host key preference order; HostKeyAllowed filters it by the configured list but
		/// keeps this order.
		/// </summary>
		private static readonly string[] HostKeyAlgorithms = {
			"ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521", "rsa-sha2-512", "rsa-sha2-256",
			"ssh-rsa", "ssh-dss" };

		private SshPacketStream stream;
		private SshAuthConfig config;
		private SecureRandom random = new SecureRandom();
		/// <summary>
		/// The exact KEXINIT payload we sent; it is needed unchanged for the exchange hash.
		/// </summary>
		private byte[] clientKexInit;

		/// <summary>The first exchange hash; stays the same across re-keying.</summary>
		internal byte[] SessionId { get; private set; }

		/// <summary>The negotiated algorithms, for the log.</summary>
		internal string Description { get; private set; }

		internal SshKeyExchange(SshPacketStream stream, SshAuthConfig config)
		{
			this.stream = stream;
			this.config = config;
		}

		internal void SendKexInit()
		{
			PacketWriter w = new PacketWriter();
			w.WritePacketType(PacketType.SSH_MSG_KEXINIT);
			byte[] cookie = new byte[16];
			random.NextBytes(cookie);
			w.WriteBytes(cookie);
			// The ten name-lists follow in protocol order: key exchange and host key, then cipher,
			// MAC and compression, each for client-to-server and server-to-client. Two empty
			// language lists close the set.
			w.WriteString(config.GetPreferredKeyExchange());
			w.WriteString(string.Join(",", Array.FindAll(HostKeyAlgorithms, HostKeyAllowed)));
			w.WriteString(config.GetPreferredCipher());
			w.WriteString(config.GetPreferredCipher());
			w.WriteString(config.GetPreferredDigest());
			w.WriteString(config.GetPreferredDigest());
			w.WriteString(config.GetPreferredCompression());
			w.WriteString(config.GetPreferredCompression());
			w.WriteString("");
			w.WriteString("");
			// first_kex_packet_follows is false and the reserved field is 0, so no guessed packet
			// is sent.
			w.WriteBool(false);
			w.WriteInt32(0);
			clientKexInit = w.ToByteArray();
			stream.Send(clientKexInit);
		}

		private bool HostKeyAllowed(string name)
		{
			// Wrapping both sides in commas makes the test match whole names only.
			string allowed = "," + config.GetPreferredPublicKeys() + ",";
			return allowed.Contains("," + name + ",");
		}

		/// <summary>
		/// Runs the exchange once the server's KEXINIT is in; receive reads the next packet.
		/// SendKexInit must have been called.
		/// </summary>
		internal void Run(byte[] serverKexInit, Func<byte[]> receive)
		{
			// Offset 17 skips the message number and the 16-byte cookie. The name-lists are read
			// in the same order SendKexInit writes them.
			SSHDataReader r = new SSHDataReader(serverKexInit, 17, serverKexInit.Length - 17);
			string[] server = new string[10];
			for (int i = 0; i < 10; i++)
				server[i] = Encoding.ASCII.GetString(r.ReadString());
			bool guessFollows = r.ReadBool();
			// Each Choose takes the first of our names the server also lists, so the client order
			// wins.
			string kex = Choose("key exchange", config.GetPreferredKeyExchange(), server[0]);
			string hostKeyAlg = Choose("host key", string.Join(",", Array.FindAll(HostKeyAlgorithms, HostKeyAllowed)), server[1]);
			string encCs = Choose("cipher", config.GetPreferredCipher(), server[2]);
			string encSc = Choose("cipher", config.GetPreferredCipher(), server[3]);
			string macCs = Choose("MAC", config.GetPreferredDigest(), server[4]);
			string macSc = Choose("MAC", config.GetPreferredDigest(), server[5]);
			string compCs = Choose("compression", config.GetPreferredCompression(), server[6]);
			string compSc = Choose("compression", config.GetPreferredCompression(), server[7]);
			Description = kex + " " + hostKeyAlg + " " + encCs + " " + macCs + " " + compCs;
			log.Debug("Negotiated " + Description);
			// When the server announces a guessed packet and its first listed method is not the
			// chosen one, the next packet is read and dropped.
			if (guessFollows && !server[0].StartsWith(kex + ","))
				receive();

			HashAlgorithm hash = SHA256.Create();
			byte[] clientPublic, serverPublic, hostKeyBlob, signature;
			BcBigInteger shared;
			PacketWriter init = new PacketWriter();
			init.WritePacketType(PacketType.SSH_MSG_KEX_ECDH_INIT);
			// Every branch sends its public value as message 30, then reads the reply as host key
			// blob, server public value and signature.
			if (kex.StartsWith("curve25519"))
			{
				X25519PrivateKeyParameters priv = new X25519PrivateKeyParameters(random);
				clientPublic = priv.GeneratePublicKey().GetEncoded();
				init.WriteString(clientPublic);
				stream.Send(init.ToByteArray());
				SSHDataReader reply = ReadReply(receive, out hostKeyBlob);
				serverPublic = reply.ReadString();
				signature = reply.ReadString();
				X25519Agreement agreement = new X25519Agreement();
				agreement.Init(priv);
				byte[] secret = new byte[agreement.AgreementSize];
				agreement.CalculateAgreement(new X25519PublicKeyParameters(serverPublic, 0), secret, 0);
				// The X25519 secret is read as an unsigned big-endian number so it is hashed as an
				// mpint, like the other methods.
				shared = new BcBigInteger(1, secret);
			}
			else if (kex == "ecdh-sha2-nistp256")
			{
				X9ECParameters x9 = NistNamedCurves.GetByName("P-256");
				ECDomainParameters dp = new ECDomainParameters(x9.Curve, x9.G, x9.N, x9.H);
				ECKeyPairGenerator gen = new ECKeyPairGenerator();
				gen.Init(new ECKeyGenerationParameters(dp, random));
				AsymmetricCipherKeyPair pair = gen.GenerateKeyPair();
				clientPublic = ((ECPublicKeyParameters)pair.Public).Q.GetEncoded(false);
				init.WriteString(clientPublic);
				stream.Send(init.ToByteArray());
				SSHDataReader reply = ReadReply(receive, out hostKeyBlob);
				serverPublic = reply.ReadString();
				signature = reply.ReadString();
				ECDHBasicAgreement agreement = new ECDHBasicAgreement();
				agreement.Init(pair.Private);
				shared = agreement.CalculateAgreement(new ECPublicKeyParameters(x9.Curve.DecodePoint(serverPublic), dp));
			}
			else
			{
				DHParameters group = DHStandardGroups.rfc3526_2048;
				DHKeyPairGenerator gen = new DHKeyPairGenerator();
				gen.Init(new DHKeyGenerationParameters(random, group));
				AsymmetricCipherKeyPair pair = gen.GenerateKeyPair();
				BcBigInteger e = ((DHPublicKeyParameters)pair.Public).Y;
				clientPublic = e.ToByteArray();
				init.WriteString(clientPublic);
				stream.Send(init.ToByteArray());
				SSHDataReader reply = ReadReply(receive, out hostKeyBlob);
				serverPublic = reply.ReadString();
				signature = reply.ReadString();
				DHBasicAgreement agreement = new DHBasicAgreement();
				agreement.Init(pair.Private);
				shared = agreement.CalculateAgreement(new DHPublicKeyParameters(new BcBigInteger(serverPublic), group));
			}

			// The hash input order is fixed by the protocol: both version lines, both KEXINIT
			// payloads, the host key blob, both public values, then K. Any other order gives a
			// hash the server's signature cannot match.
			PacketWriter h = new PacketWriter();
			h.WriteString(SshPacketStream.ClientVersion);
			h.WriteString(stream.ServerVersion);
			h.WriteString(clientKexInit);
			h.WriteString(serverKexInit);
			h.WriteString(hostKeyBlob);
			h.WriteString(clientPublic);
			h.WriteString(serverPublic);
			// K is framed as an mpint once and written raw, so the same framed bytes also feed
			// Derive.
			byte[] k = MPInt(shared);
			h.WriteBytes(k);
			byte[] exchangeHash = hash.ComputeHash(h.ToByteArray());

			// The signature is checked before the validator runs, so the callback only sees keys
			// that signed this exchange. With no validator set, a correctly signed key is
			// accepted.
			PublicKey hostKey = ParseHostKey(hostKeyBlob);
			if (!hostKey.Verify(exchangeHash, signature))
				throw new SshTransportException("Host key signature is invalid", "HOST_KEY_NOT_VERIFIABLE");
			HostKeyValidatorCallback validator = config.GetHostKeyValidator();
			if (validator != null && !validator(new HostKeyInfo(hostKey, hostKeyAlg)))
				throw new SshTransportException("Host key rejected", "HOST_KEY_NOT_VERIFIABLE");

			// Only the first exchange sets SessionId, and it must be set before Derive reads it
			// below.
			if (SessionId == null)
				SessionId = exchangeHash;
			PacketWriter nk = new PacketWriter();
			nk.WritePacketType(PacketType.SSH_MSG_NEWKEYS);
			// Holding SendLock from our NEWKEYS until the new send keys are set keeps any other
			// thread's packet from going out between them under the old keys.
			lock (stream.SendLock)
			{
				stream.Send(nk.ToByteArray());
				// Key letters follow RFC 4253: A and B are the IVs, C and D the cipher keys, E and
				// F the MAC keys, client-to-server first. The IVs are always derived as 16 bytes.
				stream.SetSendKeys(CreateCipher(encCs, Derive(hash, k, exchangeHash, 'C', KeyLength(encCs)), Derive(hash, k, exchangeHash, 'A', 16)),
					CreateMac(macCs, Derive(hash, k, exchangeHash, 'E', MacKeyLength(macCs))), compCs);
			}
			// Receive keys change only once the server's NEWKEYS arrives, since its packets before
			// that still use the old keys.
			byte[] newKeys = receive();
			if (newKeys[0] != (byte)PacketType.SSH_MSG_NEWKEYS)
				throw new SshTransportException("Expected SSH_MSG_NEWKEYS, got " + newKeys[0], "PROTOCOL");
			stream.SetReceiveKeys(CreateCipher(encSc, Derive(hash, k, exchangeHash, 'D', KeyLength(encSc)), Derive(hash, k, exchangeHash, 'B', 16)),
				CreateMac(macSc, Derive(hash, k, exchangeHash, 'F', MacKeyLength(macSc))), compSc);
		}

		private static SSHDataReader ReadReply(Func<byte[]> receive, out byte[] hostKeyBlob)
		{
			byte[] p = receive();
			if (p[0] != (byte)PacketType.SSH_MSG_KEX_ECDH_REPLY)
				throw new SshTransportException("Unexpected key exchange message " + p[0], "KEY_EXCHANGE_FAILED");
			SSHDataReader r = new SSHDataReader(p, 1, p.Length - 1);
			hostKeyBlob = r.ReadString();
			return r;
		}

		private static PublicKey ParseHostKey(byte[] blob)
		{
			PublicKey key = new EnterpriseDT.Net.Ftp.Ssh.PublicKeyFactory().ParsePublicKey(blob, null);
			if (key == null)
				throw new SshTransportException("Unsupported host key", "HOST_KEY_NOT_VERIFIABLE");
			return key;
		}

		/// <summary>
		/// Frames v as a length-prefixed two's-complement string. A value whose top byte is 0x80 or
		/// more gets a leading zero byte.
		/// </summary>
		private static byte[] MPInt(BcBigInteger v)
		{
			PacketWriter w = new PacketWriter();
			w.WriteString(v.ToByteArray());
			return w.ToByteArray();
		}

		/// <summary>
		/// Example: client "aes256-ctr,aes128-ctr" against server "aes128-ctr,aes256-ctr" gives
		/// aes256-ctr. Empty entries are skipped, and no overlap throws.
		/// </summary>
		private static string Choose(string what, string client, string server)
		{
			string[] theirs = server.Split(',');
			foreach (string c in client.Split(','))
				if (c.Length > 0 && Array.IndexOf(theirs, c) >= 0)
					return c;
			throw new SshTransportException("No matching " + what + " algorithm (server offers " + server + ")", "KEY_EXCHANGE_FAILED");
		}

		/// <summary>HASH(K || H || X || session_id), extended to the length (RFC 4253 section 7.2).</summary>
		private byte[] Derive(HashAlgorithm hash, byte[] k, byte[] h, char x, int length)
		{
			// The first hash covers K, H, the letter and SessionId. Each further round hashes K, H
			// and the output so far and appends the result, which is then cut to length. With
			// SHA-256, a 32-byte key takes one round and a 64-byte hmac-sha2-512 key takes two.
			byte[] sessionId = SessionId;
			byte[] input = new byte[k.Length + h.Length + 1 + sessionId.Length];
			Buffer.BlockCopy(k, 0, input, 0, k.Length);
			Buffer.BlockCopy(h, 0, input, k.Length, h.Length);
			input[k.Length + h.Length] = (byte)x;
			Buffer.BlockCopy(sessionId, 0, input, k.Length + h.Length + 1, sessionId.Length);
			byte[] result = hash.ComputeHash(input);
			while (result.Length < length)
			{
				byte[] more = new byte[k.Length + h.Length + result.Length];
				Buffer.BlockCopy(k, 0, more, 0, k.Length);
				Buffer.BlockCopy(h, 0, more, k.Length, h.Length);
				Buffer.BlockCopy(result, 0, more, k.Length + h.Length, result.Length);
				byte[] next = hash.ComputeHash(more);
				byte[] joined = new byte[result.Length + next.Length];
				Buffer.BlockCopy(result, 0, joined, 0, result.Length);
				Buffer.BlockCopy(next, 0, joined, result.Length, next.Length);
				result = joined;
			}
			byte[] key = new byte[length];
			Buffer.BlockCopy(result, 0, key, 0, length);
			return key;
		}

		private static int KeyLength(string cipher)
		{
			// aes128 and blowfish-cbc take 16 bytes, aes192 and 3des-cbc take 24, and every other
			// name takes 32.
			if (cipher.StartsWith("aes128") || cipher == "blowfish-cbc")
				return 16;
			if (cipher.StartsWith("aes192") || cipher == "3des-cbc")
				return 24;
			return 32;
		}

		private static int MacKeyLength(string mac)
		{
			// hmac-sha2-512 keys are 64 bytes, hmac-sha1 keys are 20, and any other name gets 32.
			return mac == "hmac-sha2-512" ? 64 : mac == "hmac-sha1" ? 20 : 32;
		}

		private static BlockCipher CreateCipher(string name, byte[] key, byte[] iv)
		{
			if (name.EndsWith("-ctr"))
				return new AlternateKeyedBlockCiphers.AlternateKeyedBlockCipher(key, iv);
			if (name.StartsWith("aes"))
				return new KeyedBlockCiphers.KeyedBlockCipher(key, iv);
			// The non-AES CBC ciphers here take an 8-byte IV, so only the first 8 of the 16
			// derived bytes are used.
			byte[] iv8 = new byte[8];
			Buffer.BlockCopy(iv, 0, iv8, 0, 8);
			if (name == "3des-cbc")
				return new TripleDesCbcCiphers.TripleDesCbcCipher(key, iv8);
			return new SingleKeyCiphers.SingleKeyCipher(key, iv8);
		}

		private static HMAC CreateMac(string name, byte[] key)
		{
			if (name == "hmac-sha2-512")
				return new HMACSHA512(key);
			if (name == "hmac-sha1")
				return new HMACSHA1(key);
			// Any name other than the two above falls back to HMAC-SHA256.
			return new HMACSHA256(key);
		}
	}
}
