namespace FtpConnectionPooling
{
	using System;
	using System.Windows.Forms;
	using System.Threading;
	using EnterpriseDT.Util.Debug;
	using EnterpriseDT.Net.Ftp;

	/// <summary>
	/// Manages a pool of FTP connections.
	/// 
	/// When creating a pool, the main connection is used as a template to 
	/// create the pool connections. The original connection remains useable 
	/// whilst the pool is active, thus providing the option of monitoring 
	/// transfers via user interface controls. However, this does mean that 
	/// transfers using the main connection cannot be run concurrently with 
	/// those in the pool. 
	/// </summary>
	internal class ConnectionPool
	{
		/// <summary>
		/// Log channel "FTPConnectionPool"; every pool step is logged at Level.ALL.
		/// </summary>
		private Logger log;
		/// <summary>
		/// A slave is in at most one of these lists: active is idle, busy is handed out, dead is
		/// retired. The main connection is never in any of them.
		/// </summary>
		private System.Collections.ArrayList activeConnections;
		private System.Collections.ArrayList busyConnections;
		private System.Collections.ArrayList deadConnections;
		private bool enabled;
		private bool requeueOnFail;
		private PoolMode mode;
		private bool mainFree;
		private bool fallBackToMain;
		private int numSlaves;
		private object poolLock;
		private ExFTPConnection main;
		private	ConnectionEventBinderBase	events;
		/// <summary>
		/// Set while the main connection is handed out, whether by AcquireConnection or
		/// AcquireMasterConnection. It is cleared only by ReleaseConnection.
		/// </summary>
		private bool	_masterUsed;

		/// <summary>
		/// Creates a new pool with initial settings
		/// </summary>
		/// <param name="main">The connection used as the template for the pool's
		/// connections.</param>
		internal ConnectionPool(ExFTPConnection main)
		{
			log = Logger.GetLogger("FTPConnectionPool");
			activeConnections = new System.Collections.ArrayList();
			busyConnections = new System.Collections.ArrayList();
			deadConnections = new System.Collections.ArrayList();
			requeueOnFail = true;
			mode = PoolMode.Automatic;
			fallBackToMain = true;
			// Two slaves plus the main connection give the documented MaxConnections default of 3.
			numSlaves = 2;
			poolLock = new object();

			this.main = main;
			// Slaves cloned later are added to this aggregator, so their events reach the same
			// subscribers as the main connection's.
			events = main.NewEventAggregator();
		}

		/// <summary>
		/// Resets the pool, deciding whether the main connection may be used by it
		/// </summary>
		public void Initialize()
		{
			// In Automatic mode the main connection goes to the pool only when no form of this
			// application is active, so it stays free for the user interface.
			switch (mode)
			{
				case PoolMode.UseMainConnection:
					mainFree = true;
					break;
				case PoolMode.ReserveMainConnection:
					mainFree = false;
					break;
				default:
					mainFree = (Form.ActiveForm == null);
					break;
			}

			// Start these off with zero slaves until they're actually created
			activeConnections.Clear();
			busyConnections.Clear();
			deadConnections.Clear();
		}

		/// <summary>
		/// Sets a flag indicating whether the pool
		/// is active and available for use. Defaults to false. 
		/// </summary>
		public bool Enabled
		{
			get
			{
				return enabled;
			}
			set
			{
				// CheckConnection(false) runs before the field changes, so if it throws, the old
				// value stays in place. FallBackToMainConnection skips this check.
				main.CheckConnection(false);
				enabled = value;
			}
		}

		public PoolMode PoolMode
		{
			get
			{
				return mode;
			}
			set
			{
				main.CheckConnection(false);
				mode = value;
			}
		}

		public bool HasAvailableConnections()
		{
			return mainFree;
		}

		/// <summary>
		/// Maximum number of connections, including the main connection. Defaults to 3.
		/// </summary>
		public int MaxConnections
		{
			get
			{
				return numSlaves + 1;
			}
			set
			{
				if (value < 1)
					throw new ArgumentOutOfRangeException("MaxConnections must be at least 1");
				main.CheckConnection(false);
				// One slot is always the main connection. For example, 4 gives 3 slaves, and 1
				// gives none.
				numSlaves = value - 1;
			}
		}

		/// <summary>
		/// Whether failed tasks are requeued. Defaults to true.
		/// </summary>
		public bool AutoRequeue
		{
			get
			{
				return requeueOnFail;
			}
			set
			{
				main.CheckConnection(false);
				requeueOnFail = value;
			}
		}

