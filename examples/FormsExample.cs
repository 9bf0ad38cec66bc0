/*
 * Builds one window that shows the library's Forms controls against a single secure connection,
 * then runs it from the command line. The constructor copies the server and login arguments into
 * the connection and lays out the screen: a button bar, a split pane of local and remote lists,
 * tabs for the synchronize, command and log views, and an editor docked at the side. It then links
 * every component to that connection. The controller gets the form and three of the buttons, so
 * connecting, closing and refreshing run through its handlers; only the synchronize button is
 * wired here.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Forms;

namespace ObroVo.Examples
{
    /// <summary>
    /// The Forms controls on one window, bound to one connection: local and remote file lists,
    /// synchronize view, command and log views, connection editor, status bar, and a controller
    /// that opens and closes the connection from the tool bar's buttons.
    /// Run: mono FormsExample.exe [host port user password localDir]
    /// </summary>
    public class FormsExample : Form
    {
        /// <summary>
        /// The one connection every control shares; the constructor fills in its server and login
        /// settings before any component is linked to it.
        /// </summary>
        public readonly SecureFTPConnection Connection = new SecureFTPConnection();
        public readonly FTPController Controller = new FTPController();
        public readonly FTPLocalFileList LocalList = new FTPLocalFileList();
        public readonly FTPRemoteFileList RemoteList = new FTPRemoteFileList();
        public readonly FTPSynchronizeView SyncView = new FTPSynchronizeView();
        public readonly FTPCommandView CommandView = new FTPCommandView();
        public readonly FTPLogView LogView = new FTPLogView();
        public readonly FTPConnectionEditor Editor = new FTPConnectionEditor();
        public readonly FTPStatusBar StatusBar = new FTPStatusBar();
        /// <summary>
        /// Connect, Close and Refresh get no click handlers in this class; they act only because
        /// the controller is given them as event sources.
        /// </summary>
        public readonly Button ConnectButton = new Button(), CloseButton = new Button(), RefreshButton = new Button(), SyncButton = new Button();

        public FormsExample(string host, int port, string user, string password, string localDir)
        {
            Text = "FTP controls";
            ClientSize = new Size(1100, 720);
            Connection.ServerAddress = host;
            Connection.ServerPort = port;
            Connection.UserName = user;
            Connection.Password = password;
            Connection.LocalDirectory = localDir;

            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Top;
            bar.Height = 34;
            foreach (Button b in new[] { ConnectButton, CloseButton, RefreshButton, SyncButton })
                bar.Controls.Add(b);
            ConnectButton.Text = "Connect";
            CloseButton.Text = "Close";
            RefreshButton.Text = "Refresh";
            SyncButton.Text = "Synchronize";
            SyncButton.Click += delegate { SyncView.Synchronize(); };

            SplitContainer lists = new SplitContainer();
            lists.Dock = DockStyle.Fill;
            lists.Panel1.Controls.Add(LocalList);
            lists.Panel2.Controls.Add(RemoteList);
            // The chained assignment docks both lists with Fill, so each one takes the whole of
            // its half of the splitter.
            LocalList.Dock = RemoteList.Dock = DockStyle.Fill;

            TabControl tabs = new TabControl();
            tabs.Dock = DockStyle.Bottom;
            tabs.Height = 250;
            AddTab(tabs, "Synchronize", SyncView);
            AddTab(tabs, "Commands", CommandView);
            AddTab(tabs, "Log", LogView);
            Editor.Dock = DockStyle.Right;
            Editor.Width = 300;

            // Docked controls are laid out from the last one added back to the first. The controls
            // docked to an edge, added afterwards, claim their space first, and the Fill-docked
            // split pane, added first, takes whatever is left.
            Controls.Add(lists);
            Controls.Add(Editor);
            Controls.Add(tabs);
            Controls.Add(bar);
            Controls.Add(StatusBar);

            // Every component, the controller included, is linked to the same connection, so all
            // of them follow one session.
            foreach (IFTPComponent c in new IFTPComponent[] { LocalList, RemoteList, SyncView, CommandView, LogView, Editor, StatusBar, Controller })
                c.LinkComponent(Connection);
            Controller.ParentForm = this;
            Controller.ConnectEventSource = ConnectButton;
            Controller.CloseEventSource = CloseButton;
            Controller.RefreshEventSource = RefreshButton;
        }

        private static void AddTab(TabControl tabs, string text, Control control)
        {
            TabPage page = new TabPage(text);
            control.Dock = DockStyle.Fill;
            page.Controls.Add(control);
            tabs.TabPages.Add(page);
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // Five positional arguments are required; with fewer, the usage line is printed and no
            // window opens. The port goes through int.Parse, so a non-numeric port throws before
            // the form is built.
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: FormsExample host port user password localDir");
                return;
            }
            // Mono's ListView can throw from its own mouse handling; report it and carry on.
            Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e) { Console.Error.WriteLine(e.Exception); };
            Application.Run(new FormsExample(args[0], int.Parse(args[1]), args[2], args[3], args[4]));
        }
    }
}
