using System;
using System.Collections.Generic;
using System.Threading;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.CBO.Shared
{
    /// <summary>
    /// Runs callbacks after a delay on one background thread. Each callback has a key; adding
    /// under a key that is still waiting replaces the earlier entry.
    /// </summary>
    public class JobScheduler : IDisposable
    {
        private class Entry
        {
            public DateTime Due;
            public Action Callback;
        }

        private Logger log = Logger.GetLogger("JobScheduler");
        private LogTag tag;
        private object sync = new object();
        private Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        private Thread thread;
        private bool running;
        private bool paused;

        public JobScheduler(LogTag tag)
        {
            this.tag = tag;
        }

        public bool IsRunning()
        {
            lock (sync)
            {
                return running;
            }
        }

        /// <summary>
        /// Starts the thread that runs the callbacks as they fall due.
        /// </summary>
        public void Start()
        {
            lock (sync)
            {
                if (running) return;
                running = true;
                thread = new Thread(Run);
                thread.IsBackground = true;
                thread.Name = "JobScheduler " + tag;
                thread.Start();
            }
        }

        /// <summary>
        /// Stops the thread; waiting callbacks stay until the next Start.
        /// </summary>
        public void Stop()
        {
            Thread t;
            lock (sync)
            {
                running = false;
                t = thread;
                thread = null;
                Monitor.PulseAll(sync);
            }
            if (t != null && t != Thread.CurrentThread)
            {
                t.Join();
            }
        }

        /// <summary>
        /// Runs the callback once, delayMs milliseconds from now, replacing any waiting callback
        /// with the same key.
        /// </summary>
        public void Add(int delayMs, string key, Action callback)
        {
            lock (sync)
            {
                entries[key] = new Entry { Due = DateTime.UtcNow.AddMilliseconds(delayMs), Callback = callback };
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Holds every callback, waiting or added later, until Resume.
        /// </summary>
        public void CancelAll()
        {
            lock (sync)
            {
                paused = true;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Lets callbacks run again after CancelAll.
        /// </summary>
        public void Resume()
        {
            lock (sync)
            {
                paused = false;
                Monitor.PulseAll(sync);
            }
        }

        public void Dispose()
        {
            Stop();
            lock (sync)
            {
                entries.Clear();
            }
        }

        private void Run()
        {
            Logger.SetTag(tag);
            while (true)
            {
                Action callback = null;
                lock (sync)
                {
                    if (!running || thread != Thread.CurrentThread) return;
                    string nextKey = null;
                    Entry next = null;
                    if (!paused)
                    {
                        foreach (KeyValuePair<string, Entry> pair in entries)
                        {
                            if (next == null || pair.Value.Due < next.Due)
                            {
                                nextKey = pair.Key;
                                next = pair.Value;
                            }
                        }
                    }
                    if (next == null)
                    {
                        Monitor.Wait(sync);
                        continue;
                    }
                    TimeSpan wait = next.Due - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero)
                    {
                        Monitor.Wait(sync, wait);
                        continue;
                    }
                    entries.Remove(nextKey);
                    callback = next.Callback;
                }
                try
                {
                    callback();
                }
                catch (Exception ex)
                {
                    log.Error("Scheduled callback failed", ex);
                }
            }
        }
    }
}
