/*
 * Represents one asynchronous call on an ExFTPConnection as an IAsyncResult. The constructor
 * resolves the target method by reflection from a MethodIdentifier and the argument values, so an
 * unmatched call fails at construction with MissingMethodException. Whoever runs the task stores
 * the outcome through SetResult or the Exception property and then calls MarkCompleted, which sets
 * the completion flag and signals a ManualResetEvent. GetResult blocks in WaitForCompletion and
 * rethrows any stored exception. Status is changed only through its public setter.
 */
namespace EnterpriseDT.Net.Ftp
{
	using System;
	using System.Text;
	using System.Threading;
	using System.Reflection;
	using ConnectionSettingsCapture;

	using EnterpriseDT.Net.Ftp;
	using EnterpriseDT.Util;
	using EnterpriseDT.Util.Debug;

	public class FTPTask : IAsyncResult
	{
		private Logger log = Logger.GetLogger("FTPTask");

		public enum TaskStatus
		{
			Queued,
			Running,
			Completed,
			Cancelled
		}

		protected ExFTPConnection conn;
		private object instance;
		private TaskStatus status;
		private bool usePool;
		private int taskID;
		private AsyncTaskContext context;

		private MethodIdentifier methodId;
		private MethodInfo method;
		private object[] arguments;
		private AsyncCallback callback;
		private object state;
		private bool completed;
		/// <summary>
		/// Created unsignalled; MarkCompleted sets it and nothing here resets it, so every later
		/// wait returns at once.
		/// </summary>
		private ManualResetEvent completedEvent = new ManualResetEvent(false);
		private object result;
		private Exception exception;

		internal FTPTask(
			object instance, 
			int taskID, bool usePool, 
			AsyncTaskContext context,
			AsyncCallback callback, 
			object state, 
			MethodIdentifier methodIdentifier,
			params object[] arguments)
		{
			this.instance = instance;
			this.taskID = taskID;
			this.callback = callback;
			this.state = state;
			this.arguments = arguments;
			this.usePool = usePool;
			this.context = context;

			this.methodId = methodIdentifier;
			// instance must be non-null, since its runtime type is the one searched.
			this.method = GetMethod(instance.GetType() , methodIdentifier , arguments);
		}

		/// <summary>
		/// Searches public and non-public instance methods, including inherited attributes, for a
		/// MethodIdentifierAttribute with the same identifier, the same argument count, and each
		/// argument assignable to the declared type; a null argument matches any type. The first
		/// method that fits is returned, and GetMethods gives no guaranteed order.
		/// </summary>
		private MethodInfo GetMethod(Type t, MethodIdentifier id, object[] args)
		{
			BindingFlags flags = BindingFlags.Public 
				| BindingFlags.NonPublic 
				| BindingFlags.Instance;
			MethodInfo[] methods = t.GetMethods(flags);
			foreach (MethodInfo m in methods)
			{
				foreach (object o in m.GetCustomAttributes(true))
				{
					if (o is MethodIdentifierAttribute)
					{
						MethodIdentifierAttribute mid = (MethodIdentifierAttribute) o;
						if (mid.Identifier == id)
						{
							Type[] types = mid.ArgumentTypes;
							if (types.Length != args.Length)
							{
								// A count mismatch skips this method's remaining attributes and
								// moves on to the next method.
								break;
							}
							bool typesMatch = true;
							for (int i = 0; (i < types.Length) && (typesMatch != false); i++)
							{
								// Check that type match; loosely.
								// If argument is null then we can't call this overload
								// as we are unable to work out the method signature. 
								// But for dynamic typing this is a reality.
								Type typeExpected = types[i];
								object argSupplied = args[i];
								if ((argSupplied != null) && (!typeExpected.IsAssignableFrom(argSupplied.GetType())))
								{
									typesMatch = false;
									break;
								}
							}
							if (typesMatch)
							{
								return m;
							}
						}
					}
				}
			}
			throw new MissingMethodException(t.FullName, id.ToString()); 
		}

		internal void MarkCompleted(ExFTPConnection conn)
		{
			log.Log(
				Level.ALL, "Mark task completed: " + this.ToString()); 

			this.conn = conn;
			this.completed = true;
			// The result and exception must be stored before this call, because waiters read them
			// as soon as the event is signalled.
			this.completedEvent.Set();
		}

		internal void WaitForCompletion()
		{
			if (!this.completed)
			{
				// Wait for signal if task has not already completed.
				log.Log(
					Level.ALL, "Awaiting task completion signal: " + this.ToString()); 

				this.completedEvent.WaitOne();

				log.Log(
					Level.ALL, "Received task completion signal: " + this.ToString()); 
			}

			// The stored exception is thrown on the waiting thread, so GetResult surfaces the
			// task's failure instead of a result.
			if (this.exception != null)
			{
				log.Info("Throwing stored exception for {0}: {1}", this.ToString(), this.exception.Message); 
				throw this.exception;
			}
		}

		public ExFTPConnection Connection
		{
			get { return conn; }
		}

		public int TaskID
		{
			get { return taskID; }
		}

		public bool UsePool
		{
			get { return usePool; }
		}

		internal AsyncTaskContext GetContext()
		{
			return context;
		}

		public MethodInfo Method
		{
			get { return method; }
		}

		public object[] Arguments
		{
			get { return arguments; }
		}

		internal AsyncCallback GetAsyncCallback()
		{
			return callback;
		}

		internal Exception Exception
		{
			set { this.exception = value; }
			get { return exception; }
		}

		public FTPTask.TaskStatus Status
		{
			get { return status; }
			set { status = value; }
		}

		internal virtual object GetResult()
		{
			this.WaitForCompletion();
			return this.result;
		}

		internal virtual void SetResult(object value)
		{
			this.result = value;
		}

		public MethodIdentifier MethodIdentifier
		{
			get { return methodId; }
		}

		public bool Cancel()
		{
			// Throws InvalidCastException if the task was built on an object that is not an
			// ExFTPConnection; cancelling is handed to that connection.
			ExFTPConnection connEx = (ExFTPConnection) this.instance;
			return connEx.CancelTask(this);
		}

		public object AsyncState
		{
			get { return state; }
		}

		public bool CompletedSynchronously
		{
			get
			{
				// The task is never reported as having completed on the calling thread.
				return false;
			}
		}

		public WaitHandle AsyncWaitHandle
		{
			get { return completedEvent; }
		}

		public bool IsCompleted
		{
			get { return this.completed; }
		}

		/// <summary>
		/// Returns a descriptive string for this task; useful for debugging.
		/// </summary>
		/// <returns>A <see cref="String"/></returns>
		public override string ToString()
		{
			// Produces, for example, [ID=3] Foo(String="a", null), using each argument's runtime
			// type name and its ToString value.
			StringBuilder buf = new StringBuilder();
			buf.AppendFormat(
				"[ID={0}] {1}(", 
				taskID, method.Name);  

			for (int i = 0; i < arguments.Length; i++)
			{
				if (i > 0)
				{
					buf.Append(", ");
				}
				if (arguments[i] != null)
				{
					buf.AppendFormat("{0}=\"{1}\"", arguments[i].GetType().Name, arguments[i]);
				}
				else
				{
					buf.Append("null");
				}
			}
			buf.Append(")");
			return buf.ToString();
		}
	}
}
