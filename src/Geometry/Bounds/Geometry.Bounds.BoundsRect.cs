/*
 * Holds X, Y and Width ints with an IntPtr tag in one value type.
 */
using System;

namespace Geometry.Bounds
{
	internal struct BoundsRect
	{
		public int X;
		public int Y;
		public int Width;
		public IntPtr Tag;
	}
}
