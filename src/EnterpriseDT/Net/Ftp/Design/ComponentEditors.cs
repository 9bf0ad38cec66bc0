using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using EnterpriseDT.Net.Ftp;

namespace EditorTypes
{
    /// <summary>
    /// Drops down the components of the designed form that pass a test, plus "(none)"; the pick
    /// becomes the property's value.
    /// </summary>
    public abstract class ComponentPickerEditor : UITypeEditor
    {
        /// <summary>Whether the component may be picked.</summary>
        protected abstract bool Accepts(IComponent component);

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            IWindowsFormsEditorService edSvc = provider == null ? null :
                (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
            if (edSvc == null || context == null || context.Container == null)
                return value;
            List<IComponent> picks = new List<IComponent>();
            ListBox listBox = new ListBox();
            listBox.BorderStyle = BorderStyle.None;
            listBox.Items.Add("(none)");
            picks.Add(null);
            foreach (IComponent c in context.Container.Components)
            {
                if (c != context.Instance && Accepts(c))
                {
                    listBox.Items.Add(c.Site != null ? c.Site.Name : c.ToString());
                    picks.Add(c);
                }
            }
            int current = picks.IndexOf(value as IComponent);
            listBox.SelectedIndex = current < 0 ? 0 : current;
            listBox.Click += delegate { edSvc.CloseDropDown(); };
            edSvc.DropDownControl(listBox);
            return listBox.SelectedIndex < 0 ? value : picks[listBox.SelectedIndex];
        }
    }

    /// <summary>Picks a component with a Click event (a button, menu item, ...) as an event source.</summary>
    public class ClickSourceEditor : ComponentPickerEditor
    {
        protected override bool Accepts(IComponent component)
        {
            return component.GetType().GetEvent("Click") != null;
        }
    }
}

namespace ConnectionEditors
{
    /// <summary>Picks one of the connection components of the designed form.</summary>
    public class ConnectionEditor : EditorTypes.ComponentPickerEditor
    {
        protected override bool Accepts(IComponent component)
        {
            return component is ExFTPConnection;
        }
    }
}
