/*
 * A Windows Forms view that shows the library's log output. The constructor registers a nested
 * appender with Logger, and Dispose removes it again. The appender can be called from any thread:
 * it trims each message to MaxLineLength and queues it under a lock. A UI timer then drains the
 * queue every 100 ms and hands the batch to PrintMessage.
 */
namespace EnterpriseDT.Net.Ftp.Forms
{
    using EnterpriseDT.Util.Debug;
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    [DefaultProperty("Connection"), Obsolete("This component is no longer supported.")]
    public class FTPLogView : FTPMessageView
    {
        private Container components;
        private LogAppender logAppender;
        private int maxLineLength;

        public FTPLogView()
        {
            // -1 disables truncation, and so does any value of zero or below.
            this.maxLineLength = -1;
            this.InitializeComponent();
            this.logAppender = new LogAppender(this);
            // From this point Logger forwards messages to this view until Dispose removes the
            // appender.
            Logger.AddAppender(this.logAppender);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is stopped before the appender is removed. Any exception from these steps,
            // including from base.Dispose, is discarded.
            try
            {
                this.logAppender.Close();
                Logger.RemoveAppender(this.logAppender);
                base.Dispose(disposing);
            }
            catch
            {
            }
        }

        private void InitializeComponent()
        {
            base.SuspendLayout();
            base.Name = "FTPLogView";
            base.ResumeLayout(false);
        }

        [DefaultValue(EnterpriseDT.Util.Debug.LogLevel.Debug), Category("Behavior"), Description("Logging level - all messages at or below this level will be displayed.")]
        public EnterpriseDT.Util.Debug.LogLevel LogLevel
        {
            get
            {
                // Converts the appender's Level object into the enum value exposed to the
                // designer.
                return this.logAppender.CurrentLevel.GetLevel();
            }
            set
            {
                this.logAppender.CurrentLevel = EnterpriseDT.Util.Debug.Level.GetLevel(value);
            }
        }

        [Category("Behavior"), DefaultValue(-1), Description("Maximum length of lines (-1 means no maximum).")]
        public int MaxLineLength
        {
            get
            {
                return this.maxLineLength;
            }
            set
            {
                // The value is read each time a message is logged, so a change affects only later
                // messages.
                this.maxLineLength = value;
            }
        }

        /// <summary>
        /// Collects messages from Logger and buffers them until the UI timer's next tick.
        /// </summary>
        private class LogAppender : CustomLogLevelAppender, Appender
        {
            private FTPLogView logView;
            /// <summary>
            /// A Forms timer raises Tick on the UI thread, so PrintMessage is reached there and not
            /// on the logging thread.
            /// </summary>
            private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            private Queue messageQueue = new Queue();
            private EnterpriseDT.Util.Debug.Level currentLevel = EnterpriseDT.Util.Debug.Level.DEBUG;

            public LogAppender(FTPLogView view)
            {
                this.logView = view;
                this.timer.Interval = 100;
                this.timer.Tick += new EventHandler(this.OnTimerTick);
                this.timer.Start();
            }

            public void Close()
            {
                this.timer.Stop();
                this.timer.Dispose();
            }

            /// <summary>
            /// Keeps at most MaxLineLength characters of each line and always keeps newlines. For
            /// example, with 3, "abcde\nfg" becomes "abc\nfg": d and e are skipped, and '\n' is
            /// appended and then resets column to 0.
            /// </summary>
            private string TruncateLines(string text)
            {
                if (this.logView.MaxLineLength <= 0)
                {
                    return text;
                }
                StringBuilder builder = new StringBuilder();
                int column = 0;
                foreach (char ch in text)
                {
                    if ((column < this.logView.MaxLineLength) || (ch == '\n'))
                    {
                        builder.Append(ch);
                        column++;
                    }
                    if (ch == '\n')
                    {
                        column = 0;
                    }
                }
                return builder.ToString();
            }

            public void Log(string message)
            {
                Queue queue = this.messageQueue;
                bool lockTaken = false;
                try
                {
                    // This is the same Enter/Exit pattern a lock statement produces. The same lock
                    // is taken in OnTimerTick, so enqueuing and draining never overlap.
                    Monitor.Enter(queue = this.messageQueue, ref lockTaken);
                    this.messageQueue.Enqueue(this.TruncateLines(message));
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(queue);
                    }
                }
            }

            void EnterpriseDT.Util.Debug.Appender.Log(Exception ex)
            {
                // Walks the InnerException chain. Each exception is logged as its type name,
                // message and stack trace, and consecutive entries are separated by a "CAUSED BY:"
                // line.
                while (ex != null)
                {
                    this.Log(ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace);
                    ex = ex.InnerException;
                    if (ex != null)
                    {
                        this.Log("CAUSED BY:");
                    }
                }
            }

            private void OnTimerTick(object sender, EventArgs e)
            {
                Queue queue = this.messageQueue;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(queue = this.messageQueue, ref lockTaken);
                    // Empty ticks print nothing, so the view is only updated when messages
                    // arrived.
                    if (this.messageQueue.Count > 0)
                    {
                        StringBuilder builder = new StringBuilder();
                        while (this.messageQueue.Count > 0)
                        {
                            // Each queued message gets a trailing newline, and the whole batch
                            // goes to PrintMessage in a single call while the lock is still held.
                            builder.Append(this.messageQueue.Dequeue().ToString() + "\n");
                        }
                        this.logView.PrintMessage(builder.ToString());
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(queue);
                    }
                }
            }

            public EnterpriseDT.Util.Debug.Level CurrentLevel
            {
                get
                {
                    return this.currentLevel;
                }
                set
                {
                    this.currentLevel = value;
                }
            }
        }
    }
}
