/*
 * Carries the bar range and update options of a recalculation request as public fields, each set
 * once by the constructor.
 */
using System;

namespace DRWPF.SydeRio
{
    public class EventArgs_AOIsNeedRecalculating : EventArgs
    {
        public int? movedByOrNullForMultiple;
        public int barNoFrom;
        public int barNoTo;
        public float updateAfterBeatIncInBar1;
        public bool updateAllBarsInSubsequentSections;
        /// <summary>
        /// Copies each argument into its field without checks, so barNoFrom may exceed barNoTo and
        /// a null movedRightBy stays null.
        /// </summary>
        public EventArgs_AOIsNeedRecalculating(int? movedRightBy, int updateBarsFromBarNoInc, 
            int updateBarsToBarNoInc, float updateAfterBeatInclusive1stBarOnly, bool _updateSubsequentSections)
        {
            movedByOrNullForMultiple = movedRightBy;
            barNoFrom = updateBarsFromBarNoInc;
            barNoTo = updateBarsToBarNoInc;
            updateAfterBeatIncInBar1 = updateAfterBeatInclusive1stBarOnly;
            updateAllBarsInSubsequentSections = _updateSubsequentSections;
        }
    }
}
