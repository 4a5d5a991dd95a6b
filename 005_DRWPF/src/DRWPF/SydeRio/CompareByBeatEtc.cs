/*
 * Orders music objects by position, using CompareByLocation first, then line, then
 * AutoArrangePriority, and finally UID as the last resort, so that distinct UIDs never tie.
 */
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.SydeRio
{
    public class CompareByBeatEtc : IComparer<MusObj>
    {
        public int Compare(MusObj a, MusObj b)
        {
            return CompareStatic(a, b);
        }
        public static int CompareStatic(MusObj a, MusObj b)
        {
            int r = CompareByLocation.CompareStatic(a, b);
            if (r == 0)
            {
                r = a.line.CompareTo(b.line);
                if (r == 0)
                {
                    r = a.AutoArrangePriority.CompareTo(b.AutoArrangePriority);
                    if (r == 0)
                    {
                        r = a.UID.CompareTo(b.UID);
                    }
                }
            }
            return r;
        }
        /// <summary>
        /// Despite the name, this is an instance method: it sorts any MusObj subtype through this
        /// comparer by casting each element to MusObj.
        /// </summary>
        public IOrderedEnumerable<T> SortStatic<T>(IEnumerable<T> b) where T : MusObj
        {
            return b.OrderBy(a => (MusObj)a, this);
        }
    }
}
