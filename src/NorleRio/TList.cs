using System;
using System.Collections.Generic;

namespace NorleRio
{
    /// <summary>
    /// A list shared by several threads; every call takes the list's lock.
    /// </summary>
    public class TList<T>
    {
        private readonly List<T> list = new List<T>();

        public void Add(T item)
        {
            lock (list) list.Add(item);
        }

        public T Find(Predicate<T> match)
        {
            lock (list) return list.Find(match);
        }

        public int IndexOf(T item)
        {
            lock (list) return list.IndexOf(item);
        }

        public void RemoveSafely(T item)
        {
            lock (list) list.Remove(item);
        }
    }
}
