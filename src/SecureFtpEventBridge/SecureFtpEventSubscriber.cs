/*
 * Forwards a secure connection's securing, secured and server-validation events to a
 * SecureFTPConnection. Subscribing and unsubscribing first let the base class handle its own
 * events, then attach or detach three handlers on the connection passed in. Each handler first
 * passes the event to RedirectEvent, then raises the matching event on the connection given to the
 * constructor.
 */
using EnterpriseDT.Net.Ftp;
namespace SecureFtpEventBridge;


internal class SecureFtpEventSubscriber : ConnectionEventBinderBase
{
    /// <summary>
    /// Connection whose Raise methods receive every forwarded event. It can differ from the
    /// connection whose events are subscribed.
    /// </summary>
    EnterpriseDT.Net.Ftp.SecureFTPConnection m_SFTPConn;

    internal SecureFtpEventSubscriber(EnterpriseDT.Net.Ftp.SecureFTPConnection conn) : base(conn)
    {
        m_SFTPConn = conn;
    }


    internal override void SubscribeSecureEvents(EnterpriseDT.Net.Ftp.ExFTPConnection connection)
    {
        // Base subscriptions come first; the casts below throw unless connection is a
        // SecureFTPConnection.
        base.SubscribeSecureEvents(connection);
        ((EnterpriseDT.Net.Ftp.SecureFTPConnection)connection).SecuredConnection += new EnterpriseDT.Net.Ftp.Ssl.SSLFTPSecureEventHandler(ClientSecured);
        ((EnterpriseDT.Net.Ftp.SecureFTPConnection)connection).SecuringConnection += new EnterpriseDT.Net.Ftp.Ssl.SSLFTPSecureEventHandler(ClientSecuring);
        ((EnterpriseDT.Net.Ftp.SecureFTPConnection)connection).ValidatingServer += new EnterpriseDT.Net.Ftp.ServerValidationHandler(ServerValidating);
    }

    internal override void UnsubscribeSecureEvents(EnterpriseDT.Net.Ftp.ExFTPConnection connection)
    {
        // Removing new delegate instances works because delegates compare equal by target and
        // method, so these lines detach the handlers added in SubscribeSecureEvents.
        base.UnsubscribeSecureEvents(connection);
        ((EnterpriseDT.Net.Ftp.SecureFTPConnection)connection).SecuredConnection -= new EnterpriseDT.Net.Ftp.Ssl.SSLFTPSecureEventHandler(ClientSecured);
        ((EnterpriseDT.Net.Ftp.SecureFTPConnection)connection).SecuringConnection -= new EnterpriseDT.Net.Ftp.Ssl.SSLFTPSecureEventHandler(ClientSecuring);
        ((EnterpriseDT.Net.Ftp.SecureFTPConnection)connection).ValidatingServer -= new EnterpriseDT.Net.Ftp.ServerValidationHandler(ServerValidating);
    }

    private void ServerValidating(object sender, EnterpriseDT.Net.Ftp.ServerValidationEventArgs e)
    {
        RedirectEvent(sender, e);
        m_SFTPConn.RaiseValidatingServer(e);
    }

    private void ClientSecuring(object sender, EnterpriseDT.Net.Ftp.Ssl.SSLFTPSecureEventArgs e)
    {
        RedirectEvent(sender, e);
        m_SFTPConn.RaiseSecuringConnection(e);
    }

    private void ClientSecured(object sender, EnterpriseDT.Net.Ftp.Ssl.SSLFTPSecureEventArgs e)
    {
        RedirectEvent(sender, e);
        m_SFTPConn.RaiseSecuredConnection(e);
    }

}
