using System;
using System.Threading;
using System.Runtime.CompilerServices;

namespace Synchronization.Counting
{
    /// <summary>   Counting synchronizer.  Thread will be suspended when counter is not positive until another
    /// thread execute Release() method increasing counter value. </summary>
    internal class CountingSemaphore 
    { 
        /// <summary>   Initializes a new instance of the CountingSemaphore class. </summary>
        ///
        /// <param name="_count">   Initial value for counter. </param>

        internal CountingSemaphore(int _count)
        {
            syncRoot = new object();
            count = _count;
        }

        /// <summary>   The count. </summary>
        ///
        /// <value> The count. </value>

        internal long Count
        {
            get{ return count; }
            // Raising the count pulses once per added unit, so going from 0 to 3 wakes up to three
            // waiters; lowering it only overwrites the value and wakes nobody.
            set
            {
                if (value < 0) 
                {
                    throw new ArgumentOutOfRangeException("count must be non-negative");
                }

                // Equal values return before the lock is taken, so setting the current count costs
                // no locking and sends no pulse.
                if (value == count)
                {
                    return;
                }

                bool lockTaken = false;
                try
                {
                    // Monitor.Enter with a ref flag lets the finally block release the monitor
                    // only when it was really acquired.
                    Monitor.Enter(syncRoot, ref lockTaken);
                    if (count < value)
                    {
                        while (count < value)
                        {
                            Monitor.Pulse(syncRoot); /* wake up waiting thread */
                            count += 1;
                        }
                    }
                    else
                    {
                        count = value;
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

        /// <summary>   Number of locked threads. </summary>
        ///
        /// <value> The waiters. </value>

        internal int WaitingCount
        {
            get{ return waitingCount; }
        }

        /// <summary>   
        /// Waits until the counter is positive or the specified interval has expired. 
        /// This method can be used to allocate N resources protected by the counter
        /// or to wait for arrival of N messages.
        /// </summary>
        ///
        /// <param name="millisecondsTimeout">  The milliseconds timeout; zero or negative waits without limit.  </param>    
        /// 
        /// <returns>   <c>true</c> if a unit was taken from the counter
        /// and <c>false</c> if the timeout expired. </returns>
        
        internal bool Wait(int millisecondsTimeout)
        {
            lock(syncRoot)
            {
                bool result = false;
                // A positive count is taken straight away without waiting or changing the waiter
                // count.
                if (count > 0)
                {
                    result = true;
                }
                else
                {
                    try 
                    {
                        // The waiter count covers only the time spent blocked in Monitor.Wait, and
                        // the finally block lowers it even when the wait throws.
                        waitingCount += 1;
                        if (millisecondsTimeout <= 0) 
                        { 
                            // A zero or negative timeout blocks until a pulse arrives, so this
                            // branch always ends by taking a unit.
                            while (count <= 0)
                            {
                                Monitor.Wait(syncRoot);
                            }
                            result = true;
                        } 
                        else
                        {
                            int start = Environment.TickCount;
                            int remaining = millisecondsTimeout;
                            while (count <= 0 && remaining > 0 && Monitor.Wait(syncRoot, remaining))
                            {
                                remaining = millisecondsTimeout - (Environment.TickCount - start);
                            }
                            result = count > 0;
                        }
                    }
                    finally 
                    {
                        waitingCount -= 1;
                    }
                }
                // The unit is taken only after a successful wait; a timed-out caller leaves the
                // count unchanged.
                if (result) 
                {
                    count -= 1;
                }
                return result;
            }
        }

        /// <summary>   Increment counter. </summary>

        internal void Release() 
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(syncRoot, ref lockTaken);
                count += 1;
                // Each release wakes at most one blocked waiter, matching the single unit it adds.
                Monitor.Pulse(syncRoot);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncRoot);
                }
            }
        }

        private  object syncRoot;
        private  long count;
        private  int waitingCount;
    }  
}
