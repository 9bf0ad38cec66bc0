/*
 * Drives the whole program in-process. Each test starts it through Launcher.Program's
 * RunApplication on one shared GUI thread, operates it through reflection on private handlers and
 * fields and by answering its dialogs, and checks results both in the Host and in the share
 * directory and its index.json. The constructor gives every test its own settings folders and an
 * emptied share directory, Start waits until the first listing is read, and Dispose stops the
 * program through Exit and deletes the folders. The static stopped event keeps runs in sequence,
 * so each Start waits for the previous message loop to end. P06 and P14 also launch the program as
 * a separate mono process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EnterpriseDT.Net.ObroVo;
using EnterpriseDT.Net.ObroVo.Forms;
using EnterpriseDT.Net.ObroVo.Properties;
using EnterpriseDT.Util.Json;
using Xunit;

namespace ObroVo.Tests
{
    /// <summary>
    /// The program's jobs (P1-P15) as Program.RunApplication joins MainApplication, the main
    /// window, the Host and its jobs, against the share server stand-in that test.sh starts
    /// (stubs/share-server, 127.0.0.1:22 of the run's own network namespace).
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// SHARE_STATE overrides the server state folder. Its shares subfolder is the server side
        /// of every share and also holds index.json and .requests.log.
        /// </summary>
        static readonly string State = Environment.GetEnvironmentVariable("SHARE_STATE") ?? "/tmp/obrovo-share-server";
        static readonly string Shares = Path.Combine(State, "shares");
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own root.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "obrovo-prog-" + Guid.NewGuid().ToString("N"));
        readonly string local;

        public ProgramTests()
        {
            // On Mono the application-data folders follow XDG_CONFIG_HOME and XDG_DATA_HOME, so
            // the program's AppDataRoot and LocalAppDataRoot land under root, which Dispose
            // deletes.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "roaming"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "local"));
            local = Directory.CreateDirectory(Path.Combine(root, "files")).FullName;
            Directory.CreateDirectory(MainApplication.LocalAppDataRoot);
            Directory.CreateDirectory(MainApplication.AppDataRoot);
            // Only files are removed from the share directory; a folder there would remain, which
            // is why P10 deletes its own.
            foreach (string f in Directory.GetFiles(Shares)) File.Delete(f);
            // Settings.Default is shared and saved, so each test starts from these values: 1 s
            // active refresh and retry, DEBUG logging and a visible window.
            Settings s = Settings.Default;
            s.ServerAddress = "127.0.0.1";
            s.UserName = Environment.GetEnvironmentVariable("SHARE_USER") ?? "obrovo";
            s.Password = Environment.GetEnvironmentVariable("SHARE_PASSWORD") ?? "obrovo-share";
            s.RefreshTimeSecsActive = 1;
            s.DefaultRetryDelaySecs = 1;
            s.LogLevel = "DEBUG";
            s.StartMinimized = false;
            s.Save();
            MsgBox.SetShowAgain("stillRunning", false);
        }

        public void Dispose()
        {
            // Stops first, so the program has ended before its folders are deleted.
            Stop();
            Directory.Delete(root, true);
        }

        static MainApplication App { get { return Launcher.Program.MainApplication; } }
        /// <summary>
        /// Reads the program's private host field. Field throws when App is null, so callers such
        /// as Start check App first.
        /// </summary>
        static Host Host { get { return (Host)Field(App, "host"); } }
        static ManageSharesForm Window { get { return (ManageSharesForm)App.MainForm; } }

        /// <summary>
        /// Reads a non-public instance field by name. GetField returns null for an unknown name,
        /// which turns into a NullReferenceException here.
        /// </summary>
        static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        /// <summary>
        /// Invokes a method of any visibility, static (o null) or instance. Exceptions it throws
        /// arrive wrapped in TargetInvocationException, and an overloaded name makes GetMethod
        /// throw AmbiguousMatchException.
        /// </summary>
        static object Call(Type type, object o, string name, params object[] args)
        {
            return type.GetMethod(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
        }

        // One GUI thread for every run: Mono's WindowsFormsSynchronizationContext posts to the
        // thread that first used it.
        static readonly System.Collections.Concurrent.BlockingCollection<Action> guiWork = new System.Collections.Concurrent.BlockingCollection<Action>();
        /// <summary>
        /// Declared after guiWork because static initializers run in textual order, and the thread
        /// consumes guiWork as soon as it starts.
        /// </summary>
        static readonly Thread guiThread = StartGuiThread();
        // One program at a time: set when the last run's message loop has ended.
        static ManualResetEvent stopped;

        /// <summary>
        /// The thread is STA, as Windows Forms requires, and a background thread, so it does not
        /// keep the test process alive. It runs queued actions one at a time; RunApplication blocks
        /// it until that run's message loop ends.
        /// </summary>
        static Thread StartGuiThread()
        {
            // As Main does, errors on the GUI thread go to a handler rather than ending the loop.
            Thread t = new Thread(() => {
                Application.ThreadException += (s, e) => Console.Error.WriteLine("GUI thread: " + e.Exception);
                foreach (Action a in guiWork.GetConsumingEnumerable()) a();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            return t;
        }

        /// <summary>Runs the program as Main's RunApplication does, on the GUI thread.</summary>
        void Start(List<string> files = null, bool? upload = null)
        {
            // Waits up to 180 s for the previous run's loop to end; the first Start finds stopped
            // null.
            Assert.True(stopped == null || stopped.WaitOne(180000), "the last run did not stop");
            // Clears the previous MainApplication so the waits below cannot see the old, closed
            // instance.
            typeof(Launcher.Program).GetField("mainApplication", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // done keeps this run's event even after Stop sets stopped to null, and the finally
            // sets it whether RunApplication returns or throws.
            ManualResetEvent done = stopped = new ManualResetEvent(false);
            // While RunApplication runs its loop, the guiWork consumer is blocked, so all later
            // GUI work for the test goes through App.RunOnGuiThread.
            guiWork.Add(() => { try { Call(typeof(Launcher.Program), null, "RunApplication", files, upload); } finally { done.Set(); } });
            // The checks run left to right, so Host is only read once App exists.
            WaitFor(() => App != null && App.MainForm != null && Host != null && App.MainForm.IsHandleCreated, "main window");
            WaitFor(() => Host.HasReadStore, "connected and listed");
        }

        /// <summary>Exit from the tray menu: the host stops, the window closes, Run returns.</summary>
        void Stop()
        {
            // Nothing to stop when no run was started or no MainApplication is set.
            if (stopped == null || App == null) return;
            // Exit closes the connection, which waits for transfers still under way.
            for (int i = 0; i < 300 && Host != null && Host.Jobs.Cast<Job>().ToList().Any(j => !(j is ListFilesJob)); i++) Thread.Sleep(100);
            // A dialog a failed test left open is cancelled first.
            Post(() => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.DialogResult = DialogResult.Cancel; });
            // Before this, jobs other than the listing get at most 300 × 100 ms = 30 s to finish.
            // Exit ends the loop, RunApplication returns, and the run's event is set.
            Post(() => Call(typeof(MainApplication), App, "Exit"));
            // Reset so the next Start does not wait on a finished run.
            Assert.True(stopped.WaitOne(180000), "program did not stop");
            stopped = null;
        }

        /// <summary>
        /// Runs the action on the GUI thread and waits up to 20 s. An exception is caught there, so
        /// the loop keeps running, and rethrown here with the original as its inner exception.
        /// After a timeout the action may still run later.
        /// </summary>
        static void OnGui(Action action)
        {
            Exception error = null;
            ManualResetEvent done = new ManualResetEvent(false);
            App.RunOnGuiThread(delegate { try { action(); } catch (Exception e) { error = e; } done.Set(); });
            Assert.True(done.WaitOne(20000), "GUI thread busy");
            if (error != null) throw new TargetInvocationException(error);
        }

        /// <summary>Posts a user action (it may open a modal dialog) without waiting for it.</summary>
        static void Post(Action action)
        {
            // Returns at once, so a handler that blocks inside ShowDialog does not block the test
            // thread; Answer then closes the dialog.
            App.RunOnGuiThread(delegate { action(); });
        }

        /// <summary>
        /// Polls every 100 ms. The condition is checked before the deadline, so one that is already
        /// true never fails; a timeout fails with the awaited thing's name.
        /// </summary>
        static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>Waits for an open dialog of type T and answers it on the GUI thread.</summary>
        static void Answer<T>(Action<T> answer) where T : Form
        {
            T form = null;
            // OpenForms is read on the GUI thread; only a visible form of type T counts, and the
            // first one found is answered.
            WaitFor(() => { OnGui(() => form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)); return form != null; }, typeof(T).Name);
            OnGui(() => answer(form));
        }

        /// <summary>Clicks a menu item of the main window with the named files selected.</summary>
        static void Click(string handler, params string[] files)
        {
            // An item is selected only when its non-public File property exists and its
            // RemoteFilePath is among files; every other item is deselected, so the handler acts
            // on exactly those files.
            OnGui(() => {
                ListView view = (ListView)Field(Window, "sharedFilesView");
                foreach (ListViewItem item in view.Items)
                {
                    PropertyInfo file = item.GetType().GetProperty("File", BindingFlags.Instance | BindingFlags.NonPublic);
                    item.Selected = file != null && files.Contains(((SharedFile)file.GetValue(item)).RemoteFilePath);
                }
            });
            // The handler is posted with a null sender, since it may open a dialog that the test
            // answers afterwards.
            Post(() => Call(typeof(ManageSharesForm), Window, handler, null, EventArgs.Empty));
        }

        /// <summary>
        /// Writes the text into the test's local files folder and returns the full path.
        /// </summary>
        string Local(string name, string text)
        {
            string path = Path.Combine(local, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>A file put into the share directory on the server side, owned by the share user.</summary>
        static void ServerWrite(string name, string text, DateTime? mtimeUtc = null)
        {
            string path = Path.Combine(Shares, name);
            File.WriteAllText(path, text);
            if (mtimeUtc != null) File.SetLastWriteTimeUtc(path, mtimeUtc.Value);
            // The file is created by the test process and handed to the share user with chown; the
            // test waits for chown to exit before going on.
            Process.Start("chown", (Environment.GetEnvironmentVariable("SHARE_USER") ?? "obrovo") + " " + path).WaitForExit();
        }

        static string ServerText(string name)
        {
            string path = Path.Combine(Shares, name);
            // null means the server has no such file, which P10 waits for.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>The share index entry of a file (null when the index has none).</summary>
        static JsonObject Entry(string name)
        {
            string path = Path.Combine(Shares, "index.json");
            if (!File.Exists(path)) return null;
            // index.json holds a top-level "files" object keyed by file name; a missing index or
            // name gives null.
            JsonObject files = (JsonObject)((JsonObject)JsonSerializer.DeserializeObject(File.ReadAllText(path)))["files"];
            object entry;
            return files.TryGetValue(name, out entry) ? (JsonObject)entry : null;
        }

        static SharedFile Shared(string name) { return Host.GetSharedFile(name); }

        /// <summary>
        /// True only when the Host lists the file as Stored, the server copy has exactly this text,
        /// and the index entry's enabled flag equals shared.
        /// </summary>
        static bool Stored(string name, string text, bool shared)
        {
            SharedFile f = Shared(name);
            JsonObject e = Entry(name);
            return f != null && f.FileStatus == SharedFileStatus.Stored && ServerText(name) == text
                && e != null && (bool)e["enabled"] == shared;
        }

        [Fact]
        public void P01_ListsTheSharesAndKeepsPolling()
        {
            ServerWrite("server-a.txt", "from the server");
            Start();
            WaitFor(() => Host.HasFile("server-a.txt"), "first listing");
            Assert.True(Window.Visible);
            Assert.True(((NotifyIcon)Field(App, "notifyIcon")).Visible);
            Assert.Equal(SharedFileStatus.Stored, Shared("server-a.txt").FileStatus);
            Assert.Equal(ShareType.NoShare, Shared("server-a.txt").ShareType);
            ServerWrite("server-b.txt", "added later");
            WaitFor(() => Host.HasFile("server-b.txt"), "a share added on the server side");
            // 11 is the length of "added later".
            Assert.Equal(11, Shared("server-b.txt").FileInfo.ActualFileSize);
            // A file named after the server address appears in LocalAppDataRoot.
            Assert.True(File.Exists(Path.Combine(MainApplication.LocalAppDataRoot, "127.0.0.1.files.json")));

            // Started hidden, it lists at the hidden rate.
            Stop();
            // The second run starts with StartMinimized set on the shared Settings.Default
            // instance.
            Settings.Default.StartMinimized = true;
            Start();
            Assert.False(Window.Visible);
            // With the window hidden, the listing job's private pollingRateSecs is 300, against
            // the 1 s RefreshTimeSecsActive set in the constructor.
            Assert.Equal(300, (int)Field(Field(Host, "listFilesJob"), "pollingRateSecs"));
        }

        [Fact]
        public void P02_P03_P04_CommandLineFilesReachTheRunningProgramOrOpenItQueued()
        {
            string a = Local("a.txt", "alpha"), b = Local("b.txt", "bravo"), c = Local("c.txt", "charlie"), d = Local("d.txt", "delta");
            // None running: /share opens the window with the files queued; they are shared after
            // the first listing and their links come back.
            Assert.False(MenuShare.ShareMenu.StoreFile(new List<string> { a, b }, ShareType.Share));
            // The assertion above expects StoreFile to return false with no program running; the
            // same files then go in through Start with upload true.
            Start(new List<string> { a, b }, true);
            WaitFor(() => Stored("a.txt", "alpha", true) && Stored("b.txt", "bravo", true), "shared a, b");
            // Each link starts with the server's https address and ends with the sharePath the
            // index stores for that file.
            Assert.StartsWith("https://127.0.0.1/s/", Shared("a.txt").Url);
            Assert.EndsWith((string)Entry("b.txt")["sharePath"], Shared("b.txt").Url);

            // Running: /store hands them over; a missing file is reported and the others stored.
            Assert.True(MenuShare.ShareMenu.StoreFile(new List<string> { c, Path.Combine(local, "missing.txt"), d }, ShareType.NoShare));
            Answer<MsgBox>(box => { Assert.Contains("missing.txt", box.Text); box.DialogResult = DialogResult.OK; });
            WaitFor(() => Stored("c.txt", "charlie", false) && Stored("d.txt", "delta", false), "stored c, d");
            Assert.False(Host.HasFile("missing.txt"));

            // /add leaves the choice to the user: Share.
            File.WriteAllText(c, "charlie 2");
            string e = Local("e.txt", "echo");
            // Two dialogs follow in order: the share-or-store choice, answered Yes for Share, then
            // the question about c.txt, answered No.
            Assert.True(MenuShare.ShareMenu.StoreFile(new List<string> { e, c }, null));
            Answer<MsgBox>(box => { Assert.Equal("Share", box.Button1Text); box.DialogResult = DialogResult.Yes; });
            Answer<MsgBox>(box => { Assert.Contains("c.txt is already on the server", box.Text); box.DialogResult = DialogResult.No; });
            WaitFor(() => Stored("e.txt", "echo", true), "shared e");
            // Answering No kept the first upload, so the local "charlie 2" never replaced the
            // server's "charlie".
            Assert.Equal("charlie", ServerText("c.txt"));
        }
    
        /// <summary>Starts the program with files already on the server and waits for them to be listed.</summary>
        void StartWith(params string[] serverFiles)
        {
            // Each server file holds "server " plus its name, e.g. "server one.txt".
            foreach (string name in serverFiles) ServerWrite(name, "server " + name);
            Start();
            WaitFor(() => serverFiles.All(Host.HasFile), "first listing");
        }

        [Fact]
        public void P06_LaunchNonAdminStartsAFreshCopy()
        {
            // The program's assembly location is the executable path the /proc scan matches.
            string exe = typeof(MainApplication).Assembly.Location;
            // Lists the pids whose /proc cmdline, NUL-separated and with trailing NULs trimmed,
            // ends with that path. A process that exits during the scan throws IOException and is
            // skipped.
            Func<int[]> copies = () => Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(n => n.All(char.IsDigit))
                .Where(n => { try { return File.ReadAllText("/proc/" + n + "/cmdline").TrimEnd('\0').EndsWith(exe); } catch (IOException) { return false; } })
                .Select(int.Parse).ToArray();
            // Copies already running are excluded, so only the one started by /launchnonadmin
            // counts.
            int[] before = copies();
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" /launchnonadmin") { UseShellExecute = false }))
                Assert.True(p.WaitForExit(20000));
            int[] started = null;
            // A new copy must appear after the launcher exits within 20 s; every new copy is then
            // killed so none outlives the test.
            WaitFor(() => (started = copies().Except(before).ToArray()).Length > 0, "the fresh copy");
            foreach (int pid in started) Process.GetProcessById(pid).Kill();
        }

        [Fact]
        public void P07_ServerSettingsReconnectAndAWrongPasswordAsksAgain()
        {
            StartWith("one.txt", "two.txt");
            Post(() => Call(typeof(MainApplication), App, "HandleConfigure", App, EventArgs.Empty));
            Answer<ConfigureForm>(f => {
                Assert.Equal("127.0.0.1", f.ServerAddress);
                // 48 hours is 172800 s, the value checked in the roaming config below.
                f.DefaultExpirySecs = 48 * 3600;
                f.Password = "wrong";
                f.DialogResult = DialogResult.OK;
            });
            // The new details reconnect; the wrong password brings the sign-in error and the
            // credentials dialog back (once per failed attempt), where the right one is given.
            string password = Environment.GetEnvironmentVariable("SHARE_PASSWORD") ?? "obrovo-share";
            bool asked = false;
            // Each poll answers every visible dialog, newest first: the sign-in error is dismissed
            // and the credentials form gets the right password. The wait ends once that form was
            // seen, the saved password is the right one, and the host is connected again.
            WaitFor(() => {
                OnGui(() => {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Visible).Reverse().ToList())
                    {
                        if (f is MsgBox) { Assert.Contains("unable to log into the server", ((MsgBox)f).Text); f.DialogResult = DialogResult.OK; }
                        else if (f is ServerDetailsForm) { asked = true; ((TextBox)Field(f, "passwordBox")).Text = password; f.DialogResult = DialogResult.OK; }
                    }
                });
                return asked && Settings.Default.Password == password && Host.Connection.IsConnected;
            }, "sign-in again");
            ServerWrite("three.txt", "after the reconnect");
            WaitFor(() => Host.HasFile("three.txt") && Host.HasFile("one.txt"), "listing after the reconnect");
            // Both the new expiry and the final password are expected in config-roaming.json under
            // AppDataRoot.
            string roaming = File.ReadAllText(Path.Combine(MainApplication.AppDataRoot, "config-roaming.json"));
            Assert.Contains("\"DefaultExpirySecs\": 172800", roaming);
            Assert.Contains("\"Password\": \"" + Settings.Default.Password + "\"", roaming);
            Assert.NotEqual("wrong", Settings.Default.Password);
        }

        [Fact]
        public void P08_DroppedOrPastedFilesAreStored()
        {
            StartWith("old.txt");
            string a = Local("drop1.txt", "dropped one"), b = Local("drop2.txt", "dropped two");
            // A drop or Ctrl+V hands the paths to StoreFiles, which asks whether to share: Store.
            Post(() => App.StoreFiles(new[] { a, b }, null, null));
            // No on this dialog is the second button, Store, so both files are stored unshared.
            Answer<MsgBox>(box => { Assert.Equal("Store", box.Button2Text); box.DialogResult = DialogResult.No; });
            WaitFor(() => Stored("drop1.txt", "dropped one", false) && Stored("drop2.txt", "dropped two", false), "stored drops");
            // 11 is the byte length of "dropped one", recorded as expectedSize in the index.
            Assert.Equal(11L, (long)Entry("drop1.txt")["expectedSize"]);
        }

        [Fact]
        public void P09_ShareWithAndWithoutPasswordChangeItAndStop()
        {
            StartWith("x.txt", "y.txt");
            Click("HandleShareMenuItemClicked", "x.txt", "y.txt");
            // Both files are shared without a password first, so passwordHash stays null.
            WaitFor(() => Entry("x.txt") != null && (bool)Entry("x.txt")["enabled"] && (bool)Entry("y.txt")["enabled"], "shared x, y");
            WaitFor(() => Shared("x.txt").ShareType == ShareType.Share, "x shown shared");
            Assert.Null(Entry("x.txt")["passwordHash"]);

            Click("HandleSharePasswordMenuItemClicked", "x.txt");
            Answer<PasswordForm>(f => {
                Button ok = (Button)Field(f, "okButton");
                Assert.False(ok.Enabled);   // an empty password can't be confirmed
                ((TextBox)Field(f, "passwordBox")).Text = ((TextBox)Field(f, "confirmBox")).Text = "secret 1";
                Assert.True(ok.Enabled);
                f.DialogResult = DialogResult.OK;
            });
            // A password share shows up as a non-null passwordHash in the index.
            WaitFor(() => Entry("x.txt")["passwordHash"] != null, "password share");
            // The first hash is kept so the change below can be detected as a different hash.
            string first = (string)Entry("x.txt")["passwordHash"];
            WaitFor(() => Shared("x.txt").ShareType == ShareType.SharePassword, "x shown with password");

            Click("HandleChangePasswordMenuItemClicked", "x.txt");
            Answer<PasswordForm>(f => {
                ((TextBox)Field(f, "passwordBox")).Text = ((TextBox)Field(f, "confirmBox")).Text = "secret 2";
                f.DialogResult = DialogResult.OK;
            });
            WaitFor(() => Entry("x.txt")["passwordHash"] != null && (string)Entry("x.txt")["passwordHash"] != first, "changed password");

            Click("HandleStopSharingMenuItemClicked", "y.txt");
            WaitFor(() => !(bool)Entry("y.txt")["enabled"], "y no longer shared");
            WaitFor(() => Shared("y.txt").ShareType == ShareType.NoShare, "y shown stored");
            // Stopping y leaves x shared.
            Assert.True((bool)Entry("x.txt")["enabled"]);
        }

        [Fact]
        public void P10_P11_ExpiryChangedThenSharesRemoved()
        {
            StartWith("p.txt", "q.txt");
            Click("HandleShareMenuItemClicked", "p.txt");
            WaitFor(() => Shared("p.txt").ShareType == ShareType.Share, "p shared");
            // Shared p gets an afternoon expiry (in server time); OK on the stored q leaves it unshared.
            DateTime expiry = DateTime.Now.AddDays(3).Date.AddHours(15.75);
            // q is handled first: OK on the stored q with an expiry must leave it unshared.
            foreach (string name in new[] { "q.txt", "p.txt" })
            {
                Click("HandlePropertiesMenuItemClicked", name);
                Answer<FilePropertiesForm>(f => {
                    ((DateTimePicker)Field(f, "expiryPicker")).Value = expiry;
                    // HandleOkClicked is called directly, as the button would, before the dialog
                    // result closes the form.
                    Call(typeof(FilePropertiesForm), f, "HandleOkClicked", null, EventArgs.Empty);
                    f.DialogResult = DialogResult.OK;
                });
            }
            // The expiry is three days ahead at 15:45 local time (0.75 h = 45 min). The index
            // holds it in UTC, and a difference under a minute is accepted.
            WaitFor(() => Math.Abs((DateTime.Parse((string)Entry("p.txt")["expiry"]) - expiry.ToUniversalTime()).TotalSeconds) < 60, "new expiry");
            Assert.False((bool)Entry("q.txt")["enabled"]);

            // Taken before the removal, so BeginSynchronize below gets a SharedFile the Host no
            // longer lists.
            SharedFile p = Shared("p.txt");
            // On the server side q became a folder: its delete fails with an SFTP code outside the
            // reported set (EISDIR), and the job still ends.
            File.Delete(Path.Combine(Shares, "q.txt"));
            string folder = Directory.CreateDirectory(Path.Combine(Shares, "q.txt")).FullName;
            Click("HandleRemove", "p.txt", "q.txt");
            Answer<MsgBox>(box => box.DialogResult = DialogResult.Yes);
            WaitFor(() => Entry("p.txt") == null && Entry("q.txt") == null, "index entries removed");
            WaitFor(() => ServerText("p.txt") == null && !Host.HasFile("p.txt"), "p deleted");
            WaitFor(() => !Host.Jobs.Cast<Job>().ToList().Any(j => j is RemoveFileJob), "the remove jobs ended");
            // Removed here since the constructor only clears files from the share directory.
            Directory.Delete(folder);

            // Synchronizing a file that is gone from the list tells the user to share it again.
            Post(() => Host.BeginSynchronize(p));
            Answer<MsgBox>(box => { Assert.Contains("p.txt.  Please share it again", box.Text); box.DialogResult = DialogResult.OK; });
        }

        [Fact]
        public void P12_SynchronizeBothWaysConflictForceAndSyncAll()
        {
            Start();
            string[] names = { "s1.txt", "s2.txt", "s3.txt" };
            // Each local file starts as "v1 " plus its name.
            string[] paths = names.Select(n => Local(n, "v1 " + n)).ToArray();
            // An explicit NoShare type; unlike P08, which passes null, no share-or-store dialog is
            // answered here.
            Post(() => App.StoreFiles(paths, ShareType.NoShare, null));
            WaitFor(() => names.All(n => Stored(n, "v1 " + n, false)), "stored");

            // Local change: synchronize uploads.
            Thread.Sleep(2500);   // changes count from 2 s after the last synchronization
            File.WriteAllText(paths[0], "v2 local");
            // The status is read from the Host's SharedFile, which changes once the program
            // notices the new local content.
            WaitFor(() => Shared("s1.txt").SyncStatus == SyncStatus.LocalUpdated, "s1 local change seen");
            Click("HandleSyncMenuItemClicked", "s1.txt");
            WaitFor(() => ServerText("s1.txt") == "v2 local" && Shared("s1.txt").SyncStatus == SyncStatus.UpToDate, "uploaded s1");

            // Server-side change: synchronize downloads.
            ServerWrite("s2.txt", "v2 server side");
            WaitFor(() => Shared("s2.txt").SyncStatus == SyncStatus.RemoteUpdated, "s2 server change seen");
            Click("HandleSyncMenuItemClicked", "s2.txt");
            WaitFor(() => File.ReadAllText(paths[1]) == "v2 server side", "downloaded s2");

            // Both changed: the user is asked which wins (Server).
            File.WriteAllText(paths[2], "v2 local s3");
            ServerWrite("s3.txt", "v2 server s3!");
            // Both sides changed since the last synchronization, so the status becomes Conflict.
            WaitFor(() => Shared("s3.txt").SyncStatus == SyncStatus.Conflict, "s3 conflict seen");
            Click("HandleSyncMenuItemClicked", "s3.txt");
            // No picks Server here, so the server text overwrites the local file.
            Answer<MsgBox>(box => { Assert.StartsWith("Conflict", box.Title); box.DialogResult = DialogResult.No; });
            WaitFor(() => File.ReadAllText(paths[2]) == "v2 server s3!", "server won s3");

            // Force upload and force download, whatever changed.
            File.WriteAllText(paths[0], "v3 forced up");
            Click("HandleForceUpload", "s1.txt");
            OnGui(() => {
                // Raising the context menu's opening handler with s1 selected refreshes its items;
                // the force-upload item must then read "Force upload".
                Call(typeof(ManageSharesForm), Window, "HandleContextMenuOpening", null, new System.ComponentModel.CancelEventArgs());
                Assert.Equal("Force upload", ((ToolStripItem)Field(Window, "forceUploadMenuItem")).Text);
            });
            WaitFor(() => ServerText("s1.txt") == "v3 forced up", "forced upload");
            ServerWrite("s2.txt", "v3 forced down");
            Click("HandleForceDownload", "s2.txt");
            WaitFor(() => File.ReadAllText(paths[1]) == "v3 forced down", "forced download");

            // Sync all: every changed file.
            WaitFor(() => names.All(n => !Shared(n).IsBusy), "idle");
            // The files are idle, and a pause past the 2 s window makes both edits count as local
            // changes.
            Thread.Sleep(2500);
            File.WriteAllText(paths[0], "v4 all 1");
            File.WriteAllText(paths[2], "v4 all 3");
            WaitFor(() => Shared("s1.txt").SyncStatus == SyncStatus.LocalUpdated && Shared("s3.txt").SyncStatus == SyncStatus.LocalUpdated, "changes seen");
            // HandleSyncAll is posted like a menu click; the wait checks only s1 and s3, the two
            // files changed locally.
            Post(() => Call(typeof(ManageSharesForm), Window, "HandleSyncAll", null, EventArgs.Empty));
            WaitFor(() => ServerText("s1.txt") == "v4 all 1" && ServerText("s3.txt") == "v4 all 3", "synchronized all");
        }

        [Fact]
        public void P13_CopyLinkPutsTheLinksOnTheClipboard()
        {
            StartWith("l1.txt", "l2.txt");
            Click("HandleShareMenuItemClicked", "l1.txt", "l2.txt");
            WaitFor(() => Shared("l1.txt").ShareType == ShareType.Share && Shared("l2.txt").ShareType == ShareType.Share, "shared");
            Click("HandleCopyLink", "l1.txt", "l2.txt");
            string text = null;
            // The clipboard is read on the GUI thread until the second link appears, since Click
            // only posts the handler.
            WaitFor(() => { OnGui(() => text = Clipboard.GetText()); return text.Contains("l2.txt"); }, "links on the clipboard");
            // Each link is the https server address followed by the file's sharePath from the
            // index.
            Assert.Contains("https://127.0.0.1" + (string)Entry("l1.txt")["sharePath"], text);
            Assert.Contains("https://127.0.0.1" + (string)Entry("l2.txt")["sharePath"], text);
        }

        [Fact]
        public void P14_CrcCheckedAndAnUploadResumedAfterTheProgramWasStopped()
        {
            string small = Local("small.txt", "small"), big = Path.Combine(local, "big.bin");
            // 64 << 20 is 67,108,864 bytes (64 MiB) from seed 7, so the kill below can land
            // partway through the upload.
            byte[] data = new byte[64 << 20];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(big, data);
            // The program on its own (/store FILES with none running: it opens with them queued),
            // stopped during the upload.
            string exe = typeof(MainApplication).Assembly.Location, serverBig = Path.Combine(Shares, "big.bin");
            string requests = Path.Combine(Shares, ".requests.log");
            // A separate mono process runs /store with both files, so killing it leaves a partly
            // uploaded big.bin.
            using (Process program = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" /store \"" + small + "\" \"" + big + "\"") { UseShellExecute = false }))
            {
                // Up to 60 s: big.bin must have some bytes on the server, and the request log must
                // already show a crc request for small.txt.
                WaitFor(() => File.Exists(serverBig) && new FileInfo(serverBig).Length > 0 && File.ReadAllText(requests).Contains("crc " + Path.Combine(Shares, "small.txt") + " 0 -1"), "upload under way", 60);
                program.Kill();
                program.WaitForExit();
            }
            Assert.Equal("small", ServerText("small.txt"));
            // A length below the source shows the kill came mid-upload.
            Assert.True(new FileInfo(serverBig).Length < data.Length);
            // The unfinished job for big.bin is recorded in the jobs file named after the server
            // address.
            Assert.Contains("big.bin", File.ReadAllText(Path.Combine(MainApplication.LocalAppDataRoot, "127.0.0.1.jobs.json")));

            // The next start resumes it, its progress shown; the CRC of the whole file is checked after it.
            Start();
            HashSet<double> progress = new HashSet<double>();
            WaitFor(() => {
                SharedFile f = Shared("big.bin");
                // Distinct percentages strictly between 0 and 100 are collected while the file
                // shows Uploading.
                if (f != null && f.FileStatus == SharedFileStatus.Uploading && f.PercentTransferred > 0 && f.PercentTransferred < 100) progress.Add(f.PercentTransferred);
                return f != null && f.FileStatus == SharedFileStatus.Stored && new FileInfo(serverBig).Length == data.Length;
            }, "resumed upload", 120);
            Assert.True(progress.Count > 1, "progress moves on from the resume point");
            Assert.Equal(data, File.ReadAllBytes(serverBig));
            string log = File.ReadAllText(requests);
            // The log shows an xcrc command for big.bin, and the wait below requires a crc request
            // for it as well.
            Assert.Contains("site xcrc " + serverBig + " ->", log);
            WaitFor(() => File.ReadAllText(requests).Contains("crc " + serverBig + " 0 -1"), "CRC check");

            // The server goes away: a file stored meanwhile is retried after the reconnect; polling goes on.
            string sh = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/share-server/start.sh") + "\"";
            // The share server is stopped through its start script's stop argument and started
            // again with no argument.
            Process.Start("bash", sh + " stop").WaitForExit();
            WaitFor(() => !Host.Connection.IsConnected, "connection lost");
            Post(() => App.StoreFiles(new[] { Local("late.txt", "late") }, ShareType.NoShare, null));
            Thread.Sleep(6000);   // reconnect attempts meanwhile
            Process.Start("bash", sh).WaitForExit();
            ServerWrite("after.txt", "after");
            // Up to 90 s for the retry and for a listing that includes a file written after the
            // restart.
            WaitFor(() => Stored("late.txt", "late", false) && Host.HasFile("after.txt"), "retried and listed", 90);
        }

        [Fact]
        public void P15_LogWrittenAtTheLevelOfTheSettings()
        {
            // InitializeLogging is called directly, without starting the program, and picks up the
            // INFO level from Settings.Default.
            Settings.Default.LogLevel = "INFO";
            Call(typeof(Launcher.Program), null, "InitializeLogging");
            EnterpriseDT.Util.Debug.Logger log = EnterpriseDT.Util.Debug.Logger.GetLogger("P15");
            // Debug is below INFO, so only the Info line should reach ObroVo.log.
            log.Debug("hidden detail");
            log.Info("shown message");
            string path = Path.Combine(MainApplication.LocalAppDataRoot, "ObroVo.log");
            string text = File.ReadAllText(path);
            Assert.Contains("shown message", text);
            Assert.DoesNotContain("hidden detail", text);
            // The test's log file goes with its folder.
            var appenders = (List<EnterpriseDT.Util.Debug.Appender>)typeof(EnterpriseDT.Util.Debug.Logger).GetField("appenders", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // The appender InitializeLogging added is taken to be the last one in the logger's
            // static list and removed, so later tests do not write to this test's folder.
            EnterpriseDT.Util.Debug.Logger.RemoveAppender(appenders.Last());
        }
    }
}
