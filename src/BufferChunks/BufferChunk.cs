using System;

namespace BufferChunks
{
	// Memory in the buffer is allocated in these chunks
	internal class BufferChunk
	{
		private byte[] buffer;
		private int position;
		/// <summary>
		/// end counts the unread bytes starting at position, so the data lies in buffer[position,
		/// position + end).
		/// </summary>
		private int end;

		/// <summary>
		/// Create a new chunk that can hold a minimum of size bytes
		/// </summary>
		internal BufferChunk(int size)
		{
			buffer = new byte[size];
			Reset();
		}

		/// <summary>
		/// Reset the position and end markers so the buffer can be re-used
		/// </summary>
		internal void Reset()
		{
			position = 0;
			end = 0;
		}

		/// <summary>
		/// Copy to the end of this chunk
		/// </summary>
		internal void Append(byte[] data, int offset, int count)
		{
			// A chunk never grows, so an overfull append throws rather than resizing.
			if ( count > GetFreeSpace() )
			{
				throw new ApplicationException("Copy buffer overwrite");
			}
			
			Buffer.BlockCopy(data, offset, buffer, position + end, count);
			end += count;
		}

		internal byte[] GetBytes()
		{
			return buffer;
		}

		internal int GetWritePosition()
		{
			return end;
		}

		internal void SetWritePosition(int value)
		{
			end = value;
		}

		internal int GetReadPosition()
		{
			return position;
		}

		internal void SetReadPosition(int value)
		{
			position = value;
		}

		internal int GetFreeSpace()
		{
			// Bytes before position are not counted. They only become free again after Reset.
			return buffer.Length - position - end;
		}
	}
}
