/*
 * Pairs an int code with an IntPtr to data in one value type.
 */
using System;

namespace Core.StatusRecords
{
	internal struct StatusPair
	{
		public int Code;
		public IntPtr Data;
	}
}
