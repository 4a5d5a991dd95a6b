/*
 * Provides a reusable highlight made of one rectangle filled with the selected-bar brush. Its
 * Panel z-index is short.MinValue, so it sorts below sibling elements with a higher z-index.
 * Detaching does nothing.
 */
using DRWPF;
using DRWPF.ControlLibrary;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace DRWPF.ControlLibrary
{
    public class RecyclableHighlight<TAttachesTo> : IRecyclable<TAttachesTo> where TAttachesTo :FrameworkElement{

      
        public readonly Rectangle r;

        public RecyclableHighlight() 
        {
            this.r = new Rectangle();
            this.r.Fill = PAC.Brush_SelectedBar;
            Panel.SetZIndex(this.r, short.MinValue);
    
        }
        public void Attach_Override(TAttachesTo content)
        {
            r.Height = r.Height;
            r.Width = r.Width;
        }

        public void Detach_Override(){}

    }
}
