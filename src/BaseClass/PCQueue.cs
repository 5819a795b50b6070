/*
 * A bounded queue served by one dedicated background thread. TryEnqueue adds under a lock and
 * pulses the worker, which takes items one by one and runs onDequeued outside the lock, so a slow
 * handler does not hold up producers. Stop and Dispose end the worker; refused or dropped items
 * are lost.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A producer/consumer queue: one worker thread hands each item to onDequeued, in order.
    /// TryEnqueue refuses an item while the queue holds its capacity.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        public Action<T> onDequeued;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        readonly string name;
        readonly int capacity;
        readonly Queue<T> items = new Queue<T>();
        readonly Thread worker;
        bool stopping;
        bool draining;

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            this.name = name;
            this.capacity = capacity;
            worker = new Thread(work) { Name = name, Priority = priority, IsBackground = true };
            worker.Start();
        }

        public bool TryEnqueue(T item)
        {
            lock (items)
            {
                // Refuses every item once Stop has been called, and also when the queue is full. A
                // capacity of 0 or less refuses every item.
                if (stopping || items.Count >= capacity)
                {
                    onConsole?.Invoke(string.Format("{0}.TryEnqueue: refused, {1} queued", name, items.Count));
                    return false;
                }
                items.Enqueue(item);
                Monitor.Pulse(items);
                return true;
            }
        }

        /// <summary>Stops the worker; with drain it first hands on what is queued, else drops it.</summary>
        public void Stop(bool drain)
        {
            onConsole?.Invoke(string.Format("{0}.Stop({1})", name, drain));
            lock (items)
            {
                stopping = true;
                draining = drain;
                if (!drain)
                    items.Clear();
                Monitor.Pulse(items);
            }
        }

        void work()
        {
            while (true)
            {
                T item;
                lock (items)
                {
                    // Waits with the lock released. Each Pulse from TryEnqueue or Stop wakes it to
                    // check again.
                    while (items.Count == 0 && !stopping)
                        Monitor.Wait(items);
                    // This line is reached with no items only after Stop. With Stop(true) and 2
                    // items queued, the worker hands on both and then returns here. With
                    // Stop(false) it returns at once.
                    if (items.Count == 0 || stopping && !draining)
                        return;
                    item = items.Dequeue();
                }
                try
                {
                    onDequeued?.Invoke(item);
                }
                catch (Exception e)
                {
                    onException?.Invoke(name + ".onDequeued", e);
                }
            }
        }

        public void Dispose()
        {
            Stop(false);
            // The worker may call Dispose from onDequeued, and a thread joining itself would never
            // return.
            if (Thread.CurrentThread != worker)
                worker.Join(5000);
        }
    }
}
