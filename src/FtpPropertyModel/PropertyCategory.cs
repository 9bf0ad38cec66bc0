namespace FtpPropertyModel {
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Reflection;
    using FtpPropertyItems;

    /// <summary>
    /// Represents a grouping of properties exposed by the FTP object.
    /// </summary>
    [DefaultMember("Item")]
    internal class PropertyCategory: IComparable {
        private string name;
        private string displayName;
        private Hashtable properties;

        /// <summary>
        /// Both constructors set this explicitly; the initializer only matters if another
        /// constructor is added.
        /// </summary>
        bool visible = true;

        #region Constructors
        /// <summary>
        /// Constructs a new instance of the Category class.
        /// </summary>
        internal PropertyCategory(string name) {
            this.properties = new Hashtable();
            this.name = name;
            this.displayName = name;
            this.visible = true;
        }

        /// <summary>
        /// Constructs a new instances of the Category class with
        /// a name, displayName and visibility.
        /// </summary>
        /// <param name="name">The name to be used in code.</param>
        /// <param name="displayName">The name to be shown to the user.</param>
        /// <param name="visible">A flag indicating whether the category is visible to the user or not.</param>
        internal PropertyCategory(string name, string displayName, bool visible) {
            this.properties = new Hashtable();
            this.name = name;
            this.displayName = displayName;
            this.visible = visible;
        }
        #endregion

        /// <summary>
        /// Gets or set the name of the category (This is the name
        /// used in code).
        /// </summary>
        internal string Name {
            get { return this.name; }
            set { this.name = value;  }
        }

        /// <summary>
        /// Gets the displayable name of the category.
        /// </summary>
        internal string GetDisplayName() {
            return this.displayName;
        }

        /// <summary>
        /// Sets the displayable name of the category.
        /// </summary>
        internal void SetDisplayName(string displayName) {
            this.displayName = displayName;
        }

        /// <summary>
        /// Gets whether the category is visible (displayable) to the user or not.
        /// </summary>
        internal bool IsVisible() {
            return this.visible;
        }

        /// <summary>
        /// Sets whether the category is visible (displayable) to the user or not.
        /// </summary>
        internal void SetVisible(bool visible) {
            this.visible = visible;
        }

        /// <summary>
        /// Gets an array of properties in this category.
        /// </summary>
        internal PropertyItem[] GetProperties() {
            // Sorted with PropertyItem.CompareTo, so items with an order come in order and the
            // rest by name.
            ArrayList props = new ArrayList(properties.Values);
            props.Sort();
            return (PropertyItem[]) props.ToArray(typeof(PropertyItem));
        }

        /// <summary>
        /// Gets a property with the specified property name.
        /// </summary>
        internal PropertyItem GetProperty(string name) {
            return (PropertyItem)properties[name];
        }

        /// <summary>
        /// Adds a new property to this category.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="prop">The property to add.</param>
        internal void SetProperty(string name, PropertyItem prop) {
            properties[name] = prop;
        }

        public void RemoveProperty(string name) {
            properties.Remove(name);
        }

        /// <summary>
        /// Equality and hashing use only the code name, so a renamed display name does not change
        /// identity.
        /// </summary>
        public override int GetHashCode() {
            return name.GetHashCode();
        }

        public override bool Equals(object o) {
            return (o is PropertyCategory && name.Equals(((PropertyCategory)o).name));
        }

        public override string ToString() {
            return displayName;
        }

        #region System.ComparableTo Implementation
        /// <summary>
        /// Throws InvalidCastException when o is not a PropertyCategory. Comparison is
        /// culture-sensitive, by code name.
        /// </summary>
        public int CompareTo(object o) {			
            return this.name.CompareTo(((PropertyCategory)o).name);            
        }
        #endregion
    }
}
