/*
 * Presents an ExFTPConnection to a property grid as a custom type descriptor, whose property list
 * is built from an FTPConnectionProperties collection rather than taken straight from the
 * connection's type. Initialize must run before the descriptor is used. It loads the connection's
 * properties into the collection, builds the descriptor collection from it, and then finds the
 * default property within that collection. Attributes, class and component names, converter,
 * editor and events are passed on to TypeDescriptor for the connection itself.
 */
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
        private ExFTPConnection connection;
        private FTPConnectionProperties properties;
        private PropertyDescriptorCollection pdc;
        private PropertyDescriptor defaultProperty;

        public FtpConnectionDescriptor() {
            this.properties = new FTPConnectionProperties();
            // Until Initialize runs, the grid sees an empty property list.
            this.pdc = new PropertyDescriptorCollection(new PropertyDescriptor[0]);
        }

        public void Initialize(ExFTPConnection connection, FTPConnectionProperties properties) {
            this.connection = connection;
            // The caller's collection object is stored as is, so ClearProperties and later loads
            // change that same object.
            this.properties = properties;
            // An empty collection is filled with every browsable property. A filled one only
            // refreshes descriptors for the items it already holds, so it acts as a whitelist.
            properties.LoadProperties(connection, properties.IsEmpty());
            // Items that are hidden, or that sit in a hidden category, have no descriptor and are
            // left out here.
            this.pdc = properties.CreateDescriptors();
            // Must come after the previous step, because the search runs over pdc.
            this.defaultProperty = GetDefaultProperty();
        }

        /// <summary>
        /// Returns null when the connection type has no DefaultPropertyAttribute, or when the named
        /// property is not in pdc because it is hidden or was filtered out.
        /// </summary>
        private PropertyDescriptor GetDefaultProperty() {
            // Find the property object corresponding to the user's default
            // property.
            object[] attrs = connection.GetType().GetCustomAttributes(typeof(DefaultPropertyAttribute), true);
            DefaultPropertyAttribute dpa = (attrs.Length > 0)? (DefaultPropertyAttribute)attrs[0] : null;
            if (dpa != null) {
                string name = dpa.Name;
                foreach(PropertyDescriptor descriptor in pdc) {
                    if (descriptor.Name == name) {
                        return descriptor;                        
                    }
                }
                return null;
            }
            else {
                return null;
            }
        }
    
        public void ClearProperties() {
            properties.ClearCategories();
            // Clears both the shared category collection and the current descriptor list, so the
            // grid shows nothing until Initialize runs again.
            pdc.Clear();
        }

        public FTPConnectionProperties Properties {
            get {
                return this.properties;
            }
        }

        public FTPConnection GetConnection() {
            return connection;
        }

        /******************************************
         * ICustomTypeDescriptor interface methods
         ******************************************/

        AttributeCollection ICustomTypeDescriptor.GetAttributes() {
            return TypeDescriptor.GetAttributes(connection, true);
        }

        String ICustomTypeDescriptor.GetClassName() {
            return TypeDescriptor.GetClassName(connection, true);
        }

        String ICustomTypeDescriptor.GetComponentName() {
            return TypeDescriptor.GetComponentName(connection, true);
        }

        TypeConverter ICustomTypeDescriptor.GetConverter() {
            return TypeDescriptor.GetConverter(connection, true);
        }

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent() {
            return TypeDescriptor.GetDefaultEvent(connection, true);
        }

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty() {
            return defaultProperty;
        }

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType) {
            return TypeDescriptor.GetEditor(connection, editorBaseType, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes) {
            return TypeDescriptor.GetEvents(connection, attributes, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents() {
            return TypeDescriptor.GetEvents(connection, true);
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes) {
            // The attribute filter is not applied; the same prebuilt collection is returned.
            return this.pdc;
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties() {
            return this.pdc;
        }

        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd) {
            // The connection is reported as the owner, so the grid passes it as the component when
            // setting or resetting values.
            return connection;
        }
    }
}
