/*
 * Event payload pairing a key of type T with its new value of type U.
 */
using System;

namespace DRWPF.SydeRio
{
    public class EventArgs_KeyAndValue<T,U> : EventArgs
    {
        public T KeyThatsHadItsValChanged;
        public U ValueNew;

        public EventArgs_KeyAndValue(T key, U newValue)
        {
            KeyThatsHadItsValChanged = key;
            ValueNew = newValue;
        }
    }
}
