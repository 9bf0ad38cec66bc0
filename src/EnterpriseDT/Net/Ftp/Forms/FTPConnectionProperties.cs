namespace EnterpriseDT.Net.Ftp.Forms {
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Reflection;
    using EnterpriseDT.Util;
    using FtpPropertyModel;
    using FtpPropertyItems;

    /// <summary>
    /// A collection of properties of the <see cref="EnterpriseDT.Net.Ftp.FTPConnection" />.
    /// They can be used to create a user interface used to change
    /// the behaviour of <see cref="EnterpriseDT.Net.Ftp.FTPConnection" />.
    /// </summary>
    public class FTPConnectionProperties : ICloneable {
        private Hashtable categoryTable;
        /// <summary>
        /// Used only by dynamic loading, which sets the visibility of each category and property it
        /// creates.
        /// </summary>
        private bool defaultVisible = true;

        #region Constructors
        /// <summary>
        /// Create a new instance of FTPConnectionProperties
        /// </summary>        
        public FTPConnectionProperties() {
            categoryTable = new Hashtable();            
        }

        /// <summary>
        /// Creates a new instance of the FTPConnectionProperties class
        /// with the given default visibility.
        /// </summary>
        /// <param name="defaultVisible">If true the default visibility of
        /// any category or property added to this object as well as any
        /// created internally will be true unless otherwise specified. If
        /// false the reverse is true.</param>
        public FTPConnectionProperties(bool defaultVisible) {
            categoryTable = new Hashtable();
            this.defaultVisible = defaultVisible;
        }

        /// <summary>
        /// Creates a new instance that shares the categories of the given set of FTP Connection Properties.
        /// </summary>
        /// <param name="other">The object to take the categories from.</param>
        internal FTPConnectionProperties(FTPConnectionProperties other) {
            this.categoryTable = other.categoryTable;
        }
        #endregion

        /// <summary>
        /// The number of categories.
        /// </summary>
        public int CountCategories { 
            get { return categoryTable.Count; }
        }

        /// <summary>
        /// The number of properties.
        /// </summary>
        public int CountProperties {
            // Counts hidden properties too, including those in hidden categories.
            get {
                int count = 0;
                foreach (PropertyCategory c in categoryTable.Values) {
                    count += c.GetProperties().Length;
                }
                return count;
            }
        }

        /// <summary>
        /// The number of visible properties.
        /// </summary>
        public int CountVisibleProperties {
            // Counts only the property's own flag, so a visible property in a hidden category is
            // still counted, unlike ToString.
            get {
                int count = 0;
                foreach (PropertyCategory c in categoryTable.Values) {
                    foreach (PropertyItem p in c.GetProperties()) {
                        if (p.IsVisible()) {
                            count++;
                        }
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Called internally to clear the information held.
        /// </summary>
        internal void ClearCategories() {
            categoryTable.Clear();
        }


        /// <summary>
        /// Called internally to map the properties of the given object
        /// into the categories held by this collection.
        /// </summary>
        /// <param name="context">The object to extract the properties from.</param>
        /// <param name="isDynamic">If true, missing categories and properties are created.</param>
        internal void LoadProperties(object context, bool isDynamic) {
            // Retrieve all properties that are exposed as part of the FTPConnection
            // object.
            PropertyInfo [] properties = context.GetType().GetProperties();
            // The same property name under two categories becomes two separate items, one per
            // category.
            foreach (PropertyInfo pi in properties) {
                // Skip properties that are marked as not browsable.
                BrowsableAttribute browsable = (BrowsableAttribute) 
                    GetPropertyAttribute(pi, typeof(BrowsableAttribute));
                if (browsable != null && !browsable.Browsable) {					
                    continue;
                }

                // The category name will be an attribute set on the
                // property by the developer. If there is no category
                // attribute then the property will be listed under
                // Misc.
                CategoryAttribute category = (CategoryAttribute) 
                    GetPropertyAttribute(pi, typeof(CategoryAttribute));
                 
                 // Properties without a CategoryAttribute are grouped under "Misc".
                 string catName = (category != null) ? category.Category : "Misc";
                 PropertyCategory c = 
                     (PropertyCategory) categoryTable[catName];
                 // When not dynamic, a property whose category is not already in the table is
                 // skipped, so a preset table limits what the grid can show.
                 if (c == null) {
                     // Categories are only created when loading dynamically.
                     if (!isDynamic) {
                         continue;
                     }
                     // Create a new category to hold properties of that type.
                     c = new PropertyCategory(catName);
                     c.SetVisible(this.defaultVisible);
                     categoryTable[catName] = c;
                 }

                 // Find the property in the category. If it doesn't already
                 // exist we'll create it.
                 if (c.GetProperty(pi.Name) == null) {
                     if (isDynamic) {
                         PropertyItem p = 
                             new PropertyItem(c, pi); 
                         p.SetVisible(this.defaultVisible);
                         p.UpdateDescriptor(pi, context);
                         // Update our category.                        
                         c.SetProperty(pi.Name, p);                      
                     }
                 }
                 else {
                     // Existing items keep their preset visibility; refreshing the descriptor
                     // applies it, and hidden items get a null descriptor.
                     PropertyItem p = c.GetProperty(pi.Name);
                     p.UpdateDescriptor(pi, context);
                 }
            }
        }
        #region Public Interface

        /// <summary>
        /// Add a category to the property collection.
        /// </summary>
        /// <param name="name">The name of the category</param>
        /// <param name="displayName">The displayable name for the category</param>
        /// <param name="visible">Flag indicating if the category is visible or not.</param>
        public void AddCategory(string name, string displayName, bool visible) {
            // Calling this again for the same name updates the display name and visibility in
            // place, leaving the category's properties alone.
            if (!categoryTable.ContainsKey(name)) {
                categoryTable[name] = new PropertyCategory(name, displayName, visible);
            }
            else {
                PropertyCategory c = (PropertyCategory) categoryTable[name];
                c.SetDisplayName(displayName);
                c.SetVisible(visible);
            }
        }

        /// <summary>
        /// Add a property to the property collection.
        /// </summary>
        /// <param name="categoryName">The name of the category to put the property in.</param>
        /// <param name="propertyName">The underlying name of the property.</param>
        /// <param name="propertyDisplayName">The displayable name of the property.</param>
        /// <param name="propertyDescription">A short description of the property.</param>
        /// <param name="visible">A flag indicating wether the property is visible or not.</param>
        /// <param name="order">A value indicating in what order the property should be displayed in.</param>
        public void AddProperty(string categoryName, string propertyName, string propertyDisplayName, string propertyDescription, bool visible, int order) {
            // The category must be added first; without it an ApplicationException is thrown.
            if (!categoryTable.ContainsKey(categoryName)) {
                throw new ApplicationException("No such category");
            }

            PropertyCategory category = (PropertyCategory) categoryTable[categoryName];

            // Calling this again for the same property overwrites all of its display settings but
            // keeps its current descriptor.
            if (category.GetProperty(propertyName) == null) {
                category.SetProperty(propertyName,
                    new PropertyItem(category, propertyName, propertyDisplayName, propertyDescription, visible, order));
            }
            else {
                PropertyItem p = category.GetProperty(propertyName);
                p.SetDisplayName(propertyDisplayName);
                p.SetDescription(propertyDescription);
                p.SetVisible(visible);
                p.SetOrder(order);
            }
        }

        /// <summary>
        /// Remove a property from the property collection.
        /// </summary>
        /// <param name="categoryName">The name of the category to remove the property from.</param>
        /// <param name="propertyName">The underlying name of the property.</param>
        public void RemoveProperty(string categoryName, string propertyName) {
            // Throws NullReferenceException if the category does not exist, unlike AddProperty,
            // which throws ApplicationException.
            PropertyCategory c = (PropertyCategory) categoryTable[categoryName];
            if (c.GetProperty(propertyName) != null) {
                c.RemoveProperty(propertyName);
            }
        }

        internal PropertyCategory[] GetSortedCategories() {
            ArrayList categories = new ArrayList(categoryTable.Values);
            // Sorted by the categories' code names, not their display names.
            categories.Sort();
            return (PropertyCategory[]) categories.ToArray(typeof(PropertyCategory));
        }

        #endregion

        private object GetPropertyAttribute(PropertyInfo pi, Type attrType) {
            // Return the first attribute of the given type, if any.
            object[] attrs = pi.GetCustomAttributes(attrType, true);
            if (attrs != null && attrs.Length > 0) {
                return attrs[0];
            }
            return null;
        }

        #region Misc

        // Convenience function to create a PropertyDescriptorCollection from
        // all properties.
        internal PropertyDescriptorCollection CreateDescriptors() {
            ArrayList pdset = new ArrayList();
            foreach (PropertyCategory c in categoryTable.Values) {
                foreach (PropertyItem p in
                     c.GetProperties()) {
                    if (p.GetDescriptor() != null) {
                        pdset.Add(p.GetDescriptor());
                    }
                }
            }
            return new PropertyDescriptorCollection(
                   (PropertyDescriptor[])pdset.ToArray(typeof(PropertyDescriptor)));
        }

        internal bool IsEmpty() {
            return (categoryTable.Count == 0);
        }

        #region ToString
        /// <summary>
        /// A property counts as visible only when both it and its category are visible. An empty
        /// set gives 0 == 0 and reports "All Visible"; for example, 3 of 5 visible gives "3
        /// Visible".
        /// </summary>
        public override string ToString() {
            int propertyCount = 0;
            int visiblePropertyCount = 0;
            PropertyCategory [] cats = this.GetSortedCategories();
            foreach (PropertyCategory c in cats) {
                foreach (PropertyItem p in c.GetProperties()) {
                    propertyCount++;
                    if (c.IsVisible() && p.IsVisible()) {
                        visiblePropertyCount++;
                    }
                }
            }
            if (visiblePropertyCount == propertyCount) {
                return "All Visible";
            }
            else if (visiblePropertyCount > 1)  {
                return visiblePropertyCount + " Visible";
            }
            else if (visiblePropertyCount == 1) {
                return "1 Visible";
            }
            else {
                return "None Visible";
            }
        }
        #endregion
        #endregion
        #region ICloneable Implemenation

        /// <summary>
        /// The clone keeps only visible categories and their visible properties, so hidden entries
        /// are dropped, not copied as hidden. Descriptors are not copied, and defaultVisible goes
        /// back to true.
        /// </summary>
        public object Clone() {            
            FTPConnectionProperties clonedObject = new FTPConnectionProperties();
            // Categories
            foreach (PropertyCategory c in categoryTable.Values) {
                if (c.IsVisible()) {
                    clonedObject.AddCategory(c.Name, c.GetDisplayName(), c.IsVisible());
                    foreach (PropertyItem p in c.GetProperties()) {
                        if (p.IsVisible()) {
                            clonedObject.AddProperty(c.Name, p.Name, p.GetDisplayName(), 
                                p.GetDescription(), p.IsVisible(), p.GetOrder());
                        }
                    }
                }
            }
            return clonedObject;
        }
        #endregion
    }
}
