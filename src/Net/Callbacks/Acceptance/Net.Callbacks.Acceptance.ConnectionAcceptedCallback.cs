/*
 * Callback that reports an accepted connection's source together with its AcceptanceResult and any
 * ConnectionError.
 */
using System.Net.Sockets;

namespace Net.Callbacks.Acceptance
{
	internal delegate void ConnectionAcceptedCallback(SslCertificateSource socket, AcceptanceResult acceptable, ConnectionError e);
}
