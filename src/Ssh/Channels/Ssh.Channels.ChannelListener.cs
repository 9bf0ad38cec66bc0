using System;

namespace Ssh.Channels
{
	/// <summary>
	/// Receives the data and events (EOF, close, errors, start, unknown messages) of one SSH session channel.
	/// </summary>
	internal interface ChannelListener
	{
		string GetChannelName();
		void OnData(byte[] data, int offset, int length);
		void OnExtendedData(int type, byte[] data);
		void OnChannelEof();
		void OnChannelClosed();
		void OnChannelError(Exception ex, string msg);
		void MarkStarted();
		void OnUnknownMessage(byte type, byte[] data, int offset, int length);
	}
}
