#region Using namespaces


using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Linq;

using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Json;

using EnterpriseDT.Net.ObroVo.Properties;

#endregion

namespace EnterpriseDT.Net.ObroVo
{
	/// <summary>
	/// Abstract base class for types of operation on a remote ObroVo server.
	/// </summary>
	public abstract class Job
	{
		#region Protected fields

		/// <summary>
		/// A logger for this job.
		/// </summary>
		protected static Logger log = Logger.GetLogger("Job");

		/// <summary>
		/// The number of attempts to execute this job.
		/// </summary>
		protected int attempts = 0;

		/// <summary>
		/// The async result from the current async call.
		/// </summary>
		protected IAsyncResult asyncResult;

		/// <summary>
		/// Reply codes for which an SFTP failure is reported to the user and the job finished
		/// instead of being retried.
		/// </summary>
		private static readonly int[] retryableExitCodes =
			new int[] { 3, 10, 2, 12, 13, 14, 15, 20, 24 };

		#endregion

		#region Private fields
		private bool m_isPersistent;
		private bool m_isCancelled = false;
		/// <summary>
		/// This job's host.
		/// </summary>
		protected Host host;
		private static int jobIDCount;
		private int m_jobID;
		private int step;
		private IEnumerator<bool> jobSteps;
		private string m_jobStatus;
		/// <summary>
		/// Starts signalled so Cancel on a job that never began returns a handle that is already
		/// set; Begin resets it.
		/// </summary>
		private ManualResetEvent finished = new ManualResetEvent(true);

		private static object s_jobIDLock = new object();
		#endregion

		#region Constructors


		/// <summary>
		/// Protected constructor to prevent instantiation apart from from sub-classes.
		/// </summary>
		/// <param name="isPersistent"></param>
		/// <param name="host"></param>
		protected Job(bool isPersistent, Host host)
		{
			m_isPersistent = isPersistent;
			this.host = host;
			bool locked = false;
			try
			{
				// Obtain unique ID for this job.
				Monitor.Enter(s_jobIDLock, ref locked);
				// Incremented under the lock so concurrently constructed jobs never share an ID;
				// the first job gets 1.
				m_jobID = ++jobIDCount;
			}
			finally
			{
				if (locked)
				{
					Monitor.Exit(s_jobIDLock);
				}
			}
		}
		#endregion

		#region Abstract methods

		/// <summary>
		/// Get a human readable description of this job.
		/// </summary>
		public abstract string MessageDescription
		{
			get;
		}

		/// <summary>
		/// Deserialize the job.
		/// </summary>
		/// <param name="properties"></param>
		public abstract void Deserialize(IDictionary<string, object> properties);

		/// <summary>
		/// Serialize the job.
		/// </summary>
		/// <param name="properties"></param>
		public abstract void Serialize(IDictionary<string, object> properties);

		/// <summary>
		/// Run the job.
		/// </summary>
		public abstract IEnumerable<bool> Run();
		#endregion

		#region Properties

		/// <summary>
		/// Get whether the job is persisted when saved.
		/// </summary>
		public bool IsPersistent
		{
			get { return m_isPersistent; }
		}

		/// <summary>
		/// Get whether the job has been cancelled.
		/// </summary>
		public bool IsCancelled
		{
			get { return m_isCancelled; }
		}

		/// <summary>
		/// Gets the number of attempt to execute this job.
		/// </summary>
		public int Attempts
		{
			get { return attempts; }
			set { attempts = value; }
		}

		/// <summary>
		/// Gets the host of this job.
		/// </summary>
		public Host Host
		{
			get { return host; }
		}

		/// <summary>
		/// Gets the job ID of this job.
		/// </summary>
		public int JobID
		{
			get { return m_jobID; }
		}

		/// <summary>
		/// Gets the connection associated with this job.
		/// </summary>
		protected SecureFTPConnection Connection
		{
			get { return host.Connection; }
		}

		/// <summary>
		/// Gets or sets the job's status.
		/// </summary>
		public String JobStatus
		{
			get
			{
				return m_jobStatus;
			}
			set
			{
				// Computed before assignment so listeners fire only on a real change; setting the
				// same text twice raises one event.
				bool modified = m_jobStatus != value;
				m_jobStatus = value;
				// Only trigger event if value was modified.
				if (modified)
				{
					StatusChangedEvent(this, new EventArgs());
				}
			}
		}
		#endregion

