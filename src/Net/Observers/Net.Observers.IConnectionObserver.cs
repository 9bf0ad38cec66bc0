/*
 * Receives the closing of a connection, and errors given as an exception plus a message.
 */
using System;

namespace Net.Observers
{
	internal interface IConnectionObserver
	{
		void OnClosed();
		void OnError(Exception p0, string p1);
	}
}
