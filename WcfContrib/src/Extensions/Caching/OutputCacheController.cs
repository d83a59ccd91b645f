/*
 * Keeps operation results in memory: one list of entries per operation, each holding the
 * arguments, the result and an absolute UTC expiry time. Store replaces any entry whose arguments
 * compare equal and then adds the new one. TryGetResult prunes that operation's expired entries
 * and returns the first match. Both, and Dispose, lock the same dictionary. The one shared
 * instance behind Current stays usable after Dispose, which only empties it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WcfContrib.Extensions.Caching
{
    /// <summary>
    /// The store of the output cache: results by operation and arguments. Disposing it empties it.
    /// </summary>
    public class OutputCacheController : IDisposable
    {
        private class Entry
        {
            internal object[] Arguments;
            internal object Result;
            internal DateTime Expires;
        }

        private static readonly OutputCacheController current = new OutputCacheController();

        private readonly Dictionary<MethodBase, List<Entry>> entries = new Dictionary<MethodBase, List<Entry>>();

        public static OutputCacheController Current
        {
            get { return current; }
        }

        /// <summary>
        /// Finds a result stored for the operation with arguments equal to these, and not yet expired.
        /// </summary>
        internal bool TryGetResult(MethodBase operation, object[] arguments, out object result)
        {
            result = null;
            lock (entries)
            {
                List<Entry> list;
                if (!entries.TryGetValue(operation, out list)) return false;
                // Pruning happens only here, and only for the operation being looked up. An entry
                // counts as expired from its exact Expires instant, since the test is <=.
                list.RemoveAll(e => e.Expires <= DateTime.UtcNow);
                var entry = list.FirstOrDefault(e => ArgumentsEqual(e.Arguments, arguments));
                if (entry == null) return false;
                result = entry.Result;
                return true;
            }
        }

        internal void Store(MethodBase operation, object[] arguments, object result, int duration)
        {
            lock (entries)
            {
                List<Entry> list;
                if (!entries.TryGetValue(operation, out list))
                {
                    entries.Add(operation, list = new List<Entry>());
                }
                // Keeps at most one entry per argument set: storing a result for Add(2, 3) twice
                // leaves only the newer result and expiry.
                list.RemoveAll(e => ArgumentsEqual(e.Arguments, arguments));
                // A duration of 0 or less gives an entry that the next lookup already treats as
                // expired; 5000 keeps it five seconds from now.
                list.Add(new Entry { Arguments = arguments, Result = result, Expires = DateTime.UtcNow.AddMilliseconds(duration) });
            }
        }

        public void Dispose()
        {
            lock (entries)
            {
                entries.Clear();
            }
        }

        /// <summary>
        /// Arguments compare by Equals; arrays and other lists item by item.
        /// </summary>
        private static bool ArgumentsEqual(object first, object second)
        {
            var firstItems = first as IEnumerable;
            var secondItems = second as IEnumerable;
            // Strings are IEnumerable too but compare by Equals. Other pairs of sequences recurse,
            // so {1, {2, 3}} equals another {1, {2, 3}}.
            if (firstItems != null && secondItems != null && !(first is string))
            {
                var firstList = firstItems.Cast<object>().ToList();
                var secondList = secondItems.Cast<object>().ToList();
                // Lengths are checked first because Zip stops at the shorter list; without that,
                // {1, 2} against {1, 2, 3} would match.
                return firstList.Count == secondList.Count && firstList.Zip(secondList, ArgumentsEqual).All(equal => equal);
            }
            return Equals(first, second);
        }
    }
}
