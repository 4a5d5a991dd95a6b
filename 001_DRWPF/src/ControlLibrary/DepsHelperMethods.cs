using System;
using System.Collections.Generic;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Walks the dependants of an item (AOI dependants of a visual, items of a menu), as given by
    /// a function from an item to its direct dependants. The links need not form a tree: each
    /// item is visited once.
    /// </summary>
    public static class DepsHelperMethods
    {
        /// <summary>
        /// Every item reachable from the item, in the order first reached; the item itself is not
        /// included.
        /// </summary>
        public static List<T> GetAllDeps<T>(this T item, Func<T, IEnumerable<T>> getDeps)
        {
            var returnMe = new List<T>();
            var visited = new HashSet<T> { item };
            var toVisit = new Queue<T>();
            toVisit.Enqueue(item);
            while (toVisit.Count > 0)
            {
                foreach (T dep in getDeps(toVisit.Dequeue()))
                {
                    if (dep != null && visited.Add(dep))
                    {
                        returnMe.Add(dep);
                        toVisit.Enqueue(dep);
                    }
                }
            }
            return returnMe;
        }

        /// <summary>
        /// Does the action to the item, then to every item reachable from it.
        /// </summary>
        public static void TrickleDown<T>(this T item, Action<T> act, Func<T, IEnumerable<T>> getDeps)
        {
            act(item);
            foreach (T dep in item.GetAllDeps(getDeps))
            {
                act(dep);
            }
        }
    }
}
