/*
 * Lays out one voice's bars as a horizontally virtualised row. Only bars whose left positions fall
 * in or near the viewport become BarControl children, obtained from a recycling generator, and a
 * second generator supplies highlight rectangles for selected bars. A caller attaches a voice with
 * Attach_Override, then calls MeasureMe and ArrangeMe, which store the viewport, offset and row
 * data before running the WPF measure and arrange passes. All bar and highlight children share one
 * ScaleTransform driven by the voice's Zoom. _children_Ordered, keyed by bar number, records the
 * realised bars, and AddObj and RemoveObj keep it in step with Children.
 */
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using PdfSharp.Drawing.Layout;
using Sanford.Multimedia;
using Sanford.Multimedia.Midi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Runtime.CompilerServices;

namespace DRWPF.ControlLibrary
{
    public partial class VirtualisedPanel_Voice : Panel, IRecyclable<VR_Voice>
    {
        /// <summary>
        /// Margin added to the clip when UpdateClipHeight_SetClipRegion runs with
        /// adjustForColourBlind true: the top moves up by this amount and the height grows by twice
        /// it.
        /// </summary>
        private const double ColourblindOverhang = 7.0709999084472654;

        /// <summary>
        /// Staff lines are added to Children only on the first attach, so a recycled panel reuses
        /// the same five rectangles instead of adding more.
        /// </summary>
        private bool setupComplete = false;
        private VR_Voice _vR;
        /// <summary>
        /// One rectangle per staff line; ArrangeOverride places them at Line2YPos 1, 3, 5, 7 and 9.
        /// </summary>
        private Rectangle[] staffLines = new Rectangle[]
        {
            new Rectangle(),
            new Rectangle(),
            new Rectangle(),
            new Rectangle(),
            new Rectangle()
        };

        // Because children are recyclable, bar no is not the index.
        private readonly SortedDictionary<int, BarControl> _children_Ordered = new SortedDictionary<int, BarControl>();
        /// <summary>
        /// Keyed by BarControl; when it drops a highlight, its removal callback passes the
        /// highlight to the RecyclableHighlight overload of RemoveObj.
        /// </summary>
        private ItemControlGenerator<RecyclableHighlight<BarControl>, BarControl> generator_BarHighlights;
        /// <summary>
        /// Maps each Bar to a realised BarControl; its removal callback takes the control out of
        /// Children and _children_Ordered.
        /// </summary>
        private ItemControlGenerator<BarControl, Bar> generator;
        
        public VR_Voice VR { get { return _vR; } }
        #region fake chron
        public IEnumerable<BarControl> RealisedBarControls
        {
            get
            {
                // Yields controls in ascending bar-number order, because a SortedDictionary
                // enumerates by key.
                return _children_Ordered.Select(a => a.Value);
            }
        }
        public Size Viewport
        {
            get => _viewport; set
            {
                // The clip is rebuilt only when the size actually changes, using the default
                // colour-blind margin.
                if (_viewport != value)
                {
                    _viewport = value;
                    UpdateClipHeight_SetClipRegion(0, 0, _viewport.Width, _viewport.Height);
                }


            }
        }
        #endregion
        
        
        private Size _viewport = new Size(0, 0);
        /// <summary>
        /// Holds the horizontal offset divided by the zoom at which it was set, so OffsetRightward
        /// scales with later zoom changes: an offset of 200 set at zoom 2 is stored as 100 and
        /// reads back as 150 at zoom 1.5.
        /// </summary>
        private Point _offset_ZoomFactor1 = new Point(0, 0);
        
        public RectangleGeometry ViewportClippingRegion => _viewportClippingRegion;
        /// <summary>
        /// The constructor assigns this same geometry to Clip, so later changes to its Rect move
        /// the clip without assigning Clip again.
        /// </summary>
        private RectangleGeometry _viewportClippingRegion = new RectangleGeometry();

