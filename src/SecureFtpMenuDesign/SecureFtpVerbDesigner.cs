namespace SecureFtpMenuDesign;

using System.ComponentModel.Design;


/// <summary>
/// Menu command designer that supplies the secure connection verbs
/// </summary>
internal class SecureFtpVerbDesigner : ComponentMenuDesignerBase
{

    internal SecureFtpVerbDesigner(System.ComponentModel.IComponent component)
        : base(component)
    {

    }

    protected override VerbProviderBase NewVerbs(System.ComponentModel.IComponent component)
    {
        return new SecureFtpCertificateDesign.SecureFtpDesignerVerbs(component);
    }
}
