/*
 * Holds four int indexes and an IntPtr token in one value that can be copied.
 */
using System;

namespace Core.IndexRecords
{
	internal struct IndexTuple
	{
		public int FirstIndex;
		public int SecondIndex;
		public int ThirdIndex;
		public int FourthIndex;
		public IntPtr Token;
	}
}
