/*
 * Holds the metadata for one property shown in a property grid: its name, display name,
 * description, visibility, sort order, and a descriptor. Entries are created either from
 * reflection or from explicit values. The descriptor stays null until UpdateDescriptor builds it.
 * Sorting uses the explicit order only when both entries have one, and falls back to name
 * comparison otherwise.
 */
using System;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Util;
using System.ComponentModel;
using System.Reflection;

namespace PropertyDescriptors
{
    class PropertyEntry : System.IComparable
    {
        private PropertyOwner owner;
        private string name;
        private string displayName;
        private string description;
        private bool visible;
        private AttributedPropertyDescriptor descriptor;
        /// <summary>
        /// -1 means no explicit order; CompareTo treats any negative value the same way.
        /// </summary>
        private int order;

        /// <summary>
        /// The display name comes from PrettyName and the description from DescriptionAttribute, or
        /// null if absent. The order comes from PropertyOrderAttribute, or -1 if it is missing.
        /// Inherited attributes are included.
        /// </summary>
        internal PropertyEntry(PropertyOwner owner, PropertyInfo property)
        {
            visible = true;
            order = -1;
            this.owner = owner;
            name = property.Name;
            displayName = PrettyName.GetPrettyName(property.Name);
            DescriptionAttribute t = (DescriptionAttribute)GetAttribute(property, typeof(DescriptionAttribute));
            description = t != null ? t.Description : null;
            visible = true;
            PropertyOrderAttribute s = (PropertyOrderAttribute)GetAttribute(property, typeof(PropertyOrderAttribute));
            order = s != null ? s.Order : -1;
        }

        /// <summary>
        /// The opening defaults are overwritten right away by the given values.
        /// </summary>
        internal PropertyEntry(PropertyOwner owner, string name, string prettyName, string description, bool visible, int order)
        {
            this.visible = true;
            this.order = -1;
            this.owner = owner;
            this.name = name;
            displayName = prettyName;
            this.description = description;
            this.visible = visible;
            this.order = order;
        }

        internal AttributedPropertyDescriptor Descriptor
        {
            get { return descriptor; }
        }

        /// <summary>
        /// A descriptor is built only when this entry is visible and its owner is browsable;
        /// otherwise it is reset to null. All of the property's custom attributes, inherited ones
        /// included, are passed into the descriptor.
        /// </summary>
        internal void UpdateDescriptor(PropertyInfo property, object component)
        {
            if (visible && owner.IsBrowsable())
            {
                System.Collections.ArrayList attributeList = new System.Collections.ArrayList(property.GetCustomAttributes(true));
                Attribute[] attributes = (Attribute[])attributeList.ToArray(typeof(Attribute));
                descriptor = new AttributedPropertyDescriptor(this, property, attributes, component);
            }
            else
            {
                descriptor = null;
            }
        }

        internal string Name
        {
            get { return name; }
        }

        internal PropertyOwner Owner
        {
            get { return owner; }
        }

        internal string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }

        internal string Description
        {
            get { return description; }
            set { description = value; }
        }

        internal int Order
        {
            get { return order; }
            set { order = value; }
        }

        internal bool Visible
        {
            get { return visible; }
            set { visible = value; }
        }

        public override string ToString()
        {
            return displayName;
        }

        private object GetAttribute(PropertyInfo property, System.Type attributeType)
        {
            // When several attributes of the type exist, only the first is used.
            var t = property.GetCustomAttributes(attributeType, true);
            if (t != null && t.Length > 0)
            {
                return t[0];
            }
            return null;
        }

        /// <summary>
        /// If both orders are non-negative they decide the result. For example, orders 2 and 5 give
        /// -1. If either order is negative, the names decide, so orders 3 and -1 fall back to
        /// comparing names. A non-PropertyEntry argument fails at the cast.
        /// </summary>
        public int CompareTo(object obj)
        {
            PropertyEntry other = (PropertyEntry)obj;
            if (Order >= 0 && other.Order >= 0)
            {
                if (Order < other.Order)
                {
                    return -1;
                }
                else if (Order > other.Order)
                {
                    return 1;
                }
                return 0;
            }
            return Name.CompareTo(other.Name);
        }
    }
}