        public VirtualisedPanel_Voice()
        {
            // Clip uses the shared geometry object, which the viewport and arrange code reshape
            // later.
            Clip = ViewportClippingRegion;

            this._offset_ZoomFactor1 = new Point(0, 0);
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            generator = new ItemControlGenerator<BarControl, Bar>(RemoveObj);
            // In this lambda a.Value is the highlight, so the highlight overload of RemoveObj
            // runs.
            generator_BarHighlights = new ItemControlGenerator<RecyclableHighlight<BarControl>, BarControl>(a => this.RemoveObj(a.Value));
        }
        /// <summary>
        /// Gives a staff line its brush and its zoomed thickness, and puts it just above the lowest
        /// z-index so bars and highlights draw over it.
        /// </summary>
        private void SetupStaffLine(Rectangle line, DrawingParamsHolder_Control p)
        {
            line.Fill = PAC_Base.Brush_Stafflines;
            line.Height = p.StaffLineWidth * Zoom;
            Panel.SetZIndex(line, short.MinValue + 1);
            Children.Add(line);
        }

        /// <summary>
        /// Needs an attached voice, because both the session parameters and Zoom are read from VR.
        /// Every child shares st, so rescaling it here rescales all realised bars and highlights
        /// together before the new measure pass.
        /// </summary>
        public void NotifyZoomChanged()
        {
            foreach (var c in staffLines)
            {
                c.Height = VR.GetSession().P.StaffLineWidth * Zoom; 
            }
            
            st.ScaleX = Zoom;
            st.ScaleY = Zoom;
            this.InvalidateMeasure();
        }

        /// <summary>
        /// Indexes at or past the bar count are ignored. Selection is stored on the bar's visual
        /// rep, so a bar that is not realised picks it up when MeasureOverride generates it; a new
        /// measure is requested only when the bar is already on screen.
        /// </summary>
        internal void HighlightBar(int barNo)
        {
            if (VR.Music.Bars.Count <= barNo)
            {
                return;
            }
            VR.Music.Bars[barNo].VR.IsSelected = true;
            if (this._children_Ordered.Keys.Contains(barNo))
            {
                this.InvalidateMeasure();
            }
        }

        /// <summary>
        /// Mirror of HighlightBar: clears the selection and remeasures only if the bar is realised.
        /// </summary>
        internal void RemoveBarHighlight(int barNo)
        {
            if (VR.Music.Bars.Count <= barNo)
            {
                return;
            }
            VR.Music.Bars[barNo].VR.IsSelected = false;
            if (this._children_Ordered.Keys.Contains(barNo))
            {
                this.InvalidateMeasure();
            }
        }


        /// <summary>
        /// Links the voice and panel both ways through VR.Control. The staff lines are created
        /// once, from the first voice's session parameters, and the zoom is then applied to the new
        /// voice.
        /// </summary>
        public void Attach_Override(VR_Voice newVoice)
        {
            this._vR = newVoice;
            _vR.Control = this;
            if (!this.setupComplete)
            {
                var p = _vR.GetSession().P;
                foreach (var staffLine in this.staffLines)
                {
                    this.SetupStaffLine(staffLine, p);
                }
                setupComplete = true;
            }
            NotifyZoomChanged();
        }

        /// <summary>
        /// Clears the voice link, then recycles every bar and highlight; the generators' removal
        /// callbacks take them out of Children and _children_Ordered.
        /// </summary>
        public void Detach_Override()
        {
            _vR.Control = null;
            _vR = null;
            generator.RecycleAll();
            this.generator_BarHighlights.RecycleAll();
        }

        public IEnumerable<double> GetLeftPositions(bool includeOffset)
        {
            // Shifts each last calculated left position by OffsetRightward, which gives positions
            // in this panel's coordinates.
            return this.VR.LeftPositions_LastCalculated.Select(a => a + this.OffsetRightward);
        }

