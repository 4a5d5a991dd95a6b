/*
 * Carries which side's margin moved, and its new integer value, to handlers of a margin-change
 * event.
 */
using System;

namespace Publisher
{
    internal class EventArgs_MarginsChanged : EventArgs
    {
        internal DRWPF.SydeRio.Side marginShifted;
        internal int newMarginValue;

        internal EventArgs_MarginsChanged(DRWPF.SydeRio.Side theMarginShifted, int newVal)
        { marginShifted = theMarginShifted; newMarginValue = newVal; }
    }
}
