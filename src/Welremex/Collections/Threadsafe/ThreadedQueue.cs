/*
 * Wraps a Queue and locks on it for every call, so each operation runs whole before another
 * thread's.
 */
using System.Collections.Generic;

namespace Welremex.Collections.Threadsafe
{
    /// <summary>
    /// A first-in first-out queue that any thread may use.
    /// </summary>
    public class ThreadedQueue<T>
    {
        /// <summary>
        /// Private, so only these methods lock on it.
        /// </summary>
        readonly Queue<T> queue;

        public ThreadedQueue(int capacity)
        {
            queue = new Queue<T>(capacity);
        }

        public void Enqueue(T item)
        {
            lock (queue)
            {
                queue.Enqueue(item);
            }
        }

        public bool TryDequeue(out T item)
        {
            lock (queue)
            {
                // An empty queue gives false and the default value of T.
                return queue.TryDequeue(out item);
            }
        }

        public void Clear()
        {
            lock (queue)
            {
                queue.Clear();
            }
        }
    }
}
