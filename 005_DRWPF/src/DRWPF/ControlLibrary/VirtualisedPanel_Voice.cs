/*
 * Lays out one voice's bars in a panel, generating bar controls for the voice's attached range
 * from attachedBarFrom through attachedBarTo and recycling them through two generators.
 * Attach_Override binds a VR_Voice and adds five staff-line rectangles once; Detach_Override
 * unbinds the voice and recycles every generated control. Measuring re-keys the ordered bar map,
 * measures bars and the highlights of selected bars, and sizes the staff lines. Arranging places
 * each bar at the voice's last calculated left positions and lays the staff lines across them.
 * Both passes return a width that is only the extra space needed for free text, and both skip work
 * when the session denies layout permission.
 */
using System;
using System.Collections;
using System.Collections.Generic;
 
using System.Linq;
 
using DRWPF.HighLevel;
using DRWPF.PlaybackLib;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DRWPF.SydeRio;
using System.Windows.Shapes;


namespace DRWPF.ControlLibrary
{
    public class VirtualisedPanel_Voice : Panel, IRecyclable<VR_Voice>
    {
        public VR_Voice VR
        {
            get { return _vR; }
        }

        /// <summary>
        /// Ensures the staff lines are set up and added to Children only on the first attach, so
        /// reattaching a recycled panel does not add them twice.
        /// </summary>
        private bool setupComplete = false;
        private VR_Voice _vR;

        /// <summary>
        /// Added to each left position by GetLeftPositions when an offset is requested; at 0 it
        /// changes nothing.
        /// </summary>
        public const double OffsetRightward = 0;



        
        /// <summary>
        /// Multiplies bar heights, widths and staff-line thickness; at 1 these sizes are unchanged.
        /// </summary>
        public const double Zoom = 1;



        private ItemControlGenerator<RecyclableHighlight<BarControl>, BarControl> generator_BarHighlights;

        Rectangle[] staffLines =
            new Rectangle[]
            {
                new Rectangle(), new Rectangle(), new Rectangle(), new Rectangle(), new Rectangle()
            };



        public Rectangle[] StaffLines
        {
            get
            {
                return this.staffLines;
            }
        }



        /// <summary>
        /// Keyed by bar number, so iteration follows bar order. ArrangeOverride uses this order for
        /// z-index and the key for the position index.
        /// </summary>
        readonly SortedDictionary<int, BarControl> _children_Ordered = new SortedDictionary<int, BarControl>();
        /// <summary>
        /// Filled in MeasureOverride for selected bars and cleared by RemoveObj when a highlight is
        /// recycled.
        /// </summary>
        readonly Dictionary<BarControl, RecyclableHighlight<BarControl>> _highlights = new Dictionary<BarControl, RecyclableHighlight<BarControl>>();
        ItemControlGenerator<BarControl, Bar> generator;






        public IEnumerable<BarControl> RealisedBarControls
        {
            get { return _children_Ordered.Select(a => a.Value); }
        }




     



        public VirtualisedPanel_Voice()
        {

            this.HorizontalAlignment = HorizontalAlignment.Left;
            this.VerticalAlignment = VerticalAlignment.Top;



            // When a generator recycles an item, these callbacks take its control out of Children
            // and out of the lookup maps.
            generator = new ItemControlGenerator<BarControl, Bar>(
                a =>
                {
                    RemoveObj(a);

                });

            generator_BarHighlights = new ItemControlGenerator<RecyclableHighlight<BarControl>, BarControl>(
                    a =>
                    {

                        RemoveObj(a.Value);
                    });





        }

        void SetupStaffLine(Rectangle line, DrawingParamsHolder_Control p)
        {
            line.Fill = PAC_Base.Brush_Stafflines;
            line.Height = p.StaffLineWidth * Zoom;

            // The very low z-index keeps staff lines behind the bars, which receive 500 - i.
            SetZIndex(line, -32767);



            Children.Add(line);

        }



