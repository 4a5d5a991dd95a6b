using System;
using System.Linq;

namespace DRWPF.SydeRio
{
    public class ObservableCollection2_BeatSorted<T> : ObservableCollection2<T> where T: MusObj
    {
        private CompareByBeatEtc comparer = new CompareByBeatEtc();

        public override void Add(T item)
        {

            // Locks the collection itself; other writers must take the same lock for this to
            // serialise inserts.
            lock (this)
            {
                //even with 0 elements, there's an implementation of GenMethods.BinarySearch that returns ~0 = -1

                int insertAt = this.Any() ? ~GenMethods.BinarySearch(this, item, comparer) : 0;

                if (insertAt > -1)//if the item is already in the collection, we cannot insert.
                {
                    this.Insert(insertAt, item);
                }
            }


        }

    }
}
