using System;

namespace Ssh.Channels
{
	/// <summary>
	/// Receives the data and events (EOF, close, errors, start, unknown messages) of one SSH session channel.
	/// </summary>
	internal interface ChannelListener
	{
		string GetChannelName();
		void OnData(byte[] p0, int p1, int p2);
		void OnExtendedData(int p0, byte[] p1);
		void OnChannelEof();
		void OnChannelClosed();
		void OnChannelError(Exception p0, string p1);
		void MarkStarted();
		void OnUnknownMessage(byte p0, byte[] p1, int p2, int p3);
	}
}