        /// <summary>
        /// Measures this based on non-zoomed values. Offset is zoomed.
        /// </summary>
        public Size MeasureMe(Size availableViewportSize, double horizontalOffsetRight_ZoomFactor1, double minHeight)
        {
            // Setting Viewport may rebuild the clip. Passing zoom 1 stores the offset unchanged,
            // so OffsetRightward later multiplies it by Zoom.
            this.MinHeight = minHeight;
            Viewport = availableViewportSize;
            SetHorizontalOffset(horizontalOffsetRight_ZoomFactor1, 1);
            // Zoom, Viewport and Offset are updated, so work out which items to get:
            this.Measure(new Size(double.PositiveInfinity, availableViewportSize.Height));
            // Measuring with infinite width lets the bar range, rather than the viewport, limit
            // the width. DesiredSize already has MeasureOverride's clamping applied.
            return DesiredSize;
        }

        /// <summary>
        /// Rebuilds the bar index, measures the realised bars, realises the visible range, sizes
        /// the staff lines and returns a width clamped to the viewport with the voice's full
        /// height. Any exception is reported to the MainControl ancestor, and a fixed 100 by 100
        /// size is returned.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            try
            {
                // When the helper refuses, the previous DesiredSize is kept.
                if (!SafeActionHelper.RequestMeasurePermission_Static(this, true))
                {
                    return DesiredSize;
                }
                double height = 0;

                double width = 0, leftOfLastBar = 0, rightOfLastBar = 0;

                if (this.VR.GetItemsCount() > 0)
                {
                    int firstBarThatCouldBeVisible;
                    int lastBarThatCouldBeVisible;
                    double invZoom = 1 / Zoom;
                    // Finds entries whose key no longer equals its bar's current BarNumber, or
                    // whose bar rep is disposed.
                    var itemsDickT = _children_Ordered.Where(a => a.Key != a.Value.b.b.BarNumber || a.Value.b.IsDisposed);
                    if (itemsDickT.Any())
                    {
                        // Re-keys live controls by their current bar numbers and drops disposed
                        // ones, because ArrangeOverride indexes the left positions by these keys.
                        var itemsDickTr = _children_Ordered.Select(a => a.Value).Where(a => !a.b.IsDisposed).ToArray();
                        _children_Ordered.Clear();
                        foreach (var bChild in itemsDickTr)
                        {
                            _children_Ordered.Add(bChild.b.b.BarNumber, bChild);
                        }
                    }
                    {
                        for (int i = 0; i < _children_Ordered.Count; i++)
                        {
                            var item = _children_Ordered.ElementAt(i);
                            // Height is divided by zoom because children are measured unscaled and
                            // then enlarged by the shared ScaleTransform.
                            item.Value.Measure(new Size(double.PositiveInfinity, availableSize.Height * invZoom));
                        }
                    }
            // The out width is only a starting value; the last pass of the loop below replaces it.
            firstBarThatCouldBeVisible = this.GetFirstVisibleIndex(out width);
                    /*anyway i think this bit gets the index of the first visible bar. IE if the first bar on screen in this row is 2 bars in
                     * it'll return the number of the bar that starts the second bar onscreeen
                     */
                    lastBarThatCouldBeVisible = this.GetLastVisibleIndex();
                    for (int i = firstBarThatCouldBeVisible; i <= lastBarThatCouldBeVisible; i++)
                    {
                        bool addChild;
                        // Returns the bar's existing control or a new one; new controls are added
                        // and measured here, since the earlier pass only covered controls already
                        // realised.
                        var child = this.generator.GetOrGenerateNext(this.VR.Music.Bars[i], out addChild);
                        if (addChild)
                        {
                            this.AddObj(child);
                            child.Measure(new Size(double.PositiveInfinity, availableSize.Height * invZoom));
                        }
                        var childHeight = child.DesiredSize.Height * this.Zoom;
                        // Selected bars get a highlight sized to the bar's unscaled desired size.
                        if (child.b.IsSelected)
                        {
                            bool addChild2;
                            var hl = this.generator_BarHighlights.GetOrGenerateNext(child, out addChild2);

                            if (addChild2)
                            {
                                this.AddObj(hl);
                            }
                            hl.r.Measure(child.DesiredSize);
                        }
                        if (childHeight > height)
                        {
                            height = childHeight; // Attempt to provide room for everything being displayed.
                        }
                        if (i == lastBarThatCouldBeVisible)
                        {
                            // Get the last child and estimate the width of the entire voice from
                            // that. This means that elements defined as free text in bar N but 
                            // intended to cover bar N + 1 are not squished, at least not
                            // within the L/Paper Viewer.
                            var positions = GetLeftPositions(true).ToList();
                            // When i equals last, this is first: with first 3 and last 7 it gives
                            // 7 - (7 - 3) = 3, so leftOfLastBar holds the left of the first
                            // visible bar.
                            var relativePosition = i - (lastBarThatCouldBeVisible - firstBarThatCouldBeVisible);
                            leftOfLastBar = positions[relativePosition];
                            // Right edge of the last visible bar, using its zoomed width.
                            rightOfLastBar = positions[i] + child.DesiredSize.Width * this.Zoom;
                            width = VR.ExtendWidthForFreeText(rightOfLastBar, firstBarThatCouldBeVisible, i);

                            // Remove the right hand side part to the overhang since any free text will
                            // be drawn separately, and this can cause unnecessary clipping.
                            if (i == positions.Count - 1) // If this is the last bar in the voice.
                            {
                                rightOfLastBar -= VR.GetOverhangWidth_MarksOnly(child);
                            }
                        }
                    }
                    // Ends the generation pass begun by the GetOrGenerateNext calls above, for
                    // both generators.
                    this.generator.FinishGeneration();
                    this.generator_BarHighlights.FinishGeneration();
                }

                // The staff lines run from the first visible bar to the last, less 1, and never
                // become negative: a left of 40 and a right of 541 give 500.
                var widthForCalc = Math.Max(rightOfLastBar - 1 - leftOfLastBar, 0);
                foreach (var staffLine in this.staffLines)
                {
                    staffLine.Width = widthForCalc;
                    staffLine.Measure(availableSize);
                }
                // The width is clamped to the range 0 to Viewport.Width, while the height always
                // comes from the voice's size, whatever the bars measured.
                if (width < 0)
                {
                    width = 0;
                }
                else if (width > this.Viewport.Width)
                {
                    width = Viewport.Width;
                }
                var finalSize = new Size(width, this.VR.Size.Height);
                return finalSize;
            }
            catch
            (Exception e)
            {
                // Reports the failure to the nearest MainControl ancestor, if there is one, and
                // returns a fixed size so layout can go on.
                var mainWindow = GenMethods_Silverlight.GetFirstParentOfType<MainControl>(this, true);

                if (mainWindow != null)
                {
                    mainWindow.NotifyCrashDuringLayout(e);
                }
                return new Size(100, 100);
            }
        }

