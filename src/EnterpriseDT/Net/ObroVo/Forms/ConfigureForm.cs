/*
 * Settings dialog that exposes the state of its controls as typed properties. A caller sets these
 * before showing the dialog and reads them back after OK or Cancel closes it. No property keeps a
 * copy: each reads or writes its control directly, so whatever is set before display is what the
 * user sees. The address, user-name and password boxes are disabled. They change only through the
 * link, which asks the main application for new server details and copies back a non-null result.
 */
#region Using directives

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Deployment.Application;

#endregion

namespace EnterpriseDT.Net.ObroVo.Forms
{
    /// <summary>
    /// Implements the "Configure" dialog.
    /// </summary>
    public class ConfigureForm : Form
    {
        #region UI constructors

        /// <summary>
        /// Initialize a new instance of this class. This is an internal constructor.
        /// </summary>
        internal ConfigureForm()
        {
            // Required for Windows Form Designer support
            this.InitializeComponent();
        }

        /// <summary>
        /// Event handler for <see cref="Form.Load"/> event.
        /// </summary>
        private void ConfigureForm_Load(object sender, EventArgs e)
        {
            // StartPosition is Manual, so this handler alone places the form: centred on a parent
            // control when one is set, otherwise on the screen.
            if (this.Parent != null)
            {
                this.CenterToParent();
                // Returning here keeps the screen centring below from overriding the parent
                // centring.
                return;
            }
            this.CenterToScreen();
        }

        #endregion

        #region UI properties

