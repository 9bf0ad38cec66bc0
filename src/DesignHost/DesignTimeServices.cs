using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using EnterpriseDT.Net.Ftp;

namespace DesignHost
{
    /// <summary>Finds and links the components of a design surface.</summary>
    internal static class DesignTimeServices
    {
        /// <summary>
        /// The designed root component if it is of the type, else the first component of the type
        /// in the site's container, else null.
        /// </summary>
        public static object GetService(ISite site, Type type)
        {
            if (site == null)
                return null;
            IDesignerHost host = site.GetService(typeof(IDesignerHost)) as IDesignerHost;
            if (host != null && type.IsInstanceOfType(host.RootComponent))
                return host.RootComponent;
            if (site.Container != null)
            {
                foreach (IComponent c in site.Container.Components)
                {
                    if (type.IsInstanceOfType(c))
                        return c;
                }
            }
            return null;
        }

        /// <summary>Links the component and the first connection component of the site's container.</summary>
        public static void Link(ISite site, IFTPComponent component)
        {
            IFTPComponent connection = GetService(site, typeof(ExFTPConnection)) as IFTPComponent;
            if (connection == null || connection == component)
                return;
            component.LinkComponent(connection);
            connection.LinkComponent(component);
        }
    }
}
