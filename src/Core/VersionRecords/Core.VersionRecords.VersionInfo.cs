/*
 * Holds three int version numbers together with an IntPtr named ModuleHandle.
 */
using System;

namespace Core.VersionRecords
{
	internal struct VersionInfo
	{
		public int MajorVersion;
		public int MinorVersion;
		public int BuildNumber;
		public IntPtr ModuleHandle;
	}
}
