namespace FtpPropertyDescriptors {
    using System;
    using System.Reflection;
    using FtpPropertyItems;

    internal partial class ConnectionPropertyDescriptor {
        /// <summary>
        /// Describes the property of the instance for the item; the attributes are the
        /// property's own.
        /// </summary>
        internal ConnectionPropertyDescriptor(PropertyItem property, PropertyInfo pi, Attribute[] attrs, object instance)
            : base(pi.Name, attrs) {
            this.property = property;
            this.pi = pi;
            this.instance = instance;
        }
    }
}
