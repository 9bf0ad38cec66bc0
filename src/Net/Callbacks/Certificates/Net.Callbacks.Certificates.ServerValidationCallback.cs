/*
 * Callback that receives the remote certificate, its chain, a ValidationResponder and the
 * certificate status. Because it returns void, it passes no verdict back through a return value.
 */
using EnterpriseDT.Mentalis.Security.Ssl;
using EnterpriseDT.Mentalis.Security.Certificates;

namespace Net.Callbacks.Certificates
{
	internal delegate void ServerValidationCallback(SslCertificateSource socket, NativeCertificate remote, CertificateChain chain, ValidationResponder e, EnterpriseDT.Mentalis.Security.Certificates.CertificateStatus certStat);
}
