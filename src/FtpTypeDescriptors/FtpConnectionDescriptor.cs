namespace FtpTypeDescriptors {
    using System;
    using System.ComponentModel;
    using System.Reflection;
    using EnterpriseDT.Util;
    using EnterpriseDT.Net.Ftp.Forms;
    using EnterpriseDT.Net.Ftp;

    /// <summary>
    /// Exposes the properties of an FTP connection to a property grid.
    /// </summary>
    internal class FtpConnectionDescriptor : ICustomTypeDescriptor {
        private ExFTPConnection f;
        private FTPConnectionProperties p;
        private PropertyDescriptorCollection pdc;
        private PropertyDescriptor pd;

        /// <summary>
        /// Starts with an empty property set and no descriptors, so the grid shows nothing until
        /// Initialize is called.
        /// </summary>
        public FtpConnectionDescriptor() {
            this.p = new FTPConnectionProperties();
            this.pdc = new PropertyDescriptorCollection(new PropertyDescriptor[0]);
        }

        /// <summary>
        /// Order matters: properties must be loaded before descriptors are built, and descriptors
        /// must exist before the default property can be looked up among them.
        /// </summary>
        public void Initialize(ExFTPConnection f, FTPConnectionProperties p) {
            this.f = f;
            this.p = p;
            // An empty property set loads dynamically, creating a category and item for every
            // browsable property; a pre-filled set only refreshes the entries it already holds.
            p.LoadProperties(f, p.IsEmpty());
            this.pdc = p.CreateDescriptors();
            this.pd = GetDefaultProperty();
        }

        /// <summary>
        /// Returns null when the connection's type has no DefaultPropertyAttribute, or when that
        /// property has no descriptor because it or its category is hidden.
        /// </summary>
        private PropertyDescriptor GetDefaultProperty() {
            // Find the property object corresponding to the user's default
            // property.
            object[] attrs = f.GetType().GetCustomAttributes(typeof(DefaultPropertyAttribute), true);
            DefaultPropertyAttribute dpa = (attrs.Length > 0)? (DefaultPropertyAttribute)attrs[0] : null;
            if (dpa != null) {
                string name = dpa.Name;
                foreach(PropertyDescriptor p in pdc) {
                    if (p.Name == name) {
                        return p;                        
                    }
                }
                return null;
            }
            else {
                return null;
            }
        }
    
        /// <summary>
        /// Clears the shared category table and the descriptor collection together, so the grid and
        /// the property set stay in step.
        /// </summary>
        public void ClearProperties() {
            p.ClearCategories();
            pdc.Clear();
        }

        public FTPConnectionProperties Properties {
            get {
                return this.p;
            }
        }

        public FTPConnection GetConnection() {
            return f;
        }

        /******************************************
         * ICustomTypeDescriptor interface methods
         ******************************************/

        AttributeCollection ICustomTypeDescriptor.GetAttributes() {
            return TypeDescriptor.GetAttributes(f, true);
        }

        String ICustomTypeDescriptor.GetClassName() {
            return TypeDescriptor.GetClassName(f, true);
        }

        String ICustomTypeDescriptor.GetComponentName() {
            return TypeDescriptor.GetComponentName(f, true);
        }

        TypeConverter ICustomTypeDescriptor.GetConverter() {
            return TypeDescriptor.GetConverter(f, true);
        }

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent() {
            return TypeDescriptor.GetDefaultEvent(f, true);
        }

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty() {
            return pd;
        }

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType) {
            return TypeDescriptor.GetEditor(f, editorBaseType, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes) {
            return TypeDescriptor.GetEvents(f, attributes, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents() {
            return TypeDescriptor.GetEvents(f, true);
        }

        /// <summary>
        /// The attribute filter is ignored; the same prebuilt collection is returned whatever the
        /// grid asks for.
        /// </summary>
        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes) {
            return this.pdc;
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties() {
            return this.pdc;
        }

        /// <summary>
        /// Every descriptor's owner is the wrapped connection, so edits go to it rather than to
        /// this wrapper.
        /// </summary>
        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd) {
            return f;
        }
    }
}
