using System.Collections;
using System.Collections.Generic;

namespace DRWPF.SydeRio
{
    public partial class SortedSetEmulator<T>
    {
        /// <summary>
        /// Enumerates the set's keys in sorted order. Like the dictionary's own enumerators, it
        /// throws once the set is changed.
        /// </summary>
        public class KeyEnumerator : IEnumerator<T>
        {
            private readonly SortedDictionary<T, object> set;
            private SortedDictionary<T, object>.KeyCollection.Enumerator keys;

            public KeyEnumerator(SortedSetEmulator<T> set)
            {
                this.set = set;
                keys = set.Keys.GetEnumerator();
            }

            public T Current { get { return keys.Current; } }
            object IEnumerator.Current { get { return Current; } }

            public bool MoveNext() { return keys.MoveNext(); }

            public void Reset()
            {
                keys.Dispose();
                keys = set.Keys.GetEnumerator();
            }

            public void Dispose() { keys.Dispose(); }
        }
    }
}
