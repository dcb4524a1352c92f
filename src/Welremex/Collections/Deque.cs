using System;

namespace Welremex.Collections
{
    /// <summary>
    /// A queue on a ring buffer with index access: index 0 is the front (the next to dequeue), Count - 1
    /// the most recently enqueued. Elements are handed out by ref.
    /// </summary>
    public class Deque<T>
    {
        T[] items = new T[4];
        int head;
        int count;

        public int Count => count;

        public T this[int index] => GetAt(index);

        public ref T GetAt(int index)
        {
            if ((uint)index >= (uint)count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return ref items[(head + index) % items.Length];
        }

        public void EnsureCapacity(int capacity)
        {
            if (capacity <= items.Length)
            {
                return;
            }
            var grown = new T[capacity];
            for (int i = 0; i < count; i++)
            {
                grown[i] = items[(head + i) % items.Length];
            }
            items = grown;
            head = 0;
        }

        public void Enqueue(T item)
        {
            if (count == items.Length)
            {
                EnsureCapacity(items.Length * 2);
            }
            items[(head + count) % items.Length] = item;
            count++;
        }

        public T Dequeue()
        {
            T item = GetAt(0);
            DequeueNoReturnKnownSafe();
            return item;
        }

        /// <summary>
        /// Drops the front element; the caller knows the deque isn't empty.
        /// </summary>
        public void DequeueNoReturnKnownSafe()
        {
            items[head] = default;
            head = (head + 1) % items.Length;
            count--;
        }

        /// <summary>
        /// Removes the element at index; the elements behind it move up by one.
        /// </summary>
        public void RemoveAt(int index)
        {
            GetAt(index);
            for (int i = index; i < count - 1; i++)
            {
                items[(head + i) % items.Length] = items[(head + i + 1) % items.Length];
            }
            items[(head + count - 1) % items.Length] = default;
            count--;
        }

        /// <summary>
        /// Empties the deque; clearMemory also drops the references it held.
        /// </summary>
        public void Clear(bool clearMemory)
        {
            if (clearMemory)
            {
                Array.Clear(items, 0, items.Length);
            }
            head = 0;
            count = 0;
        }
    }
}
