using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Synchronization.Countdown
{
	/// <summary>   Counting synchronizer. </summary>
	/// <remarks>
	/// Can be used for N threads synchronization (e.g. waiting until all worker threads are completed).
	/// </remarks>
	internal class CountdownLatch 
	{
		/// <summary>   Initializes a new instance of the CountdownLatch class and sets it value to zero. </summary>

		internal CountdownLatch() : this(0)
        {
		}

		/// <summary>   Initializes a new instance of the CountdownLatch class. </summary>
		/// 
		/// <param name="_count">  Initial counter value. </param>

		internal CountdownLatch(int _count)
		{ 
			syncRoot = new object();
			count = _count;
		}

		/// <summary>   Current counter value. </summary>
		///
		/// <value> The count. </value>

		public long Count
		{
			get
            {
                return count; 
            }
			// The setter is private, so the count changes only through the operators, and every
			// change passes the non-negative check.
			private set
			{
				if (value < 0) 
				{
					throw new ArgumentOutOfRangeException("count must be non-negative");
				}
				if (value == count) 
				{
					return;
				}
				bool lockTaken = false;
				try
				{
					Monitor.Enter(syncRoot, ref lockTaken);
					count = value;
					// Only reaching exactly zero signals, and Monitor.PulseAll wakes every waiting
					// thread.
					if (count == 0)
					{
						Monitor.PulseAll(syncRoot);
					}
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(syncRoot);
					}
				}
			}
		}

		/// <summary>   Wait until counter value becomes zero. </summary>
		///
		/// <param name="millisecondsTimeout">  The milliseconds timeout. </param>
		///
		/// <returns>   <c>false</c> if timeout was expired. </returns>

		public bool Wait(int millisecondsTimeout)
		{
			lock(syncRoot)
            {
				// An already-zero count returns true at once; otherwise the result depends on
				// whether a pulse came before the timeout.
				return count == 0 ? true : Monitor.Wait(syncRoot, millisecondsTimeout);
			}
		}
		/// <summary>   Decrement counter value. </summary>
		///
		/// <param name="a">    The latch. </param>
		///
		/// <returns>   The result of the operation. </returns>

		public static CountdownLatch operator--(CountdownLatch a) 
		{
			// Decrementing from zero throws ArgumentOutOfRangeException, and the count stays at
			// zero.
			lock(a.syncRoot)
			{
				a.Count--;
			}
			return a;
		}

		/// <summary>   Increment operator. </summary>
		///
		/// <param name="a">    The latch. </param>
		///
		/// <returns>   The result of the operation. </returns>

		public static CountdownLatch operator++(CountdownLatch a) 
		{
			// The operators change the latch they receive and return that same object, so a++ and
			// a += n alter every reference to it.
			a.Count++;
			return a;
		}

		/// <summary>   Addition operator. </summary>
		///
		/// <param name="a">    The latch. </param>
		/// <param name="b">    The amount to add. </param>
		///
		/// <returns>   The result of the operation. </returns>

		public static CountdownLatch operator+(CountdownLatch a, int b) 
		{
			a.Count += b;
			return a;
		}

		/// <summary>   Subtraction operator. </summary>
		///
		/// <param name="a">    The latch. </param>
		/// <param name="b">    The amount to subtract. </param>
		///
		/// <returns>   The result of the operation. </returns>

		public static CountdownLatch operator-(CountdownLatch a, int b)
		{
			// Subtracting more than the current count throws and leaves the count unchanged, so a
			// count of 2 minus 3 fails instead of stopping at zero.
			lock(a.syncRoot)
			{
				a.Count -= b;
			}
			return a;
		}

		private object syncRoot;
		private long count;
	}
}
