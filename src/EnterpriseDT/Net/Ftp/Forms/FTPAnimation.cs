using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Forms;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp.Forms
{
	/// <summary>
	/// Summary description for FTPAnimation. An non-interactive control providing visual feedback of FTP operations.
	/// </summary>
	[DefaultProperty("Connection"), Obsolete("This component is no longer supported.")]
	internal class FTPAnimation : FTPControl
	{
		#region Class Members
		/// <summary>
		/// Logging class.
		/// </summary>
		private static Logger logger = Logger.GetLogger("FTPAnimation");

		/// <summary>
		/// Delegate for thread-safe picture operations.
		/// </summary>
		private delegate void ShowPictureCallback(PictureBox picture);
		/// <summary>
		/// Delegate for thread-safe reset operations.
		/// </summary>
		private delegate void ResetViewCallback();

		/// <summary>
		/// The image of delete operation.
		/// </summary>
		private System.Windows.Forms.PictureBox deletePictureBox;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		/// <summary>
		/// The image of upload operation.
		/// </summary>
		private System.Windows.Forms.PictureBox uploadPictureBox;
		/// <summary>
		/// The image of download operation.
		/// </summary>
		private System.Windows.Forms.PictureBox downloadPictureBox;
		/// <summary>
		/// The image of directory listing operation.
		/// </summary>
		private System.Windows.Forms.PictureBox findPictureBox;
		/// <summary>
		/// Shown only in design mode, and only when no connection is set. It stays out of the
		/// images list so that SetIdle never hides it.
		/// </summary>
		private System.Windows.Forms.Label warningLabel;
		/// <summary>
		/// Holds the picture boxes that SetImage switches between. A picture box not in this list
		/// keeps its visibility when another picture is shown.
		/// </summary>
		private System.Collections.ArrayList images;
		#endregion

		#region Constructor/Destructor
		/// <summary>
		/// Class constructor.
		/// </summary>
		internal FTPAnimation()
		{
			// Required by the VS .NET WinForms designer.
			InitializeComponent();

			// Construct the animation objects.
			images = new ArrayList();
			// Every operation picture must be added here, or SetIdle will leave it visible. The
			// order of the list does not matter.
			images.Add(uploadPictureBox);
			images.Add(downloadPictureBox);
			images.Add(findPictureBox);
			images.Add(deletePictureBox);

			// Set everything to idle.
			SetIdle();
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Setting Connection to null below runs the property setter. Outside design mode that
			// unhooks every handler, so the connection no longer raises events into a disposed
			// control.
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}

				// Clean-up event handlers
				if (Connection != null)
					Connection = null;
			}
			// Called in both paths, so the base control releases its own resources even when
			// finalizing.
			base.Dispose( disposing );
		}
		/// <summary>
		/// Required designer method.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FTPAnimation));
			this.downloadPictureBox = new System.Windows.Forms.PictureBox();
			this.uploadPictureBox = new System.Windows.Forms.PictureBox();
			this.findPictureBox = new System.Windows.Forms.PictureBox();
			this.deletePictureBox = new System.Windows.Forms.PictureBox();
			this.warningLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			//
			// downloadPictureBox
			//
			this.downloadPictureBox.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.downloadPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("downloadPictureBox.Image")));
			this.downloadPictureBox.Location = new System.Drawing.Point(22, 12);
			this.downloadPictureBox.Name = "downloadPictureBox";
			this.downloadPictureBox.Size = new System.Drawing.Size(260, 40);
			this.downloadPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.downloadPictureBox.TabIndex = 1;
			this.downloadPictureBox.TabStop = false;
			//
			// uploadPictureBox
			//
			this.uploadPictureBox.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.uploadPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("uploadPictureBox.Image")));
			this.uploadPictureBox.Location = new System.Drawing.Point(20, 12);
			this.uploadPictureBox.Name = "uploadPictureBox";
			this.uploadPictureBox.Size = new System.Drawing.Size(260, 40);
			this.uploadPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.uploadPictureBox.TabIndex = 2;
			this.uploadPictureBox.TabStop = false;
			//
			// findPictureBox
			//
			this.findPictureBox.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.findPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("findPictureBox.Image")));
			this.findPictureBox.Location = new System.Drawing.Point(111, 8);
			this.findPictureBox.Name = "findPictureBox";
			this.findPictureBox.Size = new System.Drawing.Size(80, 50);
			this.findPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.findPictureBox.TabIndex = 3;
			this.findPictureBox.TabStop = false;
			//
			// deletePictureBox
			//
			this.deletePictureBox.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.deletePictureBox.Image = ((System.Drawing.Image)(resources.GetObject("deletePictureBox.Image")));
			this.deletePictureBox.Location = new System.Drawing.Point(0, 2);
			this.deletePictureBox.Name = "deletePictureBox";
			this.deletePictureBox.Size = new System.Drawing.Size(304, 60);
			this.deletePictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.deletePictureBox.TabIndex = 4;
			this.deletePictureBox.TabStop = false;
			//
			// warningLabel
			//
			this.warningLabel.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.warningLabel.BackColor = System.Drawing.SystemColors.Control;
			this.warningLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.warningLabel.Dock = DockStyle.Top;
			this.warningLabel.ForeColor = Color.Red;
			this.warningLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.warningLabel.Location = new System.Drawing.Point(60, 21);
			this.warningLabel.Name = "warningLabel";
			this.warningLabel.Size = new System.Drawing.Size(184, 23);
			this.warningLabel.TabIndex = 8;
			this.warningLabel.Text = "FTP Connection property not set";
			this.warningLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.warningLabel.Visible = false;
			//
			// FTPAnimation
			//
			this.Controls.Add(this.findPictureBox);
			this.Controls.Add(this.downloadPictureBox);
			this.Controls.Add(this.deletePictureBox);
			this.Controls.Add(this.uploadPictureBox);
			this.Controls.Add(this.warningLabel);
			this.Name = "FTPAnimation";
			this.Size = new System.Drawing.Size(304, 64);
			this.Load += new System.EventHandler(this.FTPAnimation_Load);
			this.ResumeLayout(false);
		}
		#endregion

		#region Public Properties/Methods
		/// <summary>
		/// The FTP connection component. <see cref="ExFTPConnection">ExFTPConnection Class</see>
		/// </summary>
		[Description("FTP connection to use for FTP operations."),
		  Category("Behavior")]
		public override ExFTPConnection Connection
		{
			get
			{
				return base.Connection;
			}
			set 
			{
				// Returning early for the same instance skips a needless unhook, rehook and base
				// assignment.
				if (Connection == value)
					return;

				// Handlers are attached only at run time, so the designer surface never animates.
				// UnHookEvents reads the old instance from Connection, so it must run before
				// base.Connection is replaced.
				if (!DesignMode)
				{
					// Unhook events on the old connection if there was one
					if (Connection != null)
						UnHookEvents();

					// Hook up events if the need is there
					if (value != null)
						HookEvents(value);
				}
				else
				{
					// Don't use the actual connection as it may be changed.
					this.warningLabel.Visible = (Connection == null);
					// The label is added to Controls last, which puts it lowest in z-order under
					// the overlapping picture boxes. Bringing it to the front keeps the warning
					// visible.
					this.warningLabel.BringToFront();
				}

				// Call the base method to goose the designer
				base.Connection = value;

			} // set

		} // Connection
		#endregion

		#region Private Methods
		/// <summary>
		/// Hook Connection events to animate the pictures.
		/// </summary>
		/// <param name="connection">The FTP connection.</param>
		private void HookEvents(ExFTPConnection connection)
		{
			// {0} is the connection, {1} the parent form's name or "?" when the control is not yet
			// on a form, and {2} this control's name.
			logger.Debug("Adding event-handlers to {1}.{2} for connection {0}",
				connection.ToString(), ParentForm != null ? ParentForm.Name : "?", Name);

			// Connection Events
			connection.Connecting += new FTPConnectionEventHandler(connection_Connecting);
			// Each start event that shows a picture is paired with an end event that resets to
			// idle. Error also resets, so a failed operation does not leave a picture showing.
			connection.Connected += new FTPConnectionEventHandler(connection_Connected);

			// Directory Events
			connection.ServerDirectoryChanging += new FTPDirectoryEventHandler(connection_ServerDirectoryChanging);
			connection.ServerDirectoryChanged += new FTPDirectoryEventHandler(connection_ServerDirectoryChanged);

			// File transfer events
			connection.Downloading += new FTPFileTransferEventHandler(connection_Downloading);
			connection.Downloaded += new FTPFileTransferEventHandler(connection_Downloaded);
			connection.Uploading += new FTPFileTransferEventHandler(connection_Uploading);
			connection.Uploaded += new FTPFileTransferEventHandler(connection_Uploaded);
			connection.Deleting += new FTPFileTransferEventHandler(connection_Deleting);
			connection.Deleted += new FTPFileTransferEventHandler(connection_Deleted);

			// Error events
			connection.Error += new FTPErrorEventHandler(connection_Error);

			// Let the connection know it has a parent control
			connection.ParentControl = this;

		} // HookEvents
		// ---------------------------------------------------------------------
		/// <summary>
		/// UnHooks the events from the connection.
		/// </summary>
		private void UnHookEvents()
		{
			// Must remove exactly the handlers HookEvents adds. A new delegate instance removes
			// the old one because delegates compare equal by target and method.
			logger.Debug("Removing event-handlers from {1}.{2} for connection {0}",
				Connection.ToString(), ParentForm != null ? ParentForm.Name : "?", Name);

			// Connection Events
			Connection.Connecting	 -= new FTPConnectionEventHandler(connection_Connecting);
			Connection.Connected	 -= new FTPConnectionEventHandler(connection_Connected);

			// Directory Events
			Connection.ServerDirectoryChanging  -= new FTPDirectoryEventHandler(connection_ServerDirectoryChanging);
			Connection.ServerDirectoryChanged	-= new FTPDirectoryEventHandler(connection_ServerDirectoryChanged);

			// File transfer events
			Connection.Downloading -= new FTPFileTransferEventHandler(connection_Downloading);
			Connection.Downloaded  -= new FTPFileTransferEventHandler(connection_Downloaded);
			Connection.Uploading   -= new FTPFileTransferEventHandler(connection_Uploading);
			Connection.Uploaded	   -= new FTPFileTransferEventHandler(connection_Uploaded);
			Connection.Deleting	   -= new FTPFileTransferEventHandler(connection_Deleting);
			Connection.Deleted	   -= new FTPFileTransferEventHandler(connection_Deleted);

			// Error events
			Connection.Error -= new FTPErrorEventHandler(connection_Error);

		} // UnHookEvents
		// ---------------------------------------------------------------------
		/// <summary>
		/// Connection connecting event-handler.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void connection_Connecting(object sender, FTPConnectionEventArgs e)
		{
			// Animate the find file picture
			SetImage(findPictureBox);
		} // connection_Connecting
		// ---------------------------------------------------------------------
		/// <summary>
		/// Connection connected event-handler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void connection_Connected(object sender, FTPConnectionEventArgs e)
		{
			// Reset all pictures to idle
			if (!this.IsHandleCreated)
				return;
			// Connection events may be raised off the UI thread, so SetIdle is marshalled through
			// BeginInvoke. BeginInvoke throws when no window handle exists, so the event is
			// dropped until the handle is created.
			this.BeginInvoke(new ResetViewCallback(SetIdle));

		} // connection_Connected
		// ---------------------------------------------------------------------
		/// <summary>
		/// Connection server directory changing event-handler.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void connection_ServerDirectoryChanging(object sender, FTPDirectoryEventArgs e)
		{
			// Animate the find file picture
			SetImage(findPictureBox);
		} // connection_ServerDirectoryChanging
		// ---------------------------------------------------------------------
		/// <summary>
		/// Connection change server directory event-handler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void connection_ServerDirectoryChanged(object sender, FTPDirectoryEventArgs e)
		{
			// Reset all pictures to idle
			if (!this.IsHandleCreated)
				return;
			// Same marshalling and handle check as the Connected handler.
			this.BeginInvoke(new ResetViewCallback(SetIdle));

		} // connection_ServerDirectoryChanged
		// ---------------------------------------------------------------------
		/// <summary>
		/// Starts downloading picture.
		/// </summary>
		/// <param name="sender">The object starting download.</param>
		/// <param name="e">The download parameters.</param>
		private void connection_Downloading(object sender, FTPFileTransferEventArgs e)
		{
			// Animate the download picture
			SetImage(downloadPictureBox);

		} // connection_Downloading
		// ---------------------------------------------------------------------
		/// <summary>
		/// Stops downloading picture.
		/// </summary>
		/// <param name="sender">The object stopping download.</param>
		/// <param name="e">The download parameters.</param>
		private void connection_Downloaded(object sender, FTPFileTransferEventArgs e)
		{
			// Reset all pictures to idle
			if (!this.IsHandleCreated)
				return;
			this.BeginInvoke(new ResetViewCallback(SetIdle));

		} // connection_Downloaded
		// ---------------------------------------------------------------------
		/// <summary>
		/// Starts uploading picture.
		/// </summary>
		/// <param name="sender">The object starting upload.</param>
		/// <param name="e">The upload parameters.</param>
		private void connection_Uploading(object sender,FTPFileTransferEventArgs e)
		{
			// Animate the upload picture
			SetImage(uploadPictureBox);
		} // connection_Uploading
		// ---------------------------------------------------------------------
		/// <summary>
		/// Stops uploading picture.
		/// </summary>
		/// <param name="sender">The object stopping upload.</param>
		/// <param name="e">The upload parameters.</param>
		private void connection_Uploaded(object sender,FTPFileTransferEventArgs e)
		{
			// Reset all pictures to idle
			if (!this.IsHandleCreated)
				return;
			this.BeginInvoke(new ResetViewCallback(SetIdle));

		} // connection_Uploaded
		// ---------------------------------------------------------------------
		/// <summary>
		/// Starts delete picture.
		/// </summary>
		/// <param name="sender">The object starting deletion.</param>
		/// <param name="e">The deletion parameters.</param>
		private void connection_Deleting(object sender,FTPFileTransferEventArgs e)
		{
			// Animate the delete picture
			SetImage(deletePictureBox);
		} // connection_Deleting
		// ---------------------------------------------------------------------
		/// <summary>
		/// Stops delete picture.
		/// </summary>
		/// <param name="sender">The object stopping deletion.</param>
		/// <param name="e">The deletion parameters.</param>
		private void connection_Deleted(object sender,FTPFileTransferEventArgs e)
		{
			// Reset all pictures to idle
			if (!this.IsHandleCreated)
				return;
			this.BeginInvoke(new ResetViewCallback(SetIdle));

		} // connection_Deleted
		// ---------------------------------------------------------------------
		/// <summary>
		/// Stops all pictures.
		/// </summary>
		/// <param name="sender">The object throwing an error.</param>
		/// <param name="e">The error description.</param>
		private void connection_Error(object sender,FTPErrorEventArgs e)
		{
			// Log the error
			logger.Error("Connection Error",e.Exception);

			// Reset all pictures to idle
			if (!this.IsHandleCreated)
				return;
			// The error is logged before the handle check, so it is recorded even when the display
			// cannot be reset.
			this.BeginInvoke(new ResetViewCallback(SetIdle));

		} // connection_Error
		// ---------------------------------------------------------------------
		/// <summary>
		/// Shows only the given picture.
		/// </summary>
		/// <param name="picture">The picture to show.</param>
		private void SetImage(PictureBox picture)
		{
			// Exactly one box ends up visible when picture is in the list. When picture is null or
			// not in the list, every box is hidden.
			foreach (PictureBox pBox in images)
				pBox.Visible = (pBox == picture);

		} // SetImage
		// ---------------------------------------------------------------------
		/// <summary>
		/// Blanks all pictures.
		/// </summary>
		private void SetIdle()
		{
			// No box equals null, so all four pictures are hidden.
			SetImage(null);
		} // SetIdle
		// ---------------------------------------------------------------------
		private void FTPAnimation_Load(object sender, System.EventArgs e)
		{
			// We have to wait until design mode is actually over 
			// to test whether the FTP Connection is null.
			if (DesignMode)
			{
				// By Load the designer has applied the serialized properties, so this reflects the
				// connection actually set.
				this.warningLabel.Visible = (Connection == null);
			}

		} // FTPAnimation_Load
		#endregion

		/// <summary>
		/// Implementation of IFTPComponent. This method allows controls or components to be
		/// linked at design-time.
		/// </summary>
		/// <param name="component">The component to link to.</param>
		/// <remarks>Do not use this method.</remarks>
		public override void LinkComponent(EnterpriseDT.Net.Ftp.IFTPComponent component)
		{
			// Components of any other type are ignored. Assigning through the property runs the
			// same hook and warning logic as setting it directly.
			if (component is ExFTPConnection)
				Connection = (ExFTPConnection)component;

		} //LinkComponent
	} // class FTPAnimation

} // namespace EnterpriseDT.Net.Ftp.Forms
