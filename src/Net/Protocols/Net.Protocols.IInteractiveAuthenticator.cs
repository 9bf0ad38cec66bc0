using System;
using System.Net.Sockets;
using System.ComponentModel.Design;
using System.Resources;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Ssh.Channels;
using Ssh.Results;

namespace Net.Protocols
{
	internal interface IInteractiveAuthenticator
	{
		void ProcessResponse(bool p0, byte[] p1);
		void ProcessInput(byte[] p0);
		void ProcessFrame(byte p0, byte[] p1);
		void OnError(Exception p0, string p1);
		void ProcessCode(int p0, string p1);
		string[] FilterNames(string[] p0);
		/// <summary>
		/// Returns a ChannelRequestInfo struct, so the caller gets a copy holding the success flag,
		/// channel, code and message.
		/// </summary>
		ChannelRequestInfo Authenticate(string p0, int p1, string p2, int p3);
		void BindChannel(ChannelListener p0, ChannelContext p1);
	}
}
