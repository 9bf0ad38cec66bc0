/*
 * Tracks how many bytes the remote side currently allows this channel to send, lowering the count
 * as data is sent and raising it as space is granted. Senders call ConsumeWindowSpace, which polls
 * until enough space exists or the timeout passes, while other threads raise the count through
 * IncreaseWindowSpace or SetRemoteWindowSize. Stop sets a flag that makes later calls throw with
 * the stored exception. The count is guarded by locking on the instance itself.
 */
using System;

using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Debug;
using System.Threading;

namespace SshChannels {
	/// <summary>
	/// Represents a window
	/// </summary>
	internal class ChannelDataWindow {
		static Logger log = Logger.GetLogger("ChannelDataWindow");
		uint windowSpace = 0;
		/// <summary>
		/// Milliseconds, so 120000 is two minutes; zero or a negative value disables the timeout
		/// check in both waiting methods.
		/// </summary>
		long timeout = 120000;
		bool stopped = false;
		Exception terminalException;

		internal long Timeout {
			get { return timeout;  }
			set { timeout = value; }
		}

		internal uint GetRemoteWindowSize() {
			lock(this) {
				return windowSpace;
			}
		}

		internal void SetRemoteWindowSize(uint size) {
			lock(this) {
				windowSpace = size;
				log.Debug("Remote window size set to " + windowSpace);
			}
		}

		/// <summary>
		/// Consume window space
		/// </summary>
		internal void ConsumeWindowSpace(int count) {
			log.Log(Level.ALL, "ConsumeWindowSpace: windowSpace={0}, count={1}", windowSpace, count);
			if(stopped) {
				string reasonMessage = "ChannelDataWindow is stopped";
				log.Log(Level.WARN, reasonMessage);
				throw new SFTPException(reasonMessage, terminalException);
			}
			Monitor.Enter(this);
			if(windowSpace < count) {
				// Wait for windowspace to increase.
				// Use absolute time, not a loop count, for timeout!
				DateTime start = DateTime.Now;
				while((windowSpace < count) && stopped == false) {
					// The monitor is released during each sleep so IncreaseWindowSpace can take
					// the lock and raise the count; holding it would make the wait unable to
					// succeed.
					Monitor.Exit(this);
					if(log.IsEnabledFor(Level.ALL)) {
						log.Log(Level.ALL, "Waiting for window space to be increased");
					}
					Thread.Sleep(50);
					Monitor.Enter(this);
					// With the default timeout, a wait still short of space after 121 s gives
					// waitDuration 121000, which exceeds 120000 and throws.
					long waitDuration = (long)(DateTime.Now - start).TotalMilliseconds;
					if(timeout > 0 && waitDuration > timeout) {
						// Monitor.Enter is not paired with try/finally here, so the lock must be
						// released by hand before throwing.
						Monitor.Exit(this);
						string reasonMessage = "ConsumeWindowSpace (" + count + ") timed out";
						log.Error(reasonMessage);
						throw new SFTPException(reasonMessage);
					}
				}					
			}
			// The decrement runs while still holding the lock taken after the final check, so no
			// other caller can consume the same space in between.
			windowSpace -= (uint)count;
			if(log.DebugEnabled) {
				log.Debug("Remote window size decreased to " + windowSpace);
			}
			Monitor.Exit(this);
		}

		/// <summary>
		/// Increase the window's space
		/// </summary>
		internal void IncreaseWindowSpace(int count) {
			lock(this) {
				windowSpace += (uint)count;
				log.Debug("Increased window space by " + count + 
					" to " + windowSpace);
			}
		}

		/// <summary>
		/// Stop the window
		/// </summary>
		internal void Stop(Exception terminalException) {
			stopped = true;
			this.terminalException = terminalException;
			log.Debug("Stopped channel data window");
		}

		/// <summary>
		/// Uses the same wait as ConsumeWindowSpace but polls every 10 ms and leaves the count
		/// unchanged.
		/// </summary>
		internal void WaitForWindowSpace(int count) {
			if (stopped) {
				string reasonMessage = "ChannelDataWindow is stopped";
				log.Log(Level.WARN, reasonMessage);
				throw new SFTPException(reasonMessage, terminalException);
			}
			
			Monitor.Enter(this);
			if (windowSpace < count) {
				// Wait for windowspace to increase.
				// Use absolute time, not a loop count, for timeout!
				DateTime start = DateTime.Now;
				while ((windowSpace < count) && stopped == false) {
					Monitor.Exit(this);
					if (log.IsEnabledFor(Level.ALL)) {
						log.Log(Level.ALL, "Waiting for window space to be increased");
					}
					Thread.Sleep(10);
					Monitor.Enter(this);
					long waitDuration = (long)(DateTime.Now - start).TotalMilliseconds;
					if (timeout > 0 && waitDuration > timeout) {
						Monitor.Exit(this);
						string reasonMessage = "ConsumeWindowSpace timed out";
						log.Error(reasonMessage);
						throw new SFTPException(reasonMessage);
					}
				}
			}
			Monitor.Exit(this);
		}
	}
}
