using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// An ObservableCollection with two typed change events. CollectionChanged2 always fires, so
    /// lists that mirror this one (List_Base's sorted view) stay in step.
    /// CollectionChanged_Suppressable is skipped while SuppressEvents(true) is in force, so
    /// display code does not react to each step of a remove-and-re-add; nothing is replayed when
    /// suppression ends. The plain CollectionChanged always fires, for WPF bindings.
    /// </summary>
    public class ObservableCollection2<T> : ObservableCollection<T>, IListEvents
    {
        public event EventHandler<NotifyCollectionChangedEventArgs2<T>> CollectionChanged2;
        public event EventHandler<NotifyCollectionChangedEventArgs2<T>> CollectionChanged_Suppressable;

        public bool EventSuppressed { get; private set; }

        public ObservableCollection2() { }

        /// <summary>
        /// Callers save EventSuppressed first and pass it back afterwards, so nested suppression
        /// is kept.
        /// </summary>
        public void SuppressEvents(bool suppress)
        {
            EventSuppressed = suppress;
        }

        /// <summary>
        /// Virtual so that a sorted subclass places each item where it belongs, for AddRange too.
        /// </summary>
        public new virtual void Add(T item)
        {
            base.Add(item);
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
                Add(item);
        }

        /// <summary>
        /// Reorders the items in place by key, keeping the order of equal keys, with one Move
        /// event per item that changes place.
        /// </summary>
        public void Sort<TKey>(Func<T, TKey> keySelector, IComparer<TKey> comparer)
        {
            T[] sorted = this.OrderBy(keySelector, comparer).ToArray();
            EqualityComparer<T> eq = EqualityComparer<T>.Default;
            for (int i = 0; i < sorted.Length; i++)
            {
                int oldIndex = i;
                while (!eq.Equals(this[oldIndex], sorted[i]))
                    oldIndex++;
                if (oldIndex != i)
                    Move(oldIndex, i);
            }
        }

        /// <summary>
        /// Deep clones of the items, in order; each item must be IDeepCloneable.
        /// </summary>
        public T[] DeepClone_nonObj()
        {
            return this.Select(a => (T)((IDeepCloneable)a).DeepClone()).ToArray();
        }

        /// <summary>
        /// The plain Reset raised by Clear carries no items, so the typed events are raised here
        /// with the removed items as OldItems.
        /// </summary>
        protected override void ClearItems()
        {
            T[] removed = this.ToArray();
            clearing = true;
            try
            {
                base.ClearItems();
            }
            finally
            {
                clearing = false;
            }
            RaiseTyped(new NotifyCollectionChangedEventArgs2<T>(NotifyCollectionChangedAction.Reset, removed));
        }
        private bool clearing;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            if (!clearing)
                RaiseTyped(new NotifyCollectionChangedEventArgs2<T>(e));
        }

        private void RaiseTyped(NotifyCollectionChangedEventArgs2<T> e)
        {
            CollectionChanged2?.Invoke(this, e);
            if (!EventSuppressed)
                CollectionChanged_Suppressable?.Invoke(this, e);
        }
    }
}