		#region Events

		/// <summary>
		/// Initialised with an empty delegate so raising the event never needs a null check.
		/// </summary>
		private event EventHandler StatusChangedEvent = delegate { };
		private event ErrorEventHandler ErrorEvent = delegate { };

		/// <summary>
		/// Delegate type for StatusChanged event.
		/// </summary>
		public event EventHandler StatusChanged
		{
			add { StatusChangedEvent += value; }
			remove { StatusChangedEvent -= value; }
		}

		/// <summary>
		/// Delegate type for Error event.
		/// </summary>
		public event ErrorEventHandler Error
		{
			add { ErrorEvent += value; }
			remove { ErrorEvent -= value; }
		}
		#endregion

		#region Methods

		/// <summary>
		/// Begin executing this job.
		/// </summary>
		public virtual void Begin()
		{
			Attempts++;
			step = 0;

			// Prior-job waits always run before the job's own steps in one enumerator, so every
			// job starts by waiting on its dependencies.
			var jobs = WaitForPriors().Concat(Run());
			if (!m_isCancelled && jobs != null)
			{
				log.Debug("Beginning {0}", this);
				// Marks the job busy so Cancel callers block until Finish is called.
				finished.Reset();
				jobSteps = jobs.GetEnumerator();
				// The first step runs on the caller's thread; later steps advance from OnStep
				// callbacks.
				Step();
			}
		}

		/// <summary>
		/// Intended for derived job classes to use in enumerator body to wait for prior jobs to finish.
		/// </summary>
		protected IEnumerable<bool> WaitForPriors()
		{
			if (Priors != null)
			{
				foreach (WaitHandle h in Priors)
				{
					log.Debug("Waiting {0}", this);
					// Each prior gets at most 10 seconds; on timeout the job proceeds anyway, so
					// dependency order is best effort.
					if (!h.WaitOne(10000))
						log.Debug("Gave up waiting {0}", this);
					else
						log.Debug("Prior finished {0}", this);
					// Schedules the next step on the thread pool, since no async command is
					// outstanding to call OnStep.
					SelfCallback();
					yield return true;
				}
			}
			else
			{
				// With no priors, one pass still yields so the job's own steps start from a pool
				// thread after a short delay.
				SelfCallback();
				yield return true;
			}
		}

		private void SelfCallback()
		{
			ThreadPool.QueueUserWorkItem(
								delegate
								{
									Thread.Sleep(10);
									OnStep(null);
								});
		}
		
		/// <summary>
		/// Intended to use as an asynchronous callback.
		/// </summary>
		/// <param name="res"></param>
		public void OnStep(IAsyncResult res)
		{
			// A step yields true to ask for continuation; anything else ends the sequence and
			// releases the enumerator.
			if (jobSteps.Current)
				Step();
			else
			{
				log.Debug("All steps finished {0}", this);
				jobSteps.Dispose();
				jobSteps = null;
			}
		}

