/*
 * Adapts one reflected property of a connection object to the PropertyDescriptor contract, so a
 * property grid can show and edit it. The display name, category and description come from the
 * linked PropertyItem and its PropertyCategory. The value, type and read-only state come from the
 * PropertyInfo through reflection. A property is shown only while both the item and its category
 * are visible.
 */
namespace FtpPropertyDescriptors {
    using System;
    using System.ComponentModel;
    using System.Reflection;
    using FtpPropertyItems;

    /// <summary>
    /// Describes a property of the FTP connection for display in a property grid.
    /// </summary>
    internal partial class ConnectionPropertyDescriptor: PropertyDescriptor {
        private PropertyItem property;
        private PropertyInfo pi;
        private object instance;

        public override bool IsBrowsable {
            get { 
                // Both flags must hold; for example, a visible item in a hidden category returns
                // false and is left out of the grid.
                return (property.GetCategory().IsVisible() && property.IsVisible());
            }
        }
        
        public override string DisplayName {
            get {
                return property.GetDisplayName();
            }
        }
        
        public override string Category {
            get {
                return property.GetCategory().GetDisplayName();
            }
        }
        
        public override string Description { 
            get {
                return property.GetDescription();
            }
        }
        
        public override bool CanResetValue(object component) {                        
            DefaultValueAttribute attr = 
                (DefaultValueAttribute) GetPropertyAttribute(pi, typeof(DefaultValueAttribute));  
            // Reset is offered only when the property has a DefaultValueAttribute, which
            // ResetValue then uses as the value to restore.
            return (attr != null);
        }
        
        public override System.Type ComponentType { 
            get {
                return this.instance.GetType();
            }
        }
        
        public override object GetValue(object component) {
            // Reads from the stored instance and does not use the component argument.
            return pi.GetValue(instance, new object[0]);
        }
        
        public override bool IsReadOnly {
            get {
                // A property without a setter is always read-only, whatever attributes it carries.
                if (!pi.CanWrite) {
                    return true;
                }
                ReadOnlyAttribute attr = 
                    (ReadOnlyAttribute) GetPropertyAttribute(pi, typeof(ReadOnlyAttribute));
                    
                // A writable property is read-only only when it carries a ReadOnlyAttribute whose
                // IsReadOnly is true.
                return (attr != null && attr.IsReadOnly);
            }
        }

        public override Type PropertyType {
            get {
                return pi.PropertyType;
            }
        }

        public override void ResetValue(object component) {
            DefaultValueAttribute attr = 
                (DefaultValueAttribute) GetPropertyAttribute(pi, typeof(DefaultValueAttribute));                
            if (attr != null) {
                // Without a DefaultValueAttribute this does nothing, which matches CanResetValue
                // returning false.
                pi.SetValue(component, attr.Value, new object[0]);        
            }
        }
        
        public override void SetValue(object component, object value) {      
            pi.SetValue(component, value, new object[0]);
        }
        
        public override bool ShouldSerializeValue(object component) {
            // Always false, so no value is reported as needing to be persisted.
            return false;
        }

        #region Misc
        private object GetPropertyAttribute(PropertyInfo pi, Type attrType) {
            // Return the first attribute of the given type, if any.
            object[] attrs = pi.GetCustomAttributes(attrType, true);
            // Looks up inherited attributes too and returns the first match, or null when there is
            // none.
            if (attrs != null && attrs.Length > 0) {
                return attrs[0];
            }
            return null;
        }
        #endregion
    }
}
