using System;
using System.Collections.Generic;

namespace Welremex
{
    /// <summary>
    /// Keeps up to capacity returned objects for reuse. Get takes a kept one or makes a new one (with the
    /// factory, or the parameterless constructor when there is none); Return resets the object and keeps
    /// it, or disposes it when the pool is full. Thread-safe.
    /// </summary>
    public class ObjectPool<T>
    {
        readonly Stack<T> items = new Stack<T>();
        readonly Func<T> create;
        readonly int capacity;
        readonly Action<T> onReturn;
        readonly Action<T> onDispose;

        public ObjectPool(Func<T> create, int capacity, Action<T> onReturn = null, Action<T> onDispose = null)
        {
            this.create = create ?? Activator.CreateInstance<T>;
            this.capacity = capacity;
            this.onReturn = onReturn;
            this.onDispose = onDispose;
        }

        public T Get()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    return items.Pop();
                }
            }
            return create();
        }

        public void Return(T item)
        {
            onReturn?.Invoke(item);
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Push(item);
                    return;
                }
            }
            onDispose?.Invoke(item);
        }

        /// <summary>
        /// Disposes and drops every kept object.
        /// </summary>
        public void Clear()
        {
            T[] dropped;
            lock (items)
            {
                dropped = items.ToArray();
                items.Clear();
            }
            if (onDispose != null)
            {
                foreach (T item in dropped)
                {
                    onDispose(item);
                }
            }
        }
    }
}
