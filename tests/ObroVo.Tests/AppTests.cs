/*
 * Checks the application's JSON-RPC reply parsing and JSON writer, the split of saved settings
 * into a local and a roaming file, the per-user shell menu registry entries, the keyed job
 * scheduler, and hand-over of files to a listening instance. Each test gets a new class instance,
 * whose constructor points the XDG folders into a fresh temporary root; Dispose restores the saved
 * variables and deletes that root, so settings from one test never reach another. Membership in
 * the AppData collection keeps these tests from running alongside others in that collection that
 * use the same folders.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using EnterpriseDT.CBO.Shared;
using EnterpriseDT.Net.ObroVo;
using EnterpriseDT.Net.ObroVo.Properties;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Json;
using Xunit;

namespace ObroVo.Tests
{
    /// <summary>Issue 6: the program's JSON, settings storage (job P7), resources and scheduler.</summary>
    [Collection("AppData")]
    public class AppTests : IDisposable
    {
        /// <summary>
        /// A new folder name for every test instance, so each test starts with no saved settings.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "obrovo-app-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so Dispose can put the variables back; restoring a null value removes the variable
        /// again.
        /// </summary>
        readonly string savedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly string savedData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public AppTests()
        {
            // The application-data folders (Mono takes them from XDG_*) point into a fresh folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "roaming"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "local"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", savedConfig);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedData);
            // Recursive delete, because Settings.Save creates subfolders beneath the root.
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        [Fact]
        public void JsonRpcReplyGivesResultOrRemoteError()
        {
            // Unmarshall returns the value of "result". Integers come back as long (42L), an
            // exponent gives a double (1.5e3 is 1500.0), escapes are decoded, and null stays null.
            JsonObject result = (JsonObject)JsonRpc.Unmarshall("{\"id\": 1, \"result\": {\"files\": [{\"id\": 42, \"size\": 1.5e3, \"name\": \"a \\\"b\\\"\\u00e9\", \"ok\": true, \"x\": null}]}}");
            JsonObject file = (JsonObject)((JsonArray)result["files"])[0];
            Assert.Equal(42L, file["id"]);
            Assert.Equal(1500.0, file["size"]);
            Assert.Equal("a \"b\"\u00e9", file["name"]);
            Assert.Equal(true, file["ok"]);
            Assert.Null(file["x"]);

            // An "error" member makes Unmarshall throw a remote exception that carries the
            // server's code and message.
            JsonRpcRemoteException remote = Assert.Throws<JsonRpcRemoteException>(() => JsonRpc.Unmarshall("{\"error\": {\"code\": 104, \"message\": \"corrupt\"}}"));
            Assert.Equal(104, remote.Code);
            Assert.Equal("corrupt", remote.Message);
            // A code that is not a number still raises the remote error, with -1 as its code.
            Assert.Equal(-1, Assert.Throws<JsonRpcRemoteException>(() => JsonRpc.Unmarshall("{\"error\": {\"code\": \"x\", \"message\": \"m\"}}")).Code);
            // A non-object reply, an error without a message, and a reply with neither result nor
            // error all count as protocol faults rather than remote errors.
            Assert.Throws<JsonRpcProtocolException>(() => JsonRpc.Unmarshall("[1]"));
            Assert.Throws<JsonRpcProtocolException>(() => JsonRpc.Unmarshall("{\"error\": {\"code\": 1}}"));
            Assert.Throws<JsonRpcProtocolException>(() => JsonRpc.Unmarshall("{\"id\": 1}"));
            // A reply must be exactly one value; the lenient form reads the first one only.
            Assert.ThrowsAny<Exception>(() => JsonRpc.Unmarshall("{\"result\": 1} x"));
            Assert.Equal(1L, ((JsonObject)JsonSerializer.DeserializeObject("{\"result\": 1} x"))["result"]);
            // An array cut off after a comma is rejected even by the lenient reader.
            Assert.ThrowsAny<Exception>(() => JsonSerializer.DeserializeObject("{\"a\": [1, }"));
        }

        [Fact]
        public void JsonWritesSizePointAndNestingAndReadsItBack()
        {
            // Size and Point are written as objects of their Width/Height and X/Y, and keys keep
            // their insertion order.
            JsonObject obj = new JsonObject { { "size", new Size(640, 480) }, { "at", new Point(-3, 7) }, { "list", new List<string> { "x\ny", "\t" } }, { "n", 5 }, { "d", 0.25 } };
            string compact = JsonSerializer.SerializeObject(obj);
            // The compact form has no whitespace, and newline and tab inside strings are written
            // as \n and \t.
            Assert.Equal("{\"size\":{\"Width\":640,\"Height\":480},\"at\":{\"X\":-3,\"Y\":7},\"list\":[\"x\\ny\",\"\\t\"],\"n\":5,\"d\":0.25}", compact);
            // This format produces lines indented by two spaces with a space after each colon, as
            // the next assertion shows.
            string pretty = JsonSerializer.SerializeObject(obj, new JsonFormat(2, false, true, false, true));
            Assert.Contains(Environment.NewLine + "  \"n\": 5", pretty);
            JsonObject back = (JsonObject)JsonSerializer.DeserializeObject(pretty);
            // Read back, Size is a plain JsonObject whose numbers are long.
            Assert.Equal(480L, ((JsonObject)back["size"])["Height"]);
            Assert.Equal("x\ny", ((JsonArray)back["list"])[0]);
            // Writing the parsed copy compactly gives exactly the first output, so the indented
            // form loses nothing.
            Assert.Equal(compact, JsonSerializer.SerializeObject(back));
            // A value with no JSON form makes SerializeObject return null instead of throwing.
            Assert.Null(JsonSerializer.SerializeObject(new object[] { new object() }));
        }

        [Fact]
        public void SettingsAreSavedToLocalAndRoamingConfigAndReadBack()
        {
            Settings settings = new Settings();
            // The defaults: 2592000 seconds is 30 × 24 × 3600, that is, 30 days.
            Assert.Equal(2592000, settings.DefaultExpirySecs);
            Assert.True(settings.ManageFilesFormSize.IsEmpty);
            Assert.Equal("INFO", settings.LogLevel);
            Assert.Equal("", settings.DetailsViewConfiguration);
            settings.ServerAddress = "127.0.0.1";
            settings.RefreshTimeSecsActive = 45;
            settings.LogLevel = "DEBUG";
            settings.ManageFilesFormSize = new Size(640, 480);
            settings.StartMinimized = true;
            // One Save writes both files, local and roaming.
            settings.Save();
            // A message box the user asked not to see again is remembered with the local settings.
            MsgBox.ApplicationSettings = settings;
            MsgBox.SetShowAgain("stillRunning", false);
            // The tag was just switched off, so the test depends on this call returning without
            // anyone answering a box.
            MsgBox.Show(null, "not shown", "t", System.Windows.Forms.MessageBoxIcon.Information, "stillRunning");

            string local = File.ReadAllText(Path.Combine(root, "local", "ObroVo", "config-local.json"));
            string roaming = File.ReadAllText(Path.Combine(root, "roaming", "ObroVo", "config-roaming.json"));
            // Log level, form size and show-again tags go only to the local file, and the server
            // address goes only to the roaming one.
            Assert.Contains("\"LogLevel\": \"DEBUG\"", local);
            Assert.Contains("\"Width\": 640", local);
            Assert.Contains("\"ShowAgainTags\": \"stillRunning\"", local);
            Assert.DoesNotContain("ServerAddress", local);
            Assert.Contains("\"ServerAddress\": \"127.0.0.1\"", roaming);
            Assert.DoesNotContain("LogLevel", roaming);

            // A new instance reads both files back, and values that were never set keep their
            // defaults, such as Point.Empty and "".
            Settings reread = new Settings();
            Assert.Equal("127.0.0.1", reread.ServerAddress);
            Assert.Equal(45, reread.RefreshTimeSecsActive);
            Assert.Equal("DEBUG", reread.LogLevel);
            Assert.Equal(new Size(640, 480), reread.ManageFilesFormSize);
            Assert.True(reread.StartMinimized);
            Assert.Equal(Point.Empty, reread.ManageFilesFormLocation);
            Assert.Equal("", reread.DetailsViewConfiguration);
            MsgBox.ApplicationSettings = reread;
            // The tag switched off before Save stays off; any tag never recorded counts as shown.
            Assert.False(MsgBox.GetShowAgain("stillRunning"));
            Assert.True(MsgBox.GetShowAgain("other"));
        }

        [Fact]
        public void RegisterWritesTheShellMenuEntriesAndUnregisterRemovesThem()
        {
            // Mono keeps the registry under the home folder it found at start; the test removes
            // what it adds.
            MainApplication.RegisterShellExtension();
            // The command line is the key's default value, named by "", and it passes the selected
            // file as "%1" after /share.
            using (Microsoft.Win32.RegistryKey command = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(MainApplication.ShellKeyPath + "\\ObroVo.Share\\command"))
                Assert.EndsWith("ObroVo.exe\" /share \"%1\"", (string)command.GetValue(""));
            Assert.True(MainApplication.IsShellExtensionRegistered);
            // Registering also records ShellMenuVisible in the saved settings, which a fresh
            // Settings instance sees.
            Assert.True(new Settings().ShellMenuVisible);

            MainApplication.UnregisterShellExtension();
            Assert.False(MainApplication.IsShellExtensionRegistered);
            // Unregistering removes the Store entry as well as the Share entry.
            Assert.Null(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(MainApplication.ShellKeyPath + "\\ObroVo.Store"));
            Assert.False(new Settings().ShellMenuVisible);
            // Parent keys are deleted only when they hold no subkeys and no values, so entries
            // that anything else put there are left alone.
            foreach (string empty in new[] { MainApplication.ShellKeyPath, @"Software\Classes\*" })
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(empty))
                    if (key != null && key.SubKeyCount == 0 && key.ValueCount == 0) Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(empty);
        }

        [Fact]
        public void SchedulerReplacesAJobUnderTheSameKeyAndRunsItAfterItsDelay()
        {
            // Disposing the scheduler at the end of the block stops it even when an assertion
            // fails.
            using (JobScheduler scheduler = new JobScheduler(new LogTag("test")))
            {
                List<string> ran = new List<string>();
                ManualResetEvent done = new ManualResetEvent(false);
                DateTime start = DateTime.UtcNow;
                scheduler.Add(100, "ListFilesJob1", () => { lock (ran) ran.Add("first"); });
                // The same key replaces the 100 ms job, so "first" never runs, and "second" is due
                // 300 ms after it was added.
                scheduler.Add(300, "ListFilesJob1", () => { lock (ran) ran.Add("second"); done.Set(); });
                // A different key sits beside the others, so "other" at 100 ms runs before
                // "second".
                scheduler.Add(100, "Other2", () => { lock (ran) ran.Add("other"); });
                // Jobs added before Start wait for it.
                scheduler.Start();
                Assert.True(scheduler.IsRunning());
                Assert.True(done.WaitOne(5000));
                // At least 280 ms must pass, 20 ms below the 300 ms delay of the job that replaced
                // the first.
                Assert.True(DateTime.UtcNow - start >= TimeSpan.FromMilliseconds(280));
                // Jobs run on another thread, so the list is read under the same lock they use to
                // write it.
                lock (ran) Assert.Equal(new[] { "other", "second" }, ran.ToArray());

                // CancelAll holds what waits and new entries until Resume.
                scheduler.Add(50, "a", () => { lock (ran) ran.Add("held"); });
                scheduler.CancelAll();
                done.Reset();
                scheduler.Add(100, "b", () => { lock (ran) ran.Add("resumed"); done.Set(); });
                // Neither the 50 ms job nor the 100 ms one may run within 300 ms while the
                // scheduler is held.
                Assert.False(done.WaitOne(300));
                scheduler.Resume();
                Assert.True(done.WaitOne(5000));
                // The job added before CancelAll still runs after Resume, ahead of the later one,
                // so holding keeps jobs rather than dropping them.
                lock (ran) Assert.Equal(new[] { "other", "second", "held", "resumed" }, ran.ToArray());
            }
        }

        [Fact]
        public void FilesReachTheRunningInstanceOnlyWhileItListens()
        {
            List<string> received = null;
            // Starts as a non-null value so that Assert.Null later proves the callback really
            // received null.
            ShareType? receivedType = ShareType.NoShare;
            // While this service exists it receives the file lists that StoreFile sends; disposing
            // it stops the listening.
            using (new RemoteClient.RemoteService((files, type) => { received = files; receivedType = type; }))
            {
                Assert.True(MenuShare.ShareMenu.StoreFile(new List<string> { "/tmp/a b.txt", "c" }, null));
                // An absolute path with a space passes unchanged, and the relative "c" is made
                // absolute against the current directory.
                Assert.Equal(new[] { "/tmp/a b.txt", Path.Combine(Environment.CurrentDirectory, "c") }, received.ToArray());
                // A null share type reaches the receiver as null.
                Assert.Null(receivedType);
                Assert.True(MenuShare.ShareMenu.StoreFile(new List<string> { "/tmp/d" }, ShareType.Share));
                Assert.Equal(ShareType.Share, receivedType);
            }
            // With no listener left, StoreFile returns false instead of delivering.
            Assert.False(MenuShare.ShareMenu.StoreFile(new List<string> { "/tmp/e" }, ShareType.Share));
        }
    }
}
