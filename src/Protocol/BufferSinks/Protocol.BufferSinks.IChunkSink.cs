/*
 * Connection observer that also accepts byte data as an array plus two ints.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Net.Observers;

namespace Protocol.BufferSinks
{
	internal interface IChunkSink : IConnectionObserver
	{
		void WriteChunk(byte[] p0, int p1, int p2);
	}
}
