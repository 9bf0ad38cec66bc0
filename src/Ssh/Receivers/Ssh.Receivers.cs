/*
 * Base SSH receiver that logs debug, ignore and unknown messages, answers keyboard-interactive
 * prompts from configured prompt/response pairs, and records disconnection in a flag that
 * subclasses read through IsConnectionClosed. OnError and OnDisconnected are virtual, and the SFTP
 * receiver overrides both, calling these first. Channel requests are accepted with default
 * settings, and HandleRequest does nothing.
 */
using System;
using System.Collections;
using System.Text;

using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ftp.Ssh;
using Net.Protocols;
using Ssh.Channels;
using Ssh.Results;
using SshChannels;

namespace Ssh.Receivers {
	/// <summary>
	/// Callback receiver for incoming SSH messages
	/// </summary>
	internal class SshConnectionReceiver : IInteractiveAuthenticator {

		private static Logger log = Logger.GetLogger("SSHConnectionReceiver");

		private SSHAuthPrompt[] authPrompts;
		private bool closed;

		internal SshConnectionReceiver() {
		}

		internal bool IsConnectionClosed() { return closed; }
		internal SSHAuthPrompt[] GetAuthPrompts() { return authPrompts; }
		internal void SetPrompts(SSHAuthPrompt[] value) { authPrompts = value; }

		// ----------------------------------------------------------------------
		// SSH Connection Listener Methods
		// ----------------------------------------------------------------------

		public void OnDebugMessage(bool alwaysDisplay, byte[] message) {
			log.Debug("SSH_MSG_DEBUG message received [" +
				Encoding.ASCII.GetString(message) + "]");
		}

		public void OnIgnoreMessage(byte[] message) {
			log.Debug("SSH_MSG_IGNORE message received");
		}

		public string[] GetResponses(string[] prompt) {

			if (authPrompts == null) {

				// Return empty string[] (not null!)
				return new string[0];
			}

			ArrayList resp = new ArrayList();

			// Each prompt takes the response of the first configured pair whose text occurs in it,
			// ignoring case; prompts with no match add nothing, so the result can be shorter than
			// the input. Example: for prompts "Password:" and "Token:" with one pair "password",
			// the result holds one response.
			for (int i = 0 ; i < prompt.Length ; i++) {
				for (int j = 0 ; j < authPrompts.Length ; j++) {
					if (prompt[i].ToUpper().IndexOf(authPrompts[j].Prompt.ToUpper()) >= 0) {
						resp.Add(authPrompts[j].Response);
						break;
					}
				}
			}

			return (string[])resp.ToArray(typeof(string));
		}

		public virtual void OnError(Exception ex, string msg) {

			log.Error(msg, ex);
		}

		public virtual void OnDisconnected(int reasonCode, string reason) {

			// Set before logging so that IsChannelStarted on the SFTP receiver throws from here on.
			closed = true;

			log.Debug("Connection closed: " + reason + " (code=" + reasonCode + ")");
		}

		public void OnUnknownMessage(byte type, byte[] data) {

			log.Debug("Unknown Message " + type);
		}

		public ChannelRequestInfo CreateAttributes(
			string hostname, int port, string origianatorHost, int origianatorPort ) {

			// Accepts every request, with no receiver, factory or window size set.
			return new ChannelRequestInfo() {Reject = false, MainReceiver = null, TcpWindowSize = 0, Factory = null};
		}

		public void HandleRequest(ChannelListener listener, ChannelContext context) {
		}
	}
}
