namespace Net.Callbacks.Certificates
{
	/// <summary>
	/// Returns nothing, so any verdict has to travel back through its arguments.
	/// </summary>
	internal delegate void ServerValidationCallback(SslCertificateSource socket, RemoteCertificate remote, CertificateChain chain, ValidationResponder e, EnterpriseDT.Mentalis.Security.Certificates.CertificateStatus certStat);
}
