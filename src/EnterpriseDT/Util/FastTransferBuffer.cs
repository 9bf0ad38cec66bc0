using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;

using BufferChunks;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Util
{	
	/// <summary>
    /// A thread-safe byte buffer that prevents data overload in multi-
    /// threaded consumer/producer situations, and gives better performance
    /// then using the .NET MemoryStream class. It will block (wait) while
    /// atempting to read beyond the available data, and while writing beyond 
    /// the maximum size of the buffer.
    /// </summary>
    public class FastTransferBuffer
    {
        /// <summary>
        /// 131072 bytes is 128 × 1024, the size given to every chunk that Write creates.
        /// </summary>
        private const int MIN_CHUNK_SIZE = 131072;

		/// <summary>
		/// Create a buffer that can handle up to 10 megabytes
		/// </summary>
		/// <param name="timeout">The maximum amount of time to wait, in mS, before
		/// throwing an IOException. Use 0 to wait indefinitely.</param>
        public FastTransferBuffer(int timeout)
        {
			log = Logger.GetLogger("TransferBuffer");
			dataAvailable = new ManualResetEvent(false);
			// Space starts signalled so the first writes never wait. Data starts unsignalled so a
			// read on an empty open buffer waits.
			spaceAvailable = new ManualResetEvent(true);
            open = true;
			inUse = new List<BufferChunk>();
			available = new List<BufferChunk>();
			this.timeout = timeout;
        }

        /// <summary>
        /// Yes when open for writing
        /// </summary>
        public bool IsOpen
        {
            get { return open; }
        }

        /// <summary>
        /// Add the data to the end of the buffer, waiting until space is 
        /// available to do so if necessary.
        /// </summary>
        /// <param name="data"></param>
        public void Write(byte[] data)
        {
			Write(data, 0, data.Length);
        }
		
		/// <summary>
		/// Add the data to the end of the buffer, waiting until space is 
		/// available to do so if necessary. The buffer will only become blocking
		/// when it has more then 10 megabytes of data in it.
		/// </summary>
		public void Write(byte[] data, int offset, int count)
		{
			// Wait until there is space on the buffer
			WaitFor(spaceAvailable, "space");

			// The wait happens before taking the lock, so a blocked writer never holds the lock
			// that Read needs in order to free space.
			lock ( this )
			{
			
				int donated = offset;
			
				// Pack any small buffers if possible
				if ( inUse.Count > 0 )
				{
					// Topping up the last chunk first keeps the bytes in write order and fills
					// partly used chunks before taking new ones.
					BufferChunk last = inUse[inUse.Count - 1];
					if ( last.GetFreeSpace() > 0 )
					{
						int copy = Math.Min(last.GetFreeSpace(), count);
						last.Append(data, offset, copy);
						donated += copy;
						count -= copy;
						length += copy;
					}
				}
				
				// Reuse existing chunks
				while ( count > 0 && available.Count > 0 )
				{
					// Chunks here were Reset when they were fully read, so each one offers its
					// whole array.
					BufferChunk chunk = available[0];
					available.RemoveAt(0);
					int copy = Math.Min(chunk.GetFreeSpace(), count);
					chunk.Append(data, donated, copy);
					donated += copy;
					count -= copy;
					length += copy;
					inUse.Add(chunk);
				}
				
				// Create new chunks large enough to store the remainder of the data
				while ( count > 0 )
				{
					// We don't want to create chunks less then the minimum size that
					// would cause more overhead, or bigger then the amount required
					int size = Math.Max(MIN_CHUNK_SIZE, Math.Min(count, MIN_CHUNK_SIZE));
					// The size always works out to MIN_CHUNK_SIZE, so a 300000-byte remainder
					// takes 131072 + 131072 + 37856 bytes across three chunks.
					BufferChunk chunk = new BufferChunk(size);
					int copy = Math.Min(chunk.GetFreeSpace(), count);
					chunk.Append(data, donated, copy);
					donated += copy;
					count -= copy;
					length += copy;
					inUse.Add(chunk);
				}
				
				// Signal any waiting readers the data is there
				if ( length > 0 )
				{
					if ( IsReset(dataAvailable) )
					{
						log.Log(Level.ALL, "Data added: " + length);
					}
					dataAvailable.Set();
				}
				
				// If buffer now has more then 10 MB, block further writes
				if ( this.length > 10485760 )
				{
					// 10485760 is 10 × 1024 × 1024. The check runs after the copy, so one write
					// can push the total past it, and only later writes wait.
					log.Log(Level.ALL, "Buffer full: " + (this.length + 10485760));
					spaceAvailable.Reset();
				}
			}
		}

		/// <summary>
		/// Unreads the data (puts it back on the queue), so that the next read
		/// operation will start with it.
		/// </summary>
		public int Unread(byte[] data, int offset, int count)
		{
			// This skips the space wait and the limit check, so it can take the buffer past 10 MB.
			// Inserting at index 0 makes these bytes the next ones read.
			lock ( this )
			{
				// Don't use the available list - we don't want to fragment
				// the data
				int size = Math.Max(count, MIN_CHUNK_SIZE);
				BufferChunk chunk = new BufferChunk(size);
				chunk.Append(data, offset, count);
				length += count;
				inUse.Insert(0, chunk);
				if ( IsReset(dataAvailable) )
				{
					log.Log(Level.ALL, "Data readded: " + length);
				}
				dataAvailable.Set();
				return count;
			}
		}
		
		/// <summary>
		/// Take count bytes from the buffer, starting at offset. Will be at least
		/// one byte, depending upon how much data is available, and will block
		/// until at least one byte is available.
		/// </summary>
		/// <param name="data">The buffer to fill with data</param>
		/// <param name="offset">The offset in the buffer to fill at</param>
		/// <param name="count">The maximum number of bytes to move</param>
		/// <returns>The number of bytes consumed</returns>
		public int Read(byte[] data, int offset, int count)
		{
            // Returning 0 means end of data: the buffer is closed and drained, or an exception is
            // set. Checking before the wait keeps a finished reader from blocking.
            if (!DataPrepared())
                return 0;
            
            // Wait until there is some data in the buffer
			WaitFor(dataAvailable, "data");

            // Check state again now past possible delay
			if ( !DataPrepared() )
			{
				return 0;
			}
		
			// Only the first chunk is read, so fewer than count bytes may come back even when more
			// data is held.
			lock ( this )
			{
				// Read the data from the first chunk, then trim or destroy the chunk
				BufferChunk chunk = inUse[0];
				int bytes = Math.Min(count, chunk.GetWritePosition());
				Buffer.BlockCopy(chunk.GetBytes(), chunk.GetReadPosition(), data, offset, bytes);
				if ( bytes == chunk.GetWritePosition() )
				{
					inUse.RemoveAt(0);
					chunk.Reset();
					available.Add(chunk);
				}
				else
				{
					// Moving position forward and shrinking end by the same amount leaves the
					// chunk's free space unchanged.
					chunk.SetReadPosition(chunk.GetReadPosition() + bytes);
					chunk.SetWritePosition(chunk.GetWritePosition() - bytes);
				}
				
				// See if the buffer has now made more space
				length -= bytes;
				if ( length == 0 )
				{
					log.Log(Level.ALL, "No more data");
					// Cleared only when the buffer is empty, so the next Read waits for a write,
					// Unread or Close.
					dataAvailable.Reset();
				}
				// Any read that drops below the limit, even by one byte, releases waiting writers.
				if ( length < 10485760 )
				{
					if ( IsReset(spaceAvailable) )
					{
						log.Log(Level.ALL, "Space freed: " + (10485760 - length));
					}
					spaceAvailable.Set();
				}
				return bytes;
			}
		}

        /// <summary>
        /// Set a state of no more data, so the reader knows to finish reading
        /// once we have consumed the rest of the buffer.
        /// </summary>
        public void Close()
        {
            lock (this)
            {
                if (open)
                {
					log.Log(Level.ALL, "Buffer closed");
					// The throw comes before open is cleared, so the buffer stays open.
					if ( exception != null )
					{
						throw exception;
					}
                    open = false;
                    dataAvailable.Set();
                }
            }
        }
		
		/// <summary>
		/// Get/Set the timeout to use for waiting for space or data in the buffer.
		/// </summary>
		public int Timeout
		{
			set { lock ( this ) { timeout = value; } }
			get { lock ( this ) { return timeout; } }
		}
		
		/// <summary>
		/// Get/Set an exception that occurred in the producer thread. Once it is
		/// set, reads return no data and closing the buffer re-throws it. Setting
		/// the exception also wakes up the consumer.
		/// </summary>
		public Exception Exception
		{
			set { lock ( this ) { exception = value; dataAvailable.Set(); } }
			get { lock ( this ) { return exception; } }
		}
		
		/// <summary>
		/// Get the length of what's in the buffer
		/// </summary>
		public long Length
		{
			get { lock( this ) { return length; } }
		}
		
		/// <summary>
		/// Yes when data is prepared - open or closed with a non-empty buffer,
		/// and no exception has been set
		/// </summary>
		private bool DataPrepared()
		{
			lock ( this )
			{
				return (open || length > 0) && exception == null;
			}
		}

		/// <summary>
		/// Yes if the manual reset event is not set
		/// </summary>
		private bool IsReset(ManualResetEvent ev)
		{
			// A zero timeout polls the state without blocking.
			return !ev.WaitOne(0, false);
		}

		/// <summary>
		/// Wait for the event to be signalled, if necessary
		/// </summary>
		/// <param name="ev"></param>
		/// <param name="reason"></param>
		private void WaitFor(ManualResetEvent ev, string reason)
		{
			// The state is captured before waiting so that "made available" is logged only after a
			// real wait.
			bool isReset = IsReset(ev);

			// Any timeout of 0 or less waits without limit.
			if ( timeout > 0 )
			{
				if ( isReset )
				{
					log.Log(Level.ALL, "Waiting for {0} (timeout={1})",
								reason, timeout);
				}
				if ( !ev.WaitOne(timeout, false) )
				{
					log.Error("TransferBuffer timeout while waiting for {0} ({1} ms)!",
								(Exception)null, reason, timeout);
					throw new IOException("Timed out while waiting for " + reason);
				}
			}
			else
			{
				log.Log(Level.ALL, "Waiting for {0} (no timeout)", reason);
				ev.WaitOne();
			}
			
			if ( isReset )
			{
				log.Log(Level.ALL, "{0} made available", reason);
			}
		}

        /// <summary>
        /// Yes while the buffer is open for writing
        /// </summary>
        private bool open;
		private Logger log;
		private ManualResetEvent dataAvailable;
		private ManualResetEvent spaceAvailable;
		private Exception exception;
		private int timeout;

        /// <summary>
		/// Chunks that are actually in use
		/// </summary>
		private List<BufferChunk> inUse;
		
		/// <summary>
		/// Chunks that are not in use but can be re-used
		/// </summary>
		private List<BufferChunk> available;

		/// <summary>
		/// Length of the buffer
		/// </summary>
		private long length;
	}    
}
