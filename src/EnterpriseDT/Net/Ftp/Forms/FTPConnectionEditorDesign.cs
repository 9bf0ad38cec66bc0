/*
 * Design-time support for FTPConnectionEditor. FTPConnectionPropertiesEditor opens a modal dialog
 * from the property grid that lists each connection property under its category, checked where
 * shown. From those checks it returns a fresh FTPConnectionProperties.
 * FTPConnectionEditorSerializer lets the standard Control serializer write the editor, then
 * appends statements that rebuild that properties object, so the choices survive in the
 * designer-generated code.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Drawing.Design;
using System.Windows.Forms;
using FtpPropertyItems;
using FtpPropertyModel;

namespace EnterpriseDT.Net.Ftp.Forms
{
    /// <summary>
    /// Chooses which properties an FTPConnectionEditor shows: a list of all the connection's
    /// properties, checked where visible.
    /// </summary>
    public class FTPConnectionPropertiesEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // When the current value is missing or empty, the list is seeded from the editor's
            // connection. With no editor or no connection there is nothing to list, and the value
            // is returned untouched.
            FTPConnectionProperties props = value as FTPConnectionProperties;
            FTPConnectionEditor editor = context == null ? null : context.Instance as FTPConnectionEditor;
            if (props == null || props.IsEmpty())
            {
                if (editor == null || editor.Connection == null)
                    return value;
                props = new FTPConnectionProperties();
                props.LoadProperties(editor.Connection, true);
            }
            Form form = new Form();
            form.Text = "Properties shown";
            form.StartPosition = FormStartPosition.CenterParent;
            CheckedListBox list = new CheckedListBox();
            list.Dock = DockStyle.Fill;
            list.CheckOnClick = true;
            // items keeps the same order as the list rows, so row i of the CheckedListBox maps
            // back to items[i] when the result is built.
            List<PropertyItem> items = new List<PropertyItem>();
            foreach (PropertyCategory c in props.GetSortedCategories())
            {
                foreach (PropertyItem p in c.GetProperties())
                {
                    items.Add(p);
                    // A row starts checked only when both its category and the property itself are
                    // visible.
                    list.Items.Add(c.GetDisplayName() + ": " + p.GetDisplayName(), c.IsVisible() && p.IsVisible());
                }
            }
            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.Dock = DockStyle.Bottom;
            form.AcceptButton = ok;
            form.Controls.Add(list);
            form.Controls.Add(ok);
            using (form)
            {
                // Closing or cancelling the dialog leaves the old value in place.
                if (form.ShowDialog() != DialogResult.OK)
                    return value;
            }
            // a new set, so that the grid sees a changed value
            FTPConnectionProperties result = new FTPConnectionProperties();
            // Every category is added as visible, and each property's visibility comes from the
            // check on its row. Display name, description and order are copied unchanged from the
            // old set.
            for (int i = 0; i < items.Count; i++)
            {
                PropertyItem p = items[i];
                PropertyCategory c = p.GetCategory();
                bool visible = list.GetItemChecked(i);
                result.AddCategory(c.Name, c.GetDisplayName(), true);
                result.AddProperty(c.Name, p.Name, p.GetDisplayName(), p.GetDescription(), visible, p.GetOrder());
            }
            return result;
        }
    }

    /// <summary>
    /// Writes an FTPConnectionEditor as the default control code, followed by the code that builds
    /// its Properties: a new FTPConnectionProperties filled by AddCategory and AddProperty.
    /// </summary>
    public class FTPConnectionEditorSerializer : CodeDomSerializer
    {
        /// <summary>
        /// Fetches the serializer the designer uses for Control, so both reading and writing reuse
        /// the standard control handling.
        /// </summary>
        private CodeDomSerializer Base(IDesignerSerializationManager manager)
        {
            return (CodeDomSerializer)manager.GetSerializer(typeof(Control), typeof(CodeDomSerializer));
        }

        public override object Deserialize(IDesignerSerializationManager manager, object codeObject)
        {
            return Base(manager).Deserialize(manager, codeObject);
        }

        public override object Serialize(IDesignerSerializationManager manager, object value)
        {
            object code = Base(manager).Serialize(manager, value);
            CodeStatementCollection statements = code as CodeStatementCollection;
            FTPConnectionEditor editor = value as FTPConnectionEditor;
            // Extra code is added only to a statement collection whose editor has a non-empty
            // Properties set. Anything else is returned exactly as the base serializer produced
            // it.
            if (statements == null || editor == null || editor.Properties == null || editor.Properties.IsEmpty())
                return code;
            // This expression names the editor in the generated code, such as
            // this.ftpConnectionEditor1. Without one there is nothing to attach the statements to.
            CodeExpression target = SerializeToExpression(manager, editor);
            if (target == null)
                return code;
            CodePropertyReferenceExpression props = new CodePropertyReferenceExpression(target, "Properties");
            // Emits Properties = new FTPConnectionProperties(false) first, so the AddCategory and
            // AddProperty calls that follow fill a fresh object.
            statements.Add(new CodeAssignStatement(props,
                new CodeObjectCreateExpression(typeof(FTPConnectionProperties), new CodePrimitiveExpression(false))));
            // Categories are written in sorted order, each followed by its own properties with
            // their visibility and order. These are the same arguments the properties editor
            // passes when it builds its result.
            foreach (PropertyCategory c in editor.Properties.GetSortedCategories())
            {
                statements.Add(new CodeMethodInvokeExpression(props, "AddCategory",
                    new CodePrimitiveExpression(c.Name), new CodePrimitiveExpression(c.GetDisplayName()),
                    new CodePrimitiveExpression(c.IsVisible())));
                foreach (PropertyItem p in c.GetProperties())
                {
                    statements.Add(new CodeMethodInvokeExpression(props, "AddProperty",
                        new CodePrimitiveExpression(c.Name), new CodePrimitiveExpression(p.Name),
                        new CodePrimitiveExpression(p.GetDisplayName()), new CodePrimitiveExpression(p.GetDescription()),
                        new CodePrimitiveExpression(p.IsVisible()), new CodePrimitiveExpression(p.GetOrder())));
                }
            }
            return code;
        }
    }
}
