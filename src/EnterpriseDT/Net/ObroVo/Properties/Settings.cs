namespace EnterpriseDT.Net.ObroVo.Properties {

    /// <summary>
    /// The program's settings. CustomSettingsProvider keeps them in config-local.json and
    /// config-roaming.json.
    /// </summary>
    [global::System.Configuration.SettingsProvider(typeof(EnterpriseDT.Net.ObroVo.CustomSettingsProvider))]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Start with the main window minimised to the tray.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool StartMinimized {
            get { return ((bool)(this["StartMinimized"])); }
            set { this["StartMinimized"] = value; }
        }

        /// <summary>
        /// Size of the main window; empty until it was first closed.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0, 0")]
        public global::System.Drawing.Size ManageFilesFormSize {
            get { return ((global::System.Drawing.Size)(this["ManageFilesFormSize"])); }
            set { this["ManageFilesFormSize"] = value; }
        }

        /// <summary>
        /// Position of the main window; (0, 0) until it was first closed.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0, 0")]
        public global::System.Drawing.Point ManageFilesFormLocation {
            get { return ((global::System.Drawing.Point)(this["ManageFilesFormLocation"])); }
            set { this["ManageFilesFormLocation"] = value; }
        }

        /// <summary>
        /// Whether the user was asked to add the Explorer menu entries.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HaveAskedForShellExt {
            get { return ((bool)(this["HaveAskedForShellExt"])); }
            set { this["HaveAskedForShellExt"] = value; }
        }

        /// <summary>
        /// Log level name (OFF, FATAL, ERROR, WARN, INFO, DEBUG, ALL).
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("INFO")]
        public string LogLevel {
            get { return ((string)(this["LogLevel"])); }
            set { this["LogLevel"] = value; }
        }

        /// <summary>
        /// True until the program has run once.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool FirstRun {
            get { return ((bool)(this["FirstRun"])); }
            set { this["FirstRun"] = value; }
        }

        /// <summary>
        /// Message-box tags the user asked not to see again, comma-separated.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ShowAgainTags {
            get { return ((string)(this["ShowAgainTags"])); }
            set { this["ShowAgainTags"] = value; }
        }

        /// <summary>
        /// Program version that wrote the Explorer menu entries.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ShellMenuVersion {
            get { return ((string)(this["ShellMenuVersion"])); }
            set { this["ShellMenuVersion"] = value; }
        }

        /// <summary>
        /// Whether the Explorer menu entries are registered.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShellMenuVisible {
            get { return ((bool)(this["ShellMenuVisible"])); }
            set { this["ShellMenuVisible"] = value; }
        }

        /// <summary>
        /// Address of the share server.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ServerAddress {
            get { return ((string)(this["ServerAddress"])); }
            set { this["ServerAddress"] = value; }
        }

        /// <summary>
        /// User name on the share server.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UserName {
            get { return ((string)(this["UserName"])); }
            set { this["UserName"] = value; }
        }

        /// <summary>
        /// Password on the share server.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Password {
            get { return ((string)(this["Password"])); }
            set { this["Password"] = value; }
        }

        /// <summary>
        /// Seconds between file listings while the main window is visible.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int RefreshTimeSecsActive {
            get { return ((int)(this["RefreshTimeSecsActive"])); }
            set { this["RefreshTimeSecsActive"] = value; }
        }

        /// <summary>
        /// Seconds before a failed job is retried.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int DefaultRetryDelaySecs {
            get { return ((int)(this["DefaultRetryDelaySecs"])); }
            set { this["DefaultRetryDelaySecs"] = value; }
        }

        /// <summary>
        /// Seconds a new share link stays valid (30 days).
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2592000")]
        public int DefaultExpirySecs {
            get { return ((int)(this["DefaultExpirySecs"])); }
            set { this["DefaultExpirySecs"] = value; }
        }

        /// <summary>
        /// Column layout and sort of the details view (JSON).
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DetailsViewConfiguration {
            get { return ((string)(this["DetailsViewConfiguration"])); }
            set { this["DetailsViewConfiguration"] = value; }
        }

        /// <summary>
        /// Show the details view instead of tiles.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowDetailsView {
            get { return ((bool)(this["ShowDetailsView"])); }
            set { this["ShowDetailsView"] = value; }
        }
    }
}
