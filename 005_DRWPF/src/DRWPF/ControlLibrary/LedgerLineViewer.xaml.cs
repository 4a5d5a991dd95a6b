/*
 * Draws a stack of ledger lines. Each line is a styled Rectangle wrapped in a Border, and the
 * Border's padding makes each line take one staff space. SetLines adds or removes children to
 * reach the requested count, and keeps removed borders in a pool for later reuse. For lines below
 * the stave, the whole stack is flipped vertically about its centre so it grows downward.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using DRWPF.SydeRio;
using DRWPF.HighLevel;


namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Interaction logic for LedgerLineViewer.xaml
    /// </summary>
    public partial class LedgerLinesViewer : UserControl
    {

        public LedgerLinesViewer()
        {
            InitializeComponent();
            // A centred origin makes the ScaleY -1 flip mirror the stack in place and not move it
            // outside its bounds.
            LayoutRoot.RenderTransformOrigin = new Point(.5, .5);
        }

        private List<Border> recycled = new List<Border>();
        /// <summary>
        /// Number of borders currently in LayoutRoot; SetLines compares it with the request to
        /// decide whether to grow or shrink.
        /// </summary>
        private int noLinesCurr;
        public void SetLines(int noLines, bool belowStave, Session sessionCur)
        {
            if (belowStave)
                LayoutRoot.RenderTransform = new ScaleTransform { ScaleY = -1 };
            else
                LayoutRoot.RenderTransform = null;
            if (noLinesCurr < noLines)
            {
                for (int a = noLinesCurr; a < noLines; a++)
                {
                    Border nl;
                    if (this.recycled.Any())
                    {
                        // Pooled borders keep the padding computed when they were created.
                        nl = this.recycled[0];
                        this.recycled.RemoveAt(0);
                    }
                    else
                    {
                        Rectangle r = new Rectangle();
                        r.Style = GeneralMethods.GetStyle("Style_LedgerLine");
                        nl = new Border();
                        // Bottom padding is the staff-line spacing in design units minus the
                        // styled rectangle height, so line plus padding equals one staff space.
                        nl.Padding = new Thickness(0, 0, 0, sessionCur.P.ToDesignUnits(
                            sessionCur.P.distBtwnStaffLines) - r.Height);
                        nl.Child = r;
                    }
                    LayoutRoot.Children.Add(nl);
                }
                noLinesCurr = noLines;
            }
            else if (noLinesCurr > noLines)
            {
                while (noLinesCurr > noLines)
                {
                    // Shrinking takes borders from the front of the children and pools them.
                    this.recycled.Add(LayoutRoot.Children[0] as Border);
                    LayoutRoot.Children.RemoveAt(0);
                    noLinesCurr--;
                }
            }
        }
    }
}
