using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using EnterpriseDT.Net.Ftp;
using DesignHost;
using EditorTypes;
using ConnectionEditors;

namespace EnterpriseDT.Net.Ftp.Forms
{
	/// <summary>
	/// Implements a component that can be connected to any control,
	/// so that when that control is clicked, an FTP connection should be opened.
	/// Also controls FTP saving and loading of connection settings to a file,
	/// and manual refreshing of the remote directory listing.
	/// @deprecated No longer supported.
	/// </summary>
	[ToolboxBitmap(typeof(FTPController))]
	[Obsolete("This component is no longer supported.")]
	[DefaultProperty("Connection")]
	public class FTPController : System.ComponentModel.Component, IFTPComponent
	{
		private System.ComponentModel.Container components;
		private Component connectEventSource;
		private Component closeEventSource;
		private Component refreshEventSource;
		private Component stopEventSource;
		private Component loadEventSource;
		private Component saveEventSource;
		private ExFTPConnection connection;
		private bool controlHandlersAttached = false;
		private bool showErrors = true ;		
		private Form parentForm ; 
		private OpenFileDialog loadDialog;
		private SaveFileDialog saveDialog;
		private string mostRecentFile;

		/// <summary>
		/// Create a new FTP Controller.
		/// </summary>
		/// <param name="container">Container for this component.</param>
		public FTPController(System.ComponentModel.IContainer container)
		{
			showErrors = true;
			
			// Adding to the container assigns Site, so the Site setter runs here, before
			// InitializeComponent has created the dialogs.
			container.Add(this);
			InitializeComponent();
		}
		
		/// <summary>
		/// Constructor
		/// </summary>
		public FTPController()
		{
			showErrors = true;			
			InitializeComponent();
		}

		//------------------------------------------------------
					
