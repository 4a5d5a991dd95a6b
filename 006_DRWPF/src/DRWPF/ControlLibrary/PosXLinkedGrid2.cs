/*
 * A WPF Grid whose columns are keyed by beat and sized by minimum width in proportion to the gap
 * to the next beat. The constructor creates a column at beat 0 and a column at the last beat.
 * GenerateNewColumn splits the gap containing a new beat into two columns. Columns are inserted
 * next to their lower neighbour, so grid order follows beat order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public class PosXLinkedGrid2 : Grid
    {
        private Dictionary<float, ColumnDefinition> Columns = new Dictionary<float, ColumnDefinition>();

        private float distBetweenQuarters;

        /// <summary>
        /// Example: with distanceBetweenQuarters 40 and lastBeat 4, the beat-0 column gets a
        /// MinWidth of 160, spanning the whole bar, and the beat-4 column gets 0.
        /// </summary>
        public PosXLinkedGrid2(float distanceBetweenQuarters, float lastBeat) : base()
        {
            ShowGridLines = true;
            HorizontalAlignment = HorizontalAlignment.Left;

            distBetweenQuarters = distanceBetweenQuarters;

            var startCol = new ColumnDefinition();
            startCol.MinWidth = lastBeat * distBetweenQuarters;
            ColumnDefinitions.Add(startCol);
            Columns.Add(0, startCol);

            var endCol = new ColumnDefinition();
            endCol.MinWidth = 0;
            ColumnDefinitions.Add(endCol);
            Columns.Add(lastBeat, endCol);
        }

        /// <summary>
        /// Continuing the example, adding beat 1 finds startBeat 0 and shrinks that column to 1 ×
        /// 40 = 40. It then finds endBeat 4 and gives the new column 3 × 40 = 120, inserted at grid
        /// index 1.
        /// </summary>
        public void GenerateNewColumn(float beat)
        {
            float startBeat = Columns.Keys.Count == 0 ? 0 : GenMethods.MaxWithCriteria(Columns.Keys, a => GenMethods.BeatSmallerThan(a, beat));
            float beatInterval = beat - startBeat;

            SetColumnMinWidth(startBeat, beatInterval * distBetweenQuarters);

            float endBeat = GenMethods.MinWithCriteria(Columns.Keys, a => GenMethods.BeatLargerThan(a, beat));
            float endBeatInterval = endBeat - beat;


            var col = new ColumnDefinition();
            col.MinWidth = endBeatInterval * distBetweenQuarters;
            // The column is inserted right after its lower neighbour, so grid index follows beat order.
            ColumnDefinitions.Insert(ColumnDefinitions.IndexOf(Columns[startBeat]) + 1, col);
            Columns.Add(beat, col);
        }

        public bool HasColumn(float beat)
        {
            return Columns.ContainsKey(beat);
        }
        public ColumnDefinition GetColumnSafe(float beat)
        {
            if (!HasColumn(beat))
                beat = GenMethods.MaxWithCriteria(Columns.Keys, a => GenMethods.BeatSmallerThan(a, beat));

            return GetColumn(beat);
        }

        // exception will be thrown if beat is not present as key
        public ColumnDefinition GetColumn(float beat)
        {
            return Columns[beat];
        }

        public int GetColumnIndex(float beat)
        {
            int index = GenMethods.IndexOf(Columns.Keys, a => GenMethods.BeatEquals(a, beat));
            // Dictionary Keys and Values enumerate in the same order, so the key position picks
            // the matching column. Its real grid index is then looked up, because insertions make
            // grid order differ from insertion order.
            return index < 0 ? index : ColumnDefinitions.IndexOf(Columns.Values.ElementAt(index));
        }

        public void SetColumnMinWidthSafe(float beat, double width)
        {
            // For a new beat the width argument is not used; both affected widths come from the
            // beat spacing.
            if (!HasColumn(beat))
            {
                GenerateNewColumn(beat);
                return;
            }
            SetColumnMinWidth(beat, width);
        }

        private void SetColumnMinWidth(float beat, double width)
        {
            Columns[beat].MinWidth = width;
        }
    }
}
