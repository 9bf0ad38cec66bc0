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
		void OnDebugMessage(bool p0, byte[] p1);
		void OnIgnoreMessage(byte[] p0);
		void OnUnknownMessage(byte p0, byte[] p1);
		void OnError(Exception p0, string p1);
		void OnDisconnected(int p0, string p1);
		string[] GetResponses(string[] p0);
		/// <summary>
		/// Returns a ChannelRequestInfo struct, so the caller gets a copy holding the success flag,
		/// channel, code and message.
		/// </summary>
		ChannelRequestInfo CreateAttributes(string p0, int p1, string p2, int p3);
		void HandleRequest(ChannelListener p0, ChannelContext p1);
	}
}