        public void NotifyZoomChanged()
        {
            foreach (Rectangle staffLine in staffLines)
            {
                // Requires a bound voice; Attach_Override calls this only after _vR is set.
                staffLine.Height = VR.GetSession().P.StaffLineWidth * Zoom;
            }
            this.InvalidateMeasure();


        }



        internal void HighlightBar(int barNo)
        {
            // Bar numbers at or beyond the bar count are ignored. A remeasure happens only when
            // the bar is realised, because MeasureOverride is where highlights are created for
            // selected bars.
            if (VR.Music.Bars.Count <= barNo)
                return;

            VR.Music.Bars[barNo].VR.IsSelected = true;


            if (_children_Ordered.Keys.Contains(barNo))
                InvalidateMeasure();
        }

        internal void RemoveBarHighlight(int barNo)
        {
            if (VR.Music.Bars.Count > barNo)
            {
                VR.Music.Bars[barNo].VR.IsSelected = false;


                if (_children_Ordered.Keys.Contains(barNo))
                    InvalidateMeasure();
            }
        }


        public void Attach_Override(VR_Voice newVoice)
        {
            _vR = newVoice;
            // Sets the voice's back-reference to this panel; Detach_Override clears both ends.
            _vR.Control = this;

            if (!setupComplete)
            {
                DrawingParamsHolder_Control p = _vR.GetSession().P;

                foreach (var sl in staffLines)
                {
                    SetupStaffLine(sl, p);
                }



                setupComplete = true;



            }

            NotifyZoomChanged();

        }

        public void Detach_Override()
        {

            _vR.Control = null;
            _vR = null;

            // Recycling runs the removal callbacks set in the constructor, which empties Children
            // of bars and highlights.
            generator.RecycleAll();
            generator_BarHighlights.RecycleAll();


        }







