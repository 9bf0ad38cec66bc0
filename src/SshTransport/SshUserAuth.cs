/*
 * Runs user authentication over an established connection. It first asks for the ssh-userauth
 * service, then tries the methods chosen by the configured AuthenticationType. Each attempt sends
 * one USERAUTH_REQUEST and waits in Result for the verdict. Every FAILURE reply updates
 * lastMethods and partial, which later attempts and the retry pass read, so the order of attempts
 * decides what is known. If nothing succeeds, the exception names the methods the server last
 * accepted.
 */
using System;
using System.Text;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Routrek.PKI;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using EnterpriseDT.Util.Debug;
using SshWire;
using Net.Protocols;
using SshTransport;

namespace EnterpriseDT.Net.Ssh.Routrek.SSHCV2
{
	/// <summary>
	/// User authentication (RFC 4252, RFC 4256): password, public key, public key then password,
	/// and keyboard-interactive answered by the receiver's GetResponses.
	/// </summary>
	internal class SshUserAuth
	{
		private static Logger log = Logger.GetLogger("SSHUserAuth");
		private const string Service = "ssh-connection";
		private ChannelOpenArgs connection;
		private SshAuthConfig config;
		private IInteractiveAuthenticator receiver;
		private string lastMethods = "";
		private bool partial;

		internal SshUserAuth(ChannelOpenArgs connection, SshAuthConfig config, IInteractiveAuthenticator receiver)
		{
			this.connection = connection;
			this.config = config;
			this.receiver = receiver;
		}

		internal void Authenticate()
		{
			PacketWriter w = new PacketWriter();
			w.WritePacketType(PacketType.SSH_MSG_SERVICE_REQUEST);
			w.WriteString("ssh-userauth");
			connection.SendPayload(w.ToByteArray());
			byte[] accept = connection.ReceiveSkippingNoise();
			// A server may send EXT_INFO before SERVICE_ACCEPT; one such message is skipped.
			if (accept[0] == (byte)PacketType.SSH_MSG_EXT_INFO)
				accept = connection.ReceiveSkippingNoise();
			if (accept[0] != (byte)PacketType.SSH_MSG_SERVICE_ACCEPT)
				throw new SshTransportException("ssh-userauth service refused", "SERVICE_NOT_AVAILABLE");

			bool ok = false;
			switch (config.GetAuthentication())
			{
				case AuthenticationType.Password:
					// keyboard-interactive is tried only if the password failure listed it.
					ok = TryPassword() || (HasMethod("keyboard-interactive") && TryKeyboardInteractive());
					break;
				case AuthenticationType.PublicKey:
					ok = TryPublicKey();
					break;
				case AuthenticationType.PublicKeyAndPassword:
					ok = TryPublicKey() || TryPassword();
					break;
				case AuthenticationType.KeyboardInteractive:
					ok = TryKeyboardInteractive();
					break;
			}
			// Partial success: the server wants more; go on with what it lists, each once.
			if (!ok && partial && config.GetRetryAuth())
			{
				// HasMethod reads the list from the latest FAILURE, so each attempt here can
				// change what the next check sees.
				if (!ok && HasMethod("publickey") && (config.GetPrivateKeyFile() != null || config.GetPrivateKeyData() != null))
					ok = TryPublicKey();
				if (!ok && HasMethod("password") && config.Password != null)
					ok = TryPassword();
				if (!ok && HasMethod("keyboard-interactive"))
					ok = TryKeyboardInteractive();
			}
			if (!ok)
				throw new SSHAuthenticationException("Authentication failed for user '" + config.UserName
					+ "' (server accepts: " + lastMethods + ")");
			log.Debug("Authenticated as " + config.UserName);
		}

		private bool HasMethod(string method)
		{
			// Comma-wrapping matches whole method names only.
			return ("," + lastMethods + ",").Contains("," + method + ",");
		}

		private PacketWriter Request(string method)
		{
			PacketWriter w = new PacketWriter();
			w.WritePacketType(PacketType.SSH_MSG_USERAUTH_REQUEST);
			w.WriteString(config.UserName ?? "");
			w.WriteString(Service);
			w.WriteString(method);
			return w;
		}

		private bool TryPassword()
		{
			PacketWriter w = Request("password");
			// FALSE marks a normal login, not a password change.
			w.WriteBool(false);
			w.WriteString(config.Password ?? "");
			connection.SendPayload(w.ToByteArray());
			return Result(null) == AuthResult.Success;
		}

