/*
 * A queue whose reader blocks for an item: Enqueue adds under a lock and sets the event, and Wait
 * checks the queue, sleeps on that event at most once, then checks again. For a reference or
 * nullable T, Signal stores nothing and wakes Wait, which returns default.
 */
using System.Collections.Generic;
using System.Threading;

namespace DrabeLix
{
    public class WaitableQueue<T>
    {
        private Queue<T> theQueue = new Queue<T>();
        private ManualResetEvent waitEvent = new ManualResetEvent(false);

        public void Enqueue(T obj)
        {
            // Null is not stored, but the event below is still set, which is how Signal wakes a
            // waiter.
            if (obj != null)
            {
                // only enqueue if its a valid object
                lock (theQueue)
                {
                    theQueue.Enqueue(obj);
                }
                // signal thread
            }
            waitEvent.Set();
        }

        // if dequeueing from another thread, then blocking that thread. 
        public T Wait(int timeout)
        {
            bool timeout_occurred = false;
            T obj;
            while (true)
            {
                lock (theQueue)
                {
                    if (theQueue.Count > 0)
                    {
                        waitEvent.Reset();
                        obj = theQueue.Dequeue();
                        break;
                    }
                }
                // Only reached after one WaitOne, ending by timeout or by a wakeup that found the
                // queue empty.
                if (timeout_occurred)
                {
                    obj = default(T);
                    break;
                }
                waitEvent.WaitOne(timeout, false);
                waitEvent.Reset();
                timeout_occurred = true;
            }
            return obj;

        }

        public void Signal()
        {
            Enqueue(default(T));
        }
    }
}
