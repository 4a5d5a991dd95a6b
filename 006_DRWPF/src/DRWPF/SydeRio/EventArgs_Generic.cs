/*
 * Event payload wrapping a single value of any type T.
 */
using System;

namespace DRWPF.SydeRio
{
    public class EventArgs_Generic <T> : EventArgs
    {
        public T ProvidedData;
        public EventArgs_Generic(T data)
        {
            ProvidedData = data;
        }
    }
}
