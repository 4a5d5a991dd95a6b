/*
 * Sorted set of T built on SortedDictionary, storing each element as a key with a null value and
 * ordering by the given or default comparer.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.SydeRio
{
    public partial class SortedSetEmulator<T> : SortedDictionary<T, object>, IEnumerable<T>
    {
        public SortedSetEmulator() { }
        public SortedSetEmulator(IComparer<T> comparer) : base(comparer) { }

        internal T ElementAt(int p) { return Keys.ElementAt(p); }

        #region Forward Public methods

        /// <summary>
        /// Hides the dictionary's pair enumerator so that foreach over this type yields elements.
        /// </summary>
        new public IEnumerator<T> GetEnumerator() { return new KeyEnumerator(this); }

        /// <summary>
        /// A duplicate element makes SortedDictionary.Add throw ArgumentException.
        /// </summary>
        public new void Add(T addMe) { Add(addMe, null); }
        private void Add(T addMe, object ignored) { base.Add(addMe, ignored); }
        #endregion

        /// <summary>
        /// ElementAt walks the keys from the start on each call, so building the array takes
        /// quadratic time.
        /// </summary>
        public T[] ToArray()
        {
            T[] ret = new T[Count];
            for (int i = 0; i < Count; i++)
            {
                ret[i] = this.ElementAt(i);
            }
            return ret;
        }

    }
}
