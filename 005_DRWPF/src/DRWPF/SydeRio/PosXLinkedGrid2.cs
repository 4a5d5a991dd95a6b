/*
 * WPF Grid whose columns mark beat positions, with each column's MinWidth equal to the beat gap up
 * to the next column times distBetweenQuarters. It starts with a column at beat 0 that spans up to
 * lastBeat and a zero-width column at lastBeat. Adding a beat splits the gap it falls in and
 * inserts the new column directly after its predecessor, so for beats between 0 and lastBeat,
 * ColumnDefinitions stays in beat order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

using GenMethods = DRWPF.SydeRio.GenMethods;
using DRWPF.SydeRio;

namespace DRWPF.SydeRio
{
    public class PosXLinkedGrid2 : Grid
    {
        float distBetweenQuarters;

        Dictionary<float, ColumnDefinition> Columns=new Dictionary<float, ColumnDefinition>();

        public PosXLinkedGrid2(float distanceBetweenQuarters,float lastBeat)
        {
            ShowGridLines = true;
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            distBetweenQuarters = distanceBetweenQuarters;
                //initial beat
                ColumnDefinition cd = new ColumnDefinition();
                cd.MinWidth = lastBeat * distBetweenQuarters;
                ColumnDefinitions.Add(cd);
                Columns.Add(0, cd);
                //LastBeat
                cd = new ColumnDefinition();
                cd.MinWidth = 0;
                ColumnDefinitions.Add(cd);
                Columns.Add(lastBeat, cd);
        }
        
        /// <summary>
        /// Example: with distBetweenQuarters 10 and lastBeat 4, the grid starts with column 0 (min
        /// 40) and column 4 (min 0). Adding beat 1.5 shrinks column 0 to 15 and gives the new
        /// column 25, placed at index 1, so the total stays 40.
        /// </summary>
        public void GenerateNewColumn(float beat)
        {
            //finding the next-lower beat
                float before = Columns.Keys.Count==0?0:Columns.Keys.MaxWithCriteria(a => a.BeatSmallerThan(beat));
                float beatDiffBehind = beat-before;
                SetColumnMinWidth(before,beatDiffBehind * distBetweenQuarters);
                //finding the next-higher beat
                float after = Columns.Keys.MinWithCriteria(a => a.BeatLargerThan(beat));
                float beatDiffAhead = after-beat;
                //Creating the column
                ColumnDefinition cd = new ColumnDefinition();
                cd.MinWidth =( beatDiffAhead ) * distBetweenQuarters;
                ColumnDefinitions.Insert(ColumnDefinitions.IndexOf(Columns[before]) + 1, cd);
                Columns.Add(beat, cd);
        }

        public bool HasColumn(float beat) { return Columns.ContainsKey(beat); }

        public ColumnDefinition GetColumnSafe(float beat)
        {
            if (!HasColumn(beat)) { beat = Columns.Keys.MaxWithCriteria(a => a.BeatSmallerThan(beat)); }
            return GetColumn(beat);
        }
        public ColumnDefinition GetColumn(float beat) { return Columns[beat]; }

        /// <summary>
        /// Maps the beat's position among the keys to the column's position in ColumnDefinitions,
        /// which differs once columns have been inserted mid-list; a negative search result is
        /// returned as is.
        /// </summary>
        public int GetColumnIndex(float beat) { int index = Columns.Keys.IndexOf(a => a.BeatEquals(beat)); return index < 0 ? index : ColumnDefinitions.IndexOf(Columns.Values.ElementAt(index)); }

        /// <summary>
        /// For a new beat the width argument is not used, because GenerateNewColumn derives the min
        /// widths from the beat gaps.
        /// </summary>
        public void SetColumnMinWidthSafe(float beat, double width)
        {
            if (!HasColumn(beat))
            { GenerateNewColumn(beat); }
            else { SetColumnMinWidth(beat, width); }
        }

        void SetColumnMinWidth(float beat, double width)
        { Columns[beat].MinWidth = width; }
    }
}
