/*
 * Sequential Unicode record whose two strings marshal as pointers to null-terminated UTF-16 text.
 */
using System;
using System.Runtime.InteropServices;

namespace Interop.UnicodeRecords
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct UnicodeNameRecord
	{
		[MarshalAs(UnmanagedType.LPWStr)]
		public string DisplayName;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string ProviderName;
		public int Kind;
		public int State;
		public int Level;
		/// <summary>
		/// On 64-bit, Kind, State and Level end at offset 28, so four padding bytes come before
		/// Handle at offset 32.
		/// </summary>
		public IntPtr Handle;
		public int Timeout;
	}
}
