/*
 * Shows an ExFTPConnection's settings in a PropertyGrid through an FtpConnectionDescriptor proxy,
 * which is initialized from the connection and an FTPConnectionProperties set. Assigning
 * Connection outside design mode hooks the connection's Connecting, Connected, Closed,
 * PropertiesLoaded and PropertyChanged events. The handlers queue work onto the control's thread
 * to disable the grid while connecting, re-enable it on close, refresh the grid or re-raise
 * property changes. Refresh re-initializes the proxy and reselects it so the grid rereads its
 * values. A context menu offers Reset for the selected grid item. In design mode a warning label
 * marks a missing connection, and Load picks the container's first ExFTPConnection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Drawing;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using FtpTypeDescriptors;

namespace EnterpriseDT.Net.Ftp.Forms
{	
	/// <summary>
	/// Control that displays and edits the properties of an FTP connection.
	/// </summary>
	[
		Obsolete("This component is no longer supported."),
		DefaultProperty("Connection"),
		System.Drawing.ToolboxBitmap(typeof(FTPConnectionEditor)),
		DesignerSerializer(
			typeof(FTPConnectionEditorSerializer),
			typeof(CodeDomSerializer))
	]
	public class FTPConnectionEditor : FTPControl
	{
	
		/// <summary>
		/// The grid is given the proxy, not the connection itself; Refresh and the Connection and
		/// Properties setters swap its SelectedObject between the proxy and null.
		/// </summary>
		private PropertyGrid propGrid;
		
		/// <summary>
		/// Dispose calls Dispose on this container only when it is non-null.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Made visible only in design mode, and only while Connection is null.
		/// </summary>
		private Label warningLabel;

		/// <summary>
		/// Passed to proxy.Initialize with the connection. It stays null until Properties is set or
		/// a connection is assigned, at which point a default instance is created if none exists.
		/// </summary>
		private FTPConnectionProperties properties;
		/// <summary>
		/// Created once in the constructor and reused for every connection: Initialize binds it to
		/// a connection and property set, and ClearProperties empties it when there is no
		/// connection.
		/// </summary>
		private FtpConnectionDescriptor proxy;
		/// <summary>
		/// Built here rather than in InitializeComponent; strip_Opening resets its Enabled state
		/// each time the menu opens.
		/// </summary>
		private ToolStripMenuItem resetToolStripMenuItem;

		/// <summary>
		/// Creates an instance of this control.
		/// </summary>
		public FTPConnectionEditor()
		{
			// This call is required by the Windows.Forms Designer.
			proxy = new FtpConnectionDescriptor();
			// InitializeComponent creates propGrid, so it must run before the grid's context menu
			// is assigned below. The proxy is created first so that the Connection setter and
			// Refresh can use it.
			InitializeComponent();
			this.resetToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			// 
			// resetToolStripMenuItem
			// 
			this.resetToolStripMenuItem.Name = "resetToolStripMenuItem";
			this.resetToolStripMenuItem.Size = new System.Drawing.Size(77, 22);
			this.resetToolStripMenuItem.Text = "Reset";
			this.resetToolStripMenuItem.Click += new System.EventHandler(this.resetToolStripMenuItem_Click);
			
			// The strip is attached to the grid, not to this control. The ContextMenuStrip
			// override below reads and replaces this same grid menu.
			ContextMenuStrip strip = new ContextMenuStrip();
			strip.Items.Add(resetToolStripMenuItem);
			strip.Name = "menu";
			strip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			strip.ShowImageMargin = false;
			strip.Size = new System.Drawing.Size(78, 26);
			// Enables or disables Reset for whichever grid item is selected when the menu opens.
			strip.Opening += new CancelEventHandler(strip_Opening);
			propGrid.ContextMenuStrip = strip;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
				// Assigning null goes through the Connection setter. Outside design mode this
				// detaches this control's handlers from the connection, and it also clears the
				// grid.
				if (Connection != null) 
				{
					Connection = null;
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.propGrid = new System.Windows.Forms.PropertyGrid();
			this.warningLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			
			// 
			// propGrid
			// 
			this.propGrid.CommandsVisibleIfAvailable = false;
			this.propGrid.Dock = System.Windows.Forms.DockStyle.Fill;
			this.propGrid.LargeButtons = false;
			this.propGrid.LineColor = System.Drawing.SystemColors.ScrollBar;
			this.propGrid.Location = new System.Drawing.Point(0, 0);
			this.propGrid.Name = "propGrid";
			this.propGrid.PropertySort = PropertySort.Categorized;
			this.propGrid.Size = new System.Drawing.Size(216, 207);
			this.propGrid.TabIndex = 0;
			this.propGrid.Text = "propertyGrid1";
			this.propGrid.ToolbarVisible = false;
			this.propGrid.ViewBackColor = System.Drawing.SystemColors.Window;
			this.propGrid.ViewForeColor = System.Drawing.SystemColors.WindowText;
			// 
			// warningLabel
			//
			this.warningLabel.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.warningLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.warningLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.warningLabel.Dock = System.Windows.Forms.DockStyle.Top;
			this.warningLabel.ForeColor = System.Drawing.Color.Red;
			this.warningLabel.Location = new System.Drawing.Point(-4, -5);
			this.warningLabel.Name = "warningLabel";
			this.warningLabel.Size = new System.Drawing.Size(184, 23);
			this.warningLabel.TabIndex = 8;
			this.warningLabel.Text = "FTP Connection property not set";
			this.warningLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.warningLabel.Visible = false;
			// 
			// FTPConnectionEditor
			// 
			this.Controls.Add(this.propGrid);
			this.Controls.Add(this.warningLabel);
			this.Name = "FTPConnectionEditor";
			this.Size = new System.Drawing.Size(216, 207);
			this.Load += new System.EventHandler(this.FTPConnectionEditor_Load);
			this.ResumeLayout(false);
		}
		#endregion
		
		/// <summary>
		/// The currently selected FTP Connection.
		/// </summary>
		[RefreshProperties(RefreshProperties.All)]
		[Category("Behavior")]
		[Description("Currently select connection.")]
		public override EnterpriseDT.Net.Ftp.ExFTPConnection Connection
		{
			get
			{
				return base.Connection;
			}
			set
			{
				// Returns early on reassignment of the same connection, so its handlers are never
				// attached twice.
				if (Connection == value) 
				{
					return;
				}	

				// In design mode no handlers are wired, so connection events never enable or
				// disable the grid in the designer.
				if (!this.DesignMode)
				{
					// Handlers are removed while Connection still returns the old connection,
					// before base.Connection is changed below.
					if (Connection != null)
					{
						Connection.Connecting 		-= new FTPConnectionEventHandler(FTPConnectionEditor_ControlEnabling);
						Connection.Connected		-= new FTPConnectionEventHandler(FTPConnectionEditor_Connected);
						Connection.Closed			-= new FTPConnectionEventHandler(FTPConnectionEditor_ControlEnabled);
						Connection.PropertiesLoaded	-= new FTPLoadSaveEventHandler(Connection_FTPPropertiesLoaded);
						Connection.PropertyChanged	-= new PropertyChangedEventHandler(Connection_PropertyChanged);
					}
					if (value != null)
					{
						value.Connecting 		+= new FTPConnectionEventHandler(FTPConnectionEditor_ControlEnabling);
						value.Connected			+= new FTPConnectionEventHandler(FTPConnectionEditor_Connected);
						value.Closed			+= new FTPConnectionEventHandler(FTPConnectionEditor_ControlEnabled);
						value.PropertiesLoaded	+= new FTPLoadSaveEventHandler(Connection_FTPPropertiesLoaded);
						value.PropertyChanged	+= new PropertyChangedEventHandler(Connection_PropertyChanged);
						value.ParentControl = this;
					}
				}

				// From here on, Connection returns the new value, so the checks below act on it.
				base.Connection = value;
				if (Connection != null)
				{
					// A default property set is created only if no Properties value was
					// assigned earlier.
					if (properties == null)
					{
						properties = new FTPConnectionProperties();
					}
					// Example: assigning a connection while Properties is null creates a default
					// property set, binds the proxy to the connection and that set, and shows the
					// proxy in the grid.
					proxy.Initialize(Connection, properties);
					propGrid.SelectedObject = proxy;
					Refresh();
				}
				else 
				{
					proxy.ClearProperties();
					propGrid.SelectedObject = null;
				}

				// With no connection the warning label is shown and brought in front of the grid;
				// otherwise it is sent behind.
				if (this.DesignMode)
				{
					warningLabel.Visible = Connection == null;
					if (Connection == null)
					{
						warningLabel.BringToFront();
					}
					else
					{
						warningLabel.SendToBack();
					}
				}
			}
		}
		
		void Connection_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
            // Re-raises the connection's change through this control's PropertyChanged event, with
            // this control as sender and the same event args, via the connection's InvokeDelegate.
            Connection.InvokeDelegate(true, true, new PropertyChangedDelegate(delegate(PropertyChangedEventArgs pce)
            {
                // Nothing happens when no handler is subscribed.
                if (PropertyChanged_ != null)
				{
					PropertyChanged_(this, pce);
				}
            }), e);
		}
		
		void Connection_FTPPropertiesLoaded(object sender, FTPLoadSaveEventArgs e)
		{
            // Rebuilds the grid after the connection loads its properties, so it shows the loaded
            // values.
            Connection.InvokeDelegate(true, true, new MethodInvoker(delegate()
            {
                Refresh();
            }));
		}

		/// <summary>
		/// The currently selected FTP Connection properties to edit.
		/// </summary>
		/// <remarks>
		/// This property returns the actual object being used by the property browser,
		/// therefore setting a property on this class will also update the component
		/// properties shown by the browser.
		/// </remarks>
		[	
			DefaultValue(null),
			
			Editor(
				typeof(FTPConnectionPropertiesEditor),
				typeof(System.Drawing.Design.UITypeEditor)),
			Description("Controls which properties are displayed."),
			Category("Behavior")
		]
		public FTPConnectionProperties Properties
		{
			get 
			{
				return properties;
			}
			set
			{
				// With a connection, null is replaced by a default set so the proxy always has
				// one. Without a connection the value, even null, is stored as given and the grid
				// is cleared; the Connection setter later creates a default set if it is still
				// null.
				if (Connection != null)
				{	
					if (value == null)
					{
						properties = new FTPConnectionProperties();
					}
					else
					{
						properties = value;
					}
				
					// Selecting the proxy first makes Refresh's non-null check pass, so Refresh
					// re-initializes the proxy with the new property set.
					propGrid.SelectedObject = proxy;
					Refresh();
				}
				else
				{
					properties = value;
					proxy.ClearProperties();
					propGrid.SelectedObject = null;
				}
			}
		}
		
		/// <summary>
		/// Gets/sets the context menu to use for the property sheet. If no context menu is
		/// set the control will use its own.
		/// </summary>
		public override ContextMenuStrip ContextMenuStrip 
		{
			// Reads and writes go to the grid's menu. Once it is replaced, the Reset item built in
			// the constructor no longer appears, although its Opening handler stays on the old
			// strip.
			get
			{
				return propGrid.ContextMenuStrip;
			}
			set
			{
				propGrid.ContextMenuStrip = value;
			}
		}
		
		/// <summary>
		/// Gets/sets whether or not scrolling is automatically enabled.
		/// </summary>
		[Browsable(false)]
		public override bool AutoScroll 
		{
			get
			{
				return base.AutoScroll;
			}
			set
			{
				base.AutoScroll = value;
			}
		}
		
		/// <summary>
		/// The background color of this control.
		/// </summary>
		public override Color BackColor
		{
			get
			{
				return base.BackColor;
			}
			set
			{
				// Sets the grid as well as the control, so both share one background color.
				propGrid.BackColor = value;
				base.BackColor = value;
			}
		}
		
		/// <summary>
		/// The background image of this control.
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
		
		/// <summary>
		/// Gets the point at which the context menu will be shown when it is activated.
		/// </summary>
		[
			Browsable(false), EditorBrowsable(EditorBrowsableState.Advanced),
			DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
			Description("Location at which the context menu will be displayed."),
			Category("Appearance")
		]
		public Point ContextMenuDefaultLocation
		{
			get
			{
				return propGrid.ContextMenuDefaultLocation;
			}
		}
		
		/// <summary>
		/// Foreground color of this control.
		/// </summary>
		[Browsable(false)]
		public override Color ForeColor
		{
			get
			{
				return base.ForeColor;
			}
			set
			{
				base.ForeColor = value;
			}
		}
		
		/// <summary>
		/// Background color of help pane.
		/// </summary>
		[
			Description("Background color of the help pane."),
			Category("Appearance")
		]
		public Color HelpBackColor
		{
			get
			{
				return propGrid.HelpBackColor;
			}
			set
			{
				propGrid.HelpBackColor = value;
			}
		}
		
		/// <summary>
		/// Foreground color of the help pane.
		/// </summary>
		[
			Description("Foreground color of the help pane."),
			Category("Appearance")
		]
		public Color HelpForeColor
		{
			get
			{
				return propGrid.HelpForeColor;
			}
			set
			{
				propGrid.HelpForeColor = value;
			}
		}

		/// <summary>
		/// Gets/sets whether or not the help pane is visible.
		/// </summary>
		[
			Description("Determines whether or not the help pane is visible."),
			Localizable(true), 
			Category("Appearance"), 
			DefaultValue(true)
		]
		public virtual bool HelpVisible
		{
			get
			{
				return propGrid.HelpVisible;
			}
			set
			{
				propGrid.HelpVisible = value;
			}
		}
		
		/// <summary>
		/// Gets/sets the line color.
		/// </summary>
		[
			Description("Color of lines used within editor."),
			Category("Appearance")
		]
		public Color LineColor
		{
			get
			{
				return propGrid.LineColor;
			}
			set
			{
				propGrid.LineColor = value;
			}
		}

		/// <summary>
		/// Gets/sets the property sort.
		/// </summary>
		[
			Category("Appearance"),
			Description("Method by which properties are sorted."),
			DefaultValue(PropertySort.Categorized)
		]
		public PropertySort PropertySort
		{
			get
			{
				return propGrid.PropertySort;
			}
			set
			{
				propGrid.PropertySort = value;
			}
		}
		
		/// <summary>
		/// Gets/sets the current grid item.
		/// </summary>
		[
			Browsable(false), EditorBrowsable(EditorBrowsableState.Advanced),
			DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]
		public GridItem SelectedGridItem
		{
			get
			{
				return propGrid.SelectedGridItem;
			}
			set
			{
				propGrid.SelectedGridItem = value;
			}
		}
		
		/// <summary>
		/// Gets/sets whether or not the toolbar is visible.
		/// </summary>
		[
			Category("Appearance"), 
			Description("Determines whether or not the toolbar is visible."), 
			DefaultValue(false)
		]
		public virtual bool ToolbarVisible
		{
			get
			{
				return propGrid.ToolbarVisible;
			}
			set
			{
				propGrid.ToolbarVisible = value;
			}
		}
		
		/// <summary>
		/// Background color of the property display area.
		/// </summary>
		[
			Description("Background color of the property display area."),
			Category("Appearance")
		]
		public Color ViewBackColor
		{
			get
			{
				return propGrid.ViewBackColor;
			}
			set
			{
				propGrid.ViewBackColor = value;
			}
		}
		
		/// <summary>
		/// Foreground color of the property display area.
		/// </summary>
		[
			Description("Foreground color of the property display area."),
			Category("Appearance")
		]
		public Color ViewForeColor
		{
			get
			{
				return propGrid.ViewForeColor;
			}
			set
			{
				propGrid.ViewForeColor = value;
			}
		}
		
		private PropertyChangedEventHandler PropertyChanged_;
		private delegate void PropertyChangedDelegate(PropertyChangedEventArgs e);
		
		/// <summary>
		/// Occurs when a property is updated.
		/// </summary>
        [Category("Property Changed"), Description("Occurs when a property is changed.")]
		public event PropertyChangedEventHandler PropertyChanged
		{
			// Lock-free add. It combines the handler with a snapshot of the field and stores the
			// result only if the field still equals that snapshot. If another thread changed the
			// field in between, CompareExchange returns the newer value and the loop retries with
			// it.
			add
			{
				PropertyChangedEventHandler prevHandler;
				PropertyChangedEventHandler current = this.PropertyChanged_;
				do
				{
					prevHandler = current;
					PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler) System.Delegate.Combine(prevHandler, value);
					current = Interlocked.CompareExchange(ref this.PropertyChanged_, newHandler, prevHandler);
				}
				while (current != prevHandler);
			}
			// Same retry loop as add, using Delegate.Remove. Removing a handler that was never
			// added leaves the list unchanged.
			remove
			{
				PropertyChangedEventHandler prevHandler;
				PropertyChangedEventHandler current = this.PropertyChanged_;
				do
				{
					prevHandler = current;
					PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler) Delegate.Remove(prevHandler, value);
					current = Interlocked.CompareExchange(ref this.PropertyChanged_, newHandler, prevHandler);
				}
				while (current != prevHandler);
			}
		}
		
		/// <summary>
		/// BeginInvoke queues the change onto the control's thread and returns without waiting for
		/// it to run.
		/// </summary>
		private void FTPConnectionEditor_ControlEnabling(object sender, FTPConnectionEventArgs e)
		{
			this.BeginInvoke(new MethodInvoker(this.Disable));
		}
		
		private void FTPConnectionEditor_ControlEnabled(object sender, FTPConnectionEventArgs e)
		{
			this.BeginInvoke(new MethodInvoker(this.Enable));
		}

		/// <summary>
		/// After a connection is established, UpdateEnabled leaves the grid disabled while the
		/// connection reports IsConnected.
		/// </summary>
		private void FTPConnectionEditor_Connected(object sender, FTPConnectionEventArgs e)
		{
			this.BeginInvoke(new MethodInvoker(this.UpdateEnabled));
		}

		private void FTPConnectionEditor_Load(object sender, EventArgs e)
		{
			if (this.DesignMode)
			{
				warningLabel.Visible = Connection == null;
				// In the designer, an unset Connection is filled with the first ExFTPConnection
				// found among the container's components. That assignment runs the setter, which
				// hides the warning label again.
				if (this.Container != null && Connection == null)
				{
					foreach (IComponent comp in this.Container.Components)
					{
						if (comp is ExFTPConnection)
						{
							Connection = (ExFTPConnection)comp;
							break;
						}
					}
				}
			}
			Refresh();

			// Resize the grid's splitter so that it opens correctly
			ExpandGridSplitter(130);
		}
		
		private void strip_Opening(object sender, CancelEventArgs e)
		{
			GridItem item = SelectedGridItem;
			// Reset is offered only for a selected property that the descriptor says can be reset
			// on the connection.
			if (item != null && item.PropertyDescriptor != null && item.PropertyDescriptor.CanResetValue(Connection))
			{
				try
				{
					// Only the first DefaultValueAttribute is used. Example: a current value of 21
					// against a default of 21 gives Equals true, so Reset is disabled. If there is
					// no such attribute, Enabled keeps its previous state.
					foreach (Attribute attr in item.PropertyDescriptor.Attributes)
					{
						if (attr is DefaultValueAttribute)
						{
							object val = item.PropertyDescriptor.GetValue(Connection);
							object def = ((DefaultValueAttribute)attr).Value;
							resetToolStripMenuItem.Enabled = !Equals(val, def);
							break;
						}
					}
				}
				catch 
				{
					// Any exception thrown while reading the value or its attributes simply
					// disables Reset.
					resetToolStripMenuItem.Enabled = false;
				}
			}
			else
			{
				resetToolStripMenuItem.Enabled = false;
			}
		}

		private void resetToolStripMenuItem_Click(object sender, EventArgs e)
		{
			GridItem item = SelectedGridItem;
			PropertyDescriptor desc = item.PropertyDescriptor;
			// CanResetValue is checked again before resetting. Select then re-selects the same
			// grid item afterwards.
			if (desc.CanResetValue(Connection))
			{
				desc.ResetValue(Connection);
				item.Select();
			}
		}

		/// <summary>
		/// Re-scans all connection properties to update the designer.
		/// </summary>
		public override void Refresh()
		{
			// Nothing is rebuilt while the grid shows nothing. Setting SelectedObject to null
			// before setting the proxy again makes the grid reload its rows, even though the proxy
			// object itself is unchanged.
			if (propGrid.SelectedObject != null)
			{
				proxy.Initialize(Connection, properties);
				propGrid.SelectedObject = null;
				propGrid.SelectedObject = proxy;
			}
			base.Refresh ();
		}
		
		/// <summary>
		/// Uses reflection to find the grid child whose type is named DocComment and set its Lines
		/// property. It also sets the non-public userSized field on that type's base type to true.
		/// </summary>
		private void SetDocCommentLines(int linevalue)
		{
			// Expands the doc pane for the grid view
			
			PropertyInfo info = propGrid.GetType().GetProperty("Controls");
			Control.ControlCollection controls = (Control.ControlCollection)info.GetValue(propGrid, null);
			Type docComment = null;
			foreach(Control child in controls) 
			{
				
				docComment = child.GetType();
				
				if(docComment.Name == "DocComment")
				{
					PropertyInfo lineinfo = docComment.GetProperty("Lines");
					lineinfo.SetValue(child, linevalue, null);
					
					FieldInfo isTall = docComment.BaseType.GetField("userSized", BindingFlags.NonPublic | BindingFlags.Instance);
					isTall.SetValue(child, true);
					
					break;
				}
			}
		}
		
		/// <summary>
		/// Uses reflection to find the PropertyGridView child and invoke its non-public
		/// MoveSplitterTo method; Load passes 130. The null-conditional call does nothing if that
		/// method is not found.
		/// </summary>
		private void ExpandGridSplitter(int position)
		{
			// Expands the splitter between the property grid's view 
			// and the help view
			
			PropertyInfo info = propGrid.GetType().GetProperty("Controls");
			Control.ControlCollection controls = (Control.ControlCollection)info.GetValue(propGrid, null);
			
			foreach(Control child in controls) 
			{
				if (child.GetType().Name == "PropertyGridView")
				{
					MethodInfo method = child.GetType().GetMethod("MoveSplitterTo", BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Instance);
					PropertyInfo pi = child.GetType().GetProperty("Width");
					method?.Invoke(child, new object[] { position } );
					break;
				}
			}
		}

		/// <summary>
		/// Called by the DesignerSerializer to link this component to its corresponding physical component.
		/// </summary>
		/// <param name="component">The physical component</param>
		public override void LinkComponent(IFTPComponent component)
		{
			// Components that are not an ExFTPConnection are ignored, and Connection is left as it
			// was.
			if (component is ExFTPConnection)
			{
				Connection = (ExFTPConnection)component;
			}
		}
		
		private void Disable()
		{
			propGrid.Enabled = false;
		}

		private void Enable()
		{
			propGrid.Enabled = true;
		}

		private void UpdateEnabled()
		{
			// The grid is editable only while the connection is not connected.
			propGrid.Enabled = !Connection.IsConnected;
		}
	}
}
