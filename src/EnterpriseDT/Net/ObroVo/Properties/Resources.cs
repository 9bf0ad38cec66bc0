/*
 * Exposes each user-interface string as a static property that looks up its key through one shared
 * resource manager. Each lookup passes the shared culture override. The manager is created on
 * first use from the assembly name and a "lang" folder next to the assembly file. Every property
 * reads at call time, so changing Culture affects strings fetched afterwards but not text already
 * placed in controls.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;

namespace EnterpriseDT.Net.ObroVo.Properties {
    /// <summary>
    /// The program's strings, from Resources.resx. Other languages come from
    /// Resources.&lt;language&gt;.resx in the "lang" folder beside the program, when present.
    /// </summary>
    internal class Resources {

        /// <summary>
        /// Created on the first read of ResourceManager and reused for every lookup after that.
        /// </summary>
        private static ResourceManager resourceMan;

        /// <summary>
        /// Shared by every property getter and stays null until Culture is set.
        /// </summary>
        private static CultureInfo resourceCulture;

        /// <summary>
        /// All members are static, so an instance carries no state.
        /// </summary>
        internal Resources() {
        }

        /// <summary>
        /// The cached ResourceManager of this class.
        /// </summary>
        internal static ResourceManager ResourceManager {
            get {
                // After the first read the cached manager is returned, and the folder path is not
                // worked out again.
                if (resourceMan == null) {
                    Assembly assembly = typeof(Resources).Assembly;
                    // The folder comes from the assembly file's own location, not the current
                    // directory. A program stored in folder X therefore looks in X\lang however it
                    // was started.
                    string directory = Path.Combine(Path.GetDirectoryName(assembly.Location), "lang");
                    // The base name, assembly, folder and the "Resources" prefix are all handed to
                    // LocalizedResourceManager, and its lookup decides which set of strings
                    // answers each key.
                    resourceMan = new LocalizedResourceManager("EnterpriseDT.Net.ObroVo.Properties.Resources", assembly, directory, "Resources");
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// The culture used for lookups; null means the current UI culture.
        /// </summary>
        internal static CultureInfo Culture {
            get { return resourceCulture; }
            // Setting it does not rebuild the manager. It changes only the culture passed to later
            // GetString calls.
            set { resourceCulture = value; }
        }

        /// <summary>"bytes"</summary>
        internal static string bytes {
            // Every getter follows this pattern: the key is the property name, and the culture is
            // the shared override. The summary text is only the base-language value, and the
            // string returned depends on the culture and on files found in the lang folder.
            get { return ResourceManager.GetString("bytes", resourceCulture); }
        }

        /// <summary>"Copy link"</summary>
        internal static string copyLink {
            // copyLink and copyLinks are separate keys. A translation can word the one-item and
            // many-item forms differently, and callers pick between them.
            get { return ResourceManager.GetString("copyLink", resourceCulture); }
        }

        /// <summary>"Copy links"</summary>
        internal static string copyLinks {
            get { return ResourceManager.GetString("copyLinks", resourceCulture); }
        }

        /// <summary>"{0} {1}"</summary>
        internal static string durationFormat {
            // Has two placeholders for string.Format, so callers must supply both arguments or the
            // call throws FormatException. A translation may swap {0} and {1} to change word order
            // without any code change.
            get { return ResourceManager.GetString("durationFormat", resourceCulture); }
        }

        /// <summary>"Email link..."</summary>
        internal static string emailLink {
            get { return ResourceManager.GetString("emailLink", resourceCulture); }
        }

        /// <summary>"Email links..."</summary>
        internal static string emailLinks {
            get { return ResourceManager.GetString("emailLinks", resourceCulture); }
        }

        /// <summary>"The server reported an error. Please try again later or contact your system administrator if the problem persists."</summary>
        internal static string errorLongUnknown {
            // errorLongUnknown and errorShortUnknown are separate keys for the long and short
            // wording of the same error, so each can be translated on its own.
            get { return ResourceManager.GetString("errorLongUnknown", resourceCulture); }
        }

        /// <summary>"Server error"</summary>
        internal static string errorShortUnknown {
            get { return ResourceManager.GetString("errorShortUnknown", resourceCulture); }
        }

        /// <summary>"busy on server"</summary>
        internal static string fileBusy {
            get { return ResourceManager.GetString("fileBusy", resourceCulture); }
        }

        /// <summary>"Size"</summary>
        internal static string fileSize {
            get { return ResourceManager.GetString("fileSize", resourceCulture); }
        }

        /// <summary>"Expired"</summary>
        internal static string fileStatusExpired {
            // The four fileStatus keys hold the short labels. The matching tooltip keys further
            // down hold the longer explanations and are looked up separately.
            get { return ResourceManager.GetString("fileStatusExpired", resourceCulture); }
        }

        /// <summary>"Shared"</summary>
        internal static string fileStatusShared {
            get { return ResourceManager.GetString("fileStatusShared", resourceCulture); }
        }

        /// <summary>"Shared with password"</summary>
        internal static string fileStatusSharedPassword {
            get { return ResourceManager.GetString("fileStatusSharedPassword", resourceCulture); }
        }

        /// <summary>"Stored"</summary>
        internal static string fileStatusStored {
            get { return ResourceManager.GetString("fileStatusStored", resourceCulture); }
        }

        /// <summary>"Force download"</summary>
        internal static string forceDownload {
            // The force keys come in singular and plural pairs like the other menu strings, each
            // pair member looked up by its own name.
            get { return ResourceManager.GetString("forceDownload", resourceCulture); }
        }

        /// <summary>"Force downloads"</summary>
        internal static string forceDownloads {
            get { return ResourceManager.GetString("forceDownloads", resourceCulture); }
        }

        /// <summary>"Force upload"</summary>
        internal static string forceUpload {
            get { return ResourceManager.GetString("forceUpload", resourceCulture); }
        }

        /// <summary>"Force uploads"</summary>
        internal static string forceUploads {
            get { return ResourceManager.GetString("forceUploads", resourceCulture); }
        }

        /// <summary>"hour"</summary>
        internal static string hour {
            // Singular and plural time units are separate keys. Choosing between hour and hours is
            // left to the caller.
            get { return ResourceManager.GetString("hour", resourceCulture); }
        }

        /// <summary>"hours"</summary>
        internal static string hours {
            get { return ResourceManager.GetString("hours", resourceCulture); }
        }

        /// <summary>"Local path"</summary>
        internal static string localPath {
            get { return ResourceManager.GetString("localPath", resourceCulture); }
        }

        /// <summary>"minute"</summary>
        internal static string minute {
            get { return ResourceManager.GetString("minute", resourceCulture); }
        }

        /// <summary>"minutes"</summary>
        internal static string minutes {
            get { return ResourceManager.GetString("minutes", resourceCulture); }
        }

        /// <summary>"Share a file / Drop files here or click to choose"</summary>
        internal static string newUploadLabel {
            // The whole text, including the " / ", is one value under one key, so a translation
            // replaces both parts together.
            get { return ResourceManager.GetString("newUploadLabel", resourceCulture); }
        }

        /// <summary>"Open file"</summary>
        internal static string openFile {
            get { return ResourceManager.GetString("openFile", resourceCulture); }
        }

        /// <summary>"Open files"</summary>
        internal static string openFiles {
            get { return ResourceManager.GetString("openFiles", resourceCulture); }
        }

        /// <summary>"Open link in browser"</summary>
        internal static string openLink {
            get { return ResourceManager.GetString("openLink", resourceCulture); }
        }

        /// <summary>"Open links in browser"</summary>
        internal static string openLinks {
            get { return ResourceManager.GetString("openLinks", resourceCulture); }
        }

        /// <summary>"Properties..."</summary>
        internal static string properties {
            get { return ResourceManager.GetString("properties", resourceCulture); }
        }

        /// <summary>"Remove"</summary>
        internal static string removeShare {
            // removeShare and removeShares hold the same base text but stay separate keys, so a
            // language whose plural differs can supply two wordings.
            get { return ResourceManager.GetString("removeShare", resourceCulture); }
        }

        /// <summary>"Remove"</summary>
        internal static string removeShares {
            get { return ResourceManager.GetString("removeShares", resourceCulture); }
        }

        /// <summary>"second"</summary>
        internal static string second {
            get { return ResourceManager.GetString("second", resourceCulture); }
        }

        /// <summary>"seconds"</summary>
        internal static string seconds {
            get { return ResourceManager.GetString("seconds", resourceCulture); }
        }

        /// <summary>"Share without password"</summary>
        internal static string shareFile {
            // shareFile and shareFiles share their base text too, as do the two with-password
            // keys. Only a translation can make them differ.
            get { return ResourceManager.GetString("shareFile", resourceCulture); }
        }

        /// <summary>"Share with password..."</summary>
        internal static string shareFileWithPassword {
            get { return ResourceManager.GetString("shareFileWithPassword", resourceCulture); }
        }

        /// <summary>"Share without password"</summary>
        internal static string shareFiles {
            get { return ResourceManager.GetString("shareFiles", resourceCulture); }
        }

        /// <summary>"Share with password..."</summary>
        internal static string shareFilesWithPassword {
            get { return ResourceManager.GetString("shareFilesWithPassword", resourceCulture); }
        }

        /// <summary>"Server: {0} / File list received {1} ago"</summary>
        internal static string shareListToolTip {
            // Takes two arguments for string.Format: {0} and {1} fill the server and the
            // elapsed-time parts of the text.
            get { return ResourceManager.GetString("shareListToolTip", resourceCulture); }
        }

        /// <summary>"Stop sharing"</summary>
        internal static string stopSharingFile {
            // Same pattern as removeShare: identical base text under separate singular and plural
            // keys.
            get { return ResourceManager.GetString("stopSharingFile", resourceCulture); }
        }

        /// <summary>"Stop sharing"</summary>
        internal static string stopSharingFiles {
            get { return ResourceManager.GetString("stopSharingFiles", resourceCulture); }
        }

        /// <summary>"Synchronize"</summary>
        internal static string synchronizeFile {
            // synchronizeFile and synchronizeFiles follow the same pattern.
            get { return ResourceManager.GetString("synchronizeFile", resourceCulture); }
        }

        /// <summary>"Synchronize"</summary>
        internal static string synchronizeFiles {
            get { return ResourceManager.GetString("synchronizeFiles", resourceCulture); }
        }

        /// <summary>"Created"</summary>
        internal static string tooltipCreatedDate {
            get { return ResourceManager.GetString("tooltipCreatedDate", resourceCulture); }
        }

        /// <summary>"Dates"</summary>
        internal static string tooltipDates {
            get { return ResourceManager.GetString("tooltipDates", resourceCulture); }
        }

        /// <summary>"The link expired on {0}."</summary>
        internal static string tooltipExpired {
            // One placeholder, so exactly one format argument is needed.
            get { return ResourceManager.GetString("tooltipExpired", resourceCulture); }
        }

        /// <summary>"Expired"</summary>
        internal static string tooltipExpiredDate {
            // tooltipExpiredDate and fileStatusExpired have the same base text but are different
            // keys, so a date label and a status label can be translated apart.
            get { return ResourceManager.GetString("tooltipExpiredDate", resourceCulture); }
        }

        /// <summary>"Expires"</summary>
        internal static string tooltipExpiresDate {
            get { return ResourceManager.GetString("tooltipExpiresDate", resourceCulture); }
        }

        /// <summary>"Local copy modified"</summary>
        internal static string tooltipLocalModifiedDate {
            get { return ResourceManager.GetString("tooltipLocalModifiedDate", resourceCulture); }
        }

        /// <summary>"Server copy modified"</summary>
        internal static string tooltipServerModifiedDate {
            get { return ResourceManager.GetString("tooltipServerModifiedDate", resourceCulture); }
        }

        /// <summary>"Shared: anyone with the link can download it."</summary>
        internal static string tooltipShared {
            get { return ResourceManager.GetString("tooltipShared", resourceCulture); }
        }

        /// <summary>"Shared with password: the link asks for the password."</summary>
        internal static string tooltipSharedPassword {
            // Longer explanation paired with fileStatusSharedPassword. A translation must supply
            // both keys for both places to change.
            get { return ResourceManager.GetString("tooltipSharedPassword", resourceCulture); }
        }

        /// <summary>"Stored on the server; not shared."</summary>
        internal static string tooltipStored {
            get { return ResourceManager.GetString("tooltipStored", resourceCulture); }
        }

        /// <summary>"Last synchronized"</summary>
        internal static string tooltipSyncDate {
            // Like the other date labels, this holds only the caption text. Any date shown beside
            // it is formatted elsewhere.
            get { return ResourceManager.GetString("tooltipSyncDate", resourceCulture); }
        }
    }
}
