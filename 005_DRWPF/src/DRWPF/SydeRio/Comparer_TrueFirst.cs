/*
 * Reverses bool's natural order, where false comes before true, by negating CompareTo, so true
 * values come first.
 */
using System.Collections.Generic;

namespace DRWPF.SydeRio
{
    class Comparer_TrueFirst : IComparer<bool>
    {
        //true = first
        public int Compare(bool m1, bool m2) 
        {
            return m1.CompareTo(m2) * -1;
        }
        public static int CompareStatic(bool m1, bool m2)
        {
            return m1.CompareTo(m2) * -1;
        }
    }
}
