/*
 * Lets a run thread append to a list while the UI thread reads it. Every member takes a lock on
 * the inner list, and Snapshot copies the list so a reader can iterate the copy without holding
 * the lock.
 */
using System.Collections.Generic;

namespace DSOptimization
{
    /// <summary>A list that a run appends to while the charts read it.</summary>
    public class ChartValues<T>
    {
        readonly List<T> _items = new List<T>();

        public void Add(T item)
        {
            lock (_items) _items.Add(item);
        }

        public void Clear()
        {
            lock (_items) _items.Clear();
        }

        public int Count
        {
            get { lock (_items) return _items.Count; }
        }

        public T this[int index]
        {
            // An index outside 0 to Count-1 throws, as the inner list does.
            get { lock (_items) return _items[index]; }
        }

        public T[] Snapshot()
        {
            lock (_items) return _items.ToArray();
        }
    }
}
