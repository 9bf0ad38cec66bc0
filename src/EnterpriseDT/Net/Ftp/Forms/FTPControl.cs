using System;
using System.ComponentModel;
using System.Windows.Forms;
using DesignHost;

namespace EnterpriseDT.Net.Ftp.Forms
{
    /// <summary>
    /// Base of the FTP controls: a user control that works with an FTP connection and links itself
    /// to the connection component of the form it is designed on.
    /// </summary>
    [Obsolete("This component is no longer supported.")]
    public class FTPControl : UserControl, IFTPComponent
    {
        /// <summary>Code to run on the GUI thread.</summary>
        public delegate void Runner();

        private ExFTPConnection connection;

        /// <summary>The FTP connection the control works with.</summary>
        [Category("Behavior"), DefaultValue(null)]
        public virtual ExFTPConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        /// <summary>
        /// When the control is placed in a designer it links itself to the first connection
        /// component there.
        /// </summary>
        public override ISite Site
        {
            get { return base.Site; }
            set
            {
                base.Site = value;
                if (value != null && DesignMode)
                    DesignTimeServices.Link(value, this);
            }
        }

        /// <summary>Links a connection from another component.</summary>
        public virtual void LinkComponent(IFTPComponent component)
        {
            if (component is ExFTPConnection)
                Connection = (ExFTPConnection)component;
        }

        /// <summary>
        /// Runs the code on the GUI thread: directly when already on it, else queued to it. Does
        /// nothing once the control is disposed.
        /// </summary>
        protected void RunGUI(Runner runner)
        {
            if (IsDisposed || Disposing)
                return;
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(runner);
                }
                catch (InvalidOperationException)
                {
                    // the handle went away between the check and the call
                }
            }
            else
                runner();
        }
    }

    /// <summary>What synchronization does with a pair of files.</summary>
    public enum FTPSyncAction
    {
        None,
        Upload,
        Download,
        Delete
    }

    public delegate void FTPCompareEventHandler(object sender, FTPCompareEventArgs e);

    public delegate void FTPSyncItemClickEventHandler(object sender, FTPSyncItemClickEventArgs e);
}