        /// <summary>
        /// Gets or sets a value indicating whether to Run ObroVo on Windows start.
        /// </summary>
        public bool RunOnWindowsStartup
        {
            get { return this.runOnWindowsStartup.Checked; }
            set { this.runOnWindowsStartup.Checked = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to Open ObroVo window
        /// on start.
        /// </summary>
        public bool StartMinimized
        {
            // The check box means the opposite, "open window": StartMinimized = true stores
            // Checked = false, and an unchecked box reads back as true.
            get { return !this.showOnStartup.Checked; }
            set { this.showOnStartup.Checked = !value; }
        }

        /// <summary>
        /// Gets or sets a number of seconds before refreshing the data.
        /// </summary>
        public int RefreshTimeSecsActive
        {
            get { return (int)this.refreshBox.Value; }
            // NumericUpDown rejects values outside its range, so a value below 0 or above the
            // 100000 maximum makes this setter throw ArgumentOutOfRangeException.
            set { this.refreshBox.Value = value; }
        }

        /// <summary>
        /// Gets or sets a number of hours after which the file is deleted from server.
        /// </summary>
        public int DefaultExpirySecs
        {
            // The box holds whole hours, so the getter multiplies by 3600. For example, 2 hours
            // reads as 7200 seconds.
            get { return (int)this.expireBox.Value * 3600; }
            // Integer division drops partial hours: 5400 seconds shows as 1 hour and reads back as
            // 3600, and anything under 3600 becomes 0. The result must lie within the box's 0 to
            // 100000 range or the setter throws.
            set { this.expireBox.Value = value / 3600; }
        }

        /// <summary>
        /// Gets or sets an IP address of an upload server.
        /// </summary>
        public string ServerAddress
        {
            get { return this.addressBox.Text; }
            set { this.addressBox.Text = value; }
        }

        /// <summary>
        /// Gets or sets a user name used for upload from upload server.
        /// </summary>
        public string UserName
        {
            get { return this.userNameBox.Text; }
            set { this.userNameBox.Text = value; }
        }

        /// <summary>
        /// Gets or sets a password used for upload from upload server.
        /// </summary>
        public string Password
        {
            get { return this.passwordBox.Text; }
            set { this.passwordBox.Text = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether plain text e-mail should be used.
        /// </summary>
        public bool IsPlainText
        {
            // The email-style group is not visible, so only this setter changes the buttons.
            // Setting false unchecks plain text without checking HTML, and the getter still
            // returns false.
            get { return this.plainRadioButton.Checked; }
            set { this.plainRadioButton.Checked = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether shell is registered.
        /// </summary>
        public bool IsShellRegistered
        {
            get { return this.isShellRegistered.Checked; }
            set { this.isShellRegistered.Checked = value; }
        }

        /// <summary>
        /// Gets or sets a valueindicating whether we should show verbose messages in log.
        /// </summary>
        public bool VerboseLogging
        {
            get { return this.verboseLogging.Checked; }
            set { this.verboseLogging.Checked = value; }
        }

        #endregion

        #region UI helpers

        /// <summary>
        /// Event handler for <see cref="LinkLabel.LinkClicked"/> event.
        /// </summary>
        private void changeServer_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The dialog passes itself to ConfigureServer.
            ServerDetails details =
                Launcher.Program.MainApplication.ConfigureServer(this);

            // A null result leaves all three server fields as they were.
            if (details != null)
            {
                this.ServerAddress = details.ServerAddress;
                this.UserName = details.UserName;
                this.Password = details.Password;
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Dispose managed resources
        /// </summary>
        /// <param name="disposing">Boolean to indicate whether managed resources should be disposed</param>
        protected override void Dispose(bool disposing)
        {
            // Designer components go first, then the base form releases its controls and handle.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = 
                new System.ComponentModel.ComponentResourceManager(typeof(ConfigureForm));
            this.emailPanel = new System.Windows.Forms.Panel();
            this.emailStyleBox = new System.Windows.Forms.GroupBox();
            this.plainRadioButton = new System.Windows.Forms.RadioButton();
            this.htmlRadioButton = new System.Windows.Forms.RadioButton();
            this.hostPanel = new System.Windows.Forms.Panel();
            this.hostGroup = new System.Windows.Forms.GroupBox();
            this.changeServer = new System.Windows.Forms.LinkLabel();
            this.passwordPanel = new System.Windows.Forms.Panel();
            this.passwordBox = new System.Windows.Forms.TextBox();
            this.passwordLabel = new System.Windows.Forms.Label();
            this.userNamePanel = new System.Windows.Forms.Panel();
            this.userNameBox = new System.Windows.Forms.TextBox();
            this.userNameLabel = new System.Windows.Forms.Label();
            this.addressPanel = new System.Windows.Forms.Panel();
            this.addressBox = new System.Windows.Forms.TextBox();
            this.addressLabel = new System.Windows.Forms.Label();
            this.expirePanel = new System.Windows.Forms.Panel();
            this.expire2Label = new System.Windows.Forms.Label();
            this.expireBox = new System.Windows.Forms.NumericUpDown();
            this.expireLabel = new System.Windows.Forms.Label();
            this.refreshPanel = new System.Windows.Forms.Panel();
            this.refresh2Label = new System.Windows.Forms.Label();
            this.refreshBox = new System.Windows.Forms.NumericUpDown();
            this.refreshLabel = new System.Windows.Forms.Label();
            this.buttonsPanel = new System.Windows.Forms.Panel();
            this.cancelButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.shellPanel = new System.Windows.Forms.Panel();
            this.checkBoxPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.runOnWindowsStartup = new System.Windows.Forms.CheckBox();
            this.showOnStartup = new System.Windows.Forms.CheckBox();
            this.isShellRegistered = new System.Windows.Forms.CheckBox();
            this.logPanel = new System.Windows.Forms.Panel();
            this.verboseLogging = new System.Windows.Forms.CheckBox();
            this.emailPanel.SuspendLayout();
            this.emailStyleBox.SuspendLayout();
            this.hostPanel.SuspendLayout();
            this.hostGroup.SuspendLayout();
            this.passwordPanel.SuspendLayout();
            this.userNamePanel.SuspendLayout();
            this.addressPanel.SuspendLayout();
            this.expirePanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.expireBox)).BeginInit();
            this.refreshPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.refreshBox)).BeginInit();
            this.buttonsPanel.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.checkBoxPanel.SuspendLayout();
            this.logPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // emailPanel
            // 
            this.emailPanel.AutoSize = true;
            this.emailPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.emailPanel.Controls.Add(this.emailStyleBox);
            this.emailPanel.Location = new System.Drawing.Point(3, 329);
            this.emailPanel.Name = "emailPanel";
            this.emailPanel.Size = new System.Drawing.Size(282, 84);
            this.emailPanel.TabIndex = 5;
            // 
            // emailStyleBox
            // 
            this.emailStyleBox.AutoSize = true;
            this.emailStyleBox.Controls.Add(this.plainRadioButton);
            this.emailStyleBox.Controls.Add(this.htmlRadioButton);
            this.emailStyleBox.Location = new System.Drawing.Point(6, 3);
            this.emailStyleBox.Name = "emailStyleBox";
            this.emailStyleBox.Size = new System.Drawing.Size(273, 78);
            this.emailStyleBox.TabIndex = 2;
            this.emailStyleBox.TabStop = false;
            this.emailStyleBox.Text = "Email style";
            this.emailStyleBox.Visible = false;
            // 
            // plainRadioButton
            // 
            this.plainRadioButton.AutoSize = true;
            this.plainRadioButton.Checked = true;
            this.plainRadioButton.Location = new System.Drawing.Point(9, 42);
            this.plainRadioButton.Name = "plainRadioButton";
            this.plainRadioButton.Size = new System.Drawing.Size(68, 17);
            this.plainRadioButton.TabIndex = 2;
            this.plainRadioButton.TabStop = true;
            this.plainRadioButton.Text = "Plain text";
            this.plainRadioButton.UseVisualStyleBackColor = true;
            // 
            // HtmlRadioButton
            // 
            this.htmlRadioButton.AutoSize = true;
            this.htmlRadioButton.Location = new System.Drawing.Point(9, 19);
            this.htmlRadioButton.Name = "HtmlRadioButton";
            this.htmlRadioButton.Size = new System.Drawing.Size(55, 17);
            this.htmlRadioButton.TabIndex = 1;
            this.htmlRadioButton.Text = "HTML";
            this.htmlRadioButton.UseVisualStyleBackColor = true;
            // 
            // hostPanel
            // 
            this.hostPanel.AutoSize = true;
            this.hostPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.hostPanel.Controls.Add(this.hostGroup);
            this.hostPanel.Location = new System.Drawing.Point(3, 154);
            this.hostPanel.Name = "hostPanel";
            this.hostPanel.Size = new System.Drawing.Size(248, 135);
            this.hostPanel.TabIndex = 4;
            // 
            // hostGroup
            // 
            this.hostGroup.AutoSize = true;
            this.hostGroup.Controls.Add(this.changeServer);
            this.hostGroup.Controls.Add(this.passwordPanel);
            this.hostGroup.Controls.Add(this.userNamePanel);
            this.hostGroup.Controls.Add(this.addressPanel);
            this.hostGroup.Location = new System.Drawing.Point(6, 6);
            this.hostGroup.Name = "hostGroup";
            this.hostGroup.Size = new System.Drawing.Size(239, 126);
            this.hostGroup.TabIndex = 3;
            this.hostGroup.TabStop = false;
            this.hostGroup.Text = "Server Settings";
            // 
            // changeServer
            // 
            this.changeServer.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.changeServer.AutoSize = true;
            this.changeServer.Location = new System.Drawing.Point(112, 97);
            this.changeServer.Name = "changeServer";
            this.changeServer.Size = new System.Drawing.Size(124, 13);
            this.changeServer.TabIndex = 6;
            this.changeServer.TabStop = true;
            this.changeServer.Text = "Change server settings...";
            this.changeServer.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.changeServer_LinkClicked);
            // 
            // passwordPanel
            // 
            this.passwordPanel.AutoSize = true;
            this.passwordPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.passwordPanel.Controls.Add(this.passwordBox);
            this.passwordPanel.Controls.Add(this.passwordLabel);
            this.passwordPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.passwordPanel.Location = new System.Drawing.Point(3, 68);
            this.passwordPanel.Name = "passwordPanel";
            this.passwordPanel.Size = new System.Drawing.Size(233, 26);
            this.passwordPanel.TabIndex = 5;
            // 
            // passwordBox
            // 
            this.passwordBox.Enabled = false;
            this.passwordBox.Location = new System.Drawing.Point(110, 3);
            this.passwordBox.Name = "passwordBox";
            this.passwordBox.Size = new System.Drawing.Size(120, 20);
            this.passwordBox.TabIndex = 3;
            this.passwordBox.UseSystemPasswordChar = true;
            // 
            // passwordLabel
            // 
            this.passwordLabel.AutoSize = true;
            this.passwordLabel.Location = new System.Drawing.Point(3, 6);
            this.passwordLabel.Name = "passwordLabel";
            this.passwordLabel.Size = new System.Drawing.Size(53, 13);
            this.passwordLabel.TabIndex = 2;
            this.passwordLabel.Text = "Password";
            // 
            // userNamePanel
            // 
            this.userNamePanel.AutoSize = true;
            this.userNamePanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.userNamePanel.Controls.Add(this.userNameBox);
            this.userNamePanel.Controls.Add(this.userNameLabel);
            this.userNamePanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.userNamePanel.Location = new System.Drawing.Point(3, 42);
            this.userNamePanel.Name = "userNamePanel";
            this.userNamePanel.Size = new System.Drawing.Size(233, 26);
            this.userNamePanel.TabIndex = 4;
            // 
            // userNameBox
            // 
            this.userNameBox.Enabled = false;
            this.userNameBox.Location = new System.Drawing.Point(110, 3);
            this.userNameBox.Name = "userNameBox";
            this.userNameBox.Size = new System.Drawing.Size(120, 20);
            this.userNameBox.TabIndex = 3;
            // 
            // userNameLabel
            // 
            this.userNameLabel.AutoSize = true;
            this.userNameLabel.Location = new System.Drawing.Point(3, 6);
            this.userNameLabel.Name = "userNameLabel";
            this.userNameLabel.Size = new System.Drawing.Size(60, 13);
            this.userNameLabel.TabIndex = 2;
            this.userNameLabel.Text = "User Name";
            // 
            // addressPanel
            // 
            this.addressPanel.AutoSize = true;
            this.addressPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.addressPanel.Controls.Add(this.addressBox);
            this.addressPanel.Controls.Add(this.addressLabel);
            this.addressPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.addressPanel.Location = new System.Drawing.Point(3, 16);
            this.addressPanel.Name = "addressPanel";
            this.addressPanel.Size = new System.Drawing.Size(233, 26);
            this.addressPanel.TabIndex = 3;
            // 
            // addressBox
            // 
            this.addressBox.Enabled = false;
            this.addressBox.Location = new System.Drawing.Point(110, 3);
            this.addressBox.Name = "addressBox";
            this.addressBox.Size = new System.Drawing.Size(120, 20);
            this.addressBox.TabIndex = 3;
            // 
            // addressLabel
            // 
            this.addressLabel.AutoSize = true;
            this.addressLabel.Location = new System.Drawing.Point(3, 6);
            this.addressLabel.Name = "addressLabel";
            this.addressLabel.Size = new System.Drawing.Size(45, 13);
            this.addressLabel.TabIndex = 2;
            this.addressLabel.Text = "Address";
            // 
            // expirePanel
            // 
            this.expirePanel.AutoSize = true;
            this.expirePanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.expirePanel.Controls.Add(this.expire2Label);
            this.expirePanel.Controls.Add(this.expireBox);
            this.expirePanel.Controls.Add(this.expireLabel);
            this.expirePanel.Location = new System.Drawing.Point(3, 122);
            this.expirePanel.Name = "expirePanel";
            this.expirePanel.Size = new System.Drawing.Size(208, 26);
            this.expirePanel.TabIndex = 2;
            // 
            // expire2Label
            // 
            this.expire2Label.AutoSize = true;
            this.expire2Label.Location = new System.Drawing.Point(172, 5);
            this.expire2Label.Name = "expire2Label";
            this.expire2Label.Size = new System.Drawing.Size(33, 13);
            this.expire2Label.TabIndex = 2;
            this.expire2Label.Text = "hours";
            // 
            // expireBox
            // 
            this.expireBox.Location = new System.Drawing.Point(113, 3);
            this.expireBox.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            this.expireBox.Name = "expireBox";
            this.expireBox.Size = new System.Drawing.Size(53, 20);
            this.expireBox.TabIndex = 1;
            // 
            // expireLabel
            // 
            this.expireLabel.AutoSize = true;
            this.expireLabel.Location = new System.Drawing.Point(3, 5);
            this.expireLabel.Margin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.expireLabel.Name = "expireLabel";
            this.expireLabel.Size = new System.Drawing.Size(83, 13);
            this.expireLabel.TabIndex = 0;
            this.expireLabel.Text = "Files expire after";
            // 
            // refreshPanel
            // 
            this.refreshPanel.AutoSize = true;
            this.refreshPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.refreshPanel.Controls.Add(this.refresh2Label);
            this.refreshPanel.Controls.Add(this.refreshBox);
            this.refreshPanel.Controls.Add(this.refreshLabel);
            this.refreshPanel.Location = new System.Drawing.Point(3, 87);
            this.refreshPanel.Name = "refreshPanel";
            this.refreshPanel.Padding = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.refreshPanel.Size = new System.Drawing.Size(222, 29);
            this.refreshPanel.TabIndex = 1;
            // 
            // refresh2Label
            // 
            this.refresh2Label.AutoSize = true;
            this.refresh2Label.Location = new System.Drawing.Point(172, 8);
            this.refresh2Label.Name = "refresh2Label";
            this.refresh2Label.Size = new System.Drawing.Size(47, 13);
            this.refresh2Label.TabIndex = 2;
            this.refresh2Label.Text = "seconds";
            // 
            // refreshBox
            // 
            this.refreshBox.Location = new System.Drawing.Point(113, 6);
            this.refreshBox.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            this.refreshBox.Name = "refreshBox";
            this.refreshBox.Size = new System.Drawing.Size(53, 20);
            this.refreshBox.TabIndex = 1;
            // 
            // refreshLabel
            // 
            this.refreshLabel.AutoSize = true;
            this.refreshLabel.Location = new System.Drawing.Point(3, 8);
            this.refreshLabel.Margin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.refreshLabel.Name = "refreshLabel";
            this.refreshLabel.Size = new System.Drawing.Size(107, 13);
            this.refreshLabel.TabIndex = 0;
            this.refreshLabel.Text = "Refresh file list every ";
            // 
            // buttonsPanel
            // 
            this.buttonsPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.buttonsPanel.Controls.Add(this.cancelButton);
            this.buttonsPanel.Controls.Add(this.okButton);
            this.buttonsPanel.Location = new System.Drawing.Point(3, 419);
            this.buttonsPanel.Name = "buttonsPanel";
            this.buttonsPanel.Size = new System.Drawing.Size(248, 30);
            this.buttonsPanel.TabIndex = 1;
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(162, 3);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            this.okButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(83, 3);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 0;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.AutoSize = true;
            this.flowLayoutPanel1.Controls.Add(this.shellPanel);
            this.flowLayoutPanel1.Controls.Add(this.checkBoxPanel);
            this.flowLayoutPanel1.Controls.Add(this.refreshPanel);
            this.flowLayoutPanel1.Controls.Add(this.expirePanel);
            this.flowLayoutPanel1.Controls.Add(this.hostPanel);
            this.flowLayoutPanel1.Controls.Add(this.logPanel);
            this.flowLayoutPanel1.Controls.Add(this.emailPanel);
            this.flowLayoutPanel1.Controls.Add(this.buttonsPanel);
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(5, 5);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(309, 464);
            this.flowLayoutPanel1.TabIndex = 2;
            // 
            // shellPanel
            // 
            this.shellPanel.AutoSize = true;
            this.shellPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.shellPanel.Location = new System.Drawing.Point(3, 3);
            this.shellPanel.Name = "shellPanel";
            this.shellPanel.Padding = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.shellPanel.Size = new System.Drawing.Size(0, 3);
            this.shellPanel.TabIndex = 6;
            // 
            // checkBoxPanel
            // 
            this.checkBoxPanel.AutoSize = true;
            this.checkBoxPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.checkBoxPanel.Controls.Add(this.runOnWindowsStartup);
            this.checkBoxPanel.Controls.Add(this.showOnStartup);
            this.checkBoxPanel.Controls.Add(this.isShellRegistered);
            this.checkBoxPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.checkBoxPanel.Location = new System.Drawing.Point(3, 12);
            this.checkBoxPanel.Name = "checkBoxPanel";
            this.checkBoxPanel.Size = new System.Drawing.Size(307, 69);
            this.checkBoxPanel.TabIndex = 8;
            // 
            // runOnWindowsStartup
            // 
            this.runOnWindowsStartup.AutoSize = true;
            this.runOnWindowsStartup.Checked = EnterpriseDT.Net.ObroVo.Properties.Settings.Default.StartMinimized;
            this.runOnWindowsStartup.Location = new System.Drawing.Point(3, 3);
            this.runOnWindowsStartup.Name = "runOnWindowsStartup";
            this.runOnWindowsStartup.Size = new System.Drawing.Size(217, 17);
            this.runOnWindowsStartup.TabIndex = 4;
            this.runOnWindowsStartup.Text = "Start ObroVo when Windows starts";
            this.runOnWindowsStartup.UseVisualStyleBackColor = true;
            // 
            // showOnStartup
            // 
            this.showOnStartup.AutoSize = true;
            this.showOnStartup.Checked = EnterpriseDT.Net.ObroVo.Properties.Settings.Default.StartMinimized;
            this.showOnStartup.Location = new System.Drawing.Point(3, 26);
            this.showOnStartup.Name = "showOnStartup";
            this.showOnStartup.Size = new System.Drawing.Size(221, 17);
            this.showOnStartup.TabIndex = 3;
            this.showOnStartup.Text = "Open ObroVo window when it starts";
            this.showOnStartup.UseVisualStyleBackColor = true;
            // 
            // isShellRegistered
            // 
            this.isShellRegistered.AutoSize = true;
            this.isShellRegistered.Checked = EnterpriseDT.Net.ObroVo.Properties.Settings.Default.StartMinimized;
            this.isShellRegistered.Location = new System.Drawing.Point(3, 49);
            this.isShellRegistered.Name = "isShellRegistered";
            this.isShellRegistered.Size = new System.Drawing.Size(301, 17);
            this.isShellRegistered.TabIndex = 3;
            this.isShellRegistered.Text = "Show ObroVo in Windows Explorer\'s right-click menu";
            this.isShellRegistered.UseVisualStyleBackColor = true;
            // 
            // logPanel
            // 
            this.logPanel.AutoSize = true;
            this.logPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.logPanel.Controls.Add(this.verboseLogging);
            this.logPanel.Location = new System.Drawing.Point(3, 295);
            this.logPanel.Name = "logPanel";
            this.logPanel.Padding = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.logPanel.Size = new System.Drawing.Size(228, 28);
            this.logPanel.TabIndex = 7;
            // 
            // verboseLogging
            // 
            this.verboseLogging.AutoSize = true;
            this.verboseLogging.Checked = EnterpriseDT.Net.ObroVo.Properties.Settings.Default.StartMinimized;
            this.verboseLogging.Location = new System.Drawing.Point(6, 8);
            this.verboseLogging.Name = "verboseLogging";
            this.verboseLogging.Size = new System.Drawing.Size(219, 17);
            this.verboseLogging.TabIndex = 3;
            this.verboseLogging.Text = "Write detailed messages to log-file (slow!)";
            this.verboseLogging.UseVisualStyleBackColor = true;
            // 
            // ConfigureForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(319, 474);
            this.Controls.Add(this.flowLayoutPanel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigureForm";
            this.Padding = new System.Windows.Forms.Padding(5);
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "ObroVo Settings";
            this.Load += new System.EventHandler(this.ConfigureForm_Load);
            this.emailPanel.ResumeLayout(false);
            this.emailPanel.PerformLayout();
            this.emailStyleBox.ResumeLayout(false);
            this.emailStyleBox.PerformLayout();
            this.hostPanel.ResumeLayout(false);
            this.hostPanel.PerformLayout();
            this.hostGroup.ResumeLayout(false);
            this.hostGroup.PerformLayout();
            this.passwordPanel.ResumeLayout(false);
            this.passwordPanel.PerformLayout();
            this.userNamePanel.ResumeLayout(false);
            this.userNamePanel.PerformLayout();
            this.addressPanel.ResumeLayout(false);
            this.addressPanel.PerformLayout();
            this.expirePanel.ResumeLayout(false);
            this.expirePanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.expireBox)).EndInit();
            this.refreshPanel.ResumeLayout(false);
            this.refreshPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.refreshBox)).EndInit();
            this.buttonsPanel.ResumeLayout(false);
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.checkBoxPanel.ResumeLayout(false);
            this.checkBoxPanel.PerformLayout();
            this.logPanel.ResumeLayout(false);
            this.logPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private IContainer components = null;
        private Panel refreshPanel = null;
        private Label refresh2Label = null;
        /// <summary>
        /// Holds seconds directly, from 0 to 100000, with no unit conversion.
        /// </summary>
        private NumericUpDown refreshBox = null;
        private Label refreshLabel = null;
        private GroupBox hostGroup = null;
        private Panel passwordPanel = null;
        private TextBox passwordBox = null;
        private Label passwordLabel = null;
        private Panel userNamePanel = null;
        private TextBox userNameBox = null;
        private Label userNameLabel = null;
        private Panel addressPanel = null;
        /// <summary>
        /// Disabled, as are the user-name and password boxes, so the user cannot type server
        /// details here.
        /// </summary>
        private TextBox addressBox = null;
        private Label addressLabel = null;
        private Panel expirePanel = null;
        private Label expire2Label = null;
        /// <summary>
        /// Holds hours, from 0 to 100000. DefaultExpirySecs converts to and from seconds, and its
        /// largest value of 360000000 seconds fits in an int.
        /// </summary>
        private NumericUpDown expireBox = null;
        private Label expireLabel = null;
        private Panel buttonsPanel = null;
        private Button cancelButton = null;
        private Button okButton = null;
        private Panel hostPanel = null;
        private Panel emailPanel = null;
        private GroupBox emailStyleBox = null;
        private RadioButton plainRadioButton = null;
        private RadioButton htmlRadioButton = null;
        /// <summary>
        /// Backs StartMinimized with inverted meaning.
        /// </summary>
        private CheckBox showOnStartup = null;
        private FlowLayoutPanel flowLayoutPanel1 = null;
        private Panel shellPanel = null;
        private CheckBox isShellRegistered = null;
        private Panel logPanel = null;
        private CheckBox verboseLogging = null;
        private LinkLabel changeServer = null;
        private FlowLayoutPanel checkBoxPanel = null;
        /// <summary>
        /// This box and the other three check boxes take their initial state from the
        /// StartMinimized setting until a property setter replaces it.
        /// </summary>
        private CheckBox runOnWindowsStartup = null;
        #endregion

    }
}