        public IEnumerable<double> GetLeftPositions(bool includeOffset)
        {
            // Projects the voice's last calculated left positions, adding OffsetRightward only
            // when includeOffset is true.
            return VR.LeftPositions_LastCalculated.Select(a => includeOffset ? a + OffsetRightward : a);

        }


    
        public Size MeasureMe(Size availableViewportSize, double horizontalOffsetRight_ZoomFactor1, double minHeight)
        {
            MinHeight = minHeight;
            // Width is unbounded so bars keep their natural width; only the height comes from the
            // viewport.
            Measure(new Size(Double.PositiveInfinity, availableViewportSize.Height));

            return DesiredSize;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Without permission, the previous DesiredSize is returned and nothing is remeasured.
            if (!VR.GetSession().SafeActionHelper_Global.RequestMeasurePermission(this, true))
                return DesiredSize;

            double totalPosition = 0;
            double requiredWidthDelta = 0;
            double rightmostPosition = 0;
            double leftmostPosition = 0;


            if (VR.GetItemsCount() > 0)
            {

                double viewportSizeMultiplier = 1;
                {
                    // Keys can fall out of step with bar numbers, or a bar can be disposed. In
                    // either case the map is rebuilt from live controls under their current
                    // numbers, so a control stored under key 3 whose bar is now number 4 is
                    // re-added as key 4.
                    if (_children_Ordered.Any(a => a.Key != a.Value.b.b.BarNumber || a.Value.b.IsDisposed))
                    {
                        var cChildren = _children_Ordered.Select(a => a.Value).Where(a => !a.b.IsDisposed).ToArray();
                        _children_Ordered.Clear();

                        foreach (BarControl child in cChildren)
                        {
                            _children_Ordered.Add(child.b.b.BarNumber, child);
                        }

                    }
                }

                // Using this Collection - Make available all positions
                {
                    // Measure the children that have already been created.

                    for (int i = 0; i < _children_Ordered.Count; i++)
                    {
                        var child = _children_Ordered.ElementAt(i).Value;
                        var viewportSizeMultiplierDouble = (double)viewportSizeMultiplier;



                        child.Measure(new Size(Double.PositiveInfinity, availableSize.Height * viewportSizeMultiplierDouble));

                    }

                    // This also sets leftmostPosition to 0; the real value is taken from the left
                    // positions on the last bar below.
                    int newFirstVisibleBarIndex = GetFirstVisibleIndex(out leftmostPosition);

                    int lastVisibleBarIndex = GetLastVisibleIndex();

                    // For all the possible items 

                    for (int i = newFirstVisibleBarIndex; i <= lastVisibleBarIndex; i++)
                    {
                        bool hasBeenCreated;
                        var viewportSizeMultiplierDouble = (double)viewportSizeMultiplier;
                        // Returns the existing control for a bar or generates a new one; only new
                        // controls are added and measured here, since existing ones were measured
                        // above.
                        var child = generator.GetOrGenerateNext(VR.Music.Bars[i], out hasBeenCreated);
                        if (hasBeenCreated)
                        {
                            AddObj(child);
                            child.Measure(new Size(Double.PositiveInfinity, availableSize.Height * viewportSizeMultiplierDouble));
                        }

                        double oldHeight = child.DesiredSize.Height * Zoom;
                        if (child.b.IsSelected)
                        {
                            bool hasBeenCreated_highlight;

                            // Selected bars get a highlight, recorded in _highlights and sized to
                            // the bar's desired size.
                            var childHighlight = generator_BarHighlights.GetOrGenerateNext(child, out hasBeenCreated_highlight);
                            _highlights[child] = childHighlight;
                            if (hasBeenCreated_highlight)
                            {
                                AddObj(childHighlight);
                            }
                            childHighlight.r.Measure(child.DesiredSize);
                        }

                        if (oldHeight > totalPosition) totalPosition = oldHeight;

                        // Edges are computed on the last bar. posIndex2 always works out to 0, so
                        // the left edge is the first position. Example: bars 3 to 7 give posIndex
                        // 4, so the right edge is leftPositions[4] plus the bar's width.
                        if (i == lastVisibleBarIndex)
                        {
                            List<double> leftPositions = GetLeftPositions(true).ToList();
                            int posIndex = i - newFirstVisibleBarIndex;
                            int posIndex2 = posIndex - (lastVisibleBarIndex - newFirstVisibleBarIndex);
                            leftmostPosition = leftPositions[posIndex2] /* - OffsetRightward ... inside GetLeftPositions already*/ ;


                            rightmostPosition = leftPositions[posIndex] + Zoom * child.DesiredSize.Width /* - OffsetRightward ... inside GetLeftPositions already*/;

                            requiredWidthDelta = VR.ExtendWidthForFreeText(rightmostPosition, newFirstVisibleBarIndex, posIndex);
                            // When the last realised bar is the voice's final position, its mark
                            // overhang is taken off the right edge, which shortens the staff
                            // lines.
                            if (i == leftPositions.Count - 1)
                            {
                                rightmostPosition -= VR.GetOverhangWidth_MarksOnly(child);
                            }

                        }
                    }
                }
                // Called after every bar in the range has been requested from the generators in
                // this pass.
                generator.FinishGeneration();
                generator_BarHighlights.FinishGeneration();
            }


            // Staff-line width is right - 1 - left, floored at 0. Example: left 0 and right 250
            // give 249.
            double totalWidth = Math.Max(0, rightmostPosition - 1 - leftmostPosition);

            foreach (var line in staffLines)
            {
                line.Width = totalWidth;
                line.Measure(availableSize);
            }



            if (requiredWidthDelta < 0)
                requiredWidthDelta = 0;


            // The width is only the free-text extension, floored at 0; the height is the voice's
            // own height.
            return new Size(requiredWidthDelta, VR.Size.Height);



        }

        /// <summary>
        /// Centres vertically: the row top plus half the spare height, or plus 0 when the voice is
        /// taller. Example: top 100, available 80, voice 60 gives 110.
        /// </summary>
        private double GetTopOfThis(double topOfRow, double availableHeight)
        {
            return topOfRow + Math.Max((availableHeight - VR.Size.Height) / 2f, 0d);
        }




        #region New<--------->






