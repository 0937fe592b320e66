using System;
using System.Collections.Generic;
using System.Timers;
using IxlaRo;

namespace MivaZo.Helpers
{
    /// <summary>
    /// A Generic Queue that allows one to queue items with a delay between each item being processed.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class DelayQueue<T> where T : EventArgs
    {
        #region Events

        /// <summary>
        /// Raised once per dequeued item, with the item passed as the event args.
        /// </summary>
        public event EventHandler ProcessItem;

        #endregion

        #region Properties

        public int Count
        {
            get { return internalQueue.Count; }
        }
        #endregion

        #region Fields

        private Timer timer;
        private readonly int timeout;
        Queue<T> internalQueue = new Queue<T>();
        private readonly object timerLock = new object();

        #endregion

        #region Constructor
        /// <summary>
        /// The timeout is in milliseconds and sets the gap between processing consecutive items.
        /// </summary>
        public DelayQueue(int timeout)
        {
            this.timeout = timeout;
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// The event handler to execute when the timer is exhausted
        /// </summary>
        /// <param name="caller">The caller object</param>
        /// <param name="args">TimerEvent args</param>
        private void TimerTriggered(object caller, ElapsedEventArgs args)
        {
            Execute();
        }

        /// <summary>
        /// Executes the next item in the queue and triggers the ProcessItem event.
        /// </summary>
        private void Execute()
        {
            // Runs on the timer thread as well as the enqueuing thread, so the queue lock keeps
            // Dequeue from racing Enqueue.
            lock (internalQueue)
            {
                // An empty queue at a tick ends the cycle by disposing the timer, so the next
                // Enqueue processes at once and starts a fresh timer.
                if (internalQueue.Count == 0)
                {
                    StopTimer();
                    return;
                }

                var queueItem = internalQueue.Dequeue();
                // Handlers run while the queue lock is held, so a handler that blocks delays both
                // later items and Enqueue.
                ProcessItem?.Invoke(this, queueItem);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Queues an item for later processing
        /// </summary>
        /// <param name="item">The item to be queued</param>
        public void Enqueue(T item)
        {
            lock (internalQueue)
            {
                internalQueue.Enqueue(item);
            }
            lock (timerLock)
            {
                // A null timer means no cycle is running: the first item is handled immediately
                // and the rest wait one timeout each.
                if(internalQueue.Count >= 1 && timer == null)
                {
                    Execute();
                    StartTimer();
                }
            }
        }

        /// <summary>
        /// Starts the timer
        /// </summary>
        private void StartTimer()
        {
            timer = new Timer(timeout);
            timer.Elapsed += TimerTriggered;
            // AutoReset keeps the timer ticking until Execute finds the queue empty.
            timer.AutoReset = true;
            timer.Enabled = true;
        }

        /// <summary>
        /// Stops the timer
        /// </summary>
        private void StopTimer()
        {
            lock (timerLock)
            {
                // A late tick after the cycle ended finds no timer.
                timer?.Stop();
                timer?.Dispose();
                timer = null;
            }
        }

        #endregion
    }
}
