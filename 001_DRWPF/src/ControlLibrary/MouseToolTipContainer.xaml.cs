using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Container for MouseToolTip_Tip.  Allows you to assign a tip to a different part of the interface (draw a line to it).
    /// </summary>
    public partial class MouseToolTipContainer : UserControl
    {
        FrameworkElement drawLineTo;
        /// <summary>
        /// Distance from the pointer to the tip's top-left corner, so the tip does not sit under
        /// the cursor.
        /// </summary>
        public const double offsetX = 25d, offsetY = 25d;
        public string Text
        {
            get
            {
                return mouseToolTip1.Text;
            }
        }
        /// <summary>
        /// Instantiate the tooltip.
        /// </summary>
        public MouseToolTipContainer()
        {
            this.InitializeComponent();
            // A very high z-index keeps the tooltip drawn above sibling elements on the same
            // Canvas.
            Canvas.SetZIndex(this, 32567);
        }
        /// <summary>
        /// Sets the content of the tip.
        /// </summary>
        /// <param name="leftContent">The content.</param>
        /// <param name="stringContent">The text.</param>
        /// <param name="drawLineToo">What you want the tooltip to point towards.</param>
        /// <param name="offsetLineAttachBy">This can move where the line comes from.  The standard is the TopLeft corner of drawLineTo; anything specified here will move the start of the line offsetLineAttachBy.X units right and offsetLineAttachBy.Y units down</param>
        public void SetContent(object leftContent, string stringContent, FrameworkElement drawLineToo, Point? offsetLineAttachBy)
        {
            mouseToolTip1.Text = stringContent;
            mouseToolTip1.Content = leftContent;
            this.SetContent(drawLineToo, offsetLineAttachBy);
        }
        /// <summary>
        /// Changes where the tooltip draws to (not the content).
        /// </summary>
        /// <param name="drawLineToo">What you want the tooltip to point towards; null hides the line.</param>
        /// <param name="offsetLineAttachBy">Like in the other version of SetContent, this has the same use as offsetLineAttachBy</param>
        public void SetContent(FrameworkElement drawLineToo, Point? offsetLineAttachBy)
        {
            // The line's end point is bound in XAML to the tip's Canvas.Left/Top, so only the
            // start point is set here.
            drawLineTo = drawLineToo;
            if (drawLineTo != null)
            {
                this.line_DrawsToObject.Visibility = Visibility.Visible;
                // Bounds are taken relative to this container, the same space as the tip's Canvas
                // coordinates; the start point is not updated if the target or this container
                // moves later.
                Rect bounds = ControlHelperMethods.GetBounds(drawLineTo, this);
                double x1, y1;
                if (offsetLineAttachBy != null)
                {
                    x1 = bounds.X + offsetLineAttachBy.Value.X;
                    y1 = bounds.Y + offsetLineAttachBy.Value.Y;
                }
                else
                {
                    x1 = bounds.X;
                    y1 = bounds.Y;
                }
                this.line_DrawsToObject.Visibility = Visibility.Visible;
                this.line_DrawsToObject.X1 = x1;
                this.line_DrawsToObject.Y1 = y1;
            }
            else//hide the line
            {
                this.line_DrawsToObject.Visibility = Visibility.Hidden;
            }
        }
        /// <summary>
        /// The tooltip is part of an interface that scrolls a lot, so it cannot simply be part of the visual tree of
        /// whatever it is attached to.  NotifyMouseMove should be attached to a manager that governs the tooltip;
        /// when the mouse moves, the tooltip moves accordingly so that it stays next to the mouse pointer.
        /// </summary>
        public void NotifyMouseMove(MouseEventArgs e)
        {
            // When the container is not visible, mouse moves are ignored and the tip keeps its
            // last position.
            if (this.Visibility == Visibility.Visible)
            {
                Point mousePoint = e.GetPosition(this);
                double left, top;
                double stepSize;
                if (ControlSettings.S.UseLowCPUOptions)
                    stepSize = 10d;
                else
                    stepSize = 2d;
                // Snaps to a grid of stepSize. With low-CPU options, pointer X 37 gives (37+25)/10
                // = 6.2, rounded to 6, so left = 60. The tip then moves only in steps of 10.
                left = Math.Round((mousePoint.X + offsetX) / stepSize) * stepSize;
                top = Math.Round((mousePoint.Y + offsetY) / stepSize) * stepSize;
                double currentLeft = Canvas.GetLeft(this.mouseToolTip1), currentTop = Canvas.GetTop(this.mouseToolTip1);
                // Positions are only written when the snapped value changes, so small mouse moves
                // inside one grid cell cause no layout work.
                if (currentLeft != left || currentTop != top)
                {
                    Canvas.SetLeft(this.mouseToolTip1, left);
                    Canvas.SetTop(this.mouseToolTip1, top);
                }
            }
        }
    }
}
