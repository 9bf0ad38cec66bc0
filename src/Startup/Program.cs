/*
 * The program entry point. It checks the settings provider, sets up logging, visual styles and
 * global exception handlers, then acts on the command-line arguments. With no arguments it runs
 * the GUI. /launchnonadmin restarts the executable, and /register or /unregister manage the shell
 * extension. /share, /store and /add hand the remaining arguments as files to ShareMenu.StoreFile
 * and open the GUI if that fails. Exceptions in Main are logged rather than shown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EnterpriseDT.Net.ObroVo;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util;
using System.Reflection;
using System.Diagnostics;
using System.IO;

namespace Launcher
{
    static class Program
    {
        static Logger log = Logger.GetLogger("Program");

        /// <summary>
        /// Set only by RunApplication, and null until then.
        /// </summary>
        static MainApplication mainApplication;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA5122:PInvokesShouldNotBeSafeCriticalFxCopRule"), STAThread()]
        static void Main(string [] args)
        {
            try
            {
                // Runs before logging is set up. Its exception reaches the catch below before the
                // log file appender has been added.
                CheckSettingsProvider ();

                InitializeLogging ();

                Application.EnableVisualStyles ();
                Application.SetCompatibleTextRenderingDefault(false);

                // Both handlers are hooked before any UI runs, so later errors are logged and
                // shown in a message box.
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);
                Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(OnThreadException);

                // ToString(4) gives all four version parts, for example 2.1.0.0.
                log.Info("ObroVo version {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString(4));
                log.Info("Arguments = {0}", String.Join(" ", args));

                if (args.Length == 0)
                {
                    RunApplication(null, null);
                    return;
                }

                // Switches are matched anywhere in the argument list, checked in this order.
                // Arguments that match no switch fall through and exit without UI.
                if (HasArgument(args, "/launchnonadmin"))
                {
                    // Starts a fresh process of this executable with no arguments, and this one
                    // exits.
                    Process.Start(new ProcessStartInfo { FileName = Assembly.GetExecutingAssembly().Location });
                    return;
                }
                else if (HasArgument(args, "/register"))
                {
                    MainApplication.RegisterShellExtension();
                    return;
                }
                else if (HasArgument(args, "/unregister"))
                {
                    MainApplication.UnregisterShellExtension();
                    return;
                }

                // This is the first position of any of the three commands. Every other argument,
                // including other switches, is treated as a file. For example, "a.txt /share
                // b.txt" gives commandIndex 1 and files a.txt and b.txt.
                int commandIndex = FindArgument(args, "/share", "/store", "/add");
                if (commandIndex >= 0)
                {
                    List<string> files = new List<string>();
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (i != commandIndex)
                        {
                            files.Add(args[i]);
                        }
                    }

                    if (files.Count == 0)
                    {
                        log.Error("No file specified.");
                        return;
                    }

                    log.Info("Count = " + files.Count);

                    // /share maps to true, /store to false, /add to null. The null passes the
                    // choice on to ShareMenu.StoreFile or the UI.
                    bool? upload;
                    switch (args[commandIndex])
                    {
                        case "/share": upload = true; break;
                        case "/store": upload = false; break;
                        default: upload = null; break;
                    }

                    // Maps true to Share, false to NoShare and null to a null ShareType.
                    if (!MenuShare.ShareMenu.StoreFile(files, upload == null ? (ShareType?)null : upload.Value ? ShareType.Share : ShareType.NoShare))
                    {
                        string message = "Failed to share " + String.Join(", ", files.ToArray());
                        log.Error(message);
                        // On failure the GUI opens with the same files and the same upload choice.
                        RunApplication(files, upload);
                    }

                    return;
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        static bool HasArgument(string [] args, params string [] argsToFind)
        {
            return FindArgument (args, argsToFind) >= 0;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, and the result is the index of the first matching
        /// argument, or -1.
        /// </summary>
        static int FindArgument(string [] args, params string [] argsToFind)
        {
            List<string> argList = new List<string>();
            argList.AddRange(argsToFind);
            for (int i = 0; i < args.Length; i++)
            {
                if (argList.Contains(args[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Sets falgs in Debug class using stored settings
        /// </summary>
        static void InitializeLogging()
        {
            // An unrecognised level name gives null, so the level falls back to INFO.
            Level log_Level = Level.GetLevel(EnterpriseDT.Net.ObroVo.Properties.Settings.Default.LogLevel);
            Logger.CurrentLevel = log_Level != null ? log_Level : Level.INFO;
            // The log file goes in the local app data root, with the arguments 1,048,576 bytes and
            // 10.
            Logger.AddAppender(new RollingFileAppender(Path.Combine(MainApplication.LocalAppDataRoot, "ObroVo.log"), 1 * 1024 * 1024, 10));
        }

        private static void CheckSettingsProvider()
        {
            object[] attributes = typeof(EnterpriseDT.Net.ObroVo.Properties.Settings).GetCustomAttributes(typeof(System.Configuration.SettingsProviderAttribute), false);
            // Passes only when exactly one SettingsProviderAttribute names CustomSettingsProvider
            // by its assembly-qualified name.
            if (attributes == null || attributes.Length != 1 || ((System.Configuration.SettingsProviderAttribute)attributes[0]).ProviderTypeName != typeof(CustomSettingsProvider).AssemblyQualifiedName)
            {
                throw new System.ApplicationException("SettingsProvider not set.  Open Settings.Designer.cs and add [global::System.Configuration.SettingsProvider(typeof(EnterpriseDT.Net.ObroVo.CustomSettingsProvider))] to the Settings class");
            }
        }

        static void RunApplication(List<string> files, bool? upload)
        {
            MsgBox.ApplicationSettings = EnterpriseDT.Net.ObroVo.Properties.Settings.Default;
            mainApplication = new MainApplication();
            if (files != null && files.Count > 0)
            {
                // Files are queued before Initialize decides whether the main form is shown.
                mainApplication.AddFiles (files, upload);
            }
            if (mainApplication.Initialize()) // only run app if main form showing
            {
                Application.Run(mainApplication);
            }
        }

        public static MainApplication MainApplication
        {
            get { return mainApplication; }
        }

        public static Form GetActiveMainForm()
        {
            // Returns null while there is no main form or its window handle does not exist yet.
            if (MainApplication.MainForm == null || !MainApplication.MainForm.IsHandleCreated)
            {
                return null;
            }
            return MainApplication.MainForm;
        }

        static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HandleException ((Exception)e.ExceptionObject);
        }

        static void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            HandleException(e.Exception);
        }

        static void HandleException(Exception ex)
        {
            log.Error(ex);
            MessageBox.Show("An application error occurred:\n" + ex.Message, "Application Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