        /// <summary>
        /// Centres the voice vertically in its row and stores the row and viewport heights for the
        /// clip that ArrangeOverride calculates. The viewport height is set to this panel's own
        /// desired height, which resets the clip before ArrangeOverride narrows it.
        /// </summary>
        public Size ArrangeMe(double left, double topThisRow, double thisRowHeight, Size availableViewportSize)
        {
            if (!SafeActionHelper.RequestMeasurePermission_Static(this, false))
            {
                return new Size(ActualWidth, ActualHeight);
            }
            var topThisChild = GetTopOfThis(topThisRow, thisRowHeight);
            this.Viewport = new Size(availableViewportSize.Width, this.DesiredSize.Height);
            this.row_AvailableHeight = thisRowHeight;
            this.totalViewportHeight = availableViewportSize.Height;
            this.topOfThisRow = topThisRow;
            Arrange(new Rect(left, topThisChild, DesiredSize.Width, DesiredSize.Height));
            return DesiredSize;
            
        }


        /// <summary>
        /// Centres the voice in the row without moving it above the row top: for a row height of
        /// 120 and a voice height of 80 the result is topOfRow + 20, and a taller voice gives
        /// topOfRow.
        /// </summary>
        private double GetTopOfThis(double topOfRow, double availableHeight)
        {
            return topOfRow + Math.Max(((availableHeight - this.VR.Size.Height) / 2), 0);
        }