		private void Step()
		{
			try
			{
				step++;
				log.Debug("Step {0} starting {1}", step, this);
				
				// Advances to the next yield; exceptions thrown inside the job's iterator body
				// surface here.
				jobSteps.MoveNext();
			}
			catch (ReportableException e)
			{
				log.Error(e);
				ErrorEvent(this, new ErrorEventArgs(e));
				// Reportable errors are shown to the user and the job finished without retrying.
				Launcher.Program.MainApplication.ReportError(e.Message, false);
				host.FinishJob(this);
				jobSteps.Dispose();
				jobSteps = null;
			}
			catch (FTPTransferCancelledException)
			{
				log.Info("Transfer cancelled");

				host.FinishJob(this);
				jobSteps.Dispose();
				jobSteps = null;
			}
			catch (Exception e)
			{
				log.Error(e);
				ErrorEvent(this, new ErrorEventArgs(e));

				// We need to translate some low-level exceptions into more meaningful ones
				if ((e is IOException || e is SFTPException))
				{
					// Unwraps a socket failure hidden inside an IO or SFTP error so the connection
					// checks below treat it as a network problem.
					if (e.InnerException != null && e.InnerException is SocketException)
						e = e.InnerException;
				}

				bool reschedule = false;
				// If something has gone wrong with the connect then always assume the connection is
				// bad and reschedule, otherwise test whether the connection is bad
				if (!m_isCancelled && (!host.Connection.IsConnected || !host.Connection.TestConnection()
					|| e is SocketException || e is ObjectDisposedException || e is RetryableException))
				{
					reschedule = true;
				}
				else if (e is SFTPException)
				{
					// Reply code 3 gets one retry, only on the first attempt.
					if (((SFTPException)e).ReplyCode == 3 && Attempts == 1)
					{
						reschedule = true;
					}
					else if (IsValidReplyCode(e))
					{
						// Codes from the listed set are reported and finish the job; other SFTP
						// codes finish it without a report, as other errors do.
						Launcher.Program.MainApplication.ReportError(e.Message, false);
						host.FinishJob(this);
					}
					else
					{
						host.FinishJob(this);
					}
				}
				else if (e is FTPException || e is IOException)
				{
					Launcher.Program.MainApplication.ReportError(e.Message, false);
					host.FinishJob(this);
				}
				else if (e is MissingShareException)
				{
					host.FinishJob(this);
				}
				else
				{
					host.FinishJob(this);
				}

				// First we fiddle with the connection.
				if (!m_isCancelled)
				{
					// Reconnection is requested after every non-cancelled failure, even when the
					// job is not rescheduled.
					host.RequestReconnect();

					// Reschedule job.
					if (reschedule)
						Retry(Settings.Default.DefaultRetryDelaySecs * 1000);
				}
				// The enumerator is dropped so no later callback can advance a failed job.
				jobSteps.Dispose();
				jobSteps = null;
			}
		}

		private static bool IsValidReplyCode(Exception e)
		{
			return Array.IndexOf(retryableExitCodes, ((SFTPException)e).ReplyCode) >= 0;
		}

		/// <summary>
		/// Retry this job after the given interval.
		/// </summary>
		/// <param name="millis"></param>
		protected void Retry(int millis)
		{
			host.ScheduleRetry(this, millis);
		}

		/// <summary>
		/// Cancel the job, if possible. Job is truly cancelled when the returned WaitHandle is set.
		/// </summary>
		public WaitHandle Cancel()
		{
			// Sets the flag first so Begin and the failure handling see the cancellation; a
			// pending transfer is cancelled directly.
			m_isCancelled = true;

			if (asyncResult != null)
			{
				((FTPTask)asyncResult).Cancel();
			}

			// The handle is set only when Finish is called, not by Cancel itself.
			return finished;
		}

		/// <summary>
		/// Call this when the job has been completed.
		/// </summary>
		public void Finish()
		{
			log.Debug("Finished {0}", this);
			this.finished.Set();
		}

		/// <summary>
		/// Utility method for issuing an admin command on the connection, inserting
		/// quotes around each argument as necessary.
		/// </summary>
		protected void BeginInvokeCommand(string command, params object[] args)
		{
			string[] strs = new string[args.Length];
			for (int i = 0; i < args.Length; i++)
			{
				object arg = args[i];

				// Wrap arg in quotes if it contains a space.
				if (arg is string)
				{
					arg = SafeArg((string)arg);
				}
					
				// Encode datetime into the right format.
				else if (arg is DateTime)
				{
					arg = SafeArg(((DateTime) arg).ToString("yyyy-MM-dd HH:mm:ss"));
				}
				// Null arguments stay null in the command array rather than becoming empty
				// strings.
				strs[i] = arg != null ? arg.ToString() : null;
			}

			// OnStep is the completion callback, so the job advances when the server replies.
			asyncResult = Connection.BeginInvokeAdminCommand(command, strs, OnStep, null);
		}

		/// <summary>
		/// Utility method for retrieving the result of an async command invocation.
		/// </summary>
		protected string EndInvokeCommand()
		{
			return Connection.EndInvokeAdminCommand(asyncResult);
		}

