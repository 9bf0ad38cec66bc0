/*
 * Runs FTP tasks on the main connection or on pooled connections, and queues them when no
 * connection is free. BeginTask claims a connection and hands the task to a thread-pool worker.
 * RunTask then calls the task's method, completes the task, and keeps pulling fitting queued tasks
 * through RequestTask until none fit. The tasks list is the shared queue and is only touched under
 * a lock on itself. Results, cancellations and errors surface as events on the main connection.
 */
using System;
using System.Collections;
using System.Threading;
using ConnectionSettingsCapture;
using FtpConnectionPooling;
using TaskConnectionPairing;

using EnterpriseDT.Net;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;

namespace FtpTaskProcessing
{
	/// <summary>
	/// Helper class that queues tasks and runs them on pooled connections.
	/// </summary>
	class TaskProcessor
	{
		private Logger logger = Logger.GetLogger("FTPTaskProcessor");

		private ExFTPConnection	connection;
		private ConnectionPool pooledConnections;

		/// <summary>
		/// Waiting tasks in run order; index 0 is taken first.
		/// </summary>
		private ArrayList tasks = new ArrayList();

		internal TaskProcessor (ExFTPConnection connection, ConnectionPool pool)
		{
			this.connection = connection;
			this.pooledConnections = pool;
		}
		
		internal IAsyncResult BeginTask (FTPTask task)
		{
			return BeginTask (task, false);
		}

		/// <summary>
		/// The queue is copied and cleared under the lock, then each task is failed and completed
		/// outside it, so callbacks and events never run while the lock is held.
		/// </summary>
		internal void TaskFailed (Exception exception)
		{
			logger.Debug ("Purging task queue");

			ArrayList queue = new ArrayList ();
			lock (tasks)
			{
				queue.AddRange (tasks);
				tasks.Clear ();
			}

			foreach (FTPTask task in queue)
			{
				Exception taskException = exception ?? new FTPException ("Task aborted: " + task);
				ReportError (task, taskException);
				// Queued tasks never got a connection, so they are completed against the main one.
				CompleteTask (task, connection);
			}
		}

		/// <summary>
		/// Empties the queue as TaskFailed does, but each task ends cancelled, as CancelTask
		/// leaves it; with a null exception, a FTPTaskCancelledException.
		/// </summary>
		internal void CancelQueuedTasks (Exception exception)
		{
			logger.Debug ("Cancelling queued tasks");

			ArrayList queue = new ArrayList ();
			lock (tasks)
			{
				queue.AddRange (tasks);
				tasks.Clear ();
			}

			foreach (FTPTask task in queue)
			{
				connection.OnTaskCancelled (new FTPTaskEventArgs (task));
				task.Exception = exception ?? new FTPTaskCancelledException ("Task cancelled.");
				CompleteTask (task, connection);
			}
		}

		internal void PrioritizeTask (FTPTask task)
		{
			lock (tasks)
			{
				// if the task is still in the queue, move it to the front so that
				// it gets run ahead of any previously queued tasks
				if (tasks.IndexOf (task) >= 0)
				{
					logger.Debug ("Prioritizing task {0}", task);
					tasks.Remove (task);
					tasks.Insert (0, task);
				}
			}
		}

		/// <summary>
		/// A queued task is removed and completed as cancelled. Otherwise a non-negative ID is
		/// looked up among running tasks, which only get the TaskCancelled event here and are not
		/// stopped or completed.
		/// </summary>
		internal bool CancelTask (int taskID)
		{
			lock (tasks)
			{
				// find task in the queue
				FTPTask task = null;
				foreach (FTPTask candidate in tasks)
				{
					if (candidate.TaskID == taskID)
					{
						task = candidate;
						break;
					}
				}

				// found it: fire TaskCancelled
				if (task != null)
				{
					logger.Debug ("Cancelling task {0}", task);
					tasks.Remove (task);
					connection.OnTaskCancelled (new FTPTaskEventArgs (task));
					task.Exception = new FTPTaskCancelledException ("Task cancelled.");
					CompleteTask (task, connection);
					return true;
				}
			}

			if (taskID < 0)
				return false;

			FTPTask runningTask = pooledConnections.GetTaskByID (taskID);
			if (runningTask != null)
			{
				connection.OnTaskCancelled (new FTPTaskEventArgs (runningTask));
				return true;
			}

			return false;
		}

