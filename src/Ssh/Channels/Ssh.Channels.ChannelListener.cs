using System;

namespace Ssh.Channels
{
	/// <summary>
	/// Shares WriteChunk's signature with IChunkSink without deriving from it.
	/// </summary>
	internal interface ChannelListener
	{
		string GetChannelName();
		void WriteChunk(byte[] p0, int p1, int p2);
		void SendPacket(int p0, byte[] p1);
		void Flush();
		void Close();
		void ReportError(Exception p0, string p1);
		void Reset();
		void WriteFrame(byte p0, byte[] p1, int p2, int p3);
	}
}
