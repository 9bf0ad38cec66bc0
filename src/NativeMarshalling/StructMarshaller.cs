/*
 * Builds a managed object from unmanaged memory by reading each public instance field of the
 * target type through its NativeFieldAttribute at a running byte offset; a field without the
 * attribute throws.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using NativeLayout;
using EnterpriseDT.Mentalis.Security;

namespace NativeMarshalling
{
	/// <summary>
	/// Reads structures from unmanaged memory into managed objects whose
	/// public fields are annotated with a NativeFieldAttribute
	/// </summary>
	internal class StructMarshaller
	{
		#region Static serialization methods
		public static object UnmarshalStruct(IntPtr pointer, Type structType)
		{
			object result = Activator.CreateInstance(structType);
			int offset = 0;
			foreach (FieldInfo field in structType.GetFields(
				BindingFlags.Public | BindingFlags.Instance))
			{
				NativeFieldAttribute attribute = GetFieldAttribute(field, structType);
				field.SetValue(result, attribute.ReadValue(
					pointer, offset));
				// On 64-bit every field advances 8 bytes, even a DWORD read as 4 bytes, so DWORD
				// then LPVOID are read at offsets 0 and 8.
				offset += attribute.PointerAwareSize;
			}
			return result;
		}
		private static NativeFieldAttribute GetFieldAttribute(FieldInfo field, Type structType)
		{
			object[] attributes = field.GetCustomAttributes(
				typeof(NativeFieldAttribute), false);
			if (attributes == null || attributes.Length == 0)
				throw new ApplicationException("Missing WinAPIDataType attribute for type: " 
					+ structType.FullName);

			// Only the first matching attribute is used.
			return (NativeFieldAttribute)attributes[0];
		}
		#endregion
	}
}