		/// <summary>
		/// Add quotes around strings containing spaces and escape backslashes.
		/// </summary>
		/// <param name="arg"></param>
		/// <returns></returns>
		public string SafeArg(string arg)
		{
			// Backslashes are doubled before quoting, e.g. a b\c becomes "a b\\c".
			arg = EscapeBackslashes(arg);

			if (arg.Contains(" "))
				return "\"" + arg + "\"";
			else
				return arg;
		}

		/// <summary>
		/// Escape all backslashes in a file path
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public string EscapeBackslashes(string path)
		{
			return path.Replace(@"\", @"\\");
		}

		/// <summary>
		/// Unescape double backslashes in a file path.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public string UnescapeBackslashes(string path)
		{
			// Reverses EscapeBackslashes for paths returned by the server.
			return path.Replace(@"\\", @"\");
		}

		/// <summary>
		/// Deserialize an array of files into a List&lt;ShareFileInfo&gt;.
		/// </summary>
		/// <param name="array"></param>
		/// <returns></returns>
		protected List<ShareFileInfo> DeserializeFileList(JsonArray array)
		{
			List<ShareFileInfo> files = new List<ShareFileInfo>();
			foreach (object element in array)
			{
				var fileObject = element as JsonObject;
				// Any non-object element aborts the whole list rather than being skipped.
				if (fileObject == null)
					throw new ShareApiException("Error deserializing shared file list");
				ShareFileInfo file = MakeShareFileInfo(fileObject);
				files.Add(file);
			}
			return files;
		}

		/// <summary>
		/// Process a JsonObject as a shared file.
		/// </summary>
		/// <param name="fileObject"></param>
		/// <returns></returns>
		protected ShareFileInfo MakeShareFileInfo(JsonObject fileObject)
		{
			try
			{
				ShareType shareType = ShareType.NoShare;
				if (fileObject.ContainsKey("shares"))
				{
					JsonObject shares = (JsonObject)fileObject["shares"];
					JsonObject share = (JsonObject)shares["link"];
					bool enabled = (bool)share["enabled"];
					// A password share is one whose link entry has a non-null passwordHash; a
					// disabled link counts as no share regardless.
					bool hasPassword = share.ContainsKey("passwordHash")
									&& share["passwordHash"] != null;
					if (!enabled)
					{
						shareType = ShareType.NoShare;
					}
					else if (!hasPassword)
					{
						shareType = ShareType.Share;
					}
					else
					{
						shareType = ShareType.SharePassword;
					}
				}
				// Dates are read as UTC; the last-access-style slot is filled with
				// DateTime.MinValue.
				var file = new ShareFileInfo(long.Parse(fileObject["id"].ToString()),
					UnescapeBackslashes(fileObject["filePath"].ToString()),
					ParseDateTime((string)fileObject["expiryDateUTC"].ToString()), 
					(string)fileObject["sharePath"],
					ParseDateTime((string)fileObject["createdDateUTC"].ToString()),
					ParseDateTime((string)fileObject["modifiedDateUTC"].ToString()),
					DateTime.MinValue,
					ParseDateTime((string)fileObject["fileModifiedDateUTC"].ToString()),
					(long)fileObject["actualFileSize"], (long)fileObject["expectedFileSize"], shareType);
				return file;
			}
			catch (Exception e)
			{
				// Missing keys or wrong JSON types become a ShareApiException; other failures,
				// such as a date that won't parse, rethrow unchanged.
				if (e is InvalidCastException || e is KeyNotFoundException)
				{
					var ex = new ShareApiException("Error deserializing shared file object");
					log.Error("Error deserializing shared file object: {0}", ex, fileObject.ToString());
					throw ex;
				}

				throw;
			}
		}

		/// <summary>
		/// Parse date presuming it's in GMT.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		protected DateTime ParseDateTime(string s)
		{
			// Strings without an offset are taken as UTC, so the result is always in UTC.
			return DateTime.Parse(s, null, System.Globalization.DateTimeStyles.AssumeUniversal).ToUniversalTime();
		}

		/// <summary>
		/// Gets a string representing the job.
		/// </summary>
		/// <returns></returns>
		public override string ToString()	
		{
			return GetType().Name + " (" + attempts + ")";
		}
		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the prior jobs that this job is dependant on.
		/// </summary>
		public IEnumerable<WaitHandle> Priors { get; set; }

		#endregion
	}
}
