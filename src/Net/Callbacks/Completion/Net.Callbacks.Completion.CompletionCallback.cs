/*
 * Reports completion as a success flag together with an Exception.
 */
using System;
using System.Net.Sockets;

namespace Net.Callbacks.Completion
{
	internal delegate void CompletionCallback(bool success, Exception exception);
}
