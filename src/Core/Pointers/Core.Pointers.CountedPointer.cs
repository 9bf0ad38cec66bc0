/*
 * Pairs an int count with an IntPtr, and ChannelState embeds it by value.
 */
using System;

namespace Core.Pointers
{
	internal struct CountedPointer
	{
		public int Count;
		public IntPtr Pointer;
	}
}