        /// <summary>
        /// Places each realised bar at its offset left position with lower bars on top, arranges
        /// the highlights for selected bars, and stretches the five staff lines across the realised
        /// span. The clip is then updated from the row data, and the width is clamped to the
        /// viewport.
        /// </summary>
        protected override Size ArrangeOverride(Size finalViewportSize)
        {
            if (
                !SafeActionHelper.RequestMeasurePermission_Static(this, true))
            {
                return DesiredSize;
            }

            double width = 0, rightOfLastBar = 0;
            if (this.VR != null)
            {
                var p = VR.GetSession().P;

                double[] lP;
                lP = GetLeftPositions(true).ToArray();

                for (int i = 0; i < this._children_Ordered.Count; i++)
                {
                    var childetc = this._children_Ordered.ElementAt(i);

                    BarControl child = childetc.Value;
                    // Earlier bars get higher z-indexes, so they draw over the bars that follow
                    // them.
                    Panel.SetZIndex(child, 500 - i);
                    int barNumber = childetc.Key;

                    // This is the left position including all intra-row scrolling
                    double widthSoFarNotIncludingScrolling = lP[barNumber];

                    double bottomOfRect;
                    this.ArrangeChild(child, finalViewportSize, widthSoFarNotIncludingScrolling, out bottomOfRect);

                    // DRAW highlights:
                    if (child.b.IsSelected)
                    {
                        // diff is the distance from the previous bar's last timing-break position
                        // to its RightLastSentOut, plus 1. The highlight starts that far to the
                        // left, zoomed, so it also covers the previous bar's tail.
                        double diff;
                        if (childetc.Value.b.b.PrevBar == null)
                        {
                            diff = 0;
                        }
                        else
                        {
                            var prevBar = childetc.Value.b.b.PrevBar;
                            diff = (prevBar.PosX.RightLastSentOut) - prevBar.PosX.GetOnBeat(prevBar.TimeSig.TimingBreaks.Last()) + 1;
                        }
                        var left = widthSoFarNotIncludingScrolling - diff * this.Zoom;
                        var thisBar = childetc.Value.b.b;
                        var barlineMark = thisBar.MyMarks.Marks.Last(a => a.Marktype.IsBarline());
                        var rightOfBarline = thisBar.PosX.RightLastSentOut - thisBar.PosX.GetOnBeat(thisBar.TimeSig.TimingBreaks.Last()) + 1;
                        var barlineWidth = childetc.Value.ActualWidth - rightOfBarline + diff;
                        
                        var relativePosition = new Rect(left, VR.Line2YPos(1), barlineWidth, p.distBtwnStaffLines * 4);

                        // A highlight is arranged only if the highlight generator has realised one
                        // for this control.
                        var rect = generator_BarHighlights.RealisedItems.FirstOrNull(a => a.Key == childetc.Value);
                        if (rect != null)
                        {
                            rect.Value.Value.r.Arrange(relativePosition);
                        }
                    }
                }
                // Key of the first realised bar, or 0 when none are realised; the staff lines
                // start at its left position.
                var newSKey = _children_Ordered.Any() ? _children_Ordered.First().Key : 0;
                if (_children_Ordered.Any())
                {
                    var lastBarThatCouldBeVisible = _children_Ordered.Last();
                    var lastBar = lastBarThatCouldBeVisible.Key;
                    // The right edge comes from the last realised bar, using its zoomed desired
                    // width.
                    rightOfLastBar = lP[lastBar] + (lastBarThatCouldBeVisible.Value.DesiredSize.Multiply(this.Zoom).Width);
                    width = VR.ExtendWidthForFreeText(rightOfLastBar, newSKey, lastBar);

                    // Remove the right hand side part to the overhang since any free text will
                    // be drawn separately, and this can cause unnecessary clipping.
                    if (lastBar == lP.Length - 1) // If this is the last bar in the voice.
                    {
                        rightOfLastBar -= VR.GetOverhangWidth_MarksOnly(lastBarThatCouldBeVisible.Value);
                    }
                }
                // So this bit draws the 5 staff lines
                int ix = 1;
                // -1 is used when the voice has no left positions.
                var leftp = lP.Any() ? (double)lP[newSKey] : -1;
                var offsetwidth = rightOfLastBar - 1 - leftp;
                for (sbyte i = 0; i < staffLines.Length; i++)
                {
                    var ss = this.VR.Line2YPos((sbyte)ix);
                    Rectangle element = this.staffLines[i];
                    // Each staff line is centred vertically on its line's y position.
                    element.Arrange(new Rect(leftp, ss - element.DesiredSize.Height / 2d, offsetwidth, element.DesiredSize.Height));
                    ix += 2;
                }
                
            }
            if (this.VR == null)
            {
                // With no voice attached, the arrange pass keeps the previous DesiredSize.
                return DesiredSize;
            }
            // Uses the row values that ArrangeMe stored before calling Arrange.
            UpdateClipHeight(topOfThisRow, totalViewportHeight, row_AvailableHeight);
            if (width > Viewport.Width)
            {
                width = Viewport.Width;
            }

            // A negative width or voice height is logged as a non-fatal error; the width is
            // floored at 0, but the height is returned unchanged.
            bool wasIncorrect = false;
            if (width < 0)
            {
                width = 0;
                wasIncorrect = true;
            }
            if (this.VR.Size.Height < 0)
            {
                wasIncorrect = true;
            }
            if (wasIncorrect)
            {
                ErrorLogger.LogError_NonFatal_Async_OBSELETE(null, false, "KNOWN ISSUE 8735", null);
            }
            return new Size(width, this.VR.Size.Height);
        }

