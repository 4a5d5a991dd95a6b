/*
 * A WPF Grid whose columns are looked up by beat position instead of by index. Each beat maps to
 * one ColumnDefinition with a fixed pixel width, kept in a dictionary alongside the grid's own
 * ColumnDefinitions. New columns are always appended, so grid order follows creation order, not
 * beat order.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public class PosXLinkedGrid : Grid
    {
        private Dictionary<float, ColumnDefinition> Columns = new Dictionary<float, ColumnDefinition>();

        public PosXLinkedGrid() : base()
        {
            ShowGridLines = true;
            HorizontalAlignment = HorizontalAlignment.Left;
        }

        public void GenerateNewColumn(float beat, double width)
        {
            ColumnDefinition col = new ColumnDefinition();
            col.Width = new GridLength(width, GridUnitType.Pixel);
            ColumnDefinitions.Add(col);
            // Adding a beat that is already present makes Dictionary.Add throw, so callers check
            // HasColumn first, as SetColumnWidthSafe does.
            Columns.Add(beat, col);
        }

        public bool HasColumn(float beat)
        {
            return Columns.ContainsKey(beat);
        }
        public ColumnDefinition GetColumnSafe(float beat)
        {
            // A beat with no exact key falls back to the largest existing key that BeatSmallerThan
            // accepts as lower, chosen by MaxWithCriteria.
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
            // Matching uses BeatEquals rather than exact float equality and returns the beat's
            // position in the dictionary's key sequence.
            return GenMethods.IndexOf(Columns.Keys, a => GenMethods.BeatEquals(a, beat));
        }

        public void SetColumnWidthSafe(float beat, double width)
        {
            if (!HasColumn(beat))
            {
                GenerateNewColumn(beat, width);
                return;
            }
            SetColumnWidth(beat, width);
        }

        public void SetColumnWidth(float beat, double width)
        {
            Columns[beat].Width = new GridLength(width, GridUnitType.Pixel);
        }
    }
}
