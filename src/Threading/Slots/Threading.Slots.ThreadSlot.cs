/*
 * Pairs an int Id with an IntPtr Handle in one value type.
 */
using System;

namespace Threading.Slots
{
	internal struct ThreadSlot
	{
		public int Id;
		public IntPtr Handle;
	}
}
