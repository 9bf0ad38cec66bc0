using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.ObroVo.Properties;

namespace EnterpriseDT.Net.ObroVo
{
    /// <summary>
    /// The program's folders, its entries in the Explorer file menu, and file prompts.
    /// </summary>
    public partial class MainApplication
    {
        private static Logger staticLog = Logger.GetLogger("MainApplication");

        /// <summary>
        /// Registry key (under HKEY_CURRENT_USER) of the file menu entries of every file type.
        /// </summary>
        internal const string ShellKeyPath = @"Software\Classes\*\shell";

        /// <summary>
        /// The file menu entries: key name, menu text and the switch the program is started with.
        /// </summary>
        private static readonly string[,] ShellCommands = {
            { "ObroVo.Share", "Share with ObroVo", "/share" },
            { "ObroVo.Store", "Store in ObroVo", "/store" },
            { "ObroVo.Add", "Add to ObroVo...", "/add" },
        };

        /// <summary>
        /// Folder of the settings that follow the user (config-roaming.json).
        /// </summary>
        public static string AppDataRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObroVo"); }
        }

        /// <summary>
        /// Folder of this computer's settings, file cache, job queue and log.
        /// </summary>
        public static string LocalAppDataRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObroVo"); }
        }

        /// <summary>
        /// Adds the Share, Store and Add entries to the file menu of every file type; each starts
        /// this program with its switch and the file.
        /// </summary>
        public static void RegisterShellExtension()
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            for (int i = 0; i < ShellCommands.GetLength(0); i++)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ShellKeyPath + "\\" + ShellCommands[i, 0]))
                using (RegistryKey command = key.CreateSubKey("command"))
                {
                    key.SetValue("", ShellCommands[i, 1]);
                    command.SetValue("", "\"" + exe + "\" " + ShellCommands[i, 2] + " \"%1\"");
                }
            }
            staticLog.Info("Shell menu registered for {0}", exe);
            Settings.Default.ShellMenuVisible = true;
            Settings.Default.ShellMenuVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Settings.Default.Save();
        }

        /// <summary>
        /// Removes the file menu entries.
        /// </summary>
        public static void UnregisterShellExtension()
        {
            using (RegistryKey shell = Registry.CurrentUser.OpenSubKey(ShellKeyPath, true))
            {
                for (int i = 0; shell != null && i < ShellCommands.GetLength(0); i++)
                {
                    shell.DeleteSubKeyTree(ShellCommands[i, 0], false);
                }
            }
            staticLog.Info("Shell menu unregistered");
            Settings.Default.ShellMenuVisible = false;
            Settings.Default.ShellMenuVersion = "";
            Settings.Default.Save();
        }

        /// <summary>
        /// Whether the file menu entries are in the registry.
        /// </summary>
        public static bool IsShellExtensionRegistered
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ShellKeyPath + "\\" + ShellCommands[0, 0]))
                {
                    return key != null;
                }
            }
        }

        /// <summary>
        /// Asks for a file: an existing one to open, or else a place to save one.
        /// </summary>
        /// <param name="fileName">Name suggested in the dialog; may be null.</param>
        /// <param name="open">Ask for an existing file (true) or a save location (false).</param>
        /// <param name="multiselect">Allow several files (open only).</param>
        /// <param name="restoreDirectory">Return to the current directory afterwards.</param>
        /// <returns>The chosen paths, or null if the user cancelled.</returns>
        public static string[] PromptForFile(string fileName, bool open, bool multiselect, bool restoreDirectory)
        {
            FileDialog dialog = open ? (FileDialog)new OpenFileDialog { Multiselect = multiselect } : new SaveFileDialog();
            using (dialog)
            {
                dialog.FileName = fileName ?? "";
                dialog.RestoreDirectory = restoreDirectory;
                dialog.Title = open ? "Choose File" : "Save File As";
                if (dialog.ShowDialog(Form.ActiveForm) != DialogResult.OK)
                {
                    return null;
                }
                return dialog.FileNames;
            }
        }
    }
}
