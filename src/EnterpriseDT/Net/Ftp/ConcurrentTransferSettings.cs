using System.ComponentModel;

using EnterpriseDT.Net;
using FtpConnectionPooling;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Wraps the connection pool settings and raises PropertyChanged only when a value actually
	/// changes.
	/// </summary>
	public class ConcurrentTransferSettings
	{
		ConnectionPool	settings;

		internal ConcurrentTransferSettings (ConnectionPool pool)
		{
			settings = pool;
		}

		/// <summary>
		/// Determines whether or not concurrent transfers enabled.
		/// </summary>
		[DefaultValue (false)]
		[Description ("Determines whether or not concurrent transfers enabled.")]
		public bool Enabled
		{
			get { return settings.Enabled; }
			
			set 
			{
				// The change is checked before assigning, because the comparison is against the
				// old pool value.
				bool changed = settings.Enabled != value;
				
				settings.Enabled = value;
				
				if (changed)
					OnPropertyChanged ("Enabled");
			}
		}

		/// <summary>
		/// Get or set the pooling mode.
		/// </summary>
		[DefaultValue (PoolMode.Automatic)]
		[Description ("Controls whether or not the main connection is included in the pool.")]
		public PoolMode PoolMode
		{
			get { return settings.PoolMode; }
			set
			{
				bool changed = settings.PoolMode != value;

				settings.PoolMode = value;

				if (changed)
					OnPropertyChanged ("PoolMode");
			}
		}

		/// <summary>
		/// Maximum number of connections to the server.
		/// </summary>
		[Description ("Maximum number of connections to the server.")]
		[DefaultValue (3)]
		public int MaxConnections
		{
			get { return settings.MaxConnections; }
			
			set 
			{
				bool changed = settings.MaxConnections != value;

				settings.MaxConnections = value;

				if (changed)
					OnPropertyChanged ("MaxConnections");
			}
		}
		/// <summary>
		/// Automatically requeue tasks on connection-failure.
		/// </summary>
		[Description ("Automatically requeue tasks on connection-failure.")]
		[DefaultValue (true)]
		public bool AutoRequeue
		{
			get { return settings.AutoRequeue; }
			
			set 
			{
				bool changed = settings.AutoRequeue != value;

				settings.AutoRequeue = value;

				if (changed)
					OnPropertyChanged ("AutoRequeue");
			}
		}

		/// <summary>
		/// Determines what should happen when all pool connections have faulted. Set to true,
		/// tasks with UsePool == true will run on the main connection, otherwise the task will
		/// be marked as failed.
		/// </summary>
		[DefaultValue (true)]
		[Description ("Should the main connection be used if all connections in the pool fail?")]
		public bool FallBackToMainConnection
		{
			get { return settings.FallBackToMainConnection; }
			
			set 
			{
				bool changed = settings.FallBackToMainConnection != value;

				settings.FallBackToMainConnection = value;

				if (changed)
					OnPropertyChanged ("FallBackToMainConnection");
			}
		}

		#region PropertyChanged

		/// <summary>
		/// Event fired when a property value is changed.
		/// </summary>		
		[Category ("Property Changed")]
		[Description ("Occurs when a property is changed.")]
		public event PropertyChangedEventHandler PropertyChanged;

		void OnPropertyChanged (string property)
		{
			if (PropertyChanged != null)
				PropertyChanged (this, new PropertyChangedEventArgs (property));
		}

		#endregion

		public override string ToString()
		{
			if (!Enabled)
				return "Disabled";

			// Only reached when enabled, so the text reads "True - " followed by MaxConnections,
			// for example "True - 3".
			return Enabled + " - " + MaxConnections;
		}
	}
}
