/*
 * Runs named callbacks on background threads and keeps each one's latest result with its time.
 * Execute replaces any entry of that name and starts it after an optional delay; RefreshResult
 * reruns an entry whose result is older than the given age and blocks up to the storage timeout
 * for it; CancelAll stops new runs and drops every entry. Each ExecutionEntry allows one run at a
 * time, tracked by a running flag and an event that is signalled while idle.
 */
namespace Torretra.MWS.Common.Helpers
{
    using System;
    using System.Collections;
    using System.Threading;

    /// <summary>
    /// Runs named callbacks in the background and keeps their last result; a result older than
    /// asked is refreshed, waiting up to the storage's timeout.
    /// </summary>
    public class ExecutionStorage
    {
        public delegate object DelayedCallBack(ExecutionStorage executor, string name, object data);

        private readonly int timeout;
        private readonly Hashtable entries = new Hashtable();
        private bool cancelled;

        public ExecutionStorage(int timeout)
        {
            // Milliseconds, as passed to WaitHandle.WaitOne; -1 waits without limit.
            this.timeout = timeout;
        }

        public ExecutionEntry Execute(string name, TimeSpan interval, object data, DelayedCallBack callBack)
        {
            ExecutionEntry entry = new ExecutionEntry(this, name, data, callBack);
            lock (entries.SyncRoot)
            {
                // A new entry clears an earlier CancelAll, so entries still held by callers can
                // start again too.
                cancelled = false;
                entries[name] = entry;
            }
            // A negative interval becomes zero, so the callback starts at once.
            entry.Start(interval > TimeSpan.Zero ? interval : TimeSpan.Zero);
            return entry;
        }

        public ExecutionEntry RefreshResult(string name, TimeSpan maxAge)
        {
            ExecutionEntry entry;
            lock (entries.SyncRoot)
            {
                entry = (ExecutionEntry)entries[name];
            }
            // An entry that has never finished has Time MinValue, so any maxAge forces a run; e.g.
            // with maxAge 5 minutes, a result from 6 minutes ago is refreshed. If the wait times
            // out, the stale entry is returned as it is.
            if (entry != null && DateTime.Now - entry.Time > maxAge)
            {
                // If a run is already going, Start does nothing and the wait below waits for that
                // run.
                entry.Start(TimeSpan.Zero);
                entry.Wait(timeout);
            }
            return entry;
        }

        public void CancelAll(bool wait)
        {
            ExecutionEntry[] all;
            lock (entries.SyncRoot)
            {
                // Set under the same lock Execute uses, so Start refuses later runs; runs already
                // started go on to the end.
                cancelled = true;
                all = new ExecutionEntry[entries.Count];
                entries.Values.CopyTo(all, 0);
                entries.Clear();
            }
            if (wait)
            {
                foreach (ExecutionEntry entry in all)
                {
                    // Waits for entries one after another, each up to the timeout, so the total
                    // can reach the timeout times the entry count.
                    entry.Wait(timeout);
                }
            }
        }

        public class ExecutionEntry
        {
            private readonly ExecutionStorage storage;
            private readonly string name;
            private readonly object data;
            private readonly DelayedCallBack callBack;
            /// <summary>
            /// Starts signalled, so Wait returns at once on an entry that has never run.
            /// </summary>
            private readonly ManualResetEvent idle = new ManualResetEvent(true);
            private object result;
            /// <summary>
            /// MinValue until the first successful run; a callback that throws does not update it.
            /// </summary>
            private DateTime time = DateTime.MinValue;
            private bool running;

            internal ExecutionEntry(ExecutionStorage storage, string name, object data, DelayedCallBack callBack)
            {
                this.storage = storage;
                this.name = name;
                this.data = data;
                this.callBack = callBack;
            }

            public object Result
            {
                get { return result; }
            }

            public DateTime Time
            {
                get { return time; }
            }

            internal void Start(TimeSpan delay)
            {
                lock (this)
                {
                    // Refuses a second concurrent run and any start after CancelAll; the check and
                    // the flag change share the entry's lock, so two callers cannot both start it.
                    if (running || storage.cancelled)
                    {
                        return;
                    }
                    running = true;
                    idle.Reset();
                }
                Thread thread = new Thread(delegate()
                {
                    try
                    {
                        Thread.Sleep(delay);
                        result = callBack(storage, name, data);
                        // Set only after the callback returns, so a failed run keeps the previous
                        // result and time.
                        time = DateTime.Now;
                    }
                    catch (Exception)
                    {
                        // the previous result stays
                    }
                    finally
                    {
                        lock (this)
                        {
                            // Done in finally so an exception cannot leave the entry marked
                            // running with waiters blocked.
                            running = false;
                            idle.Set();
                        }
                    }
                });
                // A background thread does not keep the process alive at exit, so a pending
                // callback may never finish.
                thread.IsBackground = true;
                thread.Start();
            }

            internal void Wait(int milliseconds)
            {
                // The result of WaitOne is ignored, so callers can tell a finished run from a
                // timeout only by Time.
                idle.WaitOne(milliseconds);
            }
        }
    }
}
