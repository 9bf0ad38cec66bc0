/*
 * Record laid out for marshalling, made of six ints, a text buffer, a flag word and a second text
 * buffer, in that order.
 */
using System;
using System.Runtime.InteropServices;

namespace Hardware.DeviceRecords
{
	internal struct DeviceInfoRecord
	{
		public int Size;
		public int Flags;
		public int Index;
		public int Type;
		public int Revision;
		public int Reserved;
		/// <summary>
		/// ByValTStr places the text inline, and with SizeConst 20 at most 19 characters plus the
		/// terminating null are kept.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
		public string Name;
		public int ExtraFlags;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
		public string Description;
	}
}