        protected override Size ArrangeOverride(Size finalViewportSize)
        {
            if (VR == null || !VR.GetSession().SafeActionHelper_Global.RequestMeasurePermission(this, true))
                return DesiredSize;

            double filler = 0;
            double lowestBottomOfRect = 0;

            if (VR != null)
            {
                var xArr = GetLeftPositions(true).ToArray();

                for (int i = 0; i < _children_Ordered.Count; i++)
                {
                    var attachedPair = _children_Ordered.ElementAt(i);
                   
                    BarControl child = attachedPair.Value;

                    // Earlier bars get a higher z-index, so where bars overlap, the earlier one
                    // draws over the later one.
                    child.SetValue(Panel.ZIndexProperty, 500 - i);
                    // Positions are relative to the first attached bar. Example: bar 12 with
                    // attachedBarFrom 10 uses xArr[2].
                    var modifier = attachedPair.Key - VR.attachedBarFrom;

                    var dX = xArr[modifier];

                    ArrangeChild(child, finalViewportSize, dX, out var bottomOfRect);

                    if (_highlights.TryGetValue(child, out var highlight))
                    {
                        double highlightHeight = child.DesiredSize.Height * Zoom;
                        // The highlight shares the bar's left edge, width and height, with its
                        // bottom aligned to the bar's bottom.
                        highlight.r.Arrange(new Rect(dX, bottomOfRect - highlightHeight, child.DesiredSize.Width, highlightHeight));
                    }
                }


                // Fixed at 0, so the staff lines start at the first attached bar's left position.
                var newFirstVisibleBarIndex = 0;

                if (_children_Ordered.Any())
                {

                    var lastKVP = _children_Ordered.Last();
                    var lastOne = lastKVP.Key - VR.attachedBarFrom;


                    // Despite the name, this holds the right edge x of the last realised bar.
                    lowestBottomOfRect = xArr[lastOne] + lastKVP.Value.DesiredSize.Multiply(Zoom).Width;
                    filler = VR.ExtendWidthForFreeText(lowestBottomOfRect, newFirstVisibleBarIndex, lastOne);


                    if (lastOne == xArr.Length - 1)
                    {
                        lowestBottomOfRect -= VR.GetOverhangWidth_MarksOnly(lastKVP.Value);
                    }
                }





                sbyte Y = 1;
                // Uses -1 when there are no positions.
                var X = xArr.Any() ? xArr[newFirstVisibleBarIndex] : -1;

                double totalWidth = lowestBottomOfRect - 1 - X;


                for (sbyte i = 0; i < staffLines.Length; i++)
                {
                    double Ypos = VR.Line2YPos(Y, 0);


                    var line = staffLines[i];
                    line.Arrange(new Rect(X, Ypos - line.DesiredSize.Height / 2f, totalWidth, line.DesiredSize.Height));

                    Y += 2;
                }
            }

            bool suspicious = false;
            // A negative free-text width is clamped to 0. Like a negative voice height, it is
            // logged as a non-fatal error.
            if (filler < 0) { filler = 0; suspicious = true; }

            if (VR.Size.Height < 0) { suspicious = true; }

            if (suspicious)
            {
                ErrorLogger.LogError_NonFatal_Async_OBSELETE(null, false, "KNOWN ISSUE 8735", null);
            }

                return new Size(filler, VR.Size.Height);

        }





        /// <summary>
        /// Positions the bar so its line-zero lines up with the voice's. Example: voice LineZeroPos
        /// 40 and bar LineZeroPos 30 give a top of 10; the bottom returned is 10 plus the scaled
        /// height.
        /// </summary>
        private void ArrangeChild(BarControl child, Size finalSize, double widthSoFarNotIncludingScrolling, out double bottomOfRectGiven)
        {
            double distanceUpForStaffLocationZero = VR.LineZeroPos - (child.b.LineZeroPos * Zoom);

            double height = child.DesiredSize.Height * Zoom;
            Rect location = new Rect(
                widthSoFarNotIncludingScrolling,
                distanceUpForStaffLocationZero,
                 child.DesiredSize.Width,
                height);
            child.Arrange(location);


            bottomOfRectGiven = distanceUpForStaffLocationZero + height;
        }

