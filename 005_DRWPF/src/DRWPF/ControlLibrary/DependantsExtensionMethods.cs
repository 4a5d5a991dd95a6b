using System;
using System.Collections.Generic;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Walks a tree of dependants given by a function from an item to its direct dependants: a
    /// notehead's marks and stems, a menu's items.
    /// </summary>
    public static class DependantsExtensionMethods
    {
        /// <summary>
        /// Every dependant below me, breadth first, each once; me itself is not included.
        /// </summary>
        public static List<T> GetAllDeps<T>(this T me, Func<T, IEnumerable<T>> getDependants)
        {
            var all = new List<T>();
            var seen = new HashSet<T>();
            var toVisit = new Queue<T>();
            toVisit.Enqueue(me);
            while (toVisit.Count > 0)
            {
                foreach (T dep in getDependants(toVisit.Dequeue()))
                {
                    if (seen.Add(dep))
                    {
                        all.Add(dep);
                        toVisit.Enqueue(dep);
                    }
                }
            }
            return all;
        }

        /// <summary>
        /// GetAllDeps for a visual representation, whose dependants are visual representations of
        /// any kind.
        /// </summary>
        public static List<VR_MusObj> GetAllDeps(this VR_MusObj me, Func<VR_MusObj, IEnumerable<VR_MusObj>> getDependants)
        {
            return GetAllDeps<VR_MusObj>(me, getDependants);
        }

        public static void TrickleDown(this VR_MusObj me, Action<VR_MusObj> act, Func<VR_MusObj, IEnumerable<VR_MusObj>> getDependants)
        {
            TrickleDown<VR_MusObj>(me, act, getDependants);
        }

        /// <summary>
        /// Does act to me and then to every dependant below me.
        /// </summary>
        public static void TrickleDown<T>(this T me, Action<T> act, Func<T, IEnumerable<T>> getDependants)
        {
            act(me);
            foreach (T dep in me.GetAllDeps(getDependants))
                act(dep);
        }
    }
}
