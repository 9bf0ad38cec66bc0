/*
 * Drives the example form's FTP controls end to end against a local FTP server, through their
 * public methods, button clicks and events rather than through the connection alone. The test
 * makes a fresh local temp folder and remote directory, then connects, uploads, downloads, creates
 * and deletes a folder, synchronizes, lets a synchronization fail, reads the command and log
 * views, and edits a property once disconnected. The controls update asynchronously, so every step
 * ends with Until, which pumps window messages until the expected state shows. A separate
 * short-lived connection sends the raw commands that prepare the remote directory and change its
 * permissions.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Forms;
using ObroVo.Examples;
using Xunit;

namespace ObroVo.Tests
{
    /// <summary>FTPLogView sets the level of the global logger, so the Forms test runs alone.</summary>
    [CollectionDefinition("Forms", DisableParallelization = true)]
    public class FormsCollection { }

    /// <summary>Job L15: the Forms controls of examples/FormsExample.cs against vsftpd, through their own methods and events.</summary>
    [Collection("Forms")]
    public class FormsTests
    {
        /// <summary>
        /// Gives the environment variable, or the default when it is unset; the server port is read
        /// this way everywhere in the test.
        /// </summary>
        static string Env(string name, string def) { return Environment.GetEnvironmentVariable(name) ?? def; }

        /// <summary>Pumps the form's messages until the condition holds (fails after 20 s).</summary>
        static void Until(Func<bool> condition, string what)
        {
            // The deadline is fixed once, so the 20 seconds cover the whole wait and not each pass
            // of the loop.
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                // The condition is tested before any pumping, so an already-true condition returns
                // at once; after the deadline the assertion fails with "timed out waiting for" and
                // the description.
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                // DoEvents runs the queued window messages on this thread, so updates posted to
                // the controls can happen while the test waits; the 20 ms sleep keeps the loop
                // from spinning.
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        static bool Listed(FTPFileList list, string name) { return list.FindFileListItem(name) != null; }

        /// <summary>
        /// Selects exactly the item whose text equals the name and deselects every other one, so
        /// the following TransferSelectedItems or DeleteSelectedItems acts on that single entry.
        /// </summary>
        static void Select(FTPFileList list, string name)
        {
            foreach (ListViewItem i in list.fileListView.Items)
                i.Selected = i.Text == name;
        }

        /// <summary>
        /// Flattens a property-grid tree depth first: the item itself, then the items of each child
        /// in turn. This lets a property be found by descriptor name anywhere under the root.
        /// </summary>
        static System.Collections.Generic.IEnumerable<GridItem> Items(GridItem g) { return new[] { g }.Concat(g.GridItems.Cast<GridItem>().SelectMany(Items)); }

        /// <summary>
        /// Joins a control's text with that of all its descendants, ending each with "|": a panel
        /// "P" with leaf labels "A" and "B" gives "P|A||B|". Because the last leaf's text is
        /// followed by "|", the size check can test the status bar's last label with EndsWith("|0
        /// KB|").
        /// </summary>
        static string Labels(Control c) { return c.Text + "|" + string.Join("|", c.Controls.Cast<Control>().Select(Labels)); }

        [Fact]
        public void ControlsBrowseTransferSynchronizeAndEdit()
        {
            // A unique folder per run holds the local files; it is deleted recursively at the end
            // of the test.
            string local = Path.Combine(Path.GetTempPath(), "obrovo-forms-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local);
            File.WriteAllText(Path.Combine(local, "up.txt"), "to upload");
            File.WriteAllText(Path.Combine(local, "sync.txt"), "to synchronize");
            // Eight hex characters of a new GUID keep repeated runs from sharing a remote
            // directory.
            string remoteDir = "forms-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // the server directory is made, and its permissions changed, on a connection of its own
            Action<string> setup = command => {
                // Each setup call logs in, sends one raw command and closes; 257 is the reply to
                // MKD, 200 the reply to the SITE CHMOD commands sent later.
                using (ExFTPConnection c = new ExFTPConnection())
                {
                    c.ServerAddress = "127.0.0.1";
                    c.ServerPort = int.Parse(Env("FTP_PORT", "2121"));
                    c.UserName = "obrovoftp";
                    c.Password = "ftp-Test-99";
                    c.Connect();
                    c.InvokeFTPCommand(command, "200", "257");
                    c.Close();
                }
            };
            setup("MKD " + remoteDir);
            using (FormsExample form = new FormsExample("127.0.0.1", int.Parse(Env("FTP_PORT", "2121")), "obrovoftp", "ftp-Test-99", local))
            {
                SecureFTPConnection conn = form.Connection;
                // The remote listing is awaited below until its current directory ends with this
                // name, which shows the form started in the new directory.
                conn.ServerDirectory = remoteDir;
                form.RemoteList.PromptOnDelete = false;
                form.Show();
                Until(() => Listed(form.LocalList, "up.txt"), "the local listing");

                // the controller connects on the button's click; the remote list follows
                form.ConnectButton.PerformClick();
                // Waits for both the connection and a remote listing of the new directory before
                // checking the buttons' enabled states.
                Until(() => conn.IsConnected && form.RemoteList.CurrentDirectory != null && form.RemoteList.CurrentDirectory.EndsWith(remoteDir), "the remote listing");
                Assert.False(form.ConnectButton.Enabled);
                Assert.True(form.CloseButton.Enabled);

                // upload from the local list, download from the remote list under another name
                Select(form.LocalList, "up.txt");
                form.LocalList.TransferSelectedItems();
                Until(() => Listed(form.RemoteList, "up.txt"), "the upload");
                Assert.Contains("127.0.0.1:" + conn.ServerPort + " " + conn.ServerDirectory, Labels(form.StatusBar));
                // The local copy is removed and its absence from the local list awaited first, so
                // that the file and list entry seen afterwards can only come from the download.
                File.Delete(Path.Combine(local, "up.txt"));
                Until(() => !Listed(form.LocalList, "up.txt"), "the local list to follow the deletion");
                Select(form.RemoteList, "up.txt");
                form.RemoteList.TransferSelectedItems();
                Until(() => File.Exists(Path.Combine(local, "up.txt")) && Listed(form.LocalList, "up.txt"), "the download");
                Assert.Equal("to upload", File.ReadAllText(Path.Combine(local, "up.txt")));
                // The size label is checked only after "Download complete" appears, because the
                // status bar is updated asynchronously.
                Until(() => Labels(form.StatusBar).Contains("Download complete"), "the status bar");
                // the download's size is known (Downloading gave it): "0 KB" for its 9 bytes, not "?"
                Assert.EndsWith("|0 KB|", Labels(form.StatusBar));

                // new folder and delete on the server
                form.RemoteList.CreateDirectory();
                // The remote list names the folder it creates "New Folder"; it is then selected
                // and deleted.
                Until(() => Listed(form.RemoteList, "New Folder"), "the new folder");
                Select(form.RemoteList, "New Folder");
                form.RemoteList.DeleteSelectedItems();
                Until(() => !Listed(form.RemoteList, "New Folder"), "the deletion");

                // synchronize uploads what the server lacks
                bool synchronized = false;
                // The flag records whether the sync view raised Synchronized; the refused run
                // below resets it and expects it to stay false.
                form.SyncView.Synchronized += delegate { synchronized = true; };
                form.SyncView.RefreshList();
                // RefreshList compares local and remote; sync.txt, absent on the server, must come
                // up checked before synchronizing.
                Until(() => form.SyncView.CheckedItems.Cast<ListViewItem>().Any(i => i.Text == "sync.txt"), "the comparison");
                form.SyncButton.PerformClick();
                Until(() => synchronized && Listed(form.RemoteList, "sync.txt"), "the synchronization");

                // an upload the server refuses: the view ends the run without announcing it synchronized
                setup("SITE CHMOD 555 " + remoteDir);
                // Permissions 555 remove write access to the directory, so the upload of
                // refused.txt fails; the controller's error display is switched off for that
                // failure.
                form.Controller.ShowErrors = false;
                File.WriteAllText(Path.Combine(local, "refused.txt"), "refused");
                synchronized = false;
                form.SyncView.RefreshList();
                Until(() => form.SyncView.CheckedItems.Cast<ListViewItem>().Any(i => i.Text == "refused.txt"), "the second comparison");
                form.SyncButton.PerformClick();
                ListView syncList = form.SyncView.Controls.OfType<ListView>().Single();
                // The test takes the sync view's list becoming enabled again as the end of the
                // refused run.
                Until(() => syncList.Enabled, "the refused synchronization to end");
                Assert.False(synchronized);
                // Mode 755 gives write access back to the directory.
                setup("SITE CHMOD 755 " + remoteDir);

                // the views saw the protocol and the log
                Assert.Contains(form.CommandView.Messages.Cast<string>(), m => m.StartsWith("Command: STOR"));
                // Log lines reach the view asynchronously, so the test waits for at least one.
                Until(() => form.LogView.Messages.Count > 0, "log lines");

                // the editor is read-only while connected; closing by the controller enables it
                Assert.False(form.Editor.Controls.OfType<PropertyGrid>().Single().Enabled);
                form.CloseButton.PerformClick();
                Until(() => !conn.IsConnected && form.ConnectButton.Enabled, "the close");
                // The grid is read again after closing and awaited until enabled, since the editor
                // is read-only while connected.
                PropertyGrid grid = form.Editor.Controls.OfType<PropertyGrid>().Single();
                Until(() => grid.Enabled, "the editor");
                string changed = null;
                form.Editor.PropertyChanged += delegate(object s, PropertyChangedEventArgs e) { changed = e.PropertyName; };
                // SelectedGridItem may be any item, so the loop climbs to the root before
                // searching the whole tree.
                GridItem root = grid.SelectedGridItem;
                while (root.Parent != null)
                    root = root.Parent;
                GridItem item = Items(root).First(g => g.PropertyDescriptor != null && g.PropertyDescriptor.Name == "KeepAlivePeriodSecs");
                // The value is set through the grid item's property descriptor, and the test then
                // waits for the editor to raise PropertyChanged with the property's name.
                item.PropertyDescriptor.SetValue(conn, 45);
                Until(() => changed == "KeepAlivePeriodSecs", "the property change");
                Assert.Equal(45, conn.KeepAlivePeriodSecs);
                form.Close();
            }
            Directory.Delete(local, true);
        }
    }
}
