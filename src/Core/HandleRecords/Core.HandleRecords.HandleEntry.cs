/*
 * Pairs an int index with an IntPtr handle, which are copied together as one value.
 */
using System;

namespace Core.HandleRecords
{
	internal struct HandleEntry
	{
		public int Index;
		public IntPtr Handle;
	}
}
