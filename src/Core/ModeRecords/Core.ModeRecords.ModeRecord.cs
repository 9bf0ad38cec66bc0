/*
 * Groups a mode, an offset and three IntPtr fields into one value type.
 */
using System;

namespace Core.ModeRecords
{
	internal struct ModeRecord
	{
		public int Mode;
		public IntPtr Source;
		public int Offset;
		public IntPtr Target;
		public IntPtr Extra;
	}
}
