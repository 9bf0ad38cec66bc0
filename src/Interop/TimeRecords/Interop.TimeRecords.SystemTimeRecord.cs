/*
 * Sequential layout puts the fields at offsets 0, 1, 2, 4, 8, 12 and 16, which gives 20 bytes with
 * no padding. CharSet has no effect here because the record holds no strings.
 */
using System.Runtime.InteropServices;

namespace Interop.TimeRecords
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct SystemTimeRecord
	{
		public byte FirstByte;
		public byte SecondByte;
		public short Word;
		public int FirstValue;
		public int SecondValue;
		public int ThirdValue;
		public int FourthValue;
	}
}