        private void ArrangeChild(BarControl child, Size finalSize, double widthSoFarNotIncludingScrolling, out double bottomOfRectGiven)
        {
            // Lines the bar's line zero up with the voice's line zero: a voice line zero of 60, a
            // bar line zero of 20 and a zoom of 1.5 give a top of 30.
            var top = this.VR.LineZeroPos - (child.b.LineZeroPos * Zoom);
            var height = child.DesiredSize.Height * this.Zoom;

            // The size stays unscaled, because the shared ScaleTransform enlarges the bar when it
            // is rendered.
            var childrenBounds = new System.Windows.Rect(widthSoFarNotIncludingScrolling, top, child.DesiredSize.Width,
                child.DesiredSize.Height);

            child.Arrange(childrenBounds);
            bottomOfRectGiven = top + height; // This is the top of the next one
            
        }

        #region Virtualisation

        /// <summary>
        /// The removed child is not recycled here.
        /// </summary>
        private void RemoveObj(KeyValuePair<Bar, BarControl> cur)
        {
            // The dictionary entry is removed by key when that key maps to this control; otherwise
            // it is found by value, since its key can be stale. A control with no entry is
            // tolerated.
            Children.Remove(cur.Value);

                var barNumber = cur.Key.BarNumber;
                if (_children_Ordered.ContainsKey(barNumber) && _children_Ordered[barNumber] == cur.Value)
                //probably: this function being called twice on same child.
                //No actual error in some cases.
                {
                    _children_Ordered.Remove(barNumber);
                }
                else
                {
                    var index = this._children_Ordered.Values.IndexOf(a => a == cur.Value);
                    if (index >= 0)
                    {
                        _children_Ordered.Remove(_children_Ordered.Keys.ElementAt(index));
                    }
                }
                // Drops the shared ScaleTransform so the control no longer follows this panel's
                // zoom.
                cur.Value.RenderTransform = null;
        }

        /// <summary>
        /// Dictionary.Add throws if the bar number is already present, so each bar may be realised
        /// only once at a time.
        /// </summary>
        private void AddObj(BarControl child)
        {
            Children.Add(child);
            _children_Ordered.Add(child.b.b.BarNumber, child);
            child.RenderTransform = st;
        }

        private void RemoveObj(RecyclableHighlight<BarControl> cur)
        {
            // Highlights are added and removed like bars, but they have no dictionary entry; the
            // generator tracks them.
            Children.Remove(cur.r);
            cur.r.RenderTransform = null;
        }
        private void AddObj(RecyclableHighlight<BarControl> cur)
        {
            Children.Add(cur.r);
            cur.r.RenderTransform = st;
        }
        #endregion


