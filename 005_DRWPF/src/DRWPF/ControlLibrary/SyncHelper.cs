using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
  /// <summary>
  /// For synchronising between elements - unite TimeSigDecision controls and Rehearsal Marks, for example.
  /// But only in the case that they have a 1 to 1 relationship in both databases.
  /// </summary>
  /// <typeparam name="T">A Syncable item: might be RehMarkControl</typeparam>
  /// <typeparam name="Data">The 'some object' with which the items control to define what their synchronised value should be.
  /// Could be a string if, for example I was synchronising Repeat Barlines</typeparam>
  public class SyncHelper<T, Data> where T : SydeRio.ISyncable<Data>
  {
    private List<T> items = new List<T>();
    private bool listen = true;
    private Data synchronisedValue;
    /// <summary>
    /// Both Remove and AutoDispose read this flag, so it must be set before any item is removed.
    /// </summary>
    private bool autoDisposeIfOneItem; // This prevents memory leaks by ensuring that if a sync helper is needed in a 2-sliced view, and the second slice is ratified out of existence for a time, the SyncHelper will go away.


    public SyncHelper(bool autoDisposeWhenOnlyOneItem)
    {
      autoDisposeIfOneItem = autoDisposeWhenOnlyOneItem;
    }

    public ReadOnlyCollection<T> Items => items.AsReadOnly();

    public Data SynchronisedValue
    {
      get { return synchronisedValue; }
      set
      {
        // This compares in a null-safe way: setting null over null does nothing, and a change to
        // null is always applied.
        if ((synchronisedValue == null && value != null) || (synchronisedValue != null && !synchronisedValue.Equals(value)))
        {
          Data oldValue = synchronisedValue;
          synchronisedValue = value;
          this.Sync(value);
          SyncValChanged?.Invoke(this, new EventArgs_ChangedGeneric<Data>(oldValue, value));
        }
      }
    }

    public event EventHandler<EventArgs_ChangedGeneric<Data>> SyncValChanged;

    public void Add(T addMe)
    {
      if (!items.Contains(addMe))
      {
        items.Add(addMe);
        addMe.SyncDataChanged += DataChanged;
        // When adding a new bar control to an existing liason, need to make sure the bar control matches its future partners
        if (!addMe.GetSyncData().Equals(this.SynchronisedValue)) this.Sync(addMe.GetSyncData());
      }
    }

    public void Remove(T addMe)
    {
      items.Remove(addMe);
      addMe.SyncDataChanged -= DataChanged;
      if (autoDisposeIfOneItem)
      {
        // The condition also holds when the count is zero, so removing the last item also
        // disposes.
        if (items.Count <= 1)
          this.AutoDispose();
      }
    }
    private void DataChanged(object sender, EventArgs_ChangedGeneric<Data> e) { this.Sync(e.newValue); }
    private void Sync(Data newVal)
    {
      if (listen)
      {
        // ChangeSyncData can raise SyncDataChanged, which calls back into Sync. Clearing the flag
        // ignores those nested calls.
        listen = false;//  need to have the ability to disable listening!
        foreach (T item in items)
        {
          if (!item.GetSyncData().Equals(newVal))// Equals applies for enums too.
            item.ChangeSyncData(newVal);
        }

        // The setter calls Sync again, but listen is still false, so this only stores the value
        // and raises SyncValChanged.
        this.SynchronisedValue = newVal; // Make sure that condition and action were consistent
        listen = true;
      }
    }

    private void AutoDispose()
    {
      // Clearing the flag and the handlers with listen left false means no later change spreads to
      // the items.
      this.SyncValChanged = null;
      this.listen = false;

      foreach (T item in items)
      {
        item.NotifySyncBuddyDisposed();
      }
    }
  }
}