		/* (non-Javadoc)
		 * @see System.ComponentModel.Component#Dispose(boolean)
		 */
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
				if (Connection != null)
				{
					// Going through the property detaches this controller's handlers from the
					// connection's events.
					this.Connection = null ;
				}					
			}
			// The base call still runs when disposing is false, where only the managed cleanup
			// above is skipped.
			base.Dispose (disposing);
		}

		//-----------------------------------------------------

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.loadDialog = new System.Windows.Forms.OpenFileDialog();
			this.saveDialog = new System.Windows.Forms.SaveFileDialog();
			this.loadDialog.CheckFileExists = true;
			this.loadDialog.DefaultExt = "ftp";
			this.loadDialog.Filter = "FTP Files (*.ftp)|*.ftp|All Files (*.*)|*.*";
			this.loadDialog.Title = "Load FTP Server Details";
			this.saveDialog.CheckPathExists = true;
			this.saveDialog.DefaultExt = "ftp";
			this.saveDialog.Filter = "FTP Files (*.ftp)|*.ftp|All Files (*.*)|*.*";
			this.saveDialog.OverwritePrompt = true;
			this.saveDialog.ShowHelp = false;
			this.saveDialog.Title = "Save FTP Server Details";
			this.saveDialog.ValidateNames = true;
		}

		#endregion

		//---------------------------------------------

		/// <summary>
		/// Gets/sets the parent site for this component. The site is always set when
		/// the component is added to a container implementing <see cref="System.ComponentModel.IContainer"/>.
		/// </summary>
		[ RefreshProperties(RefreshProperties.All) ]
		public override System.ComponentModel.ISite Site
		{
			get { return base.Site; }
			set
			{						
				base.Site = value;

				if (DesignMode)
				{	
					// In design mode the form and connection come from the designer host, and Link
					// then ties this component to the host.
					ParentForm = (Form)DesignTimeServices.GetService( value, typeof(Form));
					Connection = (ExFTPConnection)DesignTimeServices.GetService(value, typeof(ExFTPConnection ));					
					DesignTimeServices.Link(value, this);															
				}
			}
		}
		
		//---------------------------------------------

		/// <summary>
		/// Gets or sets the form to which the Click events
		/// of the controller will be attached.
		/// </summary>		
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public Form ParentForm
		{
			get
			{
				return parentForm ;
			}
			set
			{
				parentForm = value;
				// Only the first non-null form ever gets the Load handler, because
				// attachControlHandlers acts just once.
				attachControlHandlers(parentForm);				
			}
		}

		/// <summary>
		/// Gets or sets the connect-event source.
		/// </summary>		
		[DefaultValue(null), Description("Control (or other component) whose Click event will initiate an FTP connection."),
		Editor(typeof(ClickSourceEditor), typeof(System.Drawing.Design.UITypeEditor)), 
		Category("Click-Event Sources")]
		public Component ConnectEventSource
		{
			get
			{				
				return connectEventSource;
			}
			set
			{
				// Returning on the same value stops a second Click handler from being added to the
				// same component.
				if (connectEventSource==value)
					return;

				this.connectEventSource = value;

				if (this.connectEventSource!=null)
				{					
					// When the same component is both connect and close source, whichever property
					// is set second adds no handler. A shared control then runs only the first
					// one's action: Connect, which only opens, or Close, which toggles open and
					// closed.
					if(this.connectEventSource!=closeEventSource)
					{
						attachEvent(connectEventSource, new EventHandler(ConnectEventSource_Click));
					}
					// Only a Control can report a parent change. Other components get the Click
					// handler but never trigger form discovery.
					if (connectEventSource is Control)
					{
						((Control)connectEventSource).ParentChanged += new EventHandler(EventSource_ParentChanged);
						// At design time this may pick up a connection from the container once the
						// control sits on a form.
						attemptConnectionAutoConnect((Control)connectEventSource);
					}
				}
			}
		}
		
		//---------------------------------------------

		/// <summary>
		/// Gets or sets the close-event source
		/// </summary>        
		[DefaultValue(null), Description("Control (or other component) whose Click event will close an FTP connection."),
		Editor(typeof(ClickSourceEditor), typeof(System.Drawing.Design.UITypeEditor)),
		Category("Click-Event Sources") ]
		public Component CloseEventSource
		{
			get
			{				
				return closeEventSource;
			}
			set
			{
				if (closeEventSource==value)
					return;

				closeEventSource = value;
				
				if (closeEventSource!=null)
				{					
					// This mirrors the connect setter. If connect was assigned first to the same
					// component, no close handler is added here.
					if(connectEventSource!=closeEventSource)
					{
						attachEvent(closeEventSource, new EventHandler(CloseEventSource_Click));
					}					
					if (closeEventSource is Control)
					{
						((Control)closeEventSource).ParentChanged += new EventHandler(EventSource_ParentChanged);
						attemptConnectionAutoConnect((Control)closeEventSource);
					}					
				}				
			}
		}

		//---------------------------------------------

		/// <summary>
		/// Gets or sets the refresh-event source
		/// </summary>		
		[DefaultValue(null), Description("Control (or other component) whose Click event will cause a refresh."),
		Editor(typeof(ClickSourceEditor), typeof(System.Drawing.Design.UITypeEditor)), 
		Category("Click-Event Sources") ]
		public Component RefreshEventSource
		{
			get
			{				
				return refreshEventSource;
			}
			set
			{
				if (refreshEventSource==value)
					return ;

				this.refreshEventSource = value;
				
				if (refreshEventSource!=null)
				{					
					attachEvent(refreshEventSource, new EventHandler(RefreshEventSource_Click));
					if (refreshEventSource is Control)
					{
						((Control)refreshEventSource).ParentChanged += new EventHandler(EventSource_ParentChanged);
						attemptConnectionAutoConnect((Control)refreshEventSource);	
					}
				}				
			}
		}

		//---------------------------------------------

		/// <summary>
		/// Gets or sets the stop-event source.
		/// </summary>
		[DefaultValue(null), Description("Control (or other component) whose Click event will stop a file-transfer."),
		Editor(typeof(ClickSourceEditor), typeof(System.Drawing.Design.UITypeEditor)), 
		Category("Click-Event Sources") ]
		public Component StopEventSource
		{
			get
			{				
				return stopEventSource;
			}
			set
			{	
				if (stopEventSource==value)
					return ;

				this.stopEventSource = value;
				
				if (stopEventSource!=null)
				{					
					attachEvent(stopEventSource, new EventHandler(StopEventSource_Click));
					if (stopEventSource is Control)
					{
						((Control)stopEventSource).ParentChanged += new EventHandler(EventSource_ParentChanged);
						attemptConnectionAutoConnect((Control)stopEventSource);
					}
				}				
			}
		}

		/// <summary>
		/// Gets or sets the load-event source.
		/// </summary>        
		[DefaultValue(null), Description("Control (or other component) whose Click event will open a dialog-box to select a file from which connection properties will be loaded."),
		Editor(typeof(ClickSourceEditor), typeof(System.Drawing.Design.UITypeEditor)), 
		Category("Click-Event Sources") ]
		public Component LoadEventSource
		{
			get
			{				
				return loadEventSource;
			}
			set
			{	
				if (loadEventSource==value)
					return ;

				this.loadEventSource = value;
				
				if (loadEventSource!=null)
				{					
					attachEvent(loadEventSource, new EventHandler(LoadEventSource_Click));
					if (loadEventSource is Control)
					{
						((Control)loadEventSource).ParentChanged += new EventHandler(EventSource_ParentChanged);
						attemptConnectionAutoConnect((Control)loadEventSource);
					}
				}				
			}
		}

		/// <summary>
		/// Gets or sets the save-event source.
		/// </summary>        
		[DefaultValue(null), Description("Control (or other component) whose Click event will open a dialog-box to select a file to which connection properties will be saved."),
		Editor(typeof(ClickSourceEditor), typeof(System.Drawing.Design.UITypeEditor)), 
		Category("Click-Event Sources") ]
		public Component SaveEventSource
		{
			get
			{				
				return saveEventSource;
			}
			set
			{	
				if (saveEventSource==value)
					return ;

				this.saveEventSource = value;
				
				if (saveEventSource!=null)
				{					
					attachEvent(saveEventSource, new EventHandler(SaveEventSource_Click));
					if (saveEventSource is Control)
					{
						((Control)saveEventSource).ParentChanged += new EventHandler(EventSource_ParentChanged);
						attemptConnectionAutoConnect((Control)saveEventSource);
					}
				}				
			}
		}

		/// <summary>
		/// Gets or sets the connection being controlled.
		/// </summary>        
		[Description("FTP connection being controlled."),
		Editor(typeof(ConnectionEditor), typeof(System.Drawing.Design.UITypeEditor)), 
		Category("Behavior") ]
		public ExFTPConnection Connection 
		{
			get
			{
				return connection;
			}
			set
			{				
				if (connection==value)
					return ;

				// At design time the value is only stored, so the designer never reacts to
				// connection events.
				if (!DesignMode)
				{
					// Detach event handling from the old connection.
					//
					if (connection!=null)
					{
						connection.Connecting -= new FTPConnectionEventHandler(ConnectionState_Connecting);
						connection.Connected -= new FTPConnectionEventHandler(ConnectionState_Connected);
						connection.Closing -= new FTPConnectionEventHandler(ConnectionState_Closing);
						connection.Closed -= new FTPConnectionEventHandler(ConnectionState_Closed);
						connection.Downloading -= new FTPFileTransferEventHandler(ConnectionState_Downloading);
						// Uploads share the download handlers, so the stop control follows
						// transfers in both directions.
						connection.Uploading -= new FTPFileTransferEventHandler(ConnectionState_Downloading);
						connection.Downloaded -= new FTPFileTransferEventHandler(ConnectionState_Downloaded);
						// Completed uploads disable the stop control just as completed downloads
						// do.
						connection.Uploaded -= new FTPFileTransferEventHandler(ConnectionState_Downloaded);
						connection.Error -= new FTPErrorEventHandler(ConnectionState_Error);    
						connection.DirectoryListing -= new FTPDirectoryListEventHandler(ConnectionState_DirectoryListing);
						connection.DirectoryListed -= new FTPDirectoryListEventHandler(ConnectionState_DirectoryListed);
					}

					// Attach event-handling to the new connection.
					//
					if (value!=null)
					{	
						// The handler set here must match the detach list above exactly. Otherwise
						// a replaced connection keeps calling into this controller.
						value.Connecting += new FTPConnectionEventHandler(ConnectionState_Connecting);
						value.Connected += new FTPConnectionEventHandler(ConnectionState_Connected);
						value.Closing += new FTPConnectionEventHandler(ConnectionState_Closing);
						value.Closed += new FTPConnectionEventHandler(ConnectionState_Closed);
						value.Downloading += new FTPFileTransferEventHandler(ConnectionState_Downloading);
						value.Uploading += new FTPFileTransferEventHandler(ConnectionState_Downloading);
						value.Downloaded += new FTPFileTransferEventHandler(ConnectionState_Downloaded);
						value.Uploaded += new FTPFileTransferEventHandler(ConnectionState_Downloaded);
						value.Error += new FTPErrorEventHandler(ConnectionState_Error);    
						value.DirectoryListing += new FTPDirectoryListEventHandler(ConnectionState_DirectoryListing);
						value.DirectoryListed += new FTPDirectoryListEventHandler(ConnectionState_DirectoryListed);
					}
				}
				// The field is assigned last, so the detach block above still sees the previous
				// connection.
				connection = value;
			}
		}

		/// <summary>
		/// Gets used to determine whether FTP errors are shown in 
		/// a message-box.
		/// </summary>
		[Category("Behavior"), Description("Determines whether FTP errors will be shown in a message-box."), DefaultValue(true)]
		public bool ShowErrors 
		{
			get
			{
				return showErrors ;
			}
			set
			{
				showErrors  = value ;
			}
		}

		/// <summary>
		/// Determines the dialog that is displayed when the load 
		/// event-source is clicked.
		/// </summary>
		[Category("Behavior"), Description("Dialog that is displayed when the LoadEventSource is clicked."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public OpenFileDialog LoadDialog
		{
			get
			{
				return loadDialog;
			}
		}

		/// <summary>
		/// Determines the dialog that is displayed when the save 
		/// event-source is clicked.
		/// </summary>
		[Category("Behavior"), Description("Dialog that is displayed when the SaveEventSource is clicked."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public SaveFileDialog SaveDialog
		{
			get
			{
				return saveDialog;
			}
		}

		/// <summary>
		/// Determines the most recent set up file loaded or saved.
		/// </summary>
		[Category("Behavior"), Description("Most recently loaded or save file.")]
		public string MostRecentFile
		{
			get
			{
				return mostRecentFile;
			}
			set
			{
				mostRecentFile = value;
			}
		}
		
		//---------------------------------------------

		/// <summary>
		/// Invoked whenever control is added/removed.
		/// </summary>
		/// <param name="sender">Object.</param>
		/// <param name="e">Args</param>
		private void EventSource_ParentChanged(object sender, EventArgs e)
		{
			Control ctrl = (Control)sender ;

			// FindForm returns null while the control is not yet on a form. The handler runs again
			// when it is later placed on one.
			Form f = ctrl.FindForm() ;

			if (f != null) 
			{
				attachControlHandlers(f);
			}			
		}

		/// <summary>
		/// Invoked when the control-handlers have been attached.
		/// </summary>
		/// <param name="sender">Object.</param>
		/// <param name="e">Args</param>
		private void Control_Load(object sender, EventArgs e)
		{
			// Controls need refreshing according to the type of connection.
			//
			setControlActive(CloseEventSource, (Connection!=null)&&(Connection.IsConnected));
			// With no connection every source is disabled. Connect and Load are enabled only while
			// disconnected.
			setControlActive(ConnectEventSource, (Connection!=null)&&(!Connection.IsConnected));
			setControlActive(RefreshEventSource, (Connection!=null)&&(Connection.IsConnected));
			// Stop reflects an in-progress transfer rather than the connection state.
			setControlActive(StopEventSource, (Connection!=null)&&(Connection.IsTransferring));
			setControlActive(LoadEventSource, (Connection!=null)&&(!Connection.IsConnected));			
		}

		/// <summary>
		/// Invoked when the connect event-source has been clicked. Attempts
		/// to connect to the remote host.
		/// </summary>
		/// <param name="sender">The component that was clicked.</param>
		/// <param name="e">Details of the event.</param>
		private void ConnectEventSource_Click(object sender, EventArgs e)
		{			
			Connect();
		}

		/// <summary>
		/// Invoked when the close event-source has been clicked. Closes
		/// the connection.
		/// </summary>
		/// <param name="sender">The component that was clicked.</param>
		/// <param name="e">Details of the event.</param>
		private void CloseEventSource_Click(object sender, EventArgs e)
		{
			Close();			
		}

		/// <summary>
		/// Invoked when the refresh event-source has been clicked. Refreshes
		/// the remote directory listing.
		/// </summary>
		/// <param name="sender">The component that was clicked.</param>
		/// <param name="e">Details of the event.</param>
		private void RefreshEventSource_Click(object sender, EventArgs e)
		{
			Refresh();
		}

		/// <summary>
		/// Invoked when the stop event-source has been clicked. 
		/// </summary>
		/// <param name="sender">The component that was clicked.</param>
		/// <param name="e">Details of the event.</param>
		private void StopEventSource_Click(object sender, EventArgs e)
		{
			Stop();
		}

		/// <summary>
		/// Invoked when the load event-source has been clicked. 
		/// </summary>
		/// <param name="sender">The component that was clicked.</param>
		/// <param name="e">Details of the event.</param>
		private void LoadEventSource_Click(object sender, EventArgs e)
		{
			Load();
		}

		/// <summary>
		/// Invoked when the save event-source has been clicked. 
		/// </summary>
		/// <param name="sender">The component that was clicked.</param>
		/// <param name="e">Details of the event.</param>
		private void SaveEventSource_Click(object sender, EventArgs e)
		{
			Save();
		}

		/// <summary>
		/// Invoked when the connection-state changes to 'connecting'.
		/// </summary>
		/// <param name="sender">Document.</param>
		/// <param name="args">Args.</param>		
		private void ConnectionState_Connecting(object sender, FTPConnectionEventArgs args) 
		{
			// All sources stay disabled while a connect is in progress, so no second connect or
			// load can start.
			setControlActive(ConnectEventSource, false);
			setControlActive(CloseEventSource, false);
			setControlActive(RefreshEventSource, false);
			setControlActive(StopEventSource, false);
			setControlActive(LoadEventSource, false);			
		}

		/// <summary>
		/// Invoked when the connection-state changes to 'connected'.
		/// </summary>
		/// <param name="sender">Document.</param>
		/// <param name="args">Args.</param>
		private void ConnectionState_Connected(object sender, FTPConnectionEventArgs args) 
		{
			// Connected may fire without a live connection, so IsConnected decides which of
			// connect and close is enabled.
			if (Connection.IsConnected)
			{
				setControlActive(ConnectEventSource, false);
				setControlActive(CloseEventSource, true);					
			}
			else
			{
				setControlActive(CloseEventSource, false);
				setControlActive(ConnectEventSource, true);				
			}

			// Refresh follows the actual state. Stop is cleared because no transfer runs straight
			// after connecting.
			setControlActive(RefreshEventSource, Connection.IsConnected);
			setControlActive(StopEventSource, false);			
		}

		/// <summary>
		/// Invoked when the connection state changes into to 'Refreshing'.
		/// </summary>
		/// <param name="sender">Document.</param>
		/// <param name="args">Args.</param>
		private void ConnectionState_DirectoryListing(object sender, FTPDirectoryListEventArgs args) 
		{
			// Refresh stays disabled until DirectoryListed fires, so listings cannot overlap.
			setControlActive(RefreshEventSource, false);
		}

		/// <summary>
		/// Invoked when the connection state changes into to 'Refreshed'.
		/// </summary>
		/// <param name="sender">Document.</param>
		/// <param name="args">Args.</param>
		private void ConnectionState_DirectoryListed(object sender, FTPDirectoryListEventArgs args) 
		{
			setControlActive(RefreshEventSource, true);			
		}

		private void ConnectionState_Downloading(object sender, FTPFileTransferEventArgs args) 
		{
			// This handler also runs for Uploading.
			setControlActive(StopEventSource, true);			
		}

		private void ConnectionState_Downloaded(object sender, FTPFileTransferEventArgs args) 
		{
			// This handler also runs for Uploaded.
			setControlActive(StopEventSource, false);			
		}

		/// <summary>
		/// Invoked when the connection-state changes to 'closing'.
		/// </summary>
		/// <param name="sender">Document.</param>
		/// <param name="args">Args.</param>
		private void ConnectionState_Closing(object sender, FTPConnectionEventArgs args) 
		{			
			setControlActive(ConnectEventSource, false);			
			setControlActive(CloseEventSource, false);
			setControlActive(RefreshEventSource, false);
			// Stop stays enabled while closing if a transfer is still running, so it can still be
			// cancelled.
			setControlActive(StopEventSource, Connection.IsTransferring);			
		}

		/// <summary>
		/// Invoked whenever the connection-state changes to 'closed'.
		/// </summary>
		/// <param name="sender">Document.</param>
		/// <param name="args">Args.</param>
		private void ConnectionState_Closed(object sender, FTPConnectionEventArgs args) 
		{
			// Load is enabled again only once the connection is closed, matching the rule in
			// Control_Load.
			setControlActive(CloseEventSource, false);
			setControlActive(ConnectEventSource, true);
			setControlActive(RefreshEventSource, false);
			setControlActive(StopEventSource, false);
			setControlActive(LoadEventSource, true);			
		}

		/// <summary>
		/// Invoked when the connection-state changes into to 'Error'.
		/// </summary>
		/// <param name="sender">Document.</param>
		/// <param name="args">Args.</param>
		private void ConnectionState_Error(object sender, FTPErrorEventArgs args) 
		{
			if ( ShowErrors )
			{					
				// The dialog is shown on whichever thread raised the Error event.
				MessageBox.Show(args.Exception.Message, "FTP Error", MessageBoxButtons.OK,MessageBoxIcon.Hand);
			}			
		}

		/// <summary>
		/// Makes an FTP connection to the current server.
		/// @since ftplib-2.0
		/// </summary>
		public void Connect() 
		{
			try
			{
				if ((Connection!=null) && (!Connection.IsConnected)) 
				{
					// The connect is asynchronous with no callback or state, so its outcome
					// reaches the controls only through the connection events. An exception thrown
					// while starting it is discarded.
					this.Connection.BeginConnect(null, null);
				}
			}
			catch 
			{
				// This seems the most sensible thing to do.
			}
		}
		
		
		/// <summary>
		/// If the connection is open, closes it. If it 
		/// is closed, opens it with the same connection
		/// settings as before.
		/// @since ftplib-2.0
		/// </summary>
		public void Close() 
		{
			try 
			{
				if (Connection != null) 
				{
					// When closed, this reconnects with the existing settings, so a single button
					// can toggle the connection.
					if (!Connection.IsConnected) 
					{
						this.Connection.BeginConnect(null, null);
					} 
					else 
					{
						this.Connection.BeginClose(null, null);
					}
				}
			}
			catch
			{
			}
		}
		
		/// <summary>
		/// Cancel the current transfer.
		/// @since ftplib-2.0
		/// </summary>
		public void Stop() 
		{
			try
			{
				if ((Connection!=null) && (Connection.IsTransferring)) 
				{
					// Cancelling is attempted only while IsTransferring is true. An exception from
					// it is discarded.
					Connection.CancelTransfer();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Refresh the remote directory listing.
		/// </summary>		
		public void Refresh()
		{
			// The listing is fetched asynchronously. DirectoryListing and DirectoryListed drive
			// the refresh control.
			Connection.BeginGetFileInfos(null, null);
		}
		
		/// <summary>
		/// Loads FTP settings from a .ftp file. Shows
		/// a dialog-box.
		/// </summary>
		public void Load()
		{
			// Ask the user which file they want to load.
			//
			loadDialog.FileName = this.MostRecentFile;

			// parentForm may be null, and the dialog then has no explicit owner.
			if (loadDialog.ShowDialog(this.parentForm)==DialogResult.OK)
			{						
				try
				{					
					//Attempt to setup up FTP controls from the specified file.
					//
					Connection.Load(loadDialog.FileName);					
					// MostRecentFile changes only after Connection.Load succeeds, so a failed load
					// keeps the previous file.
					MostRecentFile = loadDialog.FileName;					

					// Make the save dialog-box's initial directory match the
					// directory that was just loaded from.
					//
					saveDialog.InitialDirectory  = Path.GetDirectoryName(loadDialog.FileName);
					// The save dialog is pre-set to the loaded file, so saving offers to overwrite
					// it.
					saveDialog.FileName = loadDialog.FileName;	
					
					if (this.parentForm!=null)
					{
						// Only the form's direct children are searched. An editor inside a panel
						// or other container is not refreshed.
						foreach (Control c in this.parentForm.Controls)
						{
							if (c is  EnterpriseDT.Net.Ftp.Forms.FTPConnectionEditor)
							{
								c.Refresh();
							}
						}
					}
				}
				// Any errors, and just tell the user the file cannot be loaded.
				catch (System.Exception e)
				{					
					if (ShowErrors)
					{					
						MessageBox.Show(e.Message, "FTP Load Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					} 
					else 
					{
						// With ShowErrors off the exception is rethrown unchanged to the caller of
						// Load.
						throw ;
					}
				}
			}
		}

		/// <summary>
		/// Reload FTP settings from the most recent .ftp file.
		/// </summary>
		public void Reload()
		{
			// A null, empty or whitespace-only name means there is no recent file, and nothing is
			// loaded.
			if ((MostRecentFile != null) && (MostRecentFile.Trim().Length > 0))
			{
				// Just load from the most recent file.
				//
				Connection.Load( MostRecentFile );
			}
		}

		/// <summary>
		/// Saves FTP settings to a .ftp file.
		/// </summary>
		public void Save()
		{
			Save(null, null);
		}

		/// <summary>
		/// Saves FTP settings to a .ftp file.
		/// </summary>
		/// <param name="defaultFileName">Initial name of file.</param>
		/// <param name="initialDirectory">Directory that file is expected to be saved in.</param>
		public void Save(string defaultFileName, string initialDirectory)
		{		
			// Use the user-supplied initial directory if it exists.
			//
			if ((initialDirectory != null) && Directory.Exists( initialDirectory ))
			{				
				// A directory that does not exist is ignored, and the dialog keeps its previous
				// InitialDirectory.
				saveDialog.InitialDirectory = initialDirectory ;
			}
			
			// Use the user-supplied filename if available.
			//
			if (defaultFileName != null)
			{				
				// With a directory given, the name is combined with it. For example "a.ftp" in
				// "C:\x" becomes "C:\x\a.ftp".
				saveDialog.FileName = (initialDirectory != null) ? Path.Combine( initialDirectory, defaultFileName ) : defaultFileName;
			}

			// Otherwise use same file as last transfer has transferred to/from.
			//
			if (defaultFileName == null)
				saveDialog.FileName = this.MostRecentFile;	

			// Ask the user which file they want to save to and save to
			// that file.
			//
			if (saveDialog.ShowDialog(this.parentForm)==DialogResult.OK)
			{						
				try
				{						
					Connection.Save(saveDialog.FileName);
					// MostRecentFile changes only after Connection.Save succeeds.
					MostRecentFile = saveDialog.FileName;					

					// Make the load dialog-box's initial directory match the
					// directory that was just saved to.
					//
					loadDialog.InitialDirectory   = Path.GetDirectoryName(saveDialog.FileName);
					loadDialog.FileName = saveDialog.FileName;					
				}
				catch (System.Exception saveException)
				{					
					if (ShowErrors)
					{					
						MessageBox.Show(saveException.Message, "FTP Save Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					} 
					else 
					{
						// With ShowErrors off the exception is rethrown unchanged to the caller of
						// Save.
						throw ;
					}
				}
			}
		}

		//-----------------------------------------------------

		/// <summary>
		/// Invoked when the control is added/removed from a
		/// form.
		/// </summary>
		/// <param name="a">Control.</param>
		private void attemptConnectionAutoConnect(Control a ) 
		{
			Form f = a.FindForm();
			// This acts only at design time, only once the control is on a form, and only while no
			// connection is set.
			if (DesignMode && f != null && Connection == null) 
			{
				// The first ExFTPConnection found in the container is used, even when there are
				// several.
				foreach (object o in Container.Components)
				{
					if (o is ExFTPConnection )
					{
						Connection = ( ExFTPConnection) o ;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Attaches the load handler to the specified form, once.
		/// </summary>
		/// <param name="form">Form whose Load event is handled.</param>
		private void attachControlHandlers(Form form)
		{						
			// A single flag guards this, so once one form has the Load handler, later forms never
			// get it.
			if ((!controlHandlersAttached)&&(form!=null))
			{
				form.Load += new EventHandler(Control_Load);
				controlHandlersAttached = true ;
			}			
		}

		/// <summary>
		/// Attach an event-handler to the Click event
		/// of the specified object. This is done using reflection/introspection
		/// because the interface 'IFTPComponent' is also implemented by
		/// components that are available for .NET 1.0, and so in framework 1.0
		/// we cannot use the 'Control' class.
		/// </summary>
		/// <param name="targetObject">Object with a Click event.</param>
		/// <param name="handler">The handler to attach.</param>
		/// <returns>True if an eevnt-handler was attached, false otherwise.</returns>
		private bool attachEvent(object targetObject, EventHandler handler)
		{
			// GetEvent finds only a public event named exactly "Click". Callers ignore the false
			// result for components without one.
			System.Reflection.EventInfo clickEvent = targetObject.GetType().GetEvent("Click");

			if(clickEvent==null)
			{
				return false;
			}

			clickEvent.AddEventHandler(targetObject, handler);
			return true;
		}

		/// <summary>
		/// Set whether an object is enabled or not, based upon
		/// its 'Enabled' property. This is implemented using reflection
		/// becuase the 'IFTPComponent' interface is also implemented by FTP
		/// components in non-Framework FTP projects, which makes it unsafe
		/// to use the 'Control' type.
		/// </summary>
		/// <param name="targetObject">Object with a boolean 'Enabled' property.</param>
		/// <param name="enabled">The value to set the 'Enabled' property.</param>
		/// <returns>True if the control has an 'Enabled' property, false if not.</returns>
		private bool setControlActive(object targetObject, bool enabled)
		{
			// If control is null, then stop as this
			// may occur if the component is linked
			// to a non-visual component.
			//
			if (targetObject==null)
				return false;

			// Try to determine whether the control object
			// has an Enabled property.
			//
			System.Reflection.PropertyInfo enabledProp = targetObject.GetType().GetProperty("Enabled");
			
			// Enabled must be a writable bool property. Anything else leaves the target untouched
			// and returns false.
			if ((enabledProp!=null)&&(enabledProp.CanWrite)&&(enabledProp.PropertyType==typeof(bool)))
			{
				// Setting the 'Enabled' requries that this method
				// is called on the parent-window thread.
				//
                try
                {
                    // Connection is dereferenced here, and any exception in this block is
                    // discarded without changing Enabled.
                    if (Connection.ParentControl != null)
                    {
                        // BeginInvoke posts the change to the ParentControl's thread and returns
                        // at once. Successive calls apply in the order they are posted.
                        Connection.ParentControl.BeginInvoke(
                            new MethodInvoker(delegate() { enabledProp.SetValue(targetObject, enabled, new object[0]); }));
                    }
                    else enabledProp.SetValue(targetObject, enabled, new object[0]);
                }
                catch (Exception)
                {
                }

				// True means only that a writable Enabled property exists. With BeginInvoke the
				// value may not be applied yet.
				return true;				
			}

			return false;
		}

		#region IFTPLinkable Members

		/// <summary>
		/// Attempts the event-handling.
		/// </summary>
		/// <param name="component">Component.</param>
		public void LinkComponent(IFTPComponent component)
		{
			// Any other IFTPComponent is ignored, and a matching one replaces the current
			// connection through the Connection setter.
			if (component is ExFTPConnection )
			{
				Connection = (ExFTPConnection ) component;
			}								
		}

		#endregion

	}
}
