/*
 * WPF Grid with grid lines shown and left alignment, whose columns are keyed by a float beat and
 * sized in fixed pixels. A dictionary maps each beat to its ColumnDefinition. New columns are
 * appended at the end of ColumnDefinitions, so their visual order is the order of creation, not
 * the order of the beats.
 */
using System.Collections.Generic;
using System.Windows.Controls;

using GenMethods = DRWPF.SydeRio.GenMethods;
using DRWPF.SydeRio;

namespace DRWPF.SydeRio
{
    public class PosXLinkedGrid : Grid
    {
        Dictionary<float, ColumnDefinition> Columns=new Dictionary<float, ColumnDefinition>();

        public PosXLinkedGrid()
        {
            ShowGridLines = true;
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        }

        public void GenerateNewColumn(float beat, double width)
        {
            ColumnDefinition cd = new ColumnDefinition();
            cd.Width = new System.Windows.GridLength(width, System.Windows.GridUnitType.Pixel);
            this.ColumnDefinitions.Add(cd);
            // Dictionary.Add throws ArgumentException for a beat that already has a column.
            Columns.Add(beat,cd);
        }

        public bool HasColumn(float beat) { return Columns.ContainsKey(beat); }

        public ColumnDefinition GetColumnSafe(float beat) 
        {
            // For an unknown beat, the column of the key chosen by MaxWithCriteria under
            // BeatSmallerThan is returned instead.
            if (!HasColumn(beat)) { beat = Columns.Keys.MaxWithCriteria(a => a.BeatSmallerThan(beat)); }
            return GetColumn(beat);
        }
        public ColumnDefinition GetColumn(float beat) { return Columns[beat]; }

        public int GetColumnIndex(float beat) { return Columns.Keys.IndexOf(a => a.BeatEquals(beat)); }

        /// <summary>
        /// Creates the column when the beat is new; otherwise it replaces the existing column's
        /// pixel width.
        /// </summary>
        public void SetColumnWidthSafe(float beat, double width) 
        {
            if (!HasColumn(beat)) { GenerateNewColumn(beat, width); }
            else { SetColumnWidth(beat, width); }
        }
        public void SetColumnWidth(float beat, double width) 
        { Columns[beat].Width = new System.Windows.GridLength(width, System.Windows.GridUnitType.Pixel); }
    }
}