		/// <summary>
		/// The requeued flag keeps a resubmitted task from raising TaskQueued a second time.
		/// </summary>
		private IAsyncResult BeginTask (FTPTask task, bool requeued)
		{	
			logger.Debug ("BeginTask: {0}", task);
			ExFTPConnection slaveConnection;

			lock (tasks)
			{
				// Tasks that opt out of the pool, or any task while pooling is off, may only claim
				// the main connection.
				if (!task.UsePool || !pooledConnections.Enabled)
					slaveConnection = pooledConnections.ClaimMainConnection ();
				else
					slaveConnection = pooledConnections.ClaimAnyConnection ();

				if (!requeued)
					connection.OnTaskQueued (new FTPTaskEventArgs (task));

				// With no free connection the task waits until a running connection takes it in
				// RequestTask.
				if (slaveConnection == null)
				{
					logger.Debug ("Queuing task: {0}", task);
					tasks.Add (task);
				}
			}

			if (slaveConnection != null)
			{
				logger.Debug ("Invoking task on connection {0}: {1}",
					slaveConnection.GetLogID (), task);
				// This runs outside the lock, and the caller gets the task back at once as its
				// IAsyncResult.
				ThreadPool.QueueUserWorkItem (new WaitCallback (RunTask), new ConnectionTaskItem (task, slaveConnection));
			}

			return task;
		}

		private void RunTask (object arg)
		{
			try
			{
				ConnectionTaskItem item = (ConnectionTaskItem) arg;
				ExFTPConnection slaveConnection = item.GetConnection ();

				Logger.SetTag (slaveConnection.LogTag);
				FTPTask task = item.GetTask ();
				logger.Log (Level.ALL, "Entered RunTask on connection {0}",
					slaveConnection.GetLogID ());

				// The casts force a reference comparison. The main connection is never connected
				// here, is locked while it runs, and is not disposed on failure.
				bool isMainJob = (Object) slaveConnection == (Object) connection;

				AsyncTaskContext manager = null;

				try
				{
					while (task != null)
					{
						logger.Log (Level.ALL, "Preparing task on connection {0}: {1}",
							slaveConnection.GetLogID (), task);

						// let the connection know its current task
						slaveConnection.CurrentTask = task;

						// Pooled connections may be idle and disconnected, so they connect just
						// before each task.
						if (!isMainJob && !slaveConnection.IsConnected)
						{
							slaveConnection.Connect ();
						}

						FireTaskRunning (new FTPTaskEventArgs (task));

						try
						{
							try
							{
								// the main connection is locked while a task runs on it
								if (isMainJob)
								{
									Monitor.Enter (connection);

									// For a pooled task on the main connection, the connection's
									// state is captured before the task's context is applied. The
									// finally block puts it back.
									manager = task.UsePool ? new AsyncTaskContext (connection) : null;
								}

								if (task.MethodIdentifier != MethodIdentifier.Connect)
								{
									task.GetContext ().ApplyTo (slaveConnection);
								}

								logger.Debug ("Running task on connection {0}: {1}",
									slaveConnection.GetLogID (), task);
								// Actually run the task on the connection
								task.SetResult (task.Method.Invoke (slaveConnection, task.Arguments));

								logger.Log (Level.ALL, "Task completed on connection {0}: {1}",
									slaveConnection.GetLogID (), task);
							}
							catch (Exception ex)
							{
								logger.Log (Level.ALL, "Task failed on connection {0}: {1}",
									slaveConnection.GetLogID (), task);
								ReportError (task, ex);
							}
						}
						finally
						{
							if (isMainJob)
							{
								if (manager != null)
									manager.ApplyTo (connection);

								Monitor.Exit (connection);
							}

							CompleteTask (task, slaveConnection);
						}

						// Null ends the loop, and the connection goes back to the pool.
						task = RequestTask (isMainJob);
					}

					pooledConnections.ReleaseConnection (slaveConnection);
				}
				catch (Exception e)
				{
					logger.Error (e);

					try
					{
						// A broken pooled connection is discarded; the main connection is kept.
						if (!isMainJob)
							pooledConnections.DisposeConnection (slaveConnection);

						// Requeue if AutoRequeue is on and a connection is still available, or if
						// none is available and fallback is allowed; otherwise the task fails now.
						if ((pooledConnections.AutoRequeue && pooledConnections.GetAvailableCount () > 0) ||
							(pooledConnections.FallBackToMainConnection && pooledConnections.GetAvailableCount () == 0))
						{
							BeginTask (task, true);
						}
						else
						{
							ReportError (task, e);
							CompleteTask (task, slaveConnection);
						}

						// If the main connection is down, or all pooled connections faulted with
						// no fallback, nothing queued can run, so the whole queue is failed.
						if (!connection.IsConnected ||
							(pooledConnections.AllConnectionsFaulted () && !pooledConnections.FallBackToMainConnection))
						{
							TaskFailed (e);
						}
					}
					catch (Exception ex)
					{
						logger.Error (ex);
					}
				}

				logger.Log (Level.ALL, "Exiting RunTask on connection {0}",
					slaveConnection.GetLogID ());
			}
			finally
			{
				Logger.ClearTag ();
			}
		}


