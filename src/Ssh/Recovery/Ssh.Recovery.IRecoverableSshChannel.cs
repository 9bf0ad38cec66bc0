/*
 * Channel listener that can also be opened and aborted.
 */
using Ssh.Channels;

namespace Ssh.Recovery
{
	internal interface IRecoverableSshChannel : ChannelListener
	{
		void Open();
		void Abort();
	}
}
