using System.Collections;
using System.Collections.Generic;

namespace ParentConnectionMobile
{
    /// <summary>
    /// A list that only its subclass fills, for example one group of a grouped list view.
    /// </summary>
    public class ReadOnlyList<T> : IReadOnlyList<T>
    {
        List<T> p_items = new List<T>();

        protected void Add(T item)
        {
            p_items.Add(item);
        }

        public T this[int index]
        {
            get { return p_items[index]; }
        }

        public int Count
        {
            get { return p_items.Count; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return p_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return p_items.GetEnumerator();
        }
    }
}
