/*
 * Contract for sharing a value of type T: read it, change it, raise SyncDataChanged, and receive
 * NotifySyncBuddyDisposed.
 */
using System;

namespace DRWPF.SydeRio
{
    public  interface ISyncable<T>
    {
         event EventHandler<EventArgs_ChangedGeneric<T>> SyncDataChanged;
         T GetSyncData();
         void ChangeSyncData(T newVal);
         void NotifySyncBuddyDisposed();
    }
}