        private void XPosCalc_LineZeroChanged(object sender, EventArgs_Generic<int> e)
        {
            // Any change of line zero leads to a new measure pass.
            InvalidateMeasure();
        }

        /// <summary>
        /// Written by ArrangeMe and read by ArrangeOverride for the clip height.
        /// </summary>
        double row_AvailableHeight = 0, totalViewportHeight = 0, topOfThisRow = 0;
        /// <summary>
        /// The caller passes the viewport height second and the row height third. The height is cut
        /// to what is left of the viewport below the centred voice: a viewport of 600, a row top of
        /// 500, a row height of 120 and a voice height of 80 give a voice top of 520 and a height
        /// of 80. Left, top and width are kept, and no colour-blind margin is added.
        /// </summary>
        private void UpdateClipHeight(double topOfThisRow, double availableViewportHeight, double totalRowHeight)
        {
            
            var extra = Math.Max(((totalRowHeight - this.VR.Size.Height) / 2), 0);
            topOfThisRow += extra;

            var heightLeftForThis = Math.Max(availableViewportHeight - topOfThisRow, 0);
                UpdateClipHeight_SetClipRegion(_viewportClippingRegion.Rect.Left, _viewportClippingRegion.Rect.Top, _viewportClippingRegion.Rect.Width, heightLeftForThis, false);
        }

        
        private void UpdateClipHeight_SetClipRegion(double left, double top, double width, double heightLeftForThis, bool adjustForColourBlind = true)
        {
            // This margin applies only when it is requested; UpdateClipHeight turns it off.
            if (adjustForColourBlind)
            {
                top -= ColourblindOverhang;
                heightLeftForThis += ColourblindOverhang * 2;
            }

            this._viewportClippingRegion.Rect = new Rect(left, top, width, heightLeftForThis);

        }
        #region static methods
        private static double GetHeight_BarsWithoutControls(float lineZero, double zoom, Voice Music)
        {
            // For bars that have no control, finds the largest of lineZero plus the zoomed height
            // below the bar's line zero. The result is 0 when every bar has a control.
            double height = 0;
            for (int i = 0; i < Music.Bars.Count; i++)
            {
                BarVisualRep barVR = Music.Bars[i].VR;
                if (barVR.control == null)
                {
                    double tempLineZeroPos = barVR.LineZeroPos;

                    double heightFromLZ = (barVR.Height_LastCalculated - tempLineZeroPos);
                    double tempBarHeight = (lineZero + heightFromLZ * zoom);
                    if (tempBarHeight > height)
                    {
                        height = tempBarHeight;
                    }
                }
            }

            return height;
        }
        #endregion

        /// <summary>
        /// Returns -1 and a left of 0 for an empty voice. Otherwise it takes the bar before the
        /// first one whose offset left position is positive, which is the bar that spans the
        /// panel's left edge. It then looks back 2 bars, or 4 when low-CPU options are off, for an
        /// earlier bar whose free text reaches that bar.
        /// </summary>
        private int GetFirstVisibleIndex(out double leftOfFirstVisible)
        {
            /*
             * Total width of all bars must including clef and key sig.
             * Left position updated in Measure.
             */
            if (this.VR.GetItemsCount() < 1)
            {
                leftOfFirstVisible = 0;
                return -1;
            }
            // Get the unzoomed positions.
            double[] lPs = GetLeftPositions(true).ToArray();
            int firstVisible;
            int firstNotInExtendedViewport =
                Math.Min(lPs.IndexOf(a =>
                        a > 0
                    ) - 1, lPs.Length - 1);
            // A value below -1, meaning no position was positive, selects the last bar. A value of
            // -1, meaning the first bar already starts right of the edge, selects bar 0. With
            // positions -300, -100 and 50 the result is 1.
            if (firstNotInExtendedViewport < -1)
            {
                firstNotInExtendedViewport =
                    Math.Max(VR.GetItemsCount() - 1, 0);
            }
            else if (firstNotInExtendedViewport < 0)
            {
                firstNotInExtendedViewport = 0;
            }
            var firstVisibleFound = firstNotInExtendedViewport;

            var bars = VR.GetItemsAsBar().ToArray();

            // Avoid search over an infinite range.
            var firstPossibleBar = ControlSettings.S.UseLowCPUOptions ? firstNotInExtendedViewport - 2 : firstNotInExtendedViewport - 4;
            if (firstPossibleBar < 0)
            {
                firstPossibleBar = 0;
            }
            // The earliest bar in the look-back window whose free text reaches the computed bar is
            // taken as the first visible bar.
            for (int i = firstPossibleBar; i < firstNotInExtendedViewport; i++)
            {
                var q = LastBarOverlappedByFreeText(bars[i].VR);
                if (q >= firstNotInExtendedViewport)
                {
                    firstVisibleFound = i;
                    break;
                }
            }
            firstVisible = firstVisibleFound;

            leftOfFirstVisible = lPs[firstVisible];
            return firstVisible;
        }

