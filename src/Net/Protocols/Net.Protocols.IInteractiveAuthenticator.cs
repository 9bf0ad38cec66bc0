/*
 * Callback surface for a session: it covers debug, ignore and unknown messages, errors and
 * disconnects, answers to prompts, and channel attributes and requests.
 */
using System;
using System.Net.Sockets;
using System.ComponentModel.Design;
using System.Resources;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Ssh.Channels;
using Ssh.Results;
using SshChannels;

namespace Net.Protocols
{
	internal interface IInteractiveAuthenticator
	{
		void OnDebugMessage(bool alwaysDisplay, byte[] message);
		void OnIgnoreMessage(byte[] message);
		void OnUnknownMessage(byte type, byte[] data);
		void OnError(Exception ex, string msg);
		void OnDisconnected(int reasonCode, string reason);
		/// <summary>
		/// Receives all prompts as one array and returns all answers as one array.
		/// </summary>
		string[] GetResponses(string[] prompts);
		/// <summary>
		/// ChannelRequestInfo is a struct, so the caller gets its own copy of the returned values.
		/// </summary>
		ChannelRequestInfo CreateAttributes(string hostname, int port, string originatorHost, int originatorPort);
		void HandleRequest(ChannelListener listener, ChannelContext context);
	}
}
