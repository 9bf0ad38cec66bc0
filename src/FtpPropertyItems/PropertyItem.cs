namespace FtpPropertyItems {
    using System;
    using System.ComponentModel;
    using System.Collections;
    using System.Reflection;
    using EnterpriseDT.Net.Ftp;
    using FtpPropertyModel;
    using FtpPropertyDescriptors;

    /// <summary>
    /// Represents a property exposed by the FTP object.
    /// </summary>
    internal class PropertyItem : IComparable {
        private PropertyCategory category;
        private string name;
        private string displayName;
        private string description;
        private bool visible;
        private ConnectionPropertyDescriptor descriptor;
        private int order;

        internal PropertyItem(PropertyCategory category, PropertyInfo pi) {
            this.visible = true;
            this.order = -1;

            this.category = category;
            this.name = pi.Name;
            // The raw property name is changed by PrettyName for display; Name keeps the raw form
            // for lookups.
            this.displayName = EnterpriseDT.Util.PrettyName.GetPrettyName(pi.Name);
            // Extract the description from the attributes.
            DescriptionAttribute da = (DescriptionAttribute) GetPropertyAttribute(
                pi, typeof(DescriptionAttribute));
            this.description = (da != null)? da.Description : null;

            // Extract the visibility (this would have already been done).
            this.visible = true;

            // Extract the order (if any).
            PropertyOrderAttribute propertyOrder = 
                (PropertyOrderAttribute) GetPropertyAttribute(pi,
                typeof(PropertyOrderAttribute));
            // -1 marks "no explicit order"; CompareTo sorts such items by name.
            this.order = (propertyOrder != null)? propertyOrder.Order : -1;            
        }
        
        /// <summary>
        /// Creates a new instance of the Property class from
        /// the given values.
        /// </summary>
        /// <param name="category">The category the property is in.</param>
        /// <param name="name">The underlying name of the property.</param>
        /// <param name="displayName">The displayable name of the property.</param>
        /// <param name="description">A short description of the property.</param>
        /// <param name="visible">A flag indicating wether the property is visible or not.</param>
        /// <param name="order">The display order of the property.</param>
        internal PropertyItem(PropertyCategory category,
            string name, string displayName, string description, bool visible, int order) {            
            // These first assignments are overwritten below and have no effect.
            this.visible = true;
            this.order = -1;
            this.category = category;
            this.name = name;
            this.displayName = displayName;
            this.description = description;
            this.visible = visible;
            this.order = order;
        }

        #region Internal
        internal ConnectionPropertyDescriptor GetDescriptor() {
            return this.descriptor;
        }

        /// <summary>
        /// Must be called again after visibility changes; otherwise the descriptor stays stale. A
        /// hidden item, or one in a hidden category, gets null and is left out of
        /// CreateDescriptors.
        /// </summary>
        internal void UpdateDescriptor(PropertyInfo p, object instance) {	
            if (visible && category.IsVisible()) {
                ArrayList list = new ArrayList(p.GetCustomAttributes(true));
                Attribute[] attrs = (Attribute[])list.ToArray(typeof(Attribute));								
                descriptor = new ConnectionPropertyDescriptor(this, p,
                    attrs, instance);				
            
            } else {
                descriptor = null;
            }
        }
        #endregion

        #region Public Interface
        /// <summary>
        /// Get the name of the property.
        /// </summary>
        internal string Name {
            get { return this.name; }
        }

        /// <summary>
        /// Gets the category the property is in.
        /// </summary>
        internal PropertyCategory GetCategory() {
            return this.category;
        }

        /// <summary>
        /// Gets the displayable name of the property.
        /// </summary>
        internal string GetDisplayName() {
            return this.displayName;
        }

        /// <summary>
        /// Sets the displayable name of the property.
        /// </summary>
        internal void SetDisplayName(string displayName) {
            this.displayName = displayName;
        }

        /// <summary>
        /// Gets a description of the property.
        /// </summary>
        internal string GetDescription() {
            return this.description;
        }

        /// <summary>
        /// Sets a description of the property.
        /// </summary>
        internal void SetDescription(string description) {
            this.description = description;
        }

        /// <summary>
        /// Gets the ordering of the property.
        /// </summary>
        internal int GetOrder() {
            return this.order;
        }

        /// <summary>
        /// Sets the ordering of the property.
        /// </summary>
        internal void SetOrder(int order) {
            this.order = order;
        }

        /// <summary>
        /// Gets flag indicating wether this property is shown
        /// to the user or not.
        /// </summary>
        internal bool IsVisible() {
            return this.visible;
        }

        /// <summary>
        /// Sets flag indicating wether this property is shown
        /// to the user or not.
        /// </summary>
        internal void SetVisible(bool visible) {
            this.visible = visible;
        }

        public override string ToString() {
            return displayName;
        }
        #endregion
        #region Misc        
        private object GetPropertyAttribute(PropertyInfo pi, Type attrType) {
            // Return the first attribute of the given type, if any.
            object[] attrs = pi.GetCustomAttributes(attrType, true);
            if (attrs != null && attrs.Length > 0) {
                return attrs[0];
            }
            return null;
        }       
        #endregion

        #region IComarable Implementation
        /// <summary>
        /// Items are compared by order only when both orders are zero or more; if either is
        /// negative, they are compared by name. For example, orders 2 and 5 put the 2 first, but
        /// order 2 against -1 falls back to names. This mix is not transitive, so sorted results
        /// can vary when ordered and unordered items are mixed. Throws if o is not a PropertyItem.
        /// </summary>
        public int CompareTo(object o) {            
            PropertyItem prop = (PropertyItem) o;
            if (this.GetOrder() >= 0 && prop.GetOrder() >= 0) {               
                if (this.GetOrder() < prop.GetOrder()) {
                    return -1;
                }
                else if (this.GetOrder() == prop.GetOrder()) {
                    return 0;
                }
                else {
                    return 1;
                }                                       
            }           
            return this.Name.CompareTo(prop.Name);
        }
        #endregion
    }
}