		/// <summary>
		/// Whether the main connection is used once all slaves have been retired. Defaults to true.
		/// </summary>
		public bool FallBackToMainConnection
		{
			get
			{
				return fallBackToMain;
			}
			set
			{
				fallBackToMain = value;
			}
		}

		/// <summary>
		/// Query the total number of all connections
		/// </summary>
		internal int GetTotalConnectionCount()
		{
			try
			{
				// Monitor is reentrant, so AcquireConnection and the other locked methods can call
				// this while they already hold poolLock.
				Monitor.Enter(poolLock);
				// Retired slaves are counted, and so is main while mainFree is set. Retiring a
				// slave therefore never frees room for a new one.
				return activeConnections.Count + busyConnections.Count + deadConnections.Count + (HasAvailableConnections() ? 1 : 0);
			}
			finally
			{
				Monitor.Exit(poolLock);
			}
		}

		/// <summary>
		/// Query the number of connected slave connections
		/// </summary>
		internal int GetAvailableCount()
		{
			try
			{
				Monitor.Enter(poolLock);
				int count = 0;
				foreach (ExFTPConnection con in activeConnections)
				{
					if (con.IsConnected)
						++count;
				}
				foreach (ExFTPConnection con in busyConnections)
				{
					if (con.IsConnected)
						++count;
				}
				return count;
			}
			finally
			{
				Monitor.Exit(poolLock);
			}
		}

		/// <summary>
		/// True if all slave connections have been retired
		/// </summary>
		internal bool AllConnectionsFaulted() { return deadConnections.Count == numSlaves; }

		/// <summary>
		/// True if a busy slave connection is transferring.
		/// </summary>
		internal bool IsTransferring()
		{
			try
			{
				Monitor.Enter(poolLock);
				foreach (ExFTPConnection con in busyConnections)
				{
					if (!IsMainConnection(con))
					{
						if (con.IsTransferring)
							return true;
					}
				}
				return false;
			}
			finally
			{
				Monitor.Exit(poolLock);
			}
		}

		/// <summary>
		/// Gets a connection - any unused slaves are returned first. If no slaves are free, 
		/// a new slave is made from the main connection provided the limit has not been 
		/// reached. Otherwise the main connection is returned if it is free for use by the 
		/// pool, or as a fall back once all slaves have been retired. If no connections
		/// are available, null is returned.
		/// </summary>
		/// <returns></returns>
		internal ExFTPConnection ClaimAnyConnection()
		{
			try
			{
				Monitor.Enter(poolLock);
				ExFTPConnection con;
				// Slaves first, to avoid main connection being grabbed because it's free
				if (activeConnections.Count > 0)
				{
					// Idle slaves are taken from the front and released ones go to the back, so
					// reuse rotates through them.
					con = ((ExFTPConnection)activeConnections[0]);
					activeConnections.RemoveAt(0);
					busyConnections.Add(con);
					log.Log(Level.ALL, "Got slave connection {0} - {1}", con.ConnectionInfo, GetTotalConnectionCount());

				}
				else if (GetTotalConnectionCount() < numSlaves + (HasAvailableConnections() ? 1 : 0))
				{
					// Make new slave from master
					con = (ExFTPConnection)main.Clone();
					events.MonitorConnection(con);
					// Concurrent transfers are turned off on each clone, and it does not use the
					// GUI thread.
					con.ConcurrentTransferSettings.Enabled = false;
					con.UseGuiThreadIfAvailable = false;
					// A new slave goes straight to busy because it is returned to the caller.
					busyConnections.Add(con);
					log.Log(Level.ALL, "Created slave {0} - {1}", con.ConnectionInfo, GetTotalConnectionCount());
				}
				else if (!_masterUsed && mainFree)
				{
					// Use main connection
					_masterUsed = true;
					con = main;
					log.Log(Level.ALL, "Got master (pool) connection {0} - {1}", con.ConnectionInfo, GetTotalConnectionCount());
				}
				else if (!_masterUsed && AllConnectionsFaulted() && FallBackToMainConnection)
				{
					// Use main connection as a fall back
					_masterUsed = true;
					con = main;
					log.Log(Level.ALL, "Fell back to master {0} - {1}", con.ConnectionInfo, GetTotalConnectionCount());
				}
				else
				{
					// No connections available
					con = null;
					log.Log(Level.ALL, "No pool connections available {0}", GetTotalConnectionCount());
				}
				return con;
			}
			finally
			{
				Monitor.Exit(poolLock);
			}
		}

