/*
 * Runs one background worker that takes items off a locked queue and raises OnProcess for each.
 * The handler runs outside the lock, so it may enqueue without blocking the queue. The items queue
 * is both the lock and the wait object. Every state change pulses it, so a waiting worker rechecks
 * its condition.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace LorreDor.Model.Custom
{
    /// <summary>
    /// Hands queued items one at a time to OnProcess on a worker thread. Pause holds the worker
    /// before the next item until Resume; Stop ends the worker, keeping the queued items.
    /// </summary>
    public class JobQueue
    {
        private readonly Queue<object> items = new Queue<object>();
        /// <summary>
        /// The current worker; a worker thread keeps running only while this field still refers to
        /// it.
        /// </summary>
        private Thread worker;
        private bool paused;

        public event EventHandler<object> OnProcess;

        public int Count
        {
            get { lock (items) { return items.Count; } }
        }

        public int ThreadId => worker?.ManagedThreadId ?? 0;

        public void Start()
        {
            lock (items)
            {
                if (worker == null)
                {
                    worker = new Thread(Work) { IsBackground = true };
                    worker.Start();
                }
            }
        }

        /// <summary>
        /// Clearing worker makes the running thread exit once its current OnProcess call returns; a
        /// later Start creates a fresh thread that picks up the kept items.
        /// </summary>
        public void Stop()
        {
            lock (items)
            {
                worker = null;
                Monitor.PulseAll(items);
            }
        }

        public void Pause()
        {
            lock (items) { paused = true; }
        }

        public void Resume()
        {
            lock (items)
            {
                paused = false;
                Monitor.PulseAll(items);
            }
        }

        public void Clear()
        {
            lock (items) { items.Clear(); }
        }

        public void Enqueue(object item)
        {
            lock (items)
            {
                items.Enqueue(item);
                Monitor.PulseAll(items);
            }
        }

        private void Work()
        {
            while (true)
            {
                object item;
                lock (items)
                {
                    // This is a loop, not an if: after any pulse the worker sleeps again until it
                    // is current, unpaused and has an item.
                    while (worker == Thread.CurrentThread && (paused || items.Count == 0))
                    {
                        Monitor.Wait(items);
                    }
                    if (worker != Thread.CurrentThread)
                    {
                        return;
                    }
                    item = items.Dequeue();
                }
                OnProcess?.Invoke(this, item);
            }
        }
    }
}