        /// <summary>
        /// Removes the entry by bar number when that key still holds this control; otherwise it
        /// searches by value, because the key may be stale. RenderTransform is cleared so a reused
        /// control starts without one.
        /// </summary>
        private void RemoveObj(KeyValuePair<Bar, BarControl> cur)
        {

            Children.Remove(cur.Value);

            var key = cur.Key.BarNumber;
            if (_children_Ordered.ContainsKey(key) && _children_Ordered[key] == cur.Value)
                _children_Ordered.Remove(key);
            else
            {
                var whichIsVal = _children_Ordered.Values.IndexOf(a => a == cur.Value);
                if (whichIsVal >= 0)
                {
                    _children_Ordered.Remove(_children_Ordered.Keys.ElementAt(whichIsVal));
                }
            }
            cur.Value.RenderTransform= null;
            
        }



        private void AddObj(BarControl child)
        {
            Children.Add(child);
            // Dictionary.Add throws if a control is already stored under this bar number.
            _children_Ordered.Add(child.b.b.BarNumber, child);
        }


        private void RemoveObj(RecyclableHighlight<BarControl> cur)
        {
            Children.Remove(cur.r);

            // Reverse lookup by value; when nothing matches, the default pair's key is null and no
            // entry is removed.
            var highlightKey = _highlights.FirstOrDefault(a => Equals(a.Value, cur)).Key;
            if (highlightKey != null)
                _highlights.Remove(highlightKey);
           
            cur.r.RenderTransform = null;
        }



        private void AddObj(RecyclableHighlight<BarControl> cur)
        {
            // Only adds to Children; MeasureOverride records the highlight in _highlights.
            Children.Add(cur.r);
          
        }
        #endregion




        private void XPosCalc_LineZeroChanged(object sender, EventArgs_Generic<int> e)
        {
            // A line-zero change alters bar alignment, so the layout is invalidated.
            InvalidateMeasure();
        }



        /// <summary>
        /// The first visible bar is always attachedBarFrom, and its reported left is 0.
        /// </summary>
        private int GetFirstVisibleIndex(out double leftOfFirstVisible)
        {

            leftOfFirstVisible = 0;

            return VR.attachedBarFrom;
        }






        /// <summary>
        /// Measures how far free-text marks reach past the bar's right edge, then counts how many
        /// following bars that overhang covers. Example: an overhang of 30 with next bars 20 and 20
        /// wide gives 2, so the result is BarNumber + 2. Counting stops at the last bar.
        /// </summary>
        private int LastBarOverlappedByFreeText(BarVisualRep bvr)
        {



            var xx = from a in bvr.b.MyMarks.TextMarks
                     where SymbolAndEnumMethods.IsFreeTextType(a.TMType)
                     select a.VR as VR_TextMark;
           



            int output = 0;
            if (xx.Any())
            {
                double maxRight = 0;

                foreach (VR_TextMark xxx in xx)
                {
                    // The text's right edge relative to the bar minus the bar's right; text that
                    // does not reach past the bar is skipped.
                    double mostFar = xxx.CalcLeftRelativeToBar() + xxx.AreaOfInfluence.Width - bvr.b.PosX.RightLastSentOut;


                    if (mostFar <= 0) continue;

                    if (mostFar > maxRight) maxRight = mostFar;
                }

                double newMaxRight = maxRight;
                var c = bvr.b.BarNumber + 1;

                while (newMaxRight > 0 && c < VR.Music.Bars.Count)
                {
                    output++;


                    var oldWidth = VR.Music.Bars[c].PosX.RightLastSentOut;
                    newMaxRight -= oldWidth;

                    c++;
                }
            }


            return bvr.b.BarNumber + output; ;
        }

        /// <summary>
        /// Returns attachedBarTo, which MeasureOverride treats as an inclusive end.
        /// </summary>
        private int GetLastVisibleIndex()
        {
            var q = VR as VR_Voice;
            return q.attachedBarTo;
        }

    }
}
