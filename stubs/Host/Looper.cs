// Stands in for the phone's main looper: the UI thread, where posted work, timers and await continuations run in
// order. The host asks it whether the app has gone quiet before it prints the screen.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Host
{
    public sealed class Looper : SynchronizationContext
    {
        private static Looper instance;
        private readonly List<(long Due, SendOrPostCallback Work, object State, bool Touch)> work = new List<(long, SendOrPostCallback, object, bool)>();
        private readonly Thread thread;
        private bool running;
        private int operations;
        private long lastActivity;

        private Looper()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        /// <summary>The one UI thread of the process.</summary>
        public static Looper Instance => LazyInitializer.EnsureInitialized(ref instance, () => new Looper());

        /// <summary>Raised on the UI thread for an exception that escaped posted work (on a phone: the app crashes).</summary>
        public event Action<Exception> Crashed;

        /// <summary>Async void methods started on the UI thread that have not finished.</summary>
        public int Operations => Volatile.Read(ref operations);

        private static long Now => Environment.TickCount64;

        public override void Post(SendOrPostCallback d, object state) => PostAt(Now, d, state, true);

        /// <summary>Runs the action on the UI thread once the delay has passed.</summary>
        public void PostDelayed(TimeSpan delay, Action action) => PostAt(Now + (long)delay.TotalMilliseconds, _ => action(), null, true);

        /// <summary>Runs the work on the UI thread and waits for it; its exception is thrown here.</summary>
        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state), true);

        public void Invoke(Action action, bool touch = false) => Invoke(() => { action(); return 0; }, touch);

        /// <summary>Runs the function on the UI thread and returns its result; with touch false the call itself does not
        /// count as activity (what it posts does).</summary>
        public T Invoke<T>(Func<T> function, bool touch = false)
        {
            if (Thread.CurrentThread == thread)
            {
                return function();
            }
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                PostAt(Now, _ =>
                {
                    try { result = function(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                }, null, touch);
                done.Wait();
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return result;
        }

        public override void OperationStarted() => Interlocked.Increment(ref operations);

        public override void OperationCompleted()
        {
            Interlocked.Decrement(ref operations);
            lock (work) { lastActivity = Now; }
        }

        public override SynchronizationContext CreateCopy() => this;

                /// <summary>Nothing runs, nothing is due within window ms, and nothing happened for settle ms.</summary>
        public bool IsQuiet(int settle, int window)
        {
            lock (work)
            {
                return !running && (work.Count == 0 || work[0].Due > Now + window) && Now - lastActivity >= settle;
            }
        }

        private void PostAt(long due, SendOrPostCallback d, object state, bool touch)
        {
            lock (work)
            {
                int i = work.FindIndex(w => w.Due > due);
                work.Insert(i < 0 ? work.Count : i, (due, d, state, touch));
                if (touch)
                {
                    lastActivity = Now;
                }
                Monitor.Pulse(work);
            }
        }

        private void Run()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                (long Due, SendOrPostCallback Work, object State, bool Touch) next;
                lock (work)
                {
                    while (work.Count == 0 || work[0].Due > Now)
                    {
                        Monitor.Wait(work, work.Count == 0 ? Timeout.Infinite : (int)Math.Max(1, work[0].Due - Now));
                    }
                    next = work[0];
                    work.RemoveAt(0);
                    running = true;
                }
                try
                {
                    next.Work(next.State);
                }
                catch (Exception e)
                {
                    Crashed?.Invoke(e);
                }
                finally
                {
                    lock (work)
                    {
                        running = false;
                        if (next.Touch)
                        {
                            lastActivity = Now;
                        }
                    }
                }
            }
        }
    }
}
