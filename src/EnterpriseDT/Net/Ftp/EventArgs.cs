using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// FTPTask event arguments published when performing concurrent
	/// transfers - includes TaskID and other information about the associated
	/// method executed by the connection.
	/// </summary>
	public class FTPTaskEventArgs : FTPEventArgs
	{
		private FTPTask _task;

		internal FTPTaskEventArgs(FTPTask task)
		{
			this._task = task;
			this.TaskID = task.TaskID;
		}

		/// <summary>
		/// Get the identifier of the method that was called to
		/// produce the event which includes this FTPTaskEventArgs
		/// details.
		/// </summary>
		public MethodIdentifier MethodIdentifier
		{
			// This is read from the task on each call rather than copied here.
			get { return _task.MethodIdentifier; }
		}

		/// <summary>
		/// Get the arguments used to call the method
		/// </summary>
		public object[] MethodsArguments 
		{ 
			get { return _task.Arguments; } 
		}

		/// <summary>
		/// Get the exception (null if no exception was thrown).
		/// </summary>
		public Exception Exception
		{
			get { return _task.Exception; }
		}

	}

	[Serializable]
	public class FTPTaskCancelledException : FTPTransferCancelledException
	{
		public FTPTaskCancelledException(string message) : base(message, 0)
		{
		}
	}

	public class FTPMessageEventArgs : FTPEventArgs
	{
		private string _message;
		public FTPMessageEventArgs(string message):base()
		{
			_message = message;
		}
		public string Message
		{
			get { return _message; }
		}
	}

	/// <summary>
	/// Attribute giving the order of a property.
	/// </summary>
	public class PropertyOrderAttribute : Attribute
	{
		private int _order;

		public PropertyOrderAttribute(int order)
		{
			_order = order;
		}

		public int Order
		{
			get { return _order; }
			set { _order = value; }
		}
	}
}
