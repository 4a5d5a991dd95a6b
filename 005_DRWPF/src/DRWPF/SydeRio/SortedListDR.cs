using System.Collections.Generic;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// A list of key/value pairs kept sorted by key. Lookups use the comparer given, so with
    /// BeatComparer two beats within the beat tolerance are the same key.
    /// </summary>
    public class SortedListDR<TKey, TValue> : SortedList<TKey, TValue>
    {
        public SortedListDR() { }
        public SortedListDR(IComparer<TKey> comparer) : base(comparer) { }
    }
}
