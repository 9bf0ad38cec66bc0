/*
 * Menu command designer whose command service is a SecureFtpVerbDesigner, so the component's menu
 * gets the secure verbs, including Certificate Manager.
 */
namespace SecureFtpDesignerHost;

using System.ComponentModel.Design;
using System.Windows.Forms;
using System.ComponentModel;
using SecureFtpMenuDesign;
using EnterpriseDT.Net.Ftp;


internal class SecureFtpMenuDesigner : MenuCommandDesignerBase
{
    public SecureFtpMenuDesigner(IComponent component, IContainer container) : base(component, container)
    {

    }

    protected override System.ComponentModel.Design.IMenuCommandService CreateMenuCommandService(System.ComponentModel.IComponent component)
    {
        return new SecureFtpVerbDesigner(component);
    }
}
