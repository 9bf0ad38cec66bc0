/*
 * Mirrors a native record field by field, and each NativeField attribute names the Windows API
 * type that the field stands for.
 */
using System;
using EnterpriseDT.Mentalis.Security;
using NativeLayout;

namespace Interop.FindRecords
{
	internal struct NativeFindRecord
	{
		/// <summary>
		/// DWORD values are held in a signed int, so a native value above 2147483647 reads as
		/// negative.
		/// </summary>
		[NativeField(WinAPIDataType.DWORD)]
		public int Attributes;
		[NativeField(WinAPIDataType.DWORD)]
		public int Length;
		[NativeField(WinAPIDataType.LPBYTE)]
		public IntPtr BufferPointer;
		/// <summary>
		/// LPSTR fields are kept as raw IntPtr, so the field holds only the address of the text and
		/// the caller must read the string from that pointer.
		/// </summary>
		[NativeField(WinAPIDataType.LPSTR)]
		public IntPtr NamePointer;
		[NativeField(WinAPIDataType.DWORD)]
		public int Reserved;
		[NativeField(WinAPIDataType.LPBYTE)]
		public IntPtr ExtraPointer;
		[NativeField(WinAPIDataType.DWORD)]
		public int Status;
		[NativeField(WinAPIDataType.LPBYTE)]
		public IntPtr DataPointer;
		/// <summary>
		/// FILETIME consists of two DWORDs, 64 bits in all, which is why it is held in a long.
		/// </summary>
		[NativeField(WinAPIDataType.FILETIME)]
		public long CreatedTime;
		[NativeField(WinAPIDataType.FILETIME)]
		public long ModifiedTime;
		[NativeField(WinAPIDataType.DWORD)]
		public int Priority;
		[NativeField(WinAPIDataType.LPBYTE)]
		public IntPtr ContextPointer;
		[NativeField(WinAPIDataType.LPSTR)]
		public IntPtr TitlePointer;
		[NativeField(WinAPIDataType.DWORD)]
		public int Count;
		[NativeField(WinAPIDataType.LPBYTE)]
		public IntPtr HandlePointer;
		[NativeField(WinAPIDataType.DWORD)]
		public int Code;
		[NativeField(WinAPIDataType.LPBYTE)]
		public IntPtr ResultPointer;
		[NativeField(WinAPIDataType.DWORD)]
		public int Mode;
		[NativeField(WinAPIDataType.DWORD)]
		public int Options;
		[NativeField(WinAPIDataType.LPBYTE)]
		public IntPtr OwnerPointer;
		[NativeField(WinAPIDataType.DWORD)]
		public int Version;
		[NativeField(WinAPIDataType.DWORD)]
		public int Kind;
		[NativeField(WinAPIDataType.LPBYTE)]
		public IntPtr ValuePointer;
		[NativeField(WinAPIDataType.DWORD)]
		public int Size;
		[NativeField(WinAPIDataType.DWORD)]
		public int Index;
		/// <summary>
		/// LPVOID is an untyped pointer, and like the LPBYTE fields it is kept as an IntPtr.
		/// </summary>
		[NativeField(WinAPIDataType.LPVOID)]
		public IntPtr UserPointer;
	}
}
