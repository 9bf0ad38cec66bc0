using EnterpriseDT.Net.Ftp;
namespace SecureFtpEventBridge;


internal class SecureFtpEventSubscriber : ConnectionEventBinderBase
{
    EnterpriseDT.Net.Ftp.SecureFTPConnection m_SFTPConn;

    internal SecureFtpEventSubscriber(EnterpriseDT.Net.Ftp.SecureFTPConnection conn) : base(conn)
    {
        m_SFTPConn = conn;
    }


    internal override void SubscribeSecureEvents(EnterpriseDT.Net.Ftp.ExFTPConnection conn1)
    {
        // Base subscriptions come first; the casts below throw unless conn1 is a
        // SecureFTPConnection.
        base.SubscribeSecureEvents(conn1);
        ((EnterpriseDT.Net.Ftp.SecureFTPConnection)conn1).SecuredConnection += new EnterpriseDT.Net.Ftp.Ssl.SSLFTPSecureEventHandler(CientSecured);
        ((EnterpriseDT.Net.Ftp.SecureFTPConnection)conn1).SecuringConnection += new EnterpriseDT.Net.Ftp.Ssl.SSLFTPSecureEventHandler(CientSecuring);
        ((EnterpriseDT.Net.Ftp.SecureFTPConnection)conn1).ValidatingServer += new EnterpriseDT.Net.Ftp.ServerValidationHandler(ServerValidating);
    }

    internal override void UnsubscribeSecureEvents(EnterpriseDT.Net.Ftp.ExFTPConnection conn1)
    {
        base.UnsubscribeSecureEvents(conn1);
        ((EnterpriseDT.Net.Ftp.SecureFTPConnection)conn1).SecuredConnection -= new EnterpriseDT.Net.Ftp.Ssl.SSLFTPSecureEventHandler(CientSecured);
        ((EnterpriseDT.Net.Ftp.SecureFTPConnection)conn1).SecuringConnection -= new EnterpriseDT.Net.Ftp.Ssl.SSLFTPSecureEventHandler(CientSecuring);
        ((EnterpriseDT.Net.Ftp.SecureFTPConnection)conn1).ValidatingServer -= new EnterpriseDT.Net.Ftp.ServerValidationHandler(ServerValidating);
    }

    private void ServerValidating(object sender, EnterpriseDT.Net.Ftp.ServerValidationEventArgs e)
    {
        // Each handler passes the event to the base redirection first, then raises it on the
        // designed connection so its own subscribers see the same arguments.
        RedirectEvent(sender, e);
        m_SFTPConn.RaiseValidatingServer(e);
    }

    private void CientSecuring(object sender, EnterpriseDT.Net.Ftp.Ssl.SSLFTPSecureEventArgs e)
    {
        RedirectEvent(sender, e);
        m_SFTPConn.RaiseSecuringConnection(e);
    }

    private void CientSecured(object sender, EnterpriseDT.Net.Ftp.Ssl.SSLFTPSecureEventArgs e)
    {
        RedirectEvent(sender, e);
        m_SFTPConn.RaiseSecuredConnection(e);
    }

}