        /// <summary>
        /// Gets the right-most child in this voice that overlaps <paramref name="bvr"/>.
        /// </summary>
        private int LastBarOverlappedByFreeText(BarVisualRep bvr)
        {
            // Finds how far the bar's free text runs past the bar's RightLastSentOut. It then
            // walks the following bars, taking off each bar's RightLastSentOut until that
            // overshoot is used up: an overshoot of 150 with next bars of 100 and 100 returns
            // BarNumber + 2. With no free text, or no overshoot, it returns the bar's own number.
            IEnumerable<VR_TextMark> freeTextChildren =
                    bvr.b.MyMarks.TextMarks.Where(a => a.TMType.IsFreeTextType()).Select(a => a.VR as VR_TextMark);
            var thisIndex = 0;
            if (freeTextChildren.Any())
            {
                double maxDistance = 0;
                foreach (var item in freeTextChildren)
                {
                    double distance = item.CalcLeftRelativeToBar() + item.AreaOfInfluence.Width - bvr.b.PosX.RightLastSentOut;
                    if (distance > maxDistance)
                    {
                        maxDistance = distance;
                    }
                }
                var toAffect = maxDistance;
                for (int i = bvr.b.BarNumber + 1; toAffect > 0 && i < this.VR.Music.Bars.Count; i++)
                {
                    toAffect -= this.VR.Music.Bars[i].PosX.RightLastSentOut;
                    thisIndex++;
                }
            }
            return bvr.b.BarNumber + thisIndex;
        }

        private int GetLastVisibleIndex()
        {
            // Takes the last bar whose offset left edge is within the viewport width, plus one so
            // the bar that starts past the edge is also realised. The result is capped at the last
            // bar.
            var lPs = VR.LeftPositions_LastCalculated.IndexOf_Last(a => (a + OffsetRightward) <= Viewport.Width) + 1;
            return Math.Min(lPs, VR.GetItemsCount() - 1);
        }


        /// <summary>
        /// The offset is given in the current zoomed units.
        /// </summary>
        public void SetHorizontalOffset(double offsetRight)
        {
            SetHorizontalOffset(offsetRight, Zoom);
        }

        private void SetHorizontalOffset(double offsetRight, double zoom)
        {
            // The offset is stored at zoom factor 1 and then a new measure is requested, because
            // the visible bar range depends on it.
            this._offset_ZoomFactor1.X = offsetRight / zoom;
            InvalidateMeasure();
        }
        public double OffsetRightward
        {
            get { return this._offset_ZoomFactor1.X * Zoom; }
        }


        #region DEBUG
        /// <summary>
        /// Reads through VR, so it needs an attached voice.
        /// </summary>
        public double Zoom => VR.Zoom;
        /// <summary>
        /// The one transform shared by every realised bar and highlight; AddObj attaches it and
        /// RemoveObj detaches it.
        /// </summary>
        System.Windows.Media.ScaleTransform st = new System.Windows.Media.ScaleTransform();
        #endregion


    }
}
