namespace SecureFtpDesignerRegistration;

using System.ComponentModel.Design;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Design;

/// <summary>
/// Custom default designer that allows access to the components properties
/// via DesignerActionItems in the component context menue at design-time
/// </summary>
internal class SecureFtpDesigner : ComponentDesignerBase
{

    public override void Initialize(System.ComponentModel.IComponent component)
    {
        base.Initialize(component);

        // Clearing first discards the action lists added by the base initialisation, leaving only
        // the secure list.
        actionLists.Clear();
        // Must follow base.Initialize, which sets up actionLists.
        actionLists.Add(new SecureFTPConnectionActionList(component, this));
    }

    internal override VerbProviderBase NewVerbs(System.ComponentModel.IComponent component)
    {
        // Supplies the certificate manager verbs in place of the base set.
        return new SecureFtpCertificateDesign.SecureFtpDesignerVerbs(component);
    }
}
