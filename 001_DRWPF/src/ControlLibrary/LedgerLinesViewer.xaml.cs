/*
 * Draws a stack of ledger lines, each a styled Rectangle inside a Border, and mirrors it
 * vertically when the lines sit below the stave. SetLines grows or shrinks the stack to the
 * requested count. It parks removed Borders in recycled and reuses them before creating new ones,
 * while noLinesCurr tracks how many are shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using DRWPF.HighLevel;
using DRWPF.SydeRio;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.ControlLibrary
{
    public partial class LedgerLinesViewer : UserControl
    {
        public LedgerLinesViewer()
        {
            this.InitializeComponent();

            // The centered origin makes the ScaleY -1 flip in SetLines mirror the stack in place
            // rather than move it.
            this.LayoutRoot.RenderTransformOrigin = new Point(0.5, 0.5);
        }

        private List<Border> recycled = new List<Border>();
        private int noLinesCurr = 0;
        public void SetLines(int noLines, bool belowStave, Session sessionCur)
        {
            if(belowStave) { this.LayoutRoot.RenderTransform = new ScaleTransform() { ScaleY = -1 }; }
            else { this.LayoutRoot.RenderTransform = null; }

            // For example, going from 2 to 5 lines adds three Borders (i = 2, 3, 4). An equal
            // count changes only the transform.
            if(noLinesCurr < noLines)
            {
                for(int i=noLinesCurr; i<noLines; i++)
                {
                    Border newBorder;
                    if (recycled.Any()) { newBorder = recycled[0]; recycled.RemoveAt(0); }
                    else
                    {
                        Rectangle rect = new Rectangle() { Style = GeneralMethods.GetStyle("Style_LedgerLine") };
                        newBorder = new Border();
                        // Bottom padding makes each Border one staff-line spacing tall in design
                        // units: the rectangle's height plus the gap.
                        newBorder.Padding = new Thickness(0, 0, 0, sessionCur.P.ToDesignUnits(sessionCur.P.distBtwnStaffLines) - rect.Height);
                        newBorder.Child = rect;
                    }
                    this.LayoutRoot.Children.Add(newBorder);
                }
                noLinesCurr = noLines;
            }
            else if(noLinesCurr > noLines)
            {
                while(noLinesCurr > noLines)
                {
                    // Borders are taken from the front. Recycled ones keep the padding computed
                    // from the session in use when they were created.
                    recycled.Add(this.LayoutRoot.Children[0] as Border);
                    this.LayoutRoot.Children.RemoveAt(0);
                    noLinesCurr--;
                }
            }
        }
    }
}
