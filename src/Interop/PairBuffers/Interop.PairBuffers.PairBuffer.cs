/*
 * Groups an IntPtr handle, Width and Height ints and an IntPtr of user data.
 */
using System;

namespace Interop.PairBuffers
{
	internal struct PairBuffer
	{
		public IntPtr Handle;
		public int Width;
		public int Height;
		public IntPtr UserData;
	}
}
