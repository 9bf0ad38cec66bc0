using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using EnterpriseDT.Net.ObroVo.Forms;
using EnterpriseDT.Net.ObroVo.Properties;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.ObroVo
{
    /// <summary>
    /// The running program: creates the host and the main window, owns the tray icon, applies
    /// the settings dialog, and hands files from the shell menu to the host.
    /// </summary>
    public partial class MainApplication : ApplicationContext
    {
        /// <summary>
        /// Seconds between file listings while the main window is hidden.
        /// </summary>
        private const int InactivePollingRateSecs = 300;

        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private Logger log = Logger.GetLogger("MainApplication");
        private Host host;
        private ManageSharesForm mainForm;
        private NotifyIcon notifyIcon;
        private RemoteClient.RemoteService remoteService;
        private SynchronizationContext guiContext;
        private int guiThreadId;
        private bool isExiting;
        private List<string> startupFiles = new List<string>();
        private ShareType? startupShareType;
        // Files shared by the user whose links are awaited, and those whose links came.
        private List<SharedFile> pendingShareLinks = new List<SharedFile>();
        private List<SharedFile> readyShareLinks = new List<SharedFile>();

        /// <summary>
        /// True once the user chose Exit; the main window then really closes.
        /// </summary>
        public bool IsExiting
        {
            get { return isExiting; }
        }

        /// <summary>
        /// Queues files given on the command line; they are stored once the first file listing
        /// is in (upload true: shared, false: stored only, null: the user is asked).
        /// </summary>
        public void AddFiles(List<string> files, bool? upload)
        {
            startupFiles.AddRange(files);
            startupShareType = upload == null ? (ShareType?)null : upload.Value ? ShareType.Share : ShareType.NoShare;
        }

        /// <summary>
        /// Creates the host, the main window and the tray icon, and starts connecting. False if
        /// the program is to end at once (no server given at first start).
        /// </summary>
        public bool Initialize()
        {
            guiContext = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(guiContext);
            guiThreadId = Thread.CurrentThread.ManagedThreadId;

            if (string.IsNullOrEmpty(Settings.Default.ServerAddress))
            {
                ServerDetails details = ConfigureServer(null);
                if (details == null) return false;
                SetConnectionInformation(details.ServerAddress, details.UserName, details.Password);
            }

            host = new Host();
            if (startupFiles.Count > 0)
            {
                host.QueueStartupShares(startupFiles, startupShareType);
            }
            mainForm = new ManageSharesForm(this, host);
            mainForm.ShareFile += HandleShareFile;
            mainForm.Configure += HandleConfigure;
            mainForm.FormBecameVisible += delegate { host.SetPollingRateSecs(Settings.Default.RefreshTimeSecsActive); };
            mainForm.FormBecameInvisible += delegate { host.SetPollingRateSecs(InactivePollingRateSecs); };
            MainForm = mainForm;
            CreateNotifyIcon();

            try
            {
                remoteService = new RemoteClient.RemoteService(delegate(List<string> files, ShareType? shareType) {
                    RunOnGuiThread(delegate { StoreFiles(files.ToArray(), shareType, null); });
                });
            }
            catch (Exception ex)
            {
                log.Error("Files from the shell menu can't reach this instance", ex);
            }

            if (Settings.Default.FirstRun)
            {
                Settings.Default.FirstRun = false;
                Settings.Default.Save();
            }
            if (Settings.Default.StartMinimized) host.SetPollingRateSecs(InactivePollingRateSecs);
            host.Activate();
            return true;
        }

        private void CreateNotifyIcon()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Exit", null, delegate { Exit(); });
            notifyIcon = new NotifyIcon();
            notifyIcon.Icon = mainForm.Icon;
            notifyIcon.Text = "ObroVo";
            notifyIcon.ContextMenuStrip = menu;
            notifyIcon.MouseClick += delegate(object sender, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) ShowMainForm();
            };
            notifyIcon.Visible = true;
        }

        private void ShowMainForm()
        {
            mainForm.ShowInTaskbar = true;
            mainForm.Show();
            if (mainForm.WindowState == FormWindowState.Minimized) mainForm.WindowState = FormWindowState.Normal;
            mainForm.Activate();
        }

        private void Exit()
        {
            isExiting = true;
            notifyIcon.Visible = false;
            if (remoteService != null) remoteService.Dispose();
            host.Dispose();
            mainForm.Close();
            ExitThread();
        }

        /// <summary>
        /// Runs the action on the GUI thread: at once when called there, else queued.
        /// </summary>
        public void RunOnGuiThread(MethodInvoker action)
        {
            if (guiContext == null || Thread.CurrentThread.ManagedThreadId == guiThreadId)
            {
                action();
            }
            else
            {
                guiContext.Post(delegate { action(); }, null);
            }
        }

        /// <summary>
        /// Stores the files on the server, shared as given; with no share type the user is asked,
        /// and a password share asks for its password when none is given.
        /// </summary>
        public void StoreFiles(string[] files, ShareType? shareType, string password)
        {
            if (files.Length == 0) return;
            if (shareType == null)
            {
                MsgBox box = new MsgBox();
                box.Icon = MessageBoxIcon.Question;
                box.Title = "Adding Files";
                box.Text = "Do you want to share the " + (files.Length == 1 ? "file " + Path.GetFileName(files[0]) : files.Length + " files")
                    + " through a link, or only store " + (files.Length == 1 ? "it" : "them") + " on the server?";
                box.Button1Text = "Share";
                box.Button2Text = "Store";
                box.Buttons = MessageBoxButtons.YesNoCancel;
                DialogResult result = box.ShowDialog(Launcher.Program.GetActiveMainForm());
                if (result == DialogResult.Cancel) return;
                shareType = result == DialogResult.Yes ? ShareType.Share : ShareType.NoShare;
            }
            if (shareType == ShareType.SharePassword && password == null)
            {
                PasswordForm dlg = new PasswordForm();
                if (dlg.ShowDialog(Launcher.Program.GetActiveMainForm()) != DialogResult.OK) return;
                password = dlg.Password;
            }
            ClearShareLinks();
            foreach (string path in files)
            {
                if (!File.Exists(path))
                {
                    ReportError("Only files can be stored: " + path, false);
                    continue;
                }
                SharedFile file = new SharedFile(path, host, shareType.Value, password);
                if (host.HasFile(file.RemoteFilePath)
                    && !MsgBox.Ask(Launcher.Program.GetActiveMainForm(), file.RemoteFilePath + " is already on the server.  Do you want to replace it?", "Replacing File"))
                {
                    continue;
                }
                if (shareType != ShareType.NoShare)
                {
                    AddShareLink(file);
                }
                host.BeginStoreFile(file);
            }
        }

        /// <summary>
        /// Forgets the links awaited from an earlier share.
        /// </summary>
        public void ClearShareLinks()
        {
            lock (pendingShareLinks)
            {
                pendingShareLinks.Clear();
                readyShareLinks.Clear();
            }
        }

        /// <summary>
        /// Awaits the link of a file the user just shared; once all awaited links are in, they
        /// are put on the clipboard.
        /// </summary>
        public void AddShareLink(SharedFile file)
        {
            lock (pendingShareLinks)
            {
                pendingShareLinks.Add(file);
            }
        }

        /// <summary>
        /// Called when a file's link is ready.
        /// </summary>
        public void NotifyShareLink(SharedFile file)
        {
            RunOnGuiThread(delegate {
                List<SharedFile> ready = null;
                lock (pendingShareLinks)
                {
                    SharedFile pending = pendingShareLinks.Find(f => f.RemoteFilePath == file.RemoteFilePath);
                    if (pending != null)
                    {
                        pendingShareLinks.Remove(pending);
                        readyShareLinks.Add(file);
                        if (pendingShareLinks.Count == 0)
                        {
                            ready = new List<SharedFile>(readyShareLinks);
                            readyShareLinks.Clear();
                        }
                    }
                }
                if (ready == null)
                {
                    return;
                }
                string htmlLink = CommaSeparatedList.ToString(ready, "\n",
                    delegate(SharedFile f) { return string.Format("<a href='{0}'>{1}</a>", f.Url, f.RemoteFilePath); });
                ClipboardHelper.CopyToClipboard(htmlLink, SharedFile.GetLinkText(ready));
                notifyIcon.ShowBalloonTip(5000, "ObroVo",
                    (ready.Count == 1 ? "The link to " + ready[0].RemoteFilePath + " is" : "The links are") + " on the clipboard.", ToolTipIcon.Info);
            });
        }

        public void DisableInterface(string statusMessage, string errorMessage)
        {
            notifyIcon.Text = Truncate("ObroVo - " + statusMessage, 63);
            mainForm.DisableInterface(statusMessage, errorMessage);
        }

        public void EnableInterface()
        {
            notifyIcon.Text = "ObroVo";
            mainForm.EnableInterface();
        }

        public void ReportError(string text, bool disableInterface)
        {
            ReportError("ObroVo Error", text, disableInterface);
        }

        /// <summary>
        /// Shows and logs an error, from any thread; disableInterface also puts the main window
        /// into its disconnected state.
        /// </summary>
        public void ReportError(string title, string text, bool disableInterface)
        {
            RunOnGuiThread(delegate {
                if (disableInterface) DisableInterface(title, text);
                else MsgBox.ShowAndLog(Launcher.Program.GetActiveMainForm(), text, title, null, log);
            });
        }

        /// <summary>
        /// Asks for the server and sign-in; null if the user cancelled.
        /// </summary>
        public ServerDetails ConfigureServer(IWin32Window owner)
        {
            ServerDetails current = new ServerDetails(Settings.Default.ServerAddress, Settings.Default.UserName, Settings.Default.Password);
            using (ServerDetailsForm form = new ServerDetailsForm(current))
            {
                if (owner == null) form.StartPosition = FormStartPosition.CenterScreen;
                return form.ShowDialog(owner) == DialogResult.OK ? form.Details : null;
            }
        }

        /// <summary>
        /// Saves the server and sign-in the host connects with.
        /// </summary>
        public void SetConnectionInformation(string serverAddress, string userName, string password)
        {
            Settings.Default.ServerAddress = serverAddress;
            Settings.Default.UserName = userName;
            Settings.Default.Password = password;
            Settings.Default.Save();
        }

        /// <summary>
        /// Drops the connection and connects again with the saved details.
        /// </summary>
        public void Reconnect()
        {
            DisableInterface("Connecting...", null);
            host.Restart();
        }

        private void HandleShareFile(object sender, EventArgs e)
        {
            string[] files = PromptForFile(null, true, true, false);
            if (files != null) StoreFiles(files, null, null);
        }

        /// <summary>
        /// Opens the settings dialog and applies what it returns.
        /// </summary>
        private void HandleConfigure(object sender, EventArgs e)
        {
            using (ConfigureForm form = new ConfigureForm())
            {
                form.RunOnWindowsStartup = IsRunOnStartup;
                form.StartMinimized = Settings.Default.StartMinimized;
                form.RefreshTimeSecsActive = Settings.Default.RefreshTimeSecsActive;
                form.DefaultExpirySecs = Settings.Default.DefaultExpirySecs;
                form.ServerAddress = Settings.Default.ServerAddress;
                form.UserName = Settings.Default.UserName;
                form.Password = Settings.Default.Password;
                form.IsShellRegistered = IsShellExtensionRegistered;
                form.VerboseLogging = Level.GetLevel(Settings.Default.LogLevel) == Level.DEBUG;
                if (form.ShowDialog(Launcher.Program.GetActiveMainForm()) != DialogResult.OK) return;

                if (form.RunOnWindowsStartup != IsRunOnStartup) SetRunOnStartup(form.RunOnWindowsStartup);
                if (form.IsShellRegistered != IsShellExtensionRegistered)
                {
                    if (form.IsShellRegistered) RegisterShellExtension();
                    else UnregisterShellExtension();
                }
                Settings.Default.StartMinimized = form.StartMinimized;
                Settings.Default.LogLevel = form.VerboseLogging ? Level.DEBUG.ToString() : Level.INFO.ToString();
                Logger.CurrentLevel = form.VerboseLogging ? Level.DEBUG : Level.INFO;
                Settings.Default.DefaultExpirySecs = form.DefaultExpirySecs;
                if (form.RefreshTimeSecsActive != Settings.Default.RefreshTimeSecsActive)
                {
                    Settings.Default.RefreshTimeSecsActive = form.RefreshTimeSecsActive;
                    if (mainForm.Visible) host.SetPollingRateSecs(form.RefreshTimeSecsActive);
                }
                Settings.Default.Save();
                if (form.ServerAddress != Settings.Default.ServerAddress || form.UserName != Settings.Default.UserName || form.Password != Settings.Default.Password)
                {
                    SetConnectionInformation(form.ServerAddress, form.UserName, form.Password);
                    Reconnect();
                }
            }
        }

        /// <summary>
        /// Whether the program starts with the user's session (the Run key).
        /// </summary>
        private static bool IsRunOnStartup
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
                {
                    return key != null && key.GetValue("ObroVo") != null;
                }
            }
        }

        private static void SetRunOnStartup(bool run)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (run) key.SetValue("ObroVo", "\"" + Assembly.GetExecutingAssembly().Location + "\"");
                else key.DeleteValue("ObroVo", false);
            }
        }

        private static string Truncate(string text, int length)
        {
            return text.Length <= length ? text : text.Substring(0, length);
        }
    }
}
