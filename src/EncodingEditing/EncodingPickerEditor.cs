/*
 * A designer drop-down editor that lists the system encodings plus a "(default)" entry. It returns
 * the chosen Encoding, or null for the default entry. EditValue hands the list box to the editor
 * service and waits. OnSelectedValueChanged ends that wait by closing the drop-down through the
 * service kept in the list box's Tag.
 */
using System;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;

namespace EncodingEditing
{
	[Obsolete("This component is no longer supported.", false)]
	class EncodingPickerEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.DropDown;
		}

		public void OnSelectedValueChanged(object sender, EventArgs e)
		{
			// Picking an item closes the drop-down at once, which lets DropDownControl in
			// EditValue return.
			if (sender is ListBox)
			{
				ListBox listBox = (ListBox)sender;
				((IWindowsFormsEditorService)listBox.Tag).CloseDropDown();
			}
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object oldValue)
		{
			try
			{
				ListBox listBox = new ListBox();
				listBox.Sorted = true;
				listBox.SelectedValueChanged += new EventHandler(OnSelectedValueChanged);
				listBox.BorderStyle = BorderStyle.None;
				listBox.Items.Add(new EncodingListItem ("(default)", null));
				listBox.Items.AddRange(GetEncodingItems());
				listBox.IntegralHeight = true;
				// Caps the height at 15 rows. For example, an ItemHeight of 13 gives at most 195
				// pixels.
				listBox.Height = Math.Min(listBox.PreferredHeight, 15 * listBox.ItemHeight);
				IWindowsFormsEditorService edSvc = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
				// The service must be stored before DropDownControl, because the selection handler
				// reads it from Tag.
				listBox.Tag = edSvc;
				edSvc.DropDownControl(listBox);
				// With no selection the old value is returned unchanged.
				if (listBox.SelectedItem != null)
				{
					if (listBox.SelectedItem != null && (!(listBox.SelectedItem is EncodingListItem) || ((EncodingListItem)listBox.SelectedItem).GetValue () != null))
					{
						// The item's value is a code page number, which GetEncoding turns into an
						// Encoding.
						oldValue = Encoding.GetEncoding((int)((EncodingListItem)listBox.SelectedItem).GetValue());
					}
					else
					{
						// The "(default)" item carries a null value and yields null.
						oldValue = null;
					}
				}
			}
			catch (Exception e)
			{
				// Errors are shown in a message box, and the old value is returned.
				MessageBox.Show(e.Message);
			}
			return oldValue;
		}

		private EncodingListItem[] GetEncodingItems()
		{
			System.Collections.ArrayList list = new System.Collections.ArrayList();
			foreach (EncodingInfo encInfo in Encoding.GetEncodings())
			{
				list.Add(new EncodingListItem (encInfo.DisplayName, encInfo.CodePage));
			}
			return (EncodingListItem [])list.ToArray(typeof(EncodingListItem));
		}
	}
}
