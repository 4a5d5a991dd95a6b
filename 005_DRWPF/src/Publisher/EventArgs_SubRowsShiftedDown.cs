/*
 * Carries the index of the sub-row that shifted down, and the amount, to that event's handlers.
 */
using System;

namespace Publisher
{
    internal class EventArgs_SubRowsShiftedDown : EventArgs
    {
        internal int subRowShifted;
        internal int amountShifted;

        internal EventArgs_SubRowsShiftedDown(int theRowShifted, int amountShiftedDown)
        { subRowShifted = theRowShifted; amountShifted = amountShiftedDown; }
    }
}
