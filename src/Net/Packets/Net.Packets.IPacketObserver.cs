/*
 * Extends the connection observer so that one object receives PacketFrame packets as well as close
 * and error events.
 */
using Net.Observers;

namespace Net.Packets
{
	internal interface IPacketObserver : IConnectionObserver
	{
		void ReceivePacket(PacketFrame p0);
	}
}
