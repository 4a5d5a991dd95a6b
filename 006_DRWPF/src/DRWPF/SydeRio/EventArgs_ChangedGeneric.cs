/*
 * Event payload holding the old and new value of a change, for any type T.
 */
using System;

namespace DRWPF.SydeRio
{
    public class EventArgs_ChangedGeneric<T> : EventArgs
    {
        public T oldValue;
        public T newValue;
        public EventArgs_ChangedGeneric(T old, T newVal)
        {
            oldValue = old;
            newValue = newVal;
        }
    }
}
