/*
 * Adds a Certificate Manager verb to the component's design-time menu and supplies the form used
 * for connection operations. Choosing the verb opens the certificate form modally. Any exception
 * raised along the way is shown in a message box instead of being propagated.
 */
namespace SecureFtpCertificateDesign;

using System;
using System.ComponentModel.Design;
using System.Windows.Forms;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Design;

[Obsolete("This component is no longer supported.")]
internal class SecureFtpDesignerVerbs : VerbProviderBase
{
    internal SecureFtpDesignerVerbs(System.ComponentModel.IComponent component) : base(component)
    {
        // The verb is bound to CmdCertManager, so its command id comes from the static fields
        // declared below.
        ContextMenu.Add(new DesignerVerb("Certificate Manager", _CertificateManager, CmdCertManager));
    }

    public static System.Guid CertificateManagerGuid = new System.Guid("{4959F052-59DB-4e94-8244-799BBBBC9359}");
    public static CommandID CmdCertManager = new CommandID(CertificateManagerGuid, 0x0001);

    protected override System.Windows.Forms.Form CreateConnectionForm(ExFTPConnection conn)
    {
        // This cast throws unless the connection is a SecureFTPConnection.
        return new LegacySecure.LegacySecureOperations((EnterpriseDT.Net.Ftp.SecureFTPConnection)conn);
    }

    private void _CertificateManager(object sender, EventArgs e)
    {
        _ShowCertManager();
    }

    /// <summary>
    /// Shows the certificate manager
    /// </summary>
    private void _ShowCertManager()
    {
        try
        {
            CertForm cert = new CertForm();
            cert.ShowDialog();
            cert.Dispose();
        } catch (Exception e)
        {
            MessageBox.Show(e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace);
        }
    
    }

}
