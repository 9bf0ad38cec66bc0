/*
 * Shows the connection's Protocol setting as an editable item in the designer action list, placed
 * ahead of the items the base list adds. Reads and writes go straight to the wrapped component.
 */
namespace EnterpriseDT.Net.Ftp.Design;

using System.ComponentModel.Design;
using System.Windows.Forms;
using System.ComponentModel;
using EnterpriseDT.Net.Ftp.Ssl;

/// <summary>
/// Provides a DesignerActionList for the SecureFTPConnection component
/// </summary>
public class SecureFTPConnectionActionList : ExFTPConnectionActionList
{
    private SecureFTPConnection m_SFTPComponent;

    internal SecureFTPConnectionActionList(IComponent component, ComponentDesignerBase designer) : base(component, designer)
    {
        m_SFTPComponent = (SecureFTPConnection)component;
        // Index 0 puts Protocol first. The item name must match the Protocol property below,
        // because the designer finds that property by name.
        actions.Insert(0, new DesignerActionPropertyItem("Protocol",
            "Protocol", null, "File transfer protocol to use."));
    }
    /// <summary>
    /// The file transfer protocol to use.
    /// </summary>
    public EnterpriseDT.Net.Ftp.FileTransferProtocol Protocol
    {
        get { return m_SFTPComponent.Protocol; }
        set { m_SFTPComponent.Protocol = value; }
    }
}