		private bool TryPublicKey()
		{
			KeyPair pair;
			// In-memory key data wins over a key file when both are set.
			if (config.GetPrivateKeyData() != null)
				pair = new PrivateKeyFactory().GetKeyPair(config.GetPrivateKeyData(), config.Passphrase);
			else
				pair = new PrivateKeyFactory().GetKeyPair(config.GetPrivateKeyFile(), config.Passphrase);
			byte[] blob = pair.PublicKey.GetBlob();
			// The signed data is the session identifier followed by the request fields with the
			// TRUE flag. The key signs at once, without first asking whether the server accepts
			// it.
			PacketWriter signed = new PacketWriter();
			signed.WriteString(connection.SessionId);
			signed.WritePacketType(PacketType.SSH_MSG_USERAUTH_REQUEST);
			signed.WriteString(config.UserName ?? "");
			signed.WriteString(Service);
			signed.WriteString("publickey");
			signed.WriteBool(true);
			signed.WriteString(pair.SignatureAlgorithm);
			signed.WriteString(blob);
			PacketWriter w = Request("publickey");
			w.WriteBool(true);
			w.WriteString(pair.SignatureAlgorithm);
			w.WriteString(blob);
			w.WriteString(pair.Sign(signed.ToByteArray()));
			connection.SendPayload(w.ToByteArray());
			AuthResult result = Result(null);
			// With PublicKeyAndPassword, a partial success after the key goes straight on to the
			// password.
			if (result == AuthResult.Partial && config.GetAuthentication() == AuthenticationType.PublicKeyAndPassword)
				return TryPassword();
			return result == AuthResult.Success;
		}

		private bool TryKeyboardInteractive()
		{
			PacketWriter w = Request("keyboard-interactive");
			// Empty language tag and empty submethods.
			w.WriteString("");
			w.WriteString("");
			connection.SendPayload(w.ToByteArray());
			return Result(AnswerPrompts) == AuthResult.Success;
		}

		/// <summary>Answers SSH_MSG_USERAUTH_INFO_REQUEST.</summary>
		private void AnswerPrompts(SSHDataReader r)
		{
			// name and instruction are read but not used. The language tag and each prompt's echo
			// flag are skipped.
			string name = r.ReadUTF8String();
			string instruction = r.ReadUTF8String();
			r.ReadString();
			int n = r.ReadInt32();
			string[] prompts = new string[n];
			for (int i = 0; i < n; i++)
			{
				prompts[i] = r.ReadUTF8String();
				r.ReadBool();
			}
			// With no prompts the receiver is not asked, yet an empty response is still sent.
			// Missing or null answers go out as empty strings.
			string[] answers = n == 0 ? new string[0] : receiver.GetResponses(prompts);
			PacketWriter w = new PacketWriter();
			w.WritePacketType(PacketType.SSH_MSG_USERAUTH_INFO_RESPONSE);
			w.WriteInt32(n);
			for (int i = 0; i < n; i++)
				w.WriteString(i < answers.Length && answers[i] != null ? answers[i] : "");
			connection.SendPayload(w.ToByteArray());
		}

		private enum AuthResult { Success, Partial, Failure }

		/// <summary>
		/// Loops past banners, which are added to the welcome text, and past info requests, which
		/// only keyboard-interactive handles. Any other message throws.
		/// </summary>
		private AuthResult Result(Action<SSHDataReader> infoRequest)
		{
			while (true)
			{
				byte[] p = connection.ReceiveSkippingNoise();
				SSHDataReader r = new SSHDataReader(p, 1, p.Length - 1);
				switch ((PacketType)p[0])
				{
					case PacketType.SSH_MSG_USERAUTH_SUCCESS:
						return AuthResult.Success;
					case PacketType.SSH_MSG_USERAUTH_FAILURE:
						lastMethods = r.ReadUTF8String();
						partial = r.ReadBool();
						return partial ? AuthResult.Partial : AuthResult.Failure;
					case PacketType.SSH_MSG_USERAUTH_BANNER:
						connection.AppendWelcome(r.ReadUTF8String());
						break;
					case PacketType.SSH_MSG_USERAUTH_INFO_REQUEST:
						if (infoRequest == null)
							throw new SshTransportException("Unexpected authentication message", "PROTOCOL");
						infoRequest(r);
						break;
					default:
						throw new SshTransportException("Unexpected message " + p[0] + " during authentication", "PROTOCOL");
				}
			}
		}
	}
}
