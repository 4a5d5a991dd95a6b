using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DRWPF.SydeRio
{
    /// <remarks>needs to be IEnumerable so as to use LINQ methods</remarks>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
    public abstract class List_Base<T> : IDeepCloneable, IEnumerable<T>
        where T: MusObj, IDeepCloneable
    {
        /// <summary>
        /// The typed collections that make up this list. Every add or remove in them is mirrored
        /// into ByBeat.
        /// </summary>
        private List<IListEvents> allLists;
        /// <summary>
        /// The single sorted view over all the typed lists. Count, indexing, search and enumeration
        /// all read it.
        /// </summary>
        private SortedSet2<T, IComparer<T>> ByBeat;


        public int Count { get { return ByBeat.Count; } }

        protected void CommonConstructor()
        {
            allLists = new List<IListEvents>();
            ByBeat = SortedSet2<T, CompareByBeatEtc>.FromBeatEtcComparer();
        }

        /// <summary>
        /// Adds the list to all AOI and events subscribed to. The list MUST
        /// be sorted, and must be wrapped by a <see cref="IXROLIA.Library.Data.Wrappers_Collections.ObservableCollection2"/>
        /// </summary>
        /// <param name="list2Add"></param>
        // 2015-12-29 Changed NotifyCollectionChangedEventArgs to NotifyCollectionChangedEventArgs2
        protected void AddList<R>(ObservableCollection2_BeatSorted<R> list2Add)
            where R : T
        {
            allLists.Add(list2Add);
            list2Add.CollectionChanged2 += list2Add_CollectionChanged2;
        }

        // 2015-12-29 Changed NotifyCollectionChangedEventArgs to NotifyCollectionChangedEventArgs2
        private void list2Add_CollectionChanged2<R>(object sender, NotifyCollectionChangedEventArgs2<R> e)
            where R : T
        {
            switch (e.Action)
            {                     
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    ItemsAdded(e);
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    ItemsRemoved(e);
                    break;


                // On reset or replace we remove then re-add
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                    // A reset or replace takes its item sets from the event args. The sorted view is
                    // rebuilt only from the OldItems and NewItems those args carry.
                    ItemsRemoved(e);
                    ItemsAdded(e);
                    break;

                // Move leaves ByBeat unchanged: the list holds the same items.
                case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                    break;
            }
        }

        // 2015-12-29 Changed NotifyCollectionChangedEventArgs to NotifyCollectionChangedEventArgs2
        private void ItemsRemoved<R>(NotifyCollectionChangedEventArgs2<R> e) where R : T
        {
            foreach (T remove in e.OldItems)
            {
                ByBeat.Remove(remove);
            }
        }

        // 2015-12-29 Changed NotifyCollectionChangedEventArgs to NotifyCollectionChangedEventArgs2
        private void ItemsAdded<R>(NotifyCollectionChangedEventArgs2<R> e) where R : T
        {
            foreach (T add in e.NewItems)
            {
                ByBeat.Add(add);
            }
        }

        protected void Subscribe(MusObj obj)
        {
            obj.SortingParameterToBeChanged += PropertyAboutToChange;
            obj.SortingParameterChangeCompleted += PropertyChangeComplete;
        }

        protected void UnSubscribe(MusObj obj)
        {
            obj.SortingParameterToBeChanged -= PropertyAboutToChange;
            obj.SortingParameterChangeCompleted -= PropertyChangeComplete;
        }


        /// <summary>
        /// Suppression states saved between the "about to change" and "change complete" events. The
        /// two must come in pairs, because a nested change would overwrite these states.
        /// </summary>
        bool[] prevs;
        /// <summary>
        /// Replaces the object and relevant lists
        /// in the colection.
        /// </summary>
        /// <param name="musobj">The object with a near to be changed
        /// or current property relevant to the sortings.</param>
        protected virtual void PropertyAboutToChange(object musobj, EventArgs ignored)
        {
            // The object is taken out before its sort key changes and put back afterwards.
            // Otherwise the sorted sets would hold it in the wrong position.
            prevs = new bool[allLists.Count];

            // Events fire twice if we don't do this!
            for (int i = 0; i < allLists.Count; i++)
            {
                IListEvents list = allLists[i];
                prevs[i] = list.EventSuppressed;
                list.SuppressEvents(true);
            }

                // Remove and re-add without unsubscribing, so the handlers stay attached during
                // the key change.
                Remove(musobj as MusObj, false, false);
            

        }

        /// <summary>
        /// Replaces the object and relevant lists
        /// in the colection.
        /// </summary>
        /// <param name="musobj">The object with a near to be changed
        /// or current property relevant to the sortings.</param>
        protected virtual void PropertyChangeComplete(object musobj, EventArgs ignored)
        {
            Add(musobj as T, false);

            // Events fire twice if we don't do this!
            for (int i = 0; i < allLists.Count; i++)
            {
                // Restores each list's earlier suppression instead of turning events on. This
                // leaves outer suppression in place.
                allLists[i].SuppressEvents(prevs[i]);
            }

        }


        /// <summary>
        /// Index into the beat-sorted order. ElementAt may walk the set, so indexed loops over the
        /// list can cost more than linear time.
        /// </summary>
        public T this[int i]
        {
            get
            {
                return ByBeat.ElementAt(i);
            }
        }



        public void AddRange(IEnumerable<T> addMe)
        {
            foreach (T add in addMe)
                Add(add);
        }

        public bool Add(T addMe)
        {
            return Add(addMe, true);
        }

        protected abstract bool Add(T addMe, bool subscribe2ParameterChanged);

        protected void AddBase(T addMe)
        {
            this.Subscribe(addMe);
        }


        /// <summary>
        /// The object is subscribed before the add, so a failed add must unsubscribe it to avoid a
        /// dangling handler.
        /// </summary>
        protected bool Add_Sub<A>(A addMe, bool subscribe2ParameterChanged, ObservableCollection2_BeatSorted<A> addTo)
            where A : T
        {
            if (subscribe2ParameterChanged)
            {
                this.AddBase(addMe);
            }

            try
            {
                addTo.Add(addMe);
            }
            catch
            {
                // Generally not reached, since AddMark does this anyway!
                if (subscribe2ParameterChanged)
                    this.UnSubscribe(addMe);


                return false;
            }


            return true;
        }


        public bool Any()
        {

            return ByBeat.Any();
        }

        public bool Any(Func<T, bool> predicate)
        {
            return ByBeat.Any<T>(predicate);
        }

        public bool Contains(T look4Me)
        {
            return ByBeat.Contains(look4Me);
        }

        /// <summary>
        /// Whether any element on the list could
        /// have shared the same <paramref name="beat"/>
        /// </summary>
        /// <param name="beat"></param>
        /// <returns></returns>
        public bool ContainsItemOnTheSameBeat(float beat)
        {
            return ByBeat.QuickSearch(beat);
        }


        /// <remarks>2015-10-04: I added the default keyword here. returns default if no element found</remarks>
        public T Find(Func<T, bool> pred)
        {
            return ByBeat.FirstOrDefault(pred, default(T));
        }
        public IEnumerable<T> FindAll(Func<T, bool> pred)
        {
            return ByBeat.Where(pred);
        }

        public List<T> FindAll_BeatEqualTo(float beat)
        {
            return ByBeat.QuickSearchAll(beat);
        }

        /// <remarks>Instead of <see cref="SortedSet2{T, TComparer}.QuickSearch_LargerThanAll"/></remarks>
        public T[] FindAll_BeatLargerThan(float beat)
        {
            return ByBeat.QuickSearch_LargerThanAll(beat);
        }

        /// <remarks>Instead of <see cref="SortedSet2{T, TComparer}.QuickSearch_SmallerThanAll"/></remarks>
        public T[] FindAll_BeatSmallerThan(float beat)
        {
            return ByBeat.QuickSearch_SmallerThanAll(beat);
        }

        /// <summary>
        /// Returns all elements with index <paramref name="beat"/>
        /// or whose beatLength extends past 
        /// <paramref name="beat"/>
        /// </summary>
        /// <remarks>
        /// This assumes there are no dependants (which is the case with crotchets, but is
        /// not true with MusObj_MarkType).</remarks>
        public T[] FindAll_BeatsRangeOver(float beat)
        {
            // Takes items that start at or before beat and end at or after it, with beat-tolerant
            // comparisons.
            List<T> marks = FindAll_BeatSmallerThan(beat).ToList();
            marks.AddRange(FindAll_BeatEqualTo(beat));

            return marks.Where(a => a.beat_to.Beat1LargerThanOrEqual(beat)).ToArray();
        }

        /// <summary>
        /// Returns all elements with index between and inclusive of the two beats
        /// or whose beatLength extend above <paramref name="betweenMeInclusive"/>
        /// but not past <paramref name="andMeInclusive"/>
        /// </summary>
        public T[] FindAll_BeatsRangeBetween(float betweenMeInclusive, float andMeInclusive)
        {
            // Takes items that start at or before andMeInclusive and end at or after
            // betweenMeInclusive, so any overlap with the interval counts.
            List<T> marks = FindAll_BeatSmallerThan(andMeInclusive).ToList();
            marks.AddRange(FindAll_BeatEqualTo(andMeInclusive));

            return marks.Where(a => a.beat_to.Beat1LargerThanOrEqual(betweenMeInclusive)).ToArray();
        }

        public T[] FindAll_BeatBetweenExclusive(float betweenMeInclusive, float andMeExclusive)
        {
            return FindAll_BeatSmallerThan(andMeExclusive).ToList().Where(a => a.beat.Beat1LargerThanOrEqual(betweenMeInclusive)).ToArray();
        }

        public T[] FindAll_BeatBetweenExclusiveExclusive(float betweenMeExclusive, float andMeExclusive)
        {
            return FindAll_BeatSmallerThan(andMeExclusive).ToList().Where(a => a.beat.Beat1LargerThan(betweenMeExclusive)).ToArray();
        }

        /// <remarks>2015-10-04: I added the default keyword here. returns default if no element found</remarks>
        public T FindPrev(Func<T, bool> pred, int startSearchFrom)
        {
            T prev = default(T);

            // Searches backwards from startSearchFrom inclusive. An index past Count - 1 throws.
            for (int i = startSearchFrom; i >= 0; i--)
            {
                if (pred(this[i]))
                {
                    prev = this[i];
                    break;
                }
            }
            return prev;
        }


        internal void RemoveAll(Func<T, bool> pred, bool deepDisposeItems)
        {
            // Matches are copied first so removal does not change the sequence being enumerated.
            // Contains skips items that an earlier removal already took out.
            T[] finds = FindAll(pred).ToArray();

            for (int i = finds.Length - 1; i >= 0; i--)
            {
                if (Contains(finds[i]))
                    Remove(finds[i] as MusObj, deepDisposeItems);
            }
        }

        internal bool RemoveAll(MusObj noteEtc, bool deepDisposeItemsIfFound)
        {
            return RemoveAll(noteEtc, deepDisposeItemsIfFound, true);
        }

        /// <summary>
        /// Removes every occurrence of the object from every list. The object is disposed only if
        /// something was removed.
        /// </summary>
        protected bool RemoveAll(MusObj noteEtc, bool deepDisposeItemsIfFound, bool unsubcribe)
        {
            bool res = false;
            // Clear the rhythm from all the lists, not leaving any spaces
            foreach (System.Collections.IList allList in allLists)
            {
                for (int i = allList.Count - 1; i >= 0; i--)
                {
                    if (allList[i] == noteEtc)
                    {
                        res = true;
                        allList.RemoveAt(i);
                    }
                }
            }

            if (unsubcribe)
                this.UnSubscribe(noteEtc);

            if (deepDisposeItemsIfFound && res)
                noteEtc.DeepDispose();


            return res;
        }


        internal bool Remove(MusObj noteEtc, bool deepDisposeItems)
        {
            return Remove(noteEtc, deepDisposeItems, true);
        }

        /// <summary>
        /// Removes an element from the list.
        /// DO NOT DEEP-DISPOSE NON-OBJECTS - thats for children
        /// to determine ((<see cref="MusObj"/> and <see cref="MusObj_Attached"/>)
        /// </summary>
        /// <param name="noteEtc"></param>
        /// <param name="deepDisposeItems"> </param>
        /// <param name="unsubcribe"> </param>
        protected bool Remove(MusObj noteEtc, bool deepDisposeItems, bool unsubcribe)
        {
            // Removes at most one occurrence per list. This differs from RemoveAll: it disposes
            // even when nothing was found.
            bool removed = false;

            // Clear the rhythm from all the lists, not leaving any spaces
            foreach (System.Collections.IList allList in allLists)
            {
                for (int i = allList.Count - 1; i >= 0; i--)
                {
                    if (allList[i] == noteEtc)
                    {
                        allList.RemoveAt(i);
                        removed = true;
                        break;
                    }
                }
            }


            if (unsubcribe)
                UnSubscribe(noteEtc);

            if (deepDisposeItems)
                noteEtc.DeepDispose();

            return removed;
        }

        /// <returns>null if no element found</returns>
        public T MinBeatLargerThan(float beat)
        {
            return ByBeat.QuickSearch_LargerThan(beat);
        }


        /// <returns>null if no element found</returns>
        public T MinBeatLargerThan(float beat, Func<T, bool> criteria)
        {
            return ByBeat.QuickSearch_LargerThan(beat, criteria);
        }


        /// <returns>null if no element found</returns>
        public T MaxBeatSmallerThan(float beat)
        {
            return ByBeat.QuickSearch_LastSmallerThan(beat);
        }

        /// <returns>
        /// An empty list if no element found.
        /// the Left end will not be chopped off first.</returns>
        public List<T> MaxBeatSmallerThan_AllOfSame(float beat)
        {
            return ByBeat.QuickSearch_LastSmallerThan_AllOfVal(beat);
        }

        /// <summary>
        /// The Left end will not be chopped off first.
        /// </summary>
        /// <returns>empty list if no element found.</returns>
        public List<T> MaxBeatSmallerThan_AllOfSame(float beat, Func<T, bool> additionalCriteria)
        {
            return ByBeat.QuickSearch_LastSmallerThan_AllOfVal(beat, additionalCriteria);
        }


        public S Min<S>(Func<T, S> transform2CalcMin)
        {
            return ByBeat.Min<T, S>(transform2CalcMin);
        }

        public float Min(Func<T, float> transform2CalcMin)
        {
            return Min(transform2CalcMin, a => true);
        }

        /// <param name="transform2CalcMin"></param>
        /// <param name="pred"></param>
        /// <remarks>Returns NaN if no item matching <paramref name="pred"/> is found in the collection</remarks>
        public float Min(Func<T, float> transform2CalcMin, Func<T, bool> pred)
        {

            float min = float.NaN;

            for (int i = 0; i < Count; i++)
            {
                T t = this[i];
                if (pred(t))
                {
                    // NaN marks "no value yet". The transform runs twice for each new minimum.
                    if (float.IsNaN(min) || transform2CalcMin(t) < min)
                        min = transform2CalcMin(t);
                }
            }

            return min;
        }


        public float Max(Func<T, float> transform2CalcMin)
        {
            float max = float.NaN;

            // Returns NaN on an empty list, and otherwise the largest transformed value.
            if (Any())
            {
                max = transform2CalcMin(this[0]);

                for (int i = 1; i < Count; i++)
                {
                    float val = transform2CalcMin(this[i]);

                    if (val > max)
                        max = val;
                }
            }

            return max;

        }



        /// <remarks>Returns NaN if no item matching <paramref name="pred"/> is found in the collection</remarks>
        /// <remarks>We don't want to LinQ.SELECT here becauset his will generate a stack of Enumerables - we wnat
        /// an efficient method.</remarks>
        public float Max(Func<T, float> transform2CalcMin, Func<T, bool> pred)
        {

            float max = float.NaN;
            for (int i = 0; i < Count; i++)
            {
                T t = this[i];
                if (pred(t))
                {
                    if (float.IsNaN(max) || transform2CalcMin(t) > max)
                        max = transform2CalcMin(t);
                }
            }

            return max;
        }





        public void ForEach(Action<T> act)
        {
            ForEach(act, a => true);
        }

        /// <summary>
        /// act will be applied to a copy of the items selected. This means
        /// not all list methods can be called during the action - eg
        /// Mark_list.Add() will cause an exception see 
        /// <see cref="System.InvalidOperationException"/>, "Collection was modified;
        /// enumeration operation may not execute." </summary>
        /// <param name="act"></param>
        /// <param name="selector"></param>
        public void ForEach(Action<T> act, Func<T, bool> selector)
        {
            // Selected items are collected before any action runs, so the action may change this
            // list.
            List<T> actOn = new List<T>();

            for (int i = 0; i < Count; i++)
            {
                if (selector(this[i]))
                {
                    actOn.Add(this[i]);
                }
            }

            foreach (T act1 in actOn)
            {
                act(act1);
            }
        }

        public void ForEach<X>(Func<T, X> act, Func<T, bool> selector)
        {

            foreach (T act1 in this.ToList(selector))
            {
                act(act1);
            }
        }

        public List<T> ToList(Func<T, bool> selector)
        {
            List<T> select = new List<T>();

            for (int i = 0; i < Count; i++)
            {
                if (selector(this[i]))
                {
                    select.Add(this[i]);
                }
            }
            return select;
        }



        public override string ToString()
        {
            StringBuilder str = new StringBuilder();

            ForEach(a => str.AppendLine(a.ToString()));

            return str.ToString();
        }


        public List<string> ToStringList()
        {
            List<string> str = new List<string>();

            ForEach(a => str.Add(a.ToString()));

            return str;
        }

        public abstract IDeepCloneable DeepClone();




        /// <remarks>A BeatTreeItem includes the positional index in the actual list associated with it - this can be
        /// handy if greater optimisation is to be done when this information is needed.</remarks>
        internal List<float> GetAllBeats()
        {
            return ByBeat.GetAllQuickKeys();
        }


        public IEnumerator<T> GetEnumerator()
        {
            return ByBeat.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ByBeat.GetEnumerator();
        }
    }
}
