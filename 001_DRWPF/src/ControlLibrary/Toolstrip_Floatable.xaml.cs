/*
 * Moves floating mini toolbars between a docked stack panel (sp) and a free canvas (canvas_float),
 * and snaps floating ones together. The constructor gathers the managed windows once into Windows,
 * leaving out the playback and pauses toolbars, and the drag-end snap logic scans that array. The
 * dock and undock handlers take a window out of its old panel before adding it to the new one, and
 * only then notify it. The marks toolbar is placed by its pin state instead of being stacked.
 */
namespace DRWPF.ControlLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using DRWPF.SydeRio;

    /// <summary>
    /// Interaction logic for Toolstrip_Floatable.xaml
    /// </summary>
    public partial class Toolstrip_Floatable : UserControl
    {
        public readonly FloatableMiniWindow[] Windows;

        public Toolstrip_Marks Tm
        {
            get
            {
                return this.toolstrip_Marks;
            }
        }
        public FloatableMiniWindow TSlurs
        {
            get
            {
                return this.toolstrip_slurs;
            }
        }

        public Toolstrip_Floatable()
        {
            this.InitializeComponent();
            // Built once, so only windows in the XAML tree at construction ever take part in
            // snapping.
            this.Windows = (from a in ControlHelperMethods.GetAllChildren(this.LayoutRoot).OfType<FloatableMiniWindow>()
                            where a != toolstrip_playback
                            && a != this.toolstrip_pauses
                            select a).ToArray();

            canvas_float.Children.Remove(toolstrip_playback);
            canvas_float.Children.Remove(this.toolstrip_pauses);

            GenMethods.ForEach(Windows, a => a.SetupManager());
        }
        private void DockRequested(object o, EventArgs e)
        {
            var fmw = o as FloatableMiniWindow;
            this.canvas_float.Children.Remove(fmw);

            // True is passed because Docked is read here before NotifyDocked runs. The marks bar
            // goes into sp when pinned, else into LayoutRoot.
            if (o == this.toolstrip_Marks)
            {
                this.RefreshMArkToolbarPosition(true);
            }
            else
            {
                this.sp.Children.Add(fmw);
            }

            fmw.NotifyDocked();
        }
        private void floatableMiniWindow1_UnDockRequest(object o, EventArgs e)
        {
            var fmw = o as FloatableMiniWindow;

            // The window may sit in LayoutRoot or in sp, so it is removed from both, since an
            // element can belong to only one panel.
            this.LayoutRoot.Children.Remove(fmw);
            this.sp.Children.Remove(fmw);
            this.canvas_float.Children.Add(fmw);

            fmw.NotifyUnDocked();
        }

        private void toolstrip_Marks_Pinned(object sender, EventArgs e)
        {
            this.RefreshMArkToolbarPosition(false);
        }
        private void toolstrip_Marks_UnPinned(object sender, EventArgs e)
        {
            this.RefreshMArkToolbarPosition(false);
        }
        private void RefreshMArkToolbarPosition(bool isDockedOverride)
        {
            if (isDockedOverride || this.toolstrip_Marks.Docked)
            {
                if (this.toolstrip_Marks.IsPinned)
                {
                    this.LayoutRoot.Children.Remove(this.toolstrip_Marks);
                    this.sp.Children.Add(this.toolstrip_Marks);
                }
                else
                {
                    this.sp.Children.Remove(toolstrip_Marks);
                    this.LayoutRoot.Children.Add(toolstrip_Marks);
                }
            }
        }

        /// <summary>
        /// A floating window is snapped against the nearest other floating window when it is dropped close enough to it
        /// </summary>
        internal void NotifyDragEnded(FloatableMiniWindow fmw)
        {
            if (fmw.Docked)
            {
                return;
            }

            double
                formY,
                formBottom,
                formX,
                formRight;

            // The helper's out order is top, bottom, left, right, so formBottom holds the top edge
            // and formY the bottom edge; mBottom and mY below work the same way.
            NotifyDragEnded_GetPositions(fmw, out formBottom, out formY, out formX, out formRight);

            var others =
                (from a in Windows
                 where a != fmw
                 && a.Docked == false
                 && a.Visibility == Visibility.Visible
                 select a);

            double
                min_dist = double.PositiveInfinity,
                minX = double.PositiveInfinity,
                minY = double.PositiveInfinity;

            foreach (FloatableMiniWindow other in others)
            {
                double
                    mY, mX, mR, mBottom;

                NotifyDragEnded_GetPositions(other, out mBottom, out mY, out mX, out mR);

                // Each test pairs a corner of this window with one of the other's and keeps the
                // position that joins them. Here it is top-left to the other's bottom-left, which
                // places it just below. Strict less-than keeps the earlier candidate on ties.
                double dist1_TopRight = GenMethods.Distance_Pythagoras(formX, formBottom, mX, mY);
                if (dist1_TopRight < min_dist)
                {
                    min_dist = dist1_TopRight;
                    minY = mY;
                    minX = mX;
                }

                // Bottom-left to top-left: above the other, top set to its top minus this window's
                // height.
                double dist2_BottomRight = GenMethods.Distance_Pythagoras(formX, formY, mX, mBottom);
                if (dist2_BottomRight < min_dist)
                {
                    min_dist = dist2_BottomRight;
                    minY = mBottom - fmw.ActualHeight;
                    minX = mX;
                }

                // Top-left to top-right: to its right, with tops aligned.
                double dist3_TopLeft = GenMethods.Distance_Pythagoras(formX, formBottom, mR, mBottom);
                if (dist3_TopLeft < min_dist)
                {
                    min_dist = dist3_TopLeft;
                    minY = mBottom;
                    minX = mR;
                }

                // Top-right to top-left: to its left, shifted by this window's width.
                double dist4_TopRight = GenMethods.Distance_Pythagoras(formRight, formBottom, mX, mBottom);
                if (dist4_TopRight < min_dist)
                {
                    min_dist = dist4_TopRight;
                    minY = mBottom;
                    minX = mX - fmw.ActualWidth;
                }
            }
            // With no other floating window, min_dist stays infinite and nothing moves. Example:
            // this window at left 100, top 205, and the other at left 100, top 100, height 100.
            // The below-candidate is 5 away, so the window moves to 100, 200.
            if (min_dist <= 30)
            {
                fmw.SetCanvasLeft(minX);
                fmw.SetCanvasTop(minY);
            }
        }
        private static void NotifyDragEnded_GetPositions(FloatableMiniWindow fmw, out double fmw_top, out double fmw_bottom, out double fmw_left, out double fmw_right)
        {
            fmw_top = Canvas.GetTop(fmw);
            fmw_bottom = fmw_top + fmw.ActualHeight;
            fmw_left = Canvas.GetLeft(fmw);
            fmw_right = fmw_left + fmw.ActualWidth;
        }
    }
}