		private bool IsMainConnection(ExFTPConnection con)
		{
			// Reference equality is used, so a clone never counts as main even if it compares
			// equal.
			return Object.ReferenceEquals(con, main);
		}

		/// <summary>
		/// For synchronous operation, uses the main connection - returns null if it is
		/// already in use.
		/// </summary>
		/// <returns></returns>
		internal ExFTPConnection ClaimMainConnection()
		{
			try
			{
				Monitor.Enter(poolLock);
				if (_masterUsed)
				{
					log.Log(Level.ALL, "Master connection busy");
					return null;
				}
				else
				{
					_masterUsed = true;
					log.Log(Level.ALL, "Got master connection {0}", main.ConnectionInfo);
					return main;
				}
			}
			finally
			{
				Monitor.Exit(poolLock);
			}
		}

		internal FTPTask GetTaskByID(int taskID)
		{
			FTPTask task;
			try
			{
				Monitor.Enter(poolLock);
				// Check main first
				task = TryToCancelTransfer(main, taskID);
				if (task != null)
				{
					log.Debug("Cancelled task {0} on master", taskID);
					return task;
				}
				// Now slaves
				foreach (ExFTPConnection con in busyConnections)
				{
					task = TryToCancelTransfer(con, taskID);
					if (task != null)
					{
						log.Debug("Cancelled task {0} on slave {1}", taskID, con.ConnectionInfo);
						return task;
					}
				}
				log.Debug("Could not cancel task {0}", taskID);
				return null;
			}
			finally
			{
				Monitor.Exit(poolLock);
			}
		}

		private FTPTask TryToCancelTransfer(ExFTPConnection con, int taskID)
		{
			// The task is captured before the cancel, so the caller gets it even if CancelTransfer
			// clears CurrentTask.
			FTPTask task = con.CurrentTask;
			if (task != null && task.TaskID == taskID)
			{
				con.CancelTransfer();
				return task;
			}
			else
				return null;
		}

		/// <summary>
		/// Frees a connection
		/// </summary>
		/// <param name="con"></param>
		internal void ReleaseConnection(ExFTPConnection con)
		{
			try
			{
				Monitor.Enter(poolLock);
				if (IsMainConnection(con))
				{
					_masterUsed = false;
					log.Log(Level.ALL, "Freed master connection {0} - {1}", con.ConnectionInfo, GetTotalConnectionCount());
				}
				else
				{
					busyConnections.Remove(con);
					activeConnections.Add(con);
				}
			}
			finally
			{
				Monitor.Exit(poolLock);
			}
		}

		internal void DisposeConnection(ExFTPConnection con)
		{
			try
			{
				Monitor.Enter(poolLock);
				// Main cannot be retired; retiring it would break the fallback and master
				// acquisition.
				if (IsMainConnection(con))
					throw new FTPException("Cannot retire master connection");

				busyConnections.Remove(con);
				// Dead slaves are never handed out again, but they still count toward the
				// connection limit.
				deadConnections.Add(con);
				events.RemoveMonitor(con);
				log.Log(Level.ALL, "Killed slave connection {0} - {1}", con.ConnectionInfo, GetTotalConnectionCount());
			}
			finally
			{
				Monitor.Exit(poolLock);
			}
		}

		internal void CancelTransfers()
		{
			// The loop runs over a copy so that changes to busyConnections during cancellation
			// don't invalidate the enumerator.
			foreach (ExFTPConnection con in (System.Collections.ArrayList)busyConnections.Clone())
			{
				if (!IsMainConnection(con))
				{
					con.CancelTransfer();
				}
			}
		}

		internal void Close(bool abruptClose , Exception ex )
		{
			try
			{
				Monitor.Enter(poolLock);
				log.Log(Level.ALL, "Closing all slave connections");
				// Only idle and busy slaves are closed. Main and retired slaves are left as they
				// are.
				System.Collections.ArrayList all = new System.Collections.ArrayList();
				all.AddRange(activeConnections);
				all.AddRange(busyConnections);
				foreach (ExFTPConnection con in all)
				{
					try
					{
						// One slave failing to close is logged and does not stop the rest. If
						// Close throws, its monitor is not removed.
						con.Close(abruptClose , ex );
						events.RemoveMonitor(con);
					}
					catch (Exception e)
					{
						log.Error(e);
					}
				}
				// Both lists are cleared even when some closes failed.
				activeConnections.Clear();
				busyConnections.Clear();
			}
			finally
			{
				Monitor.Exit(poolLock);
			}
		}

	}

}
