/*
 * Value type that groups two ints with an IntPtr, so its size follows the process bitness.
 */
using System;

namespace Core.Checkpoints
{
	internal struct Checkpoint
	{
		public int Sequence;
		public int Generation;
		public IntPtr Cookie;
	}
}
