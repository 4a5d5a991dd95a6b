/*
 * Small contracts: comparing values of two types, deep cloning, reporting disposal, muting list
 * events, and keeping a value in step through a change event.
 */
namespace DRWPF.SydeRio
{
    using System;

    public interface IComparerMixed<T, S>
    {
        /// <summary>
        /// Compares a T with an S directly, so items can be matched against a key of another type.
        /// </summary>
        int Compare(T a, S b);
        S GetComparedValue(T a);
    }

    public interface IDeepCloneable
    {
        IDeepCloneable DeepClone();
    }

    public interface IDisposable2 : IDisposable
    {
        bool IsDisposed { get; }
    }

    public interface IListEvents
    {
        bool EventSuppressed { get; }

        void SuppressEvents(bool suppress);
    }

    public interface ISyncable<T>
    {
        event EventHandler<EventArgs_ChangedGeneric<T>> SyncDataChanged;

        void ChangeSyncData(T newVal);
        T GetSyncData();
        void NotifySyncBuddyDisposed();
    }
}
