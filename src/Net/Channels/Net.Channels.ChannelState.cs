/*
 * Holds a pointer and a length with a CountedPointer embedded by value, so copying a ChannelState
 * also copies the inner count and pointer.
 */
using System;
using Core.Pointers;

namespace Net.Channels
{
	internal struct ChannelState
	{
		public IntPtr Pointer;
		public int Length;
		public CountedPointer Inner;
	}
}
