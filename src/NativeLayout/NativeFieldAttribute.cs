using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using EnterpriseDT.Mentalis.Security;

namespace NativeLayout
{
	/// <summary>
	/// Annotates any structure fields that refer to a native Win32 API (LSA) type
	/// There should be a corresponding WinAPIDataType constants
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	internal class NativeFieldAttribute : Attribute
	{
		private WinAPIDataType dataType;
		public NativeFieldAttribute(WinAPIDataType type)
		{
			dataType = type;
		}
		public WinAPIDataType Type
		{
			get { return dataType; }
		}
		public int PointerAwareSize
		{
			get
			{
				// On 64-bit, every type takes an 8-byte slot, so a DWORD takes 8 bytes and the
				// offset after it is 8, not 4.
				if (IntPtr.Size == 4)
					return Size;
				else
					return 8;
			}
		}
		public int Size
		{
			get
			{
				// This width picks the read in ReadValue: 4 gives ReadInt32, 8 gives ReadInt64. It
				// depends on the process bitness only for pointer types.
				switch (dataType)
				{
					case WinAPIDataType.DWORD:
						return 4;
					case WinAPIDataType.FILETIME:
						return 8;
					case WinAPIDataType.LPBYTE:
						return IntPtr.Size;
					case WinAPIDataType.LPSTR:
						return IntPtr.Size;
					case WinAPIDataType.LPVOID:
						return IntPtr.Size;
					default:
						throw new ApplicationException("Unknown WinAPIDataType: "
							+ dataType);
				}
			}
		}
		/// <summary>
		/// This runs only for types whose Size is 4, so the FILETIME case cannot be reached from
		/// ReadValue.
		/// </summary>
		public object ConvertFromInt32(int value)
		{
			switch (dataType)
			{
				case WinAPIDataType.DWORD:
					return value;
				case WinAPIDataType.FILETIME:
					throw new ApplicationException("Cannot convert an int to a FILETIME");
				case WinAPIDataType.LPBYTE:
					return new IntPtr(value);
				case WinAPIDataType.LPSTR:
					return new IntPtr(value);
				case WinAPIDataType.LPVOID:
					return new IntPtr(value);

				default:
					throw new ApplicationException("Unknown WinAPIDataType: "
						+ dataType);
			}
		}
		public object ConvertFromInt64(long value)
		{
			switch (dataType)
			{
				case WinAPIDataType.DWORD:
					return (int)value;
				case WinAPIDataType.FILETIME:
					return value;
				case WinAPIDataType.LPBYTE:
					// The full 64-bit value that was read is kept.
					return new IntPtr(value);
				case WinAPIDataType.LPSTR:
					return new IntPtr(value);
				case WinAPIDataType.LPVOID:
					return new IntPtr(value);

				default:
					throw new ApplicationException("Unknown WinAPIDataType: "
						+ dataType);
			}
		}
		public object ReadValue(IntPtr pointer, int offset)
		{
			// Size is used here, not PointerAwareSize, so pointer types are read at the native
			// pointer width.
			switch (Size)
			{
				case 4:
					return ConvertFromInt32(Marshal.ReadInt32(pointer, offset));
				case 8:
					return ConvertFromInt64(Marshal.ReadInt64(pointer, offset));
				default:
					throw new ApplicationException("Unhandled WinAPIDataType size: "
						+ Size);
			}
		}
	}
}
