/*
 * Holds notification items in an unordered bag until SetIconReadiness is called, then keeps them
 * in a first-in, first-out concurrent queue that raises events on enqueue and dequeue. Before
 * readiness, Count reports 0 and TryPeek returns false even when items are held.
 */
using System;
using System.Collections.Concurrent;

using System.Linq;


namespace Welletec.AU.ControlCenter
{
    public class ToastNotificationQueue<T> where T : class
    {
        private ConcurrentQueue<T> _queue;
        private ConcurrentBag<T> _prestartedBag = new ConcurrentBag<T>();
        private bool _isIconReady = false;

        public event EventHandler Enqueued;
        public event EventHandler Dequeued;

        public bool IsIconReady
        {
            get
            {
                return _isIconReady;
            }
            // The first time this is set to true, it creates the queue, replays the bag through
            // Enqueue so Enqueued fires for each item, and then replaces the bag. Later calls
            // change nothing because the queue already exists. Replayed items follow the bag's
            // enumeration order, not their arrival order.
            private set
            {
                _isIconReady = value;
                if (_isIconReady)
                {
                    if (_queue == null)
                    {
                        _queue = new ConcurrentQueue<T>();
                        foreach (var item in _prestartedBag)
                        {
                            Enqueue(item);
                        }
                        _prestartedBag = new ConcurrentBag<T>();
                    }
                }
            }
        }
        public virtual void Enqueue(T item)
        {
            if (IsIconReady)
            {
                _queue.Enqueue(item);
                if (Enqueued != null)
                {
                    Enqueued(this, EventArgs.Empty);

                }
            }
            else
            {
                _prestartedBag.Add(item);
            }
            
        }
        public int Count
        {
            get
            {
                if (IsIconReady)
                {
                    return _queue.Count;
                }
                else
                {
                    return 0;
                }
            }
        }
        public virtual T Dequeue()
        {
            T item;
            if (IsIconReady)
            {
                // Dequeued fires even when the queue was empty and item is null.
                _queue.TryDequeue(out item);
                if (Dequeued != null)
                {
                    Dequeued(this, EventArgs.Empty);
                }
            }
            else
            {
                // Before readiness, any held item may be taken, not necessarily the oldest.
                _prestartedBag.TryTake(out item);
            }

            
            return item;

        }

        public virtual bool TryPeek(out T item)
        {
            if (IsIconReady)
            {
                return _queue.TryPeek(out item);
            }
            else
            {
                item = _prestartedBag.FirstOrDefault();
                return false;
            }
        }

        /// <summary>
        /// Readiness to display an icon in the tray
        /// </summary>
        public void SetIconReadiness()
        {
            IsIconReady = true;
        }

        public void ClearQueue()
        {
            // Empties only the ready queue; items still waiting in the bag are kept.
            while (_queue != null && !_queue.IsEmpty)
            {
                _queue.TryDequeue(out T item);
                item = null;
            }
        }
    }
}
