using System;
using EnterpriseDT.Net.Ssh;
using Net.Callbacks.Filters;

namespace SshTransport
{
	/// <summary>
	/// Settings of an SSH connection: user, credentials, algorithm preferences (comma-separated
	/// SSH names, most preferred first), window and packet sizes.
	/// </summary>
	internal class SshAuthConfig
	{
		private AuthenticationType authentication = AuthenticationType.Password;
		private HostKeyValidatorCallback hostKeyValidator;
		private bool retryAuth;
		private string publicKeys = PublicKeyAlgorithmMapper.ToString(SSHPublicKeyAlgorithm.All);
		private string cipher = CipherAlgorithmMapper.ToString(SSHCipherAlgorithm.All);
		private string digest = MacAlgorithmMapper.ToString(SSHMACAlgorithm.All);
		private string keyExchange = KeyExchangeMethodMapper.ToString(SSHKeyExchangeMethod.All);
		private string compression = "none";
		private string privateKeyFile;
		private byte[] privateKeyData;
		private int windowSize = 131072;
		private int maxPacketSize = 32768;

		/// <summary>Milliseconds to wait for the server; 0 waits forever.</summary>
		public int Timeout { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public string Passphrase { get; set; }
		/// <summary>Opens the local window further right after a channel opens.</summary>
		public bool SendInitialWindowAdjust { get; set; }

		public AuthenticationType GetAuthentication() { return authentication; }
		public void SetAuthentication(AuthenticationType t) { authentication = t; }
		public HostKeyValidatorCallback GetHostKeyValidator() { return hostKeyValidator; }
		public void SetHostKeyValidator(HostKeyValidatorCallback v) { hostKeyValidator = v; }
		/// <summary>After a partial success, go on with the other methods the server lists.</summary>
		public bool GetRetryAuth() { return retryAuth; }
		public void SetRetryAuth(bool retry) { retryAuth = retry; }
		public string GetPreferredPublicKeys() { return publicKeys; }
		public void SetPreferredPublicKeys(string s) { publicKeys = s; }
		public string GetPreferredCipher() { return cipher; }
		public void SetPreferredCipher(string s) { cipher = s; }
		public string GetPreferredDigest() { return digest; }
		public void SetPreferredDigest(string s) { digest = s; }
		public string GetPreferredKeyExchange() { return keyExchange; }
		public void SetPreferredKeyExchange(string s) { keyExchange = s; }
		public string GetPreferredCompression() { return compression; }
		public void SetPreferredCompression(string s) { compression = s; }
		public string GetPrivateKeyFile() { return privateKeyFile; }
		public void SetPrivateKeyFile(string s) { privateKeyFile = s; }
		public byte[] GetPrivateKeyData() { return privateKeyData; }
		public void SetPrivateKeyData(byte[] b) { privateKeyData = b; }
		public int GetWindowSize() { return windowSize; }
		public void SetWindowSize(int n) { windowSize = n; }
		public int GetMaxPacketSize() { return maxPacketSize; }
		public void SetMaxPacketSize(int n) { maxPacketSize = n; }
	}
}

namespace Net.Callbacks.Filters
{
	/// <summary>The server's host key, handed to the validator during key exchange.</summary>
	internal class HostKeyInfo
	{
		private EnterpriseDT.Net.Ssh.Routrek.PKI.PublicKey key;

		internal HostKeyInfo(EnterpriseDT.Net.Ssh.Routrek.PKI.PublicKey key, string algorithm)
		{
			this.key = key;
			Algorithm = algorithm;
		}

		/// <summary>The negotiated host key algorithm, e.g. "rsa-sha2-256".</summary>
		internal string Algorithm { get; private set; }

		internal EnterpriseDT.Net.Ssh.Routrek.PKI.PublicKey GetPublicKey() { return key; }
	}
}
