/*
 * Supports the connection class with two kinds of helpers. DirectoryCache and the event binder
 * follow a connection's events. The cache keeps successful listings keyed by a normalised
 * directory path and drops them when uploads, deletes, renames or directory changes touch that
 * directory. The binder relays transfer, progress, command and reply events from pooled
 * connections to the main connection, stamping each one with the pooled connection's task. The
 * remaining types serve design time: a component designer with smart tags and verbs, a code
 * serializer that hands off to the default component serializer, a site that supplies a menu
 * command service outside a designer, and helpers for showing passwords.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Drawing.Design;
using System.Text;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>Caches directory listings of a connection until files in the directory change.</summary>
    internal class DirectoryCache
    {
        /// <summary>
        /// The connection whose events keep this cache current; Deactivate unsubscribes from this
        /// same object.
        /// </summary>
        private ExFTPConnection connection;
        /// <summary>
        /// Maps a normalised directory path to its FTPFile array; the synchronized wrapper lets
        /// event handlers and readers use it from different threads.
        /// </summary>
        private Hashtable listings = Hashtable.Synchronized(new Hashtable());

        internal DirectoryCache(ExFTPConnection connection)
        {
            this.connection = connection;
            // Each subscription here has a matching removal in Deactivate, and the two lists must
            // stay paired, or a handler would keep updating the cache after deactivation.
            connection.DirectoryListed += new FTPDirectoryListEventHandler(OnListed);
            connection.Uploaded += new FTPFileTransferEventHandler(OnFileChanged);
            connection.Deleted += new FTPFileTransferEventHandler(OnFileChanged);
            connection.RenamedFile += new FTPFileRenameEventHandler(OnRenamed);
            connection.CreatedDirectory += new FTPDirectoryEventHandler(OnDirectoryChanged);
            connection.DeletedDirectory += new FTPDirectoryEventHandler(OnDirectoryChanged);
        }

        /// <summary>
        /// Normalises a directory so that variants share one entry: "/pub/" and "/pub" both give
        /// "/pub", "/" stays "/" because one-character paths are not trimmed, and null maps to the
        /// empty key.
        /// </summary>
        private static string Key(string dir)
        {
            if (dir == null)
                return "";
            return dir.Length > 1 ? dir.TrimEnd('/') : dir;
        }

        private void OnListed(object sender, FTPDirectoryListEventArgs e)
        {
            // A failed listing, or one without file objects, leaves any earlier entry in place.
            if (e.Succeeded && e.FileInfos != null)
                listings[Key(e.DirectoryPath)] = e.FileInfos;
        }

        /// <summary>
        /// An upload or delete changes only the listing of the file's own folder, so only that
        /// entry is removed.
        /// </summary>
        private void OnFileChanged(object sender, FTPFileTransferEventArgs e)
        {
            ClearCache(PathUtil.GetFolderPath(e.RemotePath));
        }

        private void OnRenamed(object sender, FTPFileRenameEventArgs e)
        {
            // The whole cache is dropped, because a rename can move a file between any two
            // directories.
            ClearCache();
        }

        /// <summary>
        /// Creating or removing a directory changes both its parent's listing and its own, so both
        /// entries are removed.
        /// </summary>
        private void OnDirectoryChanged(object sender, FTPDirectoryEventArgs e)
        {
            ClearCache(PathUtil.GetFolderPath(e.NewDirectory));
            ClearCache(e.NewDirectory);
        }

        /// <summary>The cached listing of a directory, or null.</summary>
        internal FTPFile[] GetCachedListing(string dir)
        {
            // A directory with no entry casts from null and returns null, so callers must then
            // list it again.
            return (FTPFile[])listings[Key(dir)];
        }

        internal void ClearCache()
        {
            listings.Clear();
        }

        internal void ClearCache(string dir)
        {
            listings.Remove(Key(dir));
        }

        /// <summary>Stops following the connection and drops the listings.</summary>
        internal void Deactivate()
        {
            // Removing a freshly made delegate works because delegates compare equal by target and
            // method, so this undoes the subscription made in the constructor.
            connection.DirectoryListed -= new FTPDirectoryListEventHandler(OnListed);
            connection.Uploaded -= new FTPFileTransferEventHandler(OnFileChanged);
            connection.Deleted -= new FTPFileTransferEventHandler(OnFileChanged);
            connection.RenamedFile -= new FTPFileRenameEventHandler(OnRenamed);
            connection.CreatedDirectory -= new FTPDirectoryEventHandler(OnDirectoryChanged);
            connection.DeletedDirectory -= new FTPDirectoryEventHandler(OnDirectoryChanged);
            ClearCache();
        }
    }

    /// <summary>Passes the events of pooled connections on to the main connection.</summary>
    internal class ConnectionEventBinderBase
    {
        /// <summary>
        /// The connection that re-raises every event caught from the monitored pooled connections.
        /// </summary>
        protected ExFTPConnection main;

        internal ConnectionEventBinderBase(ExFTPConnection main)
        {
            this.main = main;
        }

        /// <summary>Starts forwarding the events of a pooled connection.</summary>
        internal void MonitorConnection(ExFTPConnection conn)
        {
            conn.Uploading += new FTPFileTransferEventHandler(ForwardUploading);
            conn.Uploaded += new FTPFileTransferEventHandler(ForwardUploaded);
            conn.Downloading += new FTPFileTransferEventHandler(ForwardDownloading);
            conn.Downloaded += new FTPFileTransferEventHandler(ForwardDownloaded);
            conn.Deleting += new FTPFileTransferEventHandler(ForwardDeleting);
            conn.Deleted += new FTPFileTransferEventHandler(ForwardDeleted);
            conn.BytesTransferred += new BytesTransferredHandler(Forward);
            conn.CommandSent += new FTPMessageHandler(ForwardCommand);
            conn.ReplyReceived += new FTPMessageHandler(ForwardReply);
            // A virtual hook: the base class subscribes to no secure events, and subclasses add
            // theirs here and remove them in UnsubscribeSecureEvents.
            SubscribeSecureEvents(conn);
        }

        /// <summary>Stops forwarding the events of a pooled connection.</summary>
        internal void RemoveMonitor(ExFTPConnection conn)
        {
            conn.Uploading -= new FTPFileTransferEventHandler(ForwardUploading);
            conn.Uploaded -= new FTPFileTransferEventHandler(ForwardUploaded);
            conn.Downloading -= new FTPFileTransferEventHandler(ForwardDownloading);
            conn.Downloaded -= new FTPFileTransferEventHandler(ForwardDownloaded);
            conn.Deleting -= new FTPFileTransferEventHandler(ForwardDeleting);
            conn.Deleted -= new FTPFileTransferEventHandler(ForwardDeleted);
            conn.BytesTransferred -= new BytesTransferredHandler(Forward);
            conn.CommandSent -= new FTPMessageHandler(ForwardCommand);
            conn.ReplyReceived -= new FTPMessageHandler(ForwardReply);
            UnsubscribeSecureEvents(conn);
        }

        internal virtual void SubscribeSecureEvents(ExFTPConnection conn)
        {
        }

        internal virtual void UnsubscribeSecureEvents(ExFTPConnection conn)
        {
        }

        /// <summary>Gives the event the ID of the task the pooled connection is running.</summary>
        protected void RedirectEvent(object sender, EventArgs e)
        {
            // Only events that still carry no task ID (a negative value) get one. The ID is taken
            // from the task the pooled connection is running, and stays unset when that connection
            // has no current task.
            ExFTPConnection conn = sender as ExFTPConnection;
            FTPEventArgs fe = e as FTPEventArgs;
            if (conn != null && fe != null && fe.TaskID < 0)
            {
                FTPTask task = conn.CurrentTask;
                if (task != null)
                    fe.TaskID = task.TaskID;
            }
        }

        private void ForwardUploading(object sender, FTPFileTransferEventArgs e)
        {
            RedirectEvent(sender, e);
            // Transfer events are re-raised on the main connection under the event's name, after
            // the task ID has been filled in.
            main.RaiseForwarded("Uploading", e);
        }

        private void ForwardUploaded(object sender, FTPFileTransferEventArgs e)
        {
            RedirectEvent(sender, e);
            main.RaiseForwarded("Uploaded", e);
        }

        private void ForwardDownloading(object sender, FTPFileTransferEventArgs e)
        {
            RedirectEvent(sender, e);
            main.RaiseForwarded("Downloading", e);
        }

        private void ForwardDownloaded(object sender, FTPFileTransferEventArgs e)
        {
            RedirectEvent(sender, e);
            main.RaiseForwarded("Downloaded", e);
        }

        private void ForwardDeleting(object sender, FTPFileTransferEventArgs e)
        {
            RedirectEvent(sender, e);
            main.RaiseForwarded("Deleting", e);
        }

        private void ForwardDeleted(object sender, FTPFileTransferEventArgs e)
        {
            RedirectEvent(sender, e);
            main.RaiseForwarded("Deleted", e);
        }

        private void Forward(object sender, BytesTransferredEventArgs e)
        {
            RedirectEvent(sender, e);
            // Progress is passed to the main connection's own handler with the main connection as
            // sender, so listeners see it and not the pooled connection.
            main.ftpClient_BytesTransferred(main, e);
        }

        private void ForwardCommand(object sender, FTPMessageEventArgs e)
        {
            // Commands and replies are relayed without a task ID, because they arrive as message
            // arguments and not as FTPEventArgs.
            main.ftpClient_CommandSent(main, e);
        }

        private void ForwardReply(object sender, FTPMessageEventArgs e)
        {
            main.ftpClient_ReplyReceived(main, e);
        }
    }

    /// <summary>Designer of the connection components.</summary>
    public class ComponentDesignerBase : ComponentDesigner
    {
        /// <summary>
        /// Holds the smart-tag list that Initialize adds for the component.
        /// </summary>
        protected DesignerActionListCollection actionLists = new DesignerActionListCollection();

        private VerbProviderBase verbs;

        public override DesignerActionListCollection ActionLists { get { return actionLists; } }

        /// <summary>The verbs of the component's context menu.</summary>
        public override DesignerVerbCollection Verbs { get { return verbs.ContextMenu; } }

        public override void Initialize(IComponent component)
        {
            base.Initialize(component);
            actionLists.Add(new Design.ExFTPConnectionActionList(component, this));
            // verbs is assigned only here, so reading Verbs before Initialize has run throws.
            verbs = NewVerbs(component);
        }

        /// <summary>
        /// A virtual factory so that subclass designers can offer their own verbs.
        /// </summary>
        internal virtual VerbProviderBase NewVerbs(IComponent component)
        {
            return new VerbProviderBase(component);
        }
    }

    /// <summary>Code serializer of the connection components: the default component serialization.</summary>
    public class ComponentCodeSerializer : CodeDomSerializer
    {
        /// <summary>
        /// Looks up the serializer registered for Component on every call and delegates to it, so
        /// these components are written and read as plain components.
        /// </summary>
        private CodeDomSerializer Base(IDesignerSerializationManager manager)
        {
            return (CodeDomSerializer)manager.GetSerializer(typeof(Component), typeof(CodeDomSerializer));
        }

        public override object Deserialize(IDesignerSerializationManager manager, object codeObject)
        {
            return Base(manager).Deserialize(manager, codeObject);
        }

        public override object Serialize(IDesignerSerializationManager manager, object value)
        {
            return Base(manager).Serialize(manager, value);
        }
    }

    /// <summary>A site for a component outside a designer; it serves the component's menu commands.</summary>
    public class MenuCommandDesignerBase : ISite
    {
        private IComponent component;
        private IContainer container;
        private string name;
        private IMenuCommandService menuCommands;

        /// <summary>
        /// The component is sited without a designer host; Name is whatever the caller assigns, and
        /// DesignMode is always false.
        /// </summary>
        public MenuCommandDesignerBase(IComponent component, IContainer container)
        {
            this.component = component;
            this.container = container;
        }

        public IComponent Component { get { return component; } }
        public IContainer Container { get { return container; } }
        public bool DesignMode { get { return false; } }
        public string Name { get { return name; } set { name = value; } }
        public object GetService(Type serviceType)
        {
            // The only service supplied is the menu command service; every other request returns
            // null.
            if (serviceType != typeof(IMenuCommandService))
                return null;
            // The service is created on the first request and the same instance is reused after
            // that.
            if (menuCommands == null)
                menuCommands = CreateMenuCommandService(component);
            return menuCommands;
        }

        /// <summary>
        /// A virtual factory so that subclasses can supply a menu service with their own verbs.
        /// </summary>
        protected virtual IMenuCommandService CreateMenuCommandService(IComponent component)
        {
            return new ComponentMenuDesignerBase(component);
        }
    }

    /// <summary>Edits a password as text.</summary>
    public class PasswordEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            // With no edit style the property grid offers no drop-down or dialog button, so the
            // value is typed as text.
            return UITypeEditorEditStyle.None;
        }
    }

    /// <summary>Shows a password as asterisks.</summary>
    public class PasswordConverter : StringConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // Only string values shown as strings are masked, one asterisk per character ("secret"
            // becomes "******"); every other conversion goes to the base converter.
            if (destinationType == typeof(string) && value is string)
                return new string('*', ((string)value).Length);
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
