using System;
using System.Collections.Generic;
using System.Linq;

namespace WcfContrib.Client.Description
{
    /// <summary>
    /// A list of behaviors that holds at most one item of each type.
    /// </summary>
    public class ClientBehaviorCollection<T> : List<T>
    {
        private readonly Action<T> added;

        public ClientBehaviorCollection()
        {
        }

        public ClientBehaviorCollection(IEnumerable<T> items)
            : base(items)
        {
        }

        /// <param name="added">Called with each item that AddUnique or AddRange adds.</param>
        internal ClientBehaviorCollection(Action<T> added)
        {
            this.added = added;
        }

        /// <summary>
        /// Adds the item unless one of its type is already there; returns whether it was added.
        /// </summary>
        public bool AddUnique(T item)
        {
            if (this.Any(i => i.GetType() == item.GetType()))
            {
                return false;
            }
            Add(item);
            if (added != null)
            {
                added(item);
            }
            return true;
        }

        /// <summary>
        /// Adds each item unless one of its type is there; with overwrite the item of the same type
        /// is replaced instead.
        /// </summary>
        public void AddRange(IEnumerable<T> items, bool overwrite)
        {
            foreach (var item in items)
            {
                if (overwrite)
                {
                    RemoveAll(i => i.GetType() == item.GetType());
                }
                AddUnique(item);
            }
        }

        public void ForEach(Action<int, T> action)
        {
            for (int index = 0; index < Count; index++)
            {
                action(index, this[index]);
            }
        }
    }
}
