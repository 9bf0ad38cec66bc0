/*
 * Shows the status of an FTP connection and the progress of its file transfers in a strip docked
 * along the top or bottom of a form. Assigning a connection subscribes a set of handlers to its
 * events; each handler first drops events that belong to a task other than the one being followed
 * in m_inTask, then either sets the status text or calls SetState. SetState passes the work to
 * ApplyTransferState through the base RunGUI helper. ApplyTransferState steps through Beginning,
 * Transferring and then Completed or Cancelled, smoothing the speed over a five-sample queue and
 * refreshing the labels at most about once a second. The stop button cancels the followed task or
 * the current transfer, and connection errors are raised again through this control's own Error
 * event.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;
namespace EnterpriseDT.Net.Ftp.Forms
{
	[ToolboxBitmap(typeof(FTPStatusBar)), DefaultProperty("Connection"), Obsolete("This component is no longer supported.")]
	public class FTPStatusBar : FTPControl
	{
		/// <summary>
		/// A timestamped cumulative byte count; the speed estimate compares the newest count with
		/// the sample taken five enqueues earlier.
		/// </summary>
		private class TransferSample
		{
			private DateTime m_time;

			/// <summary>
			/// Holds the cumulative bytes transferred at Time, including any resume offset, not the
			/// size of a file.
			/// </summary>
			private long m_fileSize;

			public DateTime Time
			{
				get
				{
					return this.m_time;
				}
				set
				{
					this.m_time = value;
				}
			}

			public long GetByteCount()
			{
				return this.m_fileSize;
			}

			public void SetByteCount(long byteCount)
			{
				this.m_fileSize = byteCount;
			}

			public TransferSample(DateTime time, long fileSize)
			{
				this.m_time = time;
				this.m_fileSize = fileSize;
			}
		}

		/// <summary>
		/// Texts the bar shows for each connection and transfer stage. The constructor sets each
		/// one to its DefaultValue, so the designer only writes out texts that were changed.
		/// </summary>
		public class Messages
		{
			private string m_textConnecting;

			private string m_textConnected;

			private string m_textConnectionFailure;

			private string m_textListing;

			private string m_textDownload;

			private string m_textDownloadComplete;

			private string m_textDownloadCancelled;

			private string m_textUpload;

			private string m_textUploadComplete;

			private string m_textUploadCancelled;

			[Description("Text displayed when connecting to a server."), Localizable(true), Category("Text"), DefaultValue("Connecting to")]
			public string TextConnecting
			{
				get
				{
					return this.m_textConnecting;
				}
				set
				{
					this.m_textConnecting = value;
				}
			}

			[Localizable(true), DefaultValue("Connected to"), Category("Text"), Description("Text displayed when a connection has been established.")]
			public string TextConnected
			{
				get
				{
					return this.m_textConnected;
				}
				set
				{
					this.m_textConnected = value;
				}
			}

			[Category("Text"), DefaultValue("Failed to connect to"), Description("Text displayed when an attempt to connect has failed."), Localizable(true)]
			public string TextConnectionFailure
			{
				get
				{
					return this.m_textConnectionFailure;
				}
				set
				{
					this.m_textConnectionFailure = value;
				}
			}

			[Category("Text"), DefaultValue("Listing"), Localizable(true), Description("Text displayed when a directory listing is being fetched.")]
			public string TextListing
			{
				get
				{
					return this.m_textListing;
				}
				set
				{
					this.m_textListing = value;
				}
			}

			[Category("Text"), DefaultValue("Downloading"), Localizable(true), Description("Text displayed when a file is being downloaded.")]
			public string TextDownload
			{
				get
				{
					return this.m_textDownload;
				}
				set
				{
					this.m_textDownload = value;
				}
			}

			[Description("Text displayed when a file has been downloaded."), Localizable(true), DefaultValue("Download complete"), Category("Text")]
			public string TextDownloadComplete
			{
				get
				{
					return this.m_textDownloadComplete;
				}
				set
				{
					this.m_textDownloadComplete = value;
				}
			}

			[Category("Text"), Localizable(true), DefaultValue("Download cancelled"), Description("Text displayed when a download has been cancelled.")]
			public string TextDownloadCancelled
			{
				get
				{
					return this.m_textDownloadCancelled;
				}
				set
				{
					this.m_textDownloadCancelled = value;
				}
			}

			[DefaultValue("Uploading"), Localizable(true), Category("Text"), Description("Text displayed when a file is being uploaded.")]
			public string TextUpload
			{
				get
				{
					return this.m_textUpload;
				}
				set
				{
					this.m_textUpload = value;
				}
			}

			[Description("Text displayed when a file has been uploaded."), DefaultValue("Upload complete"), Category("Text"), Localizable(true)]
			public string TextUploadComplete
			{
				get
				{
					return this.m_textUploadComplete;
				}
				set
				{
					this.m_textUploadComplete = value;
				}
			}

			[Localizable(true), DefaultValue("Upload cancelled"), Category("Text"), Description("Text displayed when a download has been cancelled.")]
			public string TextUploadCancelled
			{
				get
				{
					return this.m_textUploadCancelled;
				}
				set
				{
					this.m_textUploadCancelled = value;
				}
			}

			public Messages()
			{
				this.m_textConnecting = "Connecting to";
				this.m_textConnected = "Connected to";
				this.m_textConnectionFailure = "Failed to connect to";
				this.m_textListing = "Listing";
				this.m_textDownload = "Downloading";
				this.m_textDownloadComplete = "Download complete";
				this.m_textDownloadCancelled = "Download cancelled";
				this.m_textUpload = "Uploading";
				this.m_textUploadComplete = "Upload complete";
				this.m_textUploadCancelled = "Upload cancelled";
			}
		}

		/// <summary>
		/// Beginning resets the counters, Transferring samples progress, and Completed or Cancelled
		/// writes final figures and lets the transfer panel hide again.
		/// </summary>
		private enum State
		{
			Beginning,
			Transferring,
			Completed,
			Cancelled
		}

		/// <summary>
		/// Disposed in Dispose only when it is non-null.
		/// </summary>
		private System.ComponentModel.Container components;

		private Logger log;

		private bool m_visibleWhenIdle = true;

		private bool m_transferVisibleWhenIdle = false;

		/// <summary>
		/// While Inactive, the mouse handlers leave the button's look alone. Beginning sets it to
		/// Normal; Completed and Cancelled set it back to Inactive when the transfer panel is
		/// enabled.
		/// </summary>
		private ButtonState m_stopButtonState = ButtonState.Inactive;

		/// <summary>
		/// Picks the download or upload texts. The Uploading and Downloading handlers set it before
		/// any state change reads it.
		/// </summary>
		private bool m_downloading = false;

		/// <summary>
		/// Sliding window of at most five TransferSample items, used for the speed estimate.
		/// </summary>
		private Queue m_queue = new Queue();

		/// <summary>
		/// Starts at MinValue so the first sample that reaches the refresh check always updates the
		/// labels.
		/// </summary>
		private DateTime m_lastStatusUpdate = DateTime.MinValue;

		/// <summary>
		/// Each visibility flag below is kept in step with its child control by the matching
		/// property setter, and Beginning reads the flags to decide what to show.
		/// </summary>
		private bool m_transferVisible = true;

		private bool m_speedVisible = true;

		private bool m_fileSizeVisible = true;

		private bool m_precentageVisible = true;

		private bool m_timeLeftVisible = true;

		private Panel transferPanel;

		private ProgressBar progressBar;

		private Button stopButton;

		private System.Windows.Forms.Label timeLeftLabel;

		private System.Windows.Forms.Label percentageLabel;

		private System.Windows.Forms.Label speedLabel;

		private System.Windows.Forms.Label statusLabel;

		private System.Windows.Forms.Label sizeLabel;

		/// <summary>
		/// Smoothed speed in bytes per second. Zero means there is no estimate yet, so the first
		/// window speed replaces it instead of being blended in.
		/// </summary>
		private double m_speed;

		/// <summary>
		/// Set when a transfer begins; Completed uses it to work out elapsed time and average
		/// speed.
		/// </summary>
		private DateTime m_speedLastUpdate;

		/// <summary>
		/// Total bytes expected for the current transfer. A negative value means the size is
		/// unknown, which makes the progress bar indeterminate and hides the numeric labels.
		/// </summary>
		private long m_transferSize = -1L;

		/// <summary>
		/// Status shown at design time when no connection is assigned. The constructor replaces
		/// this initializer with the label text set in InitializeComponent.
		/// </summary>
		private string m_defaultStatusText = "FTP Connection property not set";

		private FTPStatusBar.Messages m_statusMessages = new FTPStatusBar.Messages();

		/// <summary>
		/// TaskID of the task being followed, or -1 for none. While it is 0 or more, every
		/// connection handler ignores events carrying another TaskID.
		/// </summary>
		private int m_inTask = -1;

		private FTPErrorEventHandler FTPError;

		/// <summary>
		/// The child controls are exposed with Content serialization so the designer saves their
		/// own property settings.
		/// </summary>
		[Description("Contains TimeLeftLabel, PercentageLabel, SpeedLabel, StopButton and ProgressBar.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Category("Components")]
		public Panel TransferPanel
		{
			get
			{
				return this.transferPanel;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Description("ProgressBar showing how much of the current transfer is complete."), Category("Components")]
		public ProgressBar ProgressBar
		{
			get
			{
				return this.progressBar;
			}
		}

		[Category("Components"), Description("Button that allows the user to interrupt the current transfer."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Button StopButton
		{
			get
			{
				return this.stopButton;
			}
		}

		[Description("Label showing the estimate time left for the current transfer."), Category("Components"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public System.Windows.Forms.Label TimeLeftLabel
		{
			get
			{
				return this.timeLeftLabel;
			}
		}

		[Category("Components"), Description("Label showing the percentage of completion of the current transfer."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public System.Windows.Forms.Label PercentageLabel
		{
			get
			{
				return this.percentageLabel;
			}
		}

		[Category("Components"), Description("Label showing the approximate current transfer speed."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public System.Windows.Forms.Label SpeedLabel
		{
			get
			{
				return this.speedLabel;
			}
		}

		[Description("Label showing various status messages."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Category("Components")]
		public System.Windows.Forms.Label StatusLabel
		{
			get
			{
				return this.statusLabel;
			}
		}

		[Category("Components"), Description("Label showing the size of the currently selected file."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public System.Windows.Forms.Label FileSizeLabel
		{
			get
			{
				return this.sizeLabel;
			}
		}

		/// <summary>
		/// Hidden from the property grid and IntelliSense; the value passes straight to the base
		/// control.
		/// </summary>
		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
		public override Image BackgroundImage
		{
			get
			{
				return base.BackgroundImage;
			}
			set
			{
				base.BackgroundImage = value;
			}
		}

		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
		public override string Text
		{
			get
			{
				return base.Text;
			}
			set
			{
				base.Text = value;
			}
		}

		/// <summary>
		/// The getter reads statusLabel at call time, while the setter routes the write through
		/// base.RunGUI.
		/// </summary>
		private string StatusText
		{
			get
			{
				return this.statusLabel.Text;
			}
			set
			{
				base.RunGUI(delegate
				{
					this.statusLabel.Text = value;
				});
			}
		}

		/// <summary>
		/// Top, Bottom, Fill and None are accepted; Left or Right throws ApplicationException
		/// before the base Dock is touched.
		/// </summary>
		[DefaultValue(DockStyle.Bottom), Localizable(true)]
		public override DockStyle Dock
		{
			get
			{
				return base.Dock;
			}
			set
			{
				if (value == DockStyle.Left || value == DockStyle.Right)
				{
					throw new ApplicationException(base.GetType().Name + " cannot be docked left or right.");
				}
				base.Dock = value;
			}
		}

		/// <summary>
		/// Outside design mode the old connection's handlers are removed before base.Connection is
		/// replaced, because UnregisterEventHandlers reads base.Connection to find what to detach.
		/// At design time only the label text changes: empty when a connection is set, the default
		/// text when it is null.
		/// </summary>
		[Category("Behavior"), Description("FTP connection for which to show status information.")]
		public override ExFTPConnection Connection
		{
			get
			{
				return base.Connection;
			}
			set
			{
				if (base.Connection == value)
				{
					return;
				}
				if (!base.DesignMode)
				{
					if (base.Connection != null)
					{
						this.UnregisterEventHandlers();
					}
					if (value != null)
					{
						this.RegisterEventHandlers(value);
					}
				}
				base.Connection = value;
				if (base.DesignMode)
				{
					this.statusLabel.Text = ((base.Connection != null) ? "" : this.m_defaultStatusText);
				}
			}
		}

		[DefaultValue(true), Category("Behavior"), Description("Controls whether or not the status-bar will be shown when no transfers are taking place.")]
		public bool VisibleWhenIdle
		{
			get
			{
				return this.m_visibleWhenIdle;
			}
			set
			{
				this.m_visibleWhenIdle = value;
			}
		}

		/// <summary>
		/// At design time, switching this from off to on also turns TransferVisible on so the panel
		/// appears in the preview. RefreshProperties.All makes the grid redraw the linked values.
		/// </summary>
		[RefreshProperties(RefreshProperties.All), Category("Behavior"), Description("Controls whether or not the transfer-specific section of the status-bar will be shown when no transfers are taking place."), DefaultValue(false)]
		public bool TransferVisibleWhenIdle
		{
			get
			{
				return this.m_transferVisibleWhenIdle;
			}
			set
			{
				if (base.DesignMode && !this.m_transferVisibleWhenIdle)
				{
					if (value)
					{
						this.TransferVisible = true;
					}
				}
				this.m_transferVisibleWhenIdle = value;
			}
		}

		[DefaultValue(true), Description("Controls whether or not the transfer-specific section of the status-bar will be shown."), Category("Behavior")]
		public bool TransferVisible
		{
			get
			{
				return this.m_transferVisible;
			}
			set
			{
				// The one chained assignment sets both the panel's Visible and the stored flag.
				this.m_transferVisible = (this.transferPanel.Visible = value);
			}
		}

		[DefaultValue(true), Category("Behavior"), Description("Controls whether or not the time-left field is visible.")]
		public bool TimeLeftVisible
		{
			get
			{
				return this.m_timeLeftVisible;
			}
			set
			{
				this.m_timeLeftVisible = (this.timeLeftLabel.Visible = value);
			}
		}

		[DefaultValue(true), Description("Controls whether or not the speed field is visible."), Category("Behavior")]
		public bool SpeedVisible
		{
			get
			{
				return this.m_speedVisible;
			}
			set
			{
				this.m_speedVisible = (this.speedLabel.Visible = value);
			}
		}

		[DefaultValue(true), Description("Controls whether or not the size field is visible."), Category("Behavior")]
		public bool FileSizeVisible
		{
			get
			{
				return this.m_fileSizeVisible;
			}
			set
			{
				this.m_fileSizeVisible = (this.sizeLabel.Visible = value);
			}
		}

		[DefaultValue(true), Description("Controls whether or not the percentage field is visible."), Category("Behavior")]
		public bool PercentageVisible
		{
			get
			{
				return this.m_precentageVisible;
			}
			set
			{
				this.m_precentageVisible = (this.percentageLabel.Visible = value);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public new ImeMode ImeMode
		{
			get
			{
				return base.ImeMode;
			}
			set
			{
				base.ImeMode = value;
			}
		}

		[DefaultValue(false)]
		public new bool TabStop
		{
			get
			{
				return base.TabStop;
			}
			set
			{
				base.TabStop = value;
			}
		}

		/// <summary>
		/// Get-only; Content serialization makes the designer save the nested message texts.
		/// </summary>
		[Category("Behavior"), Description("Status messages displayed to users."), TypeConverter(typeof(ExpandableObjectConverter)), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public FTPStatusBar.Messages UserMessages
		{
			get
			{
				return this.m_statusMessages;
			}
		}

		/// <summary>
		/// Subscribers get errors raised by the connection for the followed task, or for any task
		/// when none is followed.
		/// </summary>
		[Category("Behavior"), Description("Occurs the component encounters an error.")]
		public virtual event FTPErrorEventHandler Error
		{
			add
			{
				// Lock-free add: build the combined delegate from the value read, then swap it in
				// only if the field still holds that value. Otherwise retry with the newer value,
				// so two threads subscribing at once cannot lose each other's handler.
				FTPErrorEventHandler current = this.FTPError;
				FTPErrorEventHandler previous;
				do
				{
					previous = current;
					FTPErrorEventHandler combined = (FTPErrorEventHandler)Delegate.Combine(previous, value);
					current = Interlocked.CompareExchange<FTPErrorEventHandler>(ref this.FTPError, combined, previous);
				}
				while ((object)current != (object)previous);
			}
			remove
			{
				// Same compare-exchange retry loop as add, with Delegate.Remove in place of
				// Delegate.Combine.
				FTPErrorEventHandler current = this.FTPError;
				FTPErrorEventHandler previous;
				do
				{
					previous = current;
					FTPErrorEventHandler reduced = (FTPErrorEventHandler)Delegate.Remove(previous, value);
					current = Interlocked.CompareExchange<FTPErrorEventHandler>(ref this.FTPError, reduced, previous);
				}
				while ((object)current != (object)previous);
			}
		}

		/// <summary>
		/// Native calls used only by setProgressBarState to read and change the progress bar's
		/// window style and to send it a message.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "GetWindowLong")]
		private static extern int GetWindowLongAPI(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll", EntryPoint = "SetWindowLong")]
		private static extern int SetWindowLongAPI(IntPtr hWnd, int nIndex, int dwNewLong);

		[DllImport("User32", EntryPoint = "SendMessage", SetLastError = true)]
		private static extern int SendMessage(IntPtr hwnd, int uMsg, int wParam, int lParam);

		/// <summary>
		/// InitializeComponent must run first, since reading StatusText reads statusLabel. The
		/// default text becomes the label's designed text, which replaces the field initializer.
		/// </summary>
		public FTPStatusBar()
		{
			this.InitializeComponent();
			this.log = Logger.GetLogger("FTPStatusBar");
			this.m_stopButtonState = ButtonState.Inactive;
			this.m_defaultStatusText = this.StatusText;
			this.statusLabel.AutoEllipsis = true;
		}

		/// <summary>
		/// Setting Connection to null runs the setter, which detaches every handler outside design
		/// mode so the connection no longer calls into this control.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.components != null)
				{
					this.components.Dispose();
				}
				if (base.Connection != null)
				{
					this.Connection = null;
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the layout: statusLabel fills the space left of transferPanel, which is docked
		/// right at 332 by 16 pixels. Inside the panel the labels and stop button dock left and the
		/// progress bar fills the remaining width. Also wires the stop button's handlers and the
		/// Load handler.
		/// </summary>
		private void InitializeComponent()
		{
			this.transferPanel = new Panel();
			this.statusLabel = new System.Windows.Forms.Label();
			this.sizeLabel = new System.Windows.Forms.Label();
			this.speedLabel = new System.Windows.Forms.Label();
			this.percentageLabel = new System.Windows.Forms.Label();
			this.timeLeftLabel = new System.Windows.Forms.Label();
			this.stopButton = new Button();
			this.progressBar = new ProgressBar();
			this.transferPanel.SuspendLayout();
			base.SuspendLayout();
			this.transferPanel.Controls.Add(this.progressBar);
			this.transferPanel.Controls.Add(this.stopButton);
			this.transferPanel.Controls.Add(this.timeLeftLabel);
			this.transferPanel.Controls.Add(this.percentageLabel);
			this.transferPanel.Controls.Add(this.speedLabel);
			this.transferPanel.Controls.Add(this.sizeLabel);
			this.transferPanel.Dock = DockStyle.Right;
			this.transferPanel.Location = new System.Drawing.Point(210, 0);
			this.transferPanel.Name = "transferPanel";
			this.transferPanel.Size = new System.Drawing.Size(332, 16);
			this.transferPanel.TabIndex = 17;
			this.statusLabel.BackColor = SystemColors.Control;
			this.statusLabel.BorderStyle = BorderStyle.Fixed3D;
			this.statusLabel.Dock = DockStyle.Fill;
			this.statusLabel.Location = new System.Drawing.Point(0, 0);
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Size = new System.Drawing.Size(154, 16);
			this.statusLabel.TabIndex = 19;
			this.statusLabel.Text = "FTPConnection property not set.";
			this.sizeLabel.BackColor = SystemColors.Control;
			this.sizeLabel.BorderStyle = BorderStyle.Fixed3D;
			this.sizeLabel.Dock = DockStyle.Left;
			this.sizeLabel.Location = new System.Drawing.Point(0, 0);
			this.sizeLabel.Name = "sizeLabel";
			this.sizeLabel.Size = new System.Drawing.Size(56, 16);
			this.sizeLabel.TabIndex = 18;
			this.sizeLabel.TextAlign = ContentAlignment.TopRight;
			this.speedLabel.BackColor = SystemColors.Control;
			this.speedLabel.BorderStyle = BorderStyle.Fixed3D;
			this.speedLabel.Dock = DockStyle.Left;
			this.speedLabel.Location = new System.Drawing.Point(0, 0);
			this.speedLabel.Name = "speedLabel";
			this.speedLabel.Size = new System.Drawing.Size(66, 16);
			this.speedLabel.TabIndex = 20;
			this.speedLabel.TextAlign = ContentAlignment.TopRight;
			this.percentageLabel.BackColor = SystemColors.Control;
			this.percentageLabel.BorderStyle = BorderStyle.Fixed3D;
			this.percentageLabel.Dock = DockStyle.Left;
			this.percentageLabel.Location = new System.Drawing.Point(66, 0);
			this.percentageLabel.Name = "percentageLabel";
			this.percentageLabel.Size = new System.Drawing.Size(35, 16);
			this.percentageLabel.TabIndex = 21;
			this.percentageLabel.Text = "0%";
			this.percentageLabel.TextAlign = ContentAlignment.TopRight;
			this.timeLeftLabel.BackColor = SystemColors.Control;
			this.timeLeftLabel.BorderStyle = BorderStyle.Fixed3D;
			this.timeLeftLabel.Dock = DockStyle.Left;
			this.timeLeftLabel.Location = new System.Drawing.Point(101, 0);
			this.timeLeftLabel.Name = "timeLeftLabel";
			this.timeLeftLabel.Size = new System.Drawing.Size(59, 16);
			this.timeLeftLabel.TabIndex = 22;
			this.timeLeftLabel.Text = "00:00:00";
			this.timeLeftLabel.TextAlign = ContentAlignment.TopRight;
			this.stopButton.Dock = DockStyle.Left;
			this.stopButton.Location = new System.Drawing.Point(160, 0);
			this.stopButton.Name = "stopButton";
			this.stopButton.Size = new System.Drawing.Size(17, 16);
			this.stopButton.TabIndex = 23;
			this.stopButton.Click += new EventHandler(this.stopButton_Click);
			this.stopButton.MouseDown += new MouseEventHandler(this.stopButton_MouseDown);
			this.stopButton.MouseLeave += new EventHandler(this.stopButton_MouseLeave);
			this.stopButton.MouseUp += new MouseEventHandler(this.stopButton_MouseUp);
			this.stopButton.Paint += new PaintEventHandler(this.stopButton_Paint);
			this.progressBar.Dock = DockStyle.Fill;
			this.progressBar.Location = new System.Drawing.Point(177, 0);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(155, 16);
			this.progressBar.TabIndex = 24;
			base.Controls.Add(this.statusLabel);
			base.Controls.Add(this.transferPanel);
			base.Dock = DockStyle.Bottom;
			base.Name = "FTPStatusBar";
			base.Size = new System.Drawing.Size(500, 16);
			base.Load += new EventHandler(this.FTPStatusBar_Load);
			this.transferPanel.ResumeLayout(false);
			base.ResumeLayout(false);
		}

		/// <summary>
		/// Formats as "{address}:{port} {directory}" from the current connection; used once a
		/// directory change or listing has finished.
		/// </summary>
		private string GetCurrentStatusText()
		{
			return string.Format("{0}:{1} {2}", base.Connection.ServerAddress, base.Connection.ServerPort, base.Connection.ServerDirectory);
		}

		/// <summary>
		/// Records the task ID first so the handler's filter accepts this event, and later ones for
		/// the same task, until Uploaded or Downloaded clears it.
		/// </summary>
		internal void ForwardUploading(object sender, FTPFileTransferEventArgs e)
		{
			this.m_inTask = e.TaskID;
			this.Connection_Uploading(sender, e);
		}

		/// <summary>
		/// Same as ForwardUploading, for downloads.
		/// </summary>
		internal void ForwardDownloading(object sender, FTPFileTransferEventArgs e)
		{
			this.m_inTask = e.TaskID;
			this.Connection_Downloading(sender, e);
		}

		internal void ClearActiveTask()
		{
			this.m_inTask = -1;
		}

		/// <summary>
		/// True from a Forward call until the matching Uploaded or Downloaded event clears the
		/// task.
		/// </summary>
		internal bool HasActiveTask()
		{
			return this.m_inTask != -1;
		}

		/// <summary>
		/// Always visible in the designer, and visible at run time only when VisibleWhenIdle is
		/// set. The designer preview is filled with sample figures (28%, 3:45 left). At run time
		/// the labels are reset only when no task is being followed, so a task forwarded before
		/// Load is not wiped. In the designer, if no connection is set, the first ExFTPConnection
		/// found in the container is linked.
		/// </summary>
		private void FTPStatusBar_Load(object sender, EventArgs ea)
		{
			this.Visible = (this.DesignMode || this.VisibleWhenIdle);
			if (this.DesignMode)
			{
				this.StatusText = this.m_statusMessages.TextDownload + " filename";
				this.transferPanel.Visible = this.m_transferVisible;
				this.sizeLabel.Text = ByteSizeFormatter.Format(12345L);
				this.speedLabel.Text = ByteSizeFormatter.Format(3456L) + "/s";
				this.percentageLabel.Text = "28%";
				this.timeLeftLabel.Text = new TimeSpan(0, 3, 45).ToString();
				this.progressBar.Value = 28;
			}
			else
			{
				if (this.m_inTask < 0)
				{
					this.StatusText = "";
					this.timeLeftLabel.Text = "0:00";
					this.sizeLabel.Text = "0 KB";
					this.percentageLabel.Text = "0%";
					this.speedLabel.Text = "0 KB/s";
					this.transferPanel.Visible = this.m_transferVisibleWhenIdle;
					this.progressBar.Value = 0;
				}
			}
			if (this.DesignMode)
			{
				if (base.Container != null && base.Connection == null)
				{
					foreach (object current in base.Container.Components)
					{
						if (current is ExFTPConnection)
						{
							this.Connection = (ExFTPConnection)current;
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Each connection handler opens with this filter: with no followed task (-1) every event
		/// is shown, otherwise only events with the matching TaskID.
		/// </summary>
		private void Connection_Connecting(object sender, FTPConnectionEventArgs e)
		{
			if (this.m_inTask >= 0 && e.TaskID != this.m_inTask)
			{
				return;
			}
			this.StatusText = this.m_statusMessages.TextConnecting + " " + e.ServerAddress + ":" + e.ServerPort;
		}

		private void Connection_Connected(object sender, FTPConnectionEventArgs e)
		{
			if (this.m_inTask >= 0 && e.TaskID != this.m_inTask)
			{
				return;
			}
			string str;
			// IsConnected chooses the success or failure text; both are followed by address:port.
			if (e.IsConnected)
			{
				str = this.m_statusMessages.TextConnected;
			}
			else
			{
				str = this.m_statusMessages.TextConnectionFailure;
			}
			this.StatusText = str + " " + e.ServerAddress + ":" + e.ServerPort;
		}

		private void Connection_Closed(object sender, FTPConnectionEventArgs e)
		{
			if (this.m_inTask >= 0 && e.TaskID != this.m_inTask)
			{
				return;
			}
			this.StatusText = "";
		}

		private void Connection_ServerDirectoryChanged(object sender, FTPDirectoryEventArgs e)
		{
			if (this.m_inTask >= 0 && e.TaskID != this.m_inTask)
			{
				return;
			}
			this.StatusText = this.GetCurrentStatusText();
		}

		private void Connection_DirectoryListing(object sender, FTPDirectoryListEventArgs e)
		{
			if (this.m_inTask >= 0 && e.TaskID != this.m_inTask)
			{
				return;
			}
			this.StatusText = this.m_statusMessages.TextListing + " " + e.DirectoryPath;
		}

		private void Connection_DirectoryListed(object sender, FTPDirectoryListEventArgs e)
		{
			if (this.m_inTask >= 0 && e.TaskID != this.m_inTask)
			{
				return;
			}
			this.StatusText = this.GetCurrentStatusText();
		}

		/// <summary>
		/// The size comes from the local file, and the shown name is the local file name under the
		/// current server directory. m_downloading and m_transferSize are set before SetState
		/// because Beginning reads both.
		/// </summary>
		private void Connection_Uploading(object sender, FTPFileTransferEventArgs e)
		{
			if (this.m_inTask >= 0 && e.TaskID != this.m_inTask)
			{
				return;
			}
			this.m_downloading = false;
			this.m_transferSize = e.LocalFileSize;
			string text = PathUtil.Combine(base.Connection.ServerDirectory, Path.GetFileName(e.LocalFile));
			this.SetState(FTPStatusBar.State.Beginning, text, 0L);
		}

		/// <summary>
		/// The size comes from RemoteFileSize, and a negative value takes the unknown-size path in
		/// Beginning. The shown name is LocalFile under the server directory when given, otherwise
		/// RemotePath.
		/// </summary>
		private void Connection_Downloading(object sender, FTPFileTransferEventArgs e)
		{
			if (this.m_inTask >= 0 && e.TaskID != this.m_inTask)
			{
				return;
			}
			this.m_downloading = true;
			this.m_transferSize = e.RemoteFileSize;
			string text = (e.LocalFile != null) ? PathUtil.Combine(base.Connection.ServerDirectory, e.LocalFile) : e.RemotePath;
			this.SetState(FTPStatusBar.State.Beginning, text, 0L);
		}

		/// <summary>
		/// The resume offset is added so progress counts against the whole file; resuming at 4,000
		/// with 1,000 bytes sent reports 5,000.
		/// </summary>
		private void Connection_BytesTransferred(object sender, BytesTransferredEventArgs e)
		{
			if (this.m_inTask >= 0 && e.TaskID != this.m_inTask)
			{
				return;
			}
			this.SetState(FTPStatusBar.State.Transferring, e.RemoteFile, e.ByteCount + e.ResumeOffset);
		}

		/// <summary>
		/// Cancel picks Cancelled or Completed. m_transferSize is passed as the byte count, so the
		/// shared progress-bar step sets 100. The followed task is cleared afterward, so events
		/// from any task are shown again.
		/// </summary>
		private void Connection_Uploaded(object sender, FTPFileTransferEventArgs e)
		{
			if (this.m_inTask >= 0 && e.TaskID != this.m_inTask)
			{
				return;
			}
			this.SetState(e.Cancel ? FTPStatusBar.State.Cancelled : FTPStatusBar.State.Completed, e.RemoteFile, this.m_transferSize);
			this.ClearActiveTask();
		}

		/// <summary>
		/// Mirror of Connection_Uploaded for downloads.
		/// </summary>
		private void Connection_Downloaded(object sender, FTPFileTransferEventArgs e)
		{
			if (this.m_inTask >= 0 && e.TaskID != this.m_inTask)
			{
				return;
			}
			this.SetState(e.Cancel ? FTPStatusBar.State.Cancelled : FTPStatusBar.State.Completed, e.RemoteFile, this.m_transferSize);
			this.ClearActiveTask();
		}

		/// <summary>
		/// Raised again only when something is subscribed, through RunGUI, with this control as
		/// sender and the original event args.
		/// </summary>
		private void Connection_Error(object sender, FTPErrorEventArgs e)
		{
			if (this.m_inTask >= 0 && e.TaskID != this.m_inTask)
			{
				return;
			}
			if (this.FTPError != null)
			{
				base.RunGUI(delegate
				{
					this.FTPError(this, e);
				});
			}
		}

		/// <summary>
		/// With a followed task only that task is cancelled by ID; otherwise the connection's
		/// current transfer is cancelled.
		/// </summary>
		private void stopButton_Click(object obj, EventArgs ea)
		{
			if (this.m_inTask >= 0)
			{
				base.Connection.CancelTask(this.m_inTask);
				return;
			}
			base.Connection.CancelTransfer();
		}

		/// <summary>
		/// Draws the button face in the current state, then fills a square inset 5 pixels on each
		/// side: black when Normal, gray when Pushed or Inactive. At the designed 17 by 16 size the
		/// square is 7 by 6.
		/// </summary>
		private void stopButton_Paint(object obj, PaintEventArgs pea)
		{
			ControlPaint.DrawButton(pea.Graphics, 0, 0, this.stopButton.Width, this.stopButton.Height, this.m_stopButtonState);
			Brush brush = (this.m_stopButtonState == ButtonState.Normal) ? Brushes.Black : Brushes.Gray;
			pea.Graphics.FillRectangle(brush, 5, 5, this.stopButton.Width - 10, this.stopButton.Height - 10);
		}

		/// <summary>
		/// Mouse-down shows Pushed and mouse-up or leaving shows Normal; each invalidates the
		/// button so Paint redraws it. None of them act while the button is Inactive.
		/// </summary>
		private void stopButton_MouseDown(object obj, MouseEventArgs mea)
		{
			if (this.m_stopButtonState != ButtonState.Inactive)
			{
				this.m_stopButtonState = ButtonState.Pushed;
				this.stopButton.Invalidate();
			}
		}

		private void stopButton_MouseUp(object obj, MouseEventArgs mea)
		{
			if (this.m_stopButtonState != ButtonState.Inactive)
			{
				this.m_stopButtonState = ButtonState.Normal;
				this.stopButton.Invalidate();
			}
		}

		private void stopButton_MouseLeave(object obj, EventArgs ea)
		{
			if (this.m_stopButtonState != ButtonState.Inactive)
			{
				this.m_stopButtonState = ButtonState.Normal;
				this.stopButton.Invalidate();
			}
		}

		/// <summary>
		/// Logs the site and parent names, subscribes the twelve connection events, and sets the
		/// connection's ParentControl to this control.
		/// </summary>
		private void RegisterEventHandlers(ExFTPConnection c)
		{
			this.log.Debug("Adding event-handlers to {1}.{2} for connection {0}", new object[]
			{
				c.GetSite(),
				(this.ParentForm != null) ? this.ParentForm.Name : "?",
				base.Name
			});
			c.Connecting += new FTPConnectionEventHandler(this.Connection_Connecting);
			c.Connected += new FTPConnectionEventHandler(this.Connection_Connected);
			c.Closed += new FTPConnectionEventHandler(this.Connection_Closed);
			c.ServerDirectoryChanged += new FTPDirectoryEventHandler(this.Connection_ServerDirectoryChanged);
			c.DirectoryListing += new FTPDirectoryListEventHandler(this.Connection_DirectoryListing);
			c.DirectoryListed += new FTPDirectoryListEventHandler(this.Connection_DirectoryListed);
			c.Uploading += new FTPFileTransferEventHandler(this.Connection_Uploading);
			c.Uploaded += new FTPFileTransferEventHandler(this.Connection_Uploaded);
			c.Downloading += new FTPFileTransferEventHandler(this.Connection_Downloading);
			c.Downloaded += new FTPFileTransferEventHandler(this.Connection_Downloaded);
			c.BytesTransferred += new BytesTransferredHandler(this.Connection_BytesTransferred);
			c.Error += new FTPErrorEventHandler(this.Connection_Error);
			c.ParentControl = this;
		}

		/// <summary>
		/// Detaches the same twelve handlers from base.Connection, so it must run before that
		/// property is replaced. Removing with new delegate instances works because delegates
		/// compare equal by target and method.
		/// </summary>
		private void UnregisterEventHandlers()
		{
			this.log.Debug("Removing event-handlers from {1}.{2} for connection {0}", new object[]
			{
				base.Connection.GetSite(),
				(this.ParentForm != null) ? this.ParentForm.Name : "?",
				base.Name
			});
			base.Connection.Connecting -= new FTPConnectionEventHandler(this.Connection_Connecting);
			base.Connection.Connected -= new FTPConnectionEventHandler(this.Connection_Connected);
			base.Connection.Closed -= new FTPConnectionEventHandler(this.Connection_Closed);
			base.Connection.ServerDirectoryChanged -= new FTPDirectoryEventHandler(this.Connection_ServerDirectoryChanged);
			base.Connection.DirectoryListing -= new FTPDirectoryListEventHandler(this.Connection_DirectoryListing);
			base.Connection.DirectoryListed -= new FTPDirectoryListEventHandler(this.Connection_DirectoryListed);
			base.Connection.Uploading -= new FTPFileTransferEventHandler(this.Connection_Uploading);
			base.Connection.Uploaded -= new FTPFileTransferEventHandler(this.Connection_Uploaded);
			base.Connection.Downloading -= new FTPFileTransferEventHandler(this.Connection_Downloading);
			base.Connection.Downloaded -= new FTPFileTransferEventHandler(this.Connection_Downloaded);
			base.Connection.BytesTransferred -= new BytesTransferredHandler(this.Connection_BytesTransferred);
			base.Connection.Error -= new FTPErrorEventHandler(this.Connection_Error);
		}

		/// <summary>
		/// Indeterminate: read the style at index -16, set bit 8, write it back, then send message
		/// 1034 with wParam 1 and lParam 100. Otherwise the steps run in reverse: send 1034 with
		/// wParam 0, then clear bit 8 (masking with -9 keeps every bit except the one worth 8).
		/// Reading Handle creates the native progress bar if it does not exist yet.
		/// </summary>
		private void setProgressBarState(bool indeterminate)
		{
			if (indeterminate)
			{
				int style = FTPStatusBar.GetWindowLongAPI(this.progressBar.Handle, -16);
				FTPStatusBar.SetWindowLongAPI(this.progressBar.Handle, -16, style | 8);
				FTPStatusBar.SendMessage(this.progressBar.Handle, 1034, 1, 100);
				return;
			}
			FTPStatusBar.SendMessage(this.progressBar.Handle, 1034, 0, 100);
			int currentStyle = FTPStatusBar.GetWindowLongAPI(this.progressBar.Handle, -16);
			FTPStatusBar.SetWindowLongAPI(this.progressBar.Handle, -16, currentStyle & -9);
		}

		/// <summary>
		/// Does nothing once the control is disposed; otherwise the captured arguments are handed
		/// through RunGUI to ApplyTransferState.
		/// </summary>
		private void SetState(FTPStatusBar.State state, string fileName, long byteCount)
		{
			if (this.IsDisposed)
			{
				return;
			}
			base.RunGUI(delegate
			{
				this.ApplyTransferState(state, fileName, byteCount);
			});
		}

		private void ApplyTransferState(FTPStatusBar.State state, string fileName, long byteCount)
		{
			// Keeps only the part after the last '/'. For example "/pub/a.txt" becomes "a.txt",
			// while "/pub/" stays whole because nothing follows the slash.
			if (fileName != null && fileName.IndexOf('/') >= 0 && fileName.Length > fileName.LastIndexOf('/') + 1)
			{
				fileName = fileName.Substring(fileName.LastIndexOf('/') + 1);
			}
			switch (state)
			{
			// Resets the labels and stores the short name in statusLabel.Tag; Completed and
			// Cancelled read the name back from there. Each numeric label is shown only if its own
			// flag is on and the size is known.
			case FTPStatusBar.State.Beginning:
				this.StatusText = (this.m_downloading ? this.m_statusMessages.TextDownload : this.m_statusMessages.TextUpload);
				this.StatusText = this.StatusText + " " + fileName;
				this.timeLeftLabel.Text = "";
				this.percentageLabel.Text = "0%";
				this.speedLabel.Text = "0 KB/s";
				this.statusLabel.Tag = fileName;
				this.transferPanel.Visible = this.m_transferVisible;
				this.m_stopButtonState = ButtonState.Normal;
				this.setProgressBarState(this.m_transferSize < 0L);
				this.percentageLabel.Visible = (this.m_precentageVisible && ! (this.m_transferSize < 0L));
				this.timeLeftLabel.Visible = (this.m_timeLeftVisible && ! (this.m_transferSize < 0L));
				this.sizeLabel.Visible = (this.m_fileSizeVisible && ! (this.m_transferSize < 0L));
				this.speedLabel.Visible = (this.m_speedVisible && ! (this.m_transferSize < 0L));
				// Clears the old samples, zeroes the speed and records the start time used by
				// Completed.
				this.m_queue.Clear();
				this.m_speed = 0.0;
				this.m_speedLastUpdate = DateTime.Now;
				break;
			// Samples are taken only while the transfer panel is enabled. Nothing is calculated
			// until the sixth sample; from then on every call drops the oldest one.
			case FTPStatusBar.State.Transferring:
				if (this.m_transferVisible)
				{
					this.m_queue.Enqueue(new TransferSample(DateTime.Now, byteCount));
					if (this.m_queue.Count > 5)
					{
						TransferSample queueItem = (TransferSample)this.m_queue.Dequeue();
						TimeSpan sampleSpan = DateTime.Now - queueItem.Time;
						if (sampleSpan.TotalSeconds > 0.0)
						{
							// Example: the oldest sample is 10,000 bytes, the new count is 60,000
							// two seconds later, so the window speed is 25,000 B/s. With a
							// previous estimate of 20,000 the blend is 20,000×0.8 + 25,000×0.2 =
							// 21,000.
							double windowSpeed = (byteCount - queueItem.GetByteCount()) / sampleSpan.TotalSeconds;
							if (this.m_speed == 0.0)
							{
								this.m_speed = windowSpeed;
							}
							else
							{
								this.m_speed = this.m_speed * 0.8 + windowSpeed * 0.2;
							}
						}
						// Labels refresh only when more than a second has passed since the last
						// refresh; samples are still taken every call.
						TimeSpan sinceLastUpdate = DateTime.Now - this.m_lastStatusUpdate;
						if (sinceLastUpdate.TotalSeconds > 1.0)
						{
							this.m_lastStatusUpdate = DateTime.Now;
							this.sizeLabel.Text = ByteSizeFormatter.Format(byteCount);
							this.speedLabel.Text = ByteSizeFormatter.Format((long)this.m_speed) + "/s";
							if (this.m_transferSize >= 0L)
							{
								// Time left is remaining bytes over the smoothed speed, cut to
								// whole seconds. For example, 580,000 of 1,000,000 at 21,000 B/s
								// gives 20 s and 58%. The time label is only written when the
								// result is positive.
								long bytesLeft = this.m_transferSize - byteCount;
								double secondsLeft = bytesLeft / this.m_speed;
								TimeSpan timeLeft = new TimeSpan(0, 0, (int)secondsLeft);
								this.percentageLabel.Text = byteCount * 100L / this.m_transferSize + "%";
								if (timeLeft.Ticks > 0L)
								{
									this.timeLeftLabel.Text = timeLeft.ToString();
								}
							}
						}
					}
				}
				break;
			// Writes the final size and the "complete" text. When the panel is enabled it also
			// fills the bar, deactivates the stop button and hides the panel unless
			// TransferVisibleWhenIdle is set.
			case FTPStatusBar.State.Completed:
				fileName = (string)this.statusLabel.Tag;
				this.sizeLabel.Text = ByteSizeFormatter.Format(this.m_transferSize);
				this.StatusText = (this.m_downloading ? this.m_statusMessages.TextDownloadComplete : this.m_statusMessages.TextUploadComplete);
				if (this.m_transferVisible)
				{
					this.sizeLabel.Text = ByteSizeFormatter.Format(byteCount);
					this.percentageLabel.Text = "100%";
					this.progressBar.Value = 100;
					this.m_stopButtonState = ButtonState.Inactive;
					this.stopButton.Invalidate();
					this.transferPanel.Visible = (this.m_transferVisible && this.m_transferVisibleWhenIdle);
					TimeSpan elapsed = DateTime.Now - this.m_speedLastUpdate;
					// Drops the fraction of a second, so "00:01:23.4567890" becomes "00:01:23",
					// and this total time replaces the time-left figure.
					string text = elapsed.ToString();
					if (text.IndexOf(".") >= 0)
					{
						text = text.Substring(0, text.IndexOf("."));
					}
					this.timeLeftLabel.Text = text;
					if (elapsed.TotalSeconds > 0.0)
					{
						// Average speed over the whole transfer is the total size over elapsed
						// seconds; the zero check avoids dividing by zero.
						long averageSpeed = (long)(this.m_transferSize / elapsed.TotalSeconds);
						this.speedLabel.Text = ByteSizeFormatter.Format(averageSpeed) + "/s";
					}
				}
				break;
			// Status reads "name: " plus the cancel text, with the name taken from the Tag set in
			// Beginning.
			case FTPStatusBar.State.Cancelled:
				fileName = (string)this.statusLabel.Tag;
				this.sizeLabel.Text = ByteSizeFormatter.Format(this.m_transferSize);
				this.StatusText = fileName + ": " + (this.m_downloading ? this.m_statusMessages.TextDownloadCancelled : this.m_statusMessages.TextUploadCancelled);
				if (this.m_transferVisible)
				{
					this.sizeLabel.Text = ByteSizeFormatter.Format(this.m_transferSize);
					this.m_stopButtonState = ButtonState.Inactive;
					this.stopButton.Invalidate();
					this.transferPanel.Visible = (this.m_transferVisible && this.m_transferVisibleWhenIdle);
				}
				break;
			}
			// Shared by every state when the size is known and above zero, which also avoids
			// dividing by zero. 580,000 of 1,000,000 gives 58, and the result is clamped to 0 to
			// 100.
			if (this.m_transferVisible && this.progressBar.Visible && this.m_transferSize > 0L)
			{
				this.progressBar.Value = Math.Max(0, Math.Min(100, (int)(byteCount * 100L / this.m_transferSize)));
			}
			// With VisibleWhenIdle off, the whole bar is shown only while the connection reports
			// it is transferring.
			if (!this.m_visibleWhenIdle && base.Visible != base.Connection.IsTransferring)
			{
				base.Visible = base.Connection.IsTransferring;
			}
		}

		/// <summary>
		/// Only an ExFTPConnection is linked; any other component is ignored.
		/// </summary>
		public override void LinkComponent(IFTPComponent component)
		{
			if (component is ExFTPConnection)
			{
				this.Connection = (ExFTPConnection)component;
			}
		}
	}
}
