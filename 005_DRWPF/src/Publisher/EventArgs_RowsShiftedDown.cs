/*
 * Carries the index of the row shifted down, and by how much, to event handlers.
 */
using System;

namespace Publisher
{
    internal class EventArgs_RowsShiftedDown : EventArgs
    {
        internal int rowShifted;
        internal int amountShifted;

        internal EventArgs_RowsShiftedDown(int theRowShifted, int amountShiftedDown)
        { rowShifted = theRowShifted; amountShifted = amountShiftedDown; }
    }
}