		/// <summary>
		/// Takes the next task from the queue that may be run on the calling connection.
		/// </summary>
		/// <param name="isMainConnection">Is the calling connection the main connection?</param>
		/// <returns>The next FTPTask or null if there are no tasks that may be run
		/// on the calling connection.</returns>
		private FTPTask RequestTask (bool isMainConnection)
		{
			logger.Debug ("Next task: {0}, {1}, {2}, {3}",
				isMainConnection, pooledConnections.HasAvailableConnections (),
				pooledConnections.FallBackToMainConnection,
				pooledConnections.AllConnectionsFaulted ());

			lock (tasks)
			{
				// find first task in queue that can be run by a connection
				// matching the specified UsePool flag
				logger.Debug ("Task queue size = {0}", tasks.Count);
				foreach (FTPTask task in tasks)
				{
					logger.Debug ("Checking task: {0} (UsePool={1})",
						task, task.UsePool);
					// A task fits when pooling is off. It also fits when the caller's kind matches
					// it through the XOR: main with UsePool false, pooled with UsePool true. The
					// main connection may take a pool task while pooled connections are free, or
					// take any task when all have faulted and fallback is on. Example: main
					// connection, UsePool true, none free, not all faulted: every test fails and
					// the task stays queued.
					if (!pooledConnections.Enabled ||
						isMainConnection ^ task.UsePool ||
						(isMainConnection && task.UsePool && pooledConnections.HasAvailableConnections ()) ||
						(isMainConnection && pooledConnections.AllConnectionsFaulted () && pooledConnections.FallBackToMainConnection))
					{
						logger.Debug ("Next task = {0}", task);
						tasks.Remove (task);
						return task;
					}
				}

				logger.Debug ("No next task found");
				return null;
			}
		}

		/// <summary>
		/// Callback exceptions are only logged. CurrentTask is cleared only if the connection has
		/// not moved on to another task.
		/// </summary>
		internal void CompleteTask (FTPTask task, ExFTPConnection slaveConnection)
		{
			task.MarkCompleted (slaveConnection);

			if (task.GetAsyncCallback () != null)
			{
				try
				{
					connection.InvokeDelegate (true, true, task.GetAsyncCallback (), new object[] { task });

					logger.Log (Level.ALL, "Callback complete: {0}", task);
				}
				catch (Exception e)
				{
					logger.Error ("Exception thrown while invoking callback", e);
				}
			}

			connection.OnTaskCompleted (new FTPTaskEventArgs (task));

			if (slaveConnection.CurrentTask == task)
				slaveConnection.CurrentTask = null;
		}


		void FireTaskRunning (FTPTaskEventArgs e)
		{
			connection.OnTaskRunning (e);
		}

		/// <summary>
		/// Only the innermost exception is kept, which strips wrappers such as the one
		/// Method.Invoke adds.
		/// </summary>
		internal void ReportError (FTPTask task, Exception exception)
		{
			while (exception.InnerException != null)
				exception = exception.InnerException;

			task.Exception = exception;
			connection.OnError (new FTPErrorEventArgs (exception, task.Method.Name, task.Arguments));
		}
	}
}
