/*
 * Result of a channel request, whose default value has Reject set to false and a null
 * MainReceiver.
 */
using Ssh.Channels;

namespace Ssh.Results
{
	internal struct ChannelRequestInfo
	{
		public bool Reject;
		/// <summary>
		/// Only the reference is copied, so every copy of the struct shares this same listener
		/// object.
		/// </summary>
		public ChannelListener MainReceiver;
		public int TcpWindowSize;
		public string Factory;
	}
}
