/*
 * Lays out the music-object controls of one bar against a shared x-position calculator and the
 * bar's line-zero y position. It also adds three mouse-driven picking modes, drawn with two small
 * red rectangles. OnBarControlAttach wires the panel to a bar visual representation, a session and
 * its position calculator, then adds the bar's objects; OnBarControlDetach undoes all of it.
 * MeasureOverride and ArrangeOverride place each child from its area of influence, and
 * ArrangeOverride snapshots the calculator's positions so CheckForInvalidateRequests can later
 * choose between a new measure and a new arrange. The beat, guide and playback pickers map a mouse
 * x or a beat to the nearest legal position and report the chosen beat through events.
 */
namespace DRWPF.ControlLibrary
{
    using DRWPF.SydeRio;
    using DRWPF.HighLevel;
    using ST.ControlLibrary;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;

    /// <summary>
    /// A panel that aligns all objects with a common bar.
    /// </summary>
    public class XLinkedPanel : Panel 
    {
        #region Private Fields

        /// <summary>
        /// Gets the attached bar visual representation (current back reference) 
        /// and the object that provides the XPotions for this xlinked panel.
        /// </summary>
        private BarVisualRep bvr;
        /// <summary>
        /// Source of every x coordinate used here. It is set by AttachToPosXCalc and cleared on
        /// detach, and AddObj adds nothing while it is null.
        /// </summary>
        private XPosCalculator2 posXCalculator;

        private bool suppressInvalidateLineZeroChanged;

        /// <summary>
        /// Session that converts staff lines to y coordinates and supplies the stem width that
        /// sizes the pickers. It is set on attach and cleared on detach, so the Line2YPos helpers
        /// work only while the panel is attached.
        /// </summary>
        private Session sess;

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// Gets a value indicating whether playback mode on.
        /// </summary>
        public bool PlaybackModeOn
        {
            get
            {
                // The playback rectangle's visibility is the only state for this mode:
                // StartPlayBackMode shows it and EndPlayBackMode collapses it.
                return playbackPicker.Visibility == Visibility.Visible;
            }
        }        

        #endregion Public Methods

        #region Privates for current mode

        // we do this during every MouseMove(). By definition we get the position of the mouse inside/relative to the panel. 
        // And we guarantee that the panel has no margin. 
        // So we keep the position in here as a static object field, to have it readily at hand when we need it.
        private static Point GuidePicker_LastMousePosition;


        // and now this part is much what the custom color dialogue does:
        private const double guidesPicker_minMouseMovementForMouseMoveToNotBeIgnored = 1.0;
        /// <summary>
        /// The mouse with outside the Map (easel) control. Call this to have the following XLinked panel recalculate.
        /// </summary>
        public System.Action LayoutInvalidated;

            #region InvalidateMeasure warranted 
                    #region PosX changed
                    // we are not storing pc.PosX directly because we won't know if it changed afterwards. 
                    // instead we store a copy of all the ints it returns which are == the inval condition.
                    // (slow but works)


                    #endregion

       

                    #region LineZero
                    /// <summary>
                    /// We are not changing this during layoutinvalidation changes anymore, as that would cause 
                    /// an infinite loop. Instead, we remember the old value.
                    /// </summary>
                    private int? invalidate_OldLineZero;
                    #endregion Line Zero
            #endregion Invalidate Measure warranted

            #region Invalidate Arrange warranted
            /// <summary>
            /// Mapping VR_MusObj -> AreaOfInfluence Before Change;
            /// </summary>
            public struct AOIChangedEntry
            {
                /// <summary>
                /// The music object whose area of influence is watched.
                /// </summary>
                public VR_MusObj obj2Invalidate;
                /// <summary>
                /// Area of influence captured when the request was made. CheckForInvalidateRequests
                /// compares it with the current value and does nothing for this entry if the two
                /// are equal.
                /// </summary>
                public RectangleInt AOIB4Change;
                /// <summary>
                /// True asks only for a new arrange when the area changed; false asks for a new
                /// measure.
                /// </summary>
                public bool invalidateArrangeRatherThanMeasure;

                public AOIChangedEntry(VR_MusObj obj, RectangleInt AOIB4Change, bool invalidateArrangeRatherThanMeasure)
                {
                    this.obj2Invalidate = obj;
                    this.AOIB4Change = AOIB4Change;
                    this.invalidateArrangeRatherThanMeasure = invalidateArrangeRatherThanMeasure;
                }
            }

            /// <summary>
            /// Pending requests, at most one per object. The list is emptied at the end of every
            /// CheckForInvalidateRequests and on attach and detach.
            /// </summary>
            private readonly List<AOIChangedEntry> InvalidateLayoutItems = new List<AOIChangedEntry>();
            #endregion Invalidate ARrange warranted

        /// <summary>
        /// Queues a layout check for obj. The check is deferred to CheckForInvalidateRequests,
        /// which compares the object's area of influence at that time against AOIB4Change.
        /// </summary>
        public void RequestInvalidation(VR_MusObj obj, RectangleInt AOIB4Change, bool invalidateArrangeRatherThanMeasure)
        {
            // Duplicates are dropped, so the first request for an object wins. Its earlier area
            // snapshot and its arrange-or-measure choice are kept until the queue is cleared, and
            // later snapshots for the same object are ignored.
            if(!this.InvalidateLayoutItems.Any(a=>a.obj2Invalidate == obj))
                this.InvalidateLayoutItems.Add(new AOIChangedEntry(obj, AOIB4Change, invalidateArrangeRatherThanMeasure));
        }

        /// <summary>
        /// Values associated with a specific beat to pick.
        /// </summary>
        public event EventHandler<EventArgs_Generic<float>> BeatPicker_BeatChanged;

        /// <summary>
        /// Raised from the guide mouse handler with the nearest guide beat and the mouse event that
        /// caused it. EndGuidePickerMode removes every subscriber.
        /// </summary>
        public event EventHandler<EventArgs_Generic<Tuple<float, MouseEventArgs>>> GuidePicker_MouseMoved;

        /// <summary>
        /// Set when the calculator's right edge changes. It tells CheckForInvalidateRequests to
        /// compare the current positions with Invalidate_PosXPositions.
        /// </summary>
        private bool invalidate_checkPosX;
        /// <summary>
        /// Positions snapshot taken on attach and after every arrange. It is null after detach,
        /// which makes the position comparison skip.
        /// </summary>
        private int[] Invalidate_PosXPositions;

        /// <summary>
        /// Off unless a beat picker session is running. It selects both the search rule in the
        /// mouse handler and the placement rule in ArrangeOverride.
        /// </summary>
        private BeatPickerMode beatPickerModeCurrent;
        private bool guidePickerModeOn;

        /// <summary>
        /// Beat that ArrangeOverride centers the playback rectangle on.
        /// </summary>
        private float playbackPickerBeat;

        /// <summary>
        /// True when the last barline pick resolved to After or StartOfThirdOfFirstBar.
        /// </summary>
        public System.Boolean beatPicker_BeforeAndAfterBarlines_AfterBarline;
        /// <summary>
        /// Beat chosen by the last beat-picker evaluation; it is NaN when a session starts.
        /// </summary>
        public float beatPicker_BeatAfter;

        public float guidePicker_beat;

        /// <summary>
        /// X position of the chosen candidate in the barline mode; ArrangeOverride centers the
        /// rectangle on it.
        /// </summary>
        private int beatPicker_BeforeAndAfterBarlines_location;
        public BeatPickerModeLocation StartAndEndOfBars_BeforeAndAfterBarlines;
        /// <summary>
        /// Parallel arrays: BeatPickerMode_pos_legal[i] is the x position for
        /// BeatPickerMode_beats_Legal[i]. Both are filled by CalculatePickableBeats.
        /// </summary>
        private int[] BeatPickerMode_pos_legal;
        private float[] BeatPickerMode_beats_Legal;

        /// <summary>
        /// Same pairing for guides. A beat can occur twice, once at its left edge and once at its
        /// right edge.
        /// </summary>
        private int[] GuidePickerMode_pos_legal;
        private float[] GuidePickerMode_beats_Legal;
        /// <summary>
        /// Both rectangles are created once and stay in Children for the panel's lifetime, because
        /// detach removes only music-object controls.
        /// </summary>
        private Rectangle playbackPicker = new Rectangle();
        private Rectangle beatPicker = new Rectangle();

        #endregion Privates for current mode

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the XLinkedPanel class. 
        /// Sets background to transparent so that the mouse move
        /// stuff that gets the beat and panelXPos always also retrieves the current panel.
        /// </summary>
        public XLinkedPanel()
        {
            // A transparent brush, unlike a null background, makes the whole panel hit-testable,
            // so MouseMove also fires over empty space between objects.
            this.Background = new SolidColorBrush(Colors.Transparent);
            this.Constructor_PrepPicker(playbackPicker);
            this.Constructor_PrepPicker(beatPicker);
        }

        private void Constructor_PrepPicker(Rectangle r)
        {
            // Collapsed until a mode shows it. Its size is set later, on attach, from the session.
            r.Visibility = Visibility.Collapsed;
            r.Fill = new SolidColorBrush(Colors.Red);
            this.Children.Add(r);
        }

        #endregion Constructors

        #region MusicObject <-> Control
        public void AddObj(VR_MusObj f)
        {
            // Adds an object's control only while a calculator is attached; before
            // OnBarControlAttach the call has no effect. This is why attach sets the calculator
            // before adding the bar's kids.
            if (this.posXCalculator != null)
            {
                // A recycling object may have no control yet, so one is generated before it is
                // added.
                if (f.Control == null && f.RecyclesControl)
                    f.GenerateControlAndAttach();

                // Back reference from the object to this panel; RemoveChild clears it.
                f.pc = this;
                this.Children.Add(f.Control);
            }
        }

        public void RemoveChild(VR_MusObj child)
        {
            // Reverses AddObj: clears the back reference, removes the control from Children, and
            // hands the control back for reuse when the object recycles controls.
            child.pc = null;
            this.Children.Remove(child.Control);

            if (child.RecyclesControl)
                child.RecycleControl();
        }
        #endregion MusicObject <-> Control

        #region Positioning
        private float GetY(sbyte line)
        {
            return this.sess.Line2YPos(
                linezero: this.bvr.LineZeroPos,
                line: line,
                offset: 0,
                scale: 1
                );
        }

        public float Line2YPos(sbyte line, float offset)
        {
            // Public form of the same mapping with an extra offset. Like GetY it reads bvr and
            // sess, so it only works while attached.
            return this.sess.Line2YPos(
                linezero: this.bvr.LineZeroPos,
                line: line,
                offset: offset,
                scale: 1);
        }


        /// <param name="d">The control thats position should be relative to positions of the note.</param>
        /// <param name="e"></param>
        private static void OnPositioningChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Handler for a positioning property change. It finds the nearest XLinkedPanel above
            // the element and asks it for a new arrange, because a position change needs no new
            // measure.
            UIElement uie = d as UIElement;
            if (uie != null)
            {
                // container controls should get my notification that theyre beeing positioned
                XLinkedPanel myPan = uie.GetFirstParentOfType<XLinkedPanel>(true);

                if (myPan != null)
                    myPan.InvalidateArrange();
            }
        }


        #endregion Positioning

        #region Measure and Arrange
        /// <summary>
        /// Determine the desired size, intend: just use as much height as required (as much width as given) .
        /// </summary>
        /// <param name="availableSize">Passed on to all childs.</param>
        /// <returns></returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            try
            {
                double widthNeededForFreeText = 0;

                
                // Only music-object controls are measured here; the two picker rectangles are
                // measured separately below.
                foreach (ControlMusObjBase child in this.Children.OfType<ControlMusObjBase>())
                {
                    // Every child gets the full available size.
                    child.Measure(availableSize);

                    // treating freetext not as a part of barcontrol, but part of xlinkedpanel.
                    if (child is TextMarkControl)
                    {
                        VR_TextMark freeTextMark = (VR_TextMark)child.M;
                        if (freeTextMark.MRGeneric.TMType.IsFreeTextType())
                        {
                            // Free text is laid out relative to the bar, so its right edge is its
                            // left offset plus its measured width, and the widest one wins.
                            // Example: left 180 and width 120 give 300.
                            double right = freeTextMark.CalcLeftRelativeToBar() + child.DesiredSize.Width;
                            if (widthNeededForFreeText < right)
                                widthNeededForFreeText = right;
                        }
                    }
                }

                // pickers dont need to be present on the treebeat
                if (this.beatPickerModeCurrent != BeatPickerMode.Off)
                {
                    // The beat picker is measured only when visible, so the invisible beat picker
                    // and barline picking modes skip it.
                    MeasurePicker(this.beatPicker, false);
                }

                if (this.PlaybackModeOn)
                {
                    // force is true here because PlaybackModeOn already means the rectangle is
                    // visible.
                    MeasurePicker(this.playbackPicker, true);
                }


                // Width is the larger of MinWidth and the calculator's last right edge, with 0
                // taken from the calculator when none is attached. Example: MinWidth 0 and
                // RightLastSentOut 240 give 240.
                double WidthThatRequestedByPosXCalc = Math.Max(this.MinWidth, this.posXCalculator == null ? 0 : this.posXCalculator.RightLastSentOut);

                // conservative.
                double HeightThatIsUsed_ToPaintTheBarLinesOnly = (double)bvr.Bottom - bvr.Top + this.MinHeight;

                // Free text can reach past the calculator width without changing the desired size.
                // With 240 and a free-text edge of 300, the size stays 240 wide while
                // WidthIncludingFreeText becomes 300 and raises WidthIncFreeTextChanged.
                this.WidthIncludingFreeText = Math.Max(WidthThatRequestedByPosXCalc, widthNeededForFreeText);

                if (this.suppressInvalidateLineZeroChanged == false)
                {
                    this.suppressInvalidateLineZeroChanged = true;
                    this.suppressInvalidateLineZeroChanged = false;
                }

                return new Size(WidthThatRequestedByPosXCalc, HeightThatIsUsed_ToPaintTheBarLinesOnly);
            }
            catch (Exception ex)
            {
                //Measure is called before the controltemplate is applied so VisualTreeHelper wont help here.
                this.GetFirstParentOfType<MainControl>(true)?.NotifyCrashDuringLayout(ex);
                // After reporting the exception to the nearest MainControl, if any, a fixed 100 by
                // 100 size keeps layout going instead of rethrowing.
                return new Size(100, 100);

            }
        }



        /// <summary>
        /// Measured width including free text. The setter raises WidthIncFreeTextChanged only on an
        /// actual change, with null event args.
        /// </summary>
        internal double WidthIncludingFreeText
        {
            get { return this.widthIncludingFreeText; }
            private set
            {
                if (this.widthIncludingFreeText != value)
                {
                    this.widthIncludingFreeText = value;

                    if (this.WidthIncFreeTextChanged != null)
                        this.WidthIncFreeTextChanged(this, null);
                }
            }
        }
        public event EventHandler WidthIncFreeTextChanged;
        private double widthIncludingFreeText;

        /// <summary>
        /// Arrange duplicate Code with Measure.
        /// </summary>
        private static void MeasurePicker(Rectangle re, bool force)
        {
            // Sizes come from the fixed Width and Height set in OnBarControlAttach_PrepRect.
            if (force || re.Visibility == Visibility.Visible)
                re.Measure(new Size(re.Width, re.Height));
        }

        /// <summary>
        /// Determine my final size, intend: just use as much height as required (as much width as given). 
        /// </summary>
        /// <param name="finalSize">Is value(s) of the availableSize parameter (IF your call of Measure() specifies that we call each for each child with the same availableSize value.) Or all other stuff they like..</param>
        /// <returns>Actual size.</returns>
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Array snapshot of the music-object controls. All of them are arranged, but only the
            // drawn ones count toward the size.
            ControlMusObjBase[] childs = this.Children.OfType<ControlMusObjBase>().ToArray();
            // Holds the children whose DontDraw is false, that is, the drawn ones.
            ControlMusObjBase[] childsThatArentVisible = childs.Where(a => a.M.MusicRepresentation.DontDraw == false).ToArray();

            double maxRight = Math.Max(this.MinWidth, this.posXCalculator == null ? 0 : this.posXCalculator.RightLastSentOut);

            // Areas of influence can extend above 0. The lowest top, clamped to at most 0, is
            // subtracted from the highest bottom, clamped to at least 0. Example: tops -12 and 4
            // with bottoms 30 and 50 give minOffset -12 and maxBottom 62.
            double minOffset = childsThatArentVisible.Any() ? Math.Min(childsThatArentVisible.Min(a => a.M.AreaOfInfluence.Top), 0) : 0;
            double maxBottom = (childsThatArentVisible.Any() ? Math.Max(childsThatArentVisible.Max(a => a.M.AreaOfInfluence.Bottom), 0) : 0) - minOffset;


            // The bar's own last calculated height and text width set lower bounds on the result.
            maxBottom = Math.Max(maxBottom, this.bvr.Height_LastCalculated);

            maxRight = Math.Max(maxRight, this.bvr.widthIncludingText_LastCalculated);

            // Every child is arranged, drawn or not, so hidden objects still get a layout slot.
            foreach (ControlMusObjBase child in childs)
            {
                // the rect that contains the white space (Because Control is always miri.controldesignsize):
                Rect rect = this.ArrangeSingleItem(child);

                // notice that: we have to add up the offsets to get the total area of influence of this child! 
                if (!child.M.MusicRepresentation.DontDraw)
                {
                    // The arranged rect includes white space around the visible area. Shifting by
                    // the white-space offsets and using the AOI size gives the area actually
                    // drawn, whose bottom may raise maxBottom.
                    Rect correctRect = new Rect(
                        rect.Left + child.M.AreaOfInfluenceDouble.WhiteSpaceLeft,
                        rect.Top + child.M.AreaOfInfluenceDouble.WhiteSpaceTop,
                        child.M.AreaOfInfluenceDouble.AOI.Width,
                        child.M.AreaOfInfluenceDouble.AOI.Height);
                    if (correctRect.Bottom > maxBottom) maxBottom = correctRect.Bottom;
                }
            }


            // The result never exceeds the final size offered by the parent.
            maxRight = Math.Min(finalSize.Width, maxRight);
            maxBottom = Math.Min(maxBottom,  finalSize.Height);

            if (this.playbackPicker.Visibility == Visibility.Visible)
            {
                // The playback rectangle is centered horizontally on the beat's on-beat x, with
                // its top at line zero. Example: on-beat x 120 and width 6 give left 117. This
                // needs a calculator, so playback mode is only valid while attached.
                double playBackX = this.posXCalculator.GetOnBeat(this.playbackPickerBeat) - this.playbackPicker.DesiredSize.Width / 2;
                this.playbackPicker.Arrange(
                    new Rect(
                        playBackX,
                        this.bvr.LineZeroPos,
                        this.playbackPicker.DesiredSize.Width,
                        this.playbackPicker.DesiredSize.Height
                        ));
            }

            if (this.beatPickerModeCurrent == BeatPickerMode.Beats_Before)
            {
                // Beats_Before puts the rectangle's right edge at the left of the chosen beat,
                // just before it.
                double beatX = this.posXCalculator.GetLeftOfBeat(this.beatPicker_BeatAfter) - this.beatPicker.DesiredSize.Width;
                this.beatPicker.Arrange(
                    new Rect(
                        beatX,
                        this.bvr.LineZeroPos,
                        this.beatPicker.DesiredSize.Width,
                        this.beatPicker.DesiredSize.Height
                        ));
            }
            else if (this.beatPickerModeCurrent == BeatPickerMode.Beats_On)
            {
                // Beats_On centers the rectangle on the beat, like the playback picker.
                double beatX = this.posXCalculator.GetOnBeat(this.beatPicker_BeatAfter) - this.beatPicker.DesiredSize.Width / 2;
                this.beatPicker.Arrange(
                    new Rect(
                        beatX,
                        this.bvr.LineZeroPos,
                        this.beatPicker.DesiredSize.Width,
                        this.beatPicker.DesiredSize.Height
                        ));
            }
            else if (this.beatPickerModeCurrent == BeatPickerMode.StartAndEndOfBars_BeforeAndAfterBarlines)
            {
                
                // The barline mode uses the stored candidate x directly instead of a beat lookup,
                // because its candidates come from mark edges rather than from beats alone.
                double beatX = this.beatPicker_BeforeAndAfterBarlines_location;

                beatX = beatX - this.beatPicker.DesiredSize.Width / 2;

                this.beatPicker.Arrange(
                    new Rect(
                        beatX,
                        this.bvr.LineZeroPos,
                        this.beatPicker.DesiredSize.Width,
                        this.beatPicker.DesiredSize.Height
                        ));


            }

            // A completed arrange consumes the pending position and line-zero checks. The new
            // position snapshot is the baseline CheckForInvalidateRequests compares against, and
            // taking it requires an attached calculator.
            this.invalidate_checkPosX = false;
            this.invalidate_OldLineZero = null;
            this.Invalidate_PosXPositions = this.posXCalculator.GetAllPositions();

            return new Size(maxRight, maxBottom);
        }

        private Rect ArrangeSingleItem(ControlMusObjBase child)
        {
            // The same rect is returned so the caller can derive the drawn area from it.
            Rect rect = this.GetChildLocation(child);
            child.Arrange(rect);
            return rect;
        }

        private Rect GetChildLocation(ControlMusObjBase child)
        {
            double width = child.DesiredSize.Width;
            double height = child.DesiredSize.Height;

            // The control takes its desired size, and left comes from the object's offset relative
            // to the bar.
            RectangleInt aoi = child.M.AreaOfInfluence;

            // Retrieve X and Y postion which follows from the combination of:
            // 1. alignment line of the bar control.
            // 2. data in note.
           
            double left = child.M.CalcLeftRelativeToBar();
            double white = child.M.AreaOfInfluenceDouble.WhiteSpaceTop;
            // Top is line zero's y moved by the AOI top and back by the top white space, so the
            // visible part lands on the AOI. Example: line-zero y 40, AOI top -10 and white space
            // 5 give top 25.
            double top = this.GetY(0) - white + aoi.Top;
            return new Rect(left, top, width, height);
        }
        #endregion Measure and Arrange

        #region Properties for Picker-Modes
        /// <summary>
        /// If guide picker mode or paybackmode are switched on, I will keep track of the last mouse position.
        /// </summary>
        public void StartGuidePickerMode(MouseEventArgs e, BarVisualRep bvr)
        {
            this.guidePickerModeOn = true;
            // The beat is reset to NaN, and the guide positions are computed before the handler
            // runs, because the handler returns early on an empty list.
            this.guidePicker_beat = float.NaN;
            this.GuidePickerMode_SetPickableBeats(bvr);
            // Called once directly so the initial mouse position produces an event before any
            // movement; the handler is subscribed afterwards.
            this.XLinkedPanel_MouseMove_GuidePicker(null, e);
            this.MouseMove += this.XLinkedPanel_MouseMove_GuidePicker;
        }

        private void GuidePickerMode_SetPickableBeats(BarVisualRep bvr)
        {
            // The given bar's guides restrict the calculator's beats, with left and right edges
            // both included. The calculation itself uses this panel's bvr and calculator.
            BeatPickerMode_SetupPickableBeats(bvr.GetAllGuides().Select(a => a.beat), true);
        }

        /// <summary>
        /// Determines whether we are calculating legal beats for the bar itself, intersecting with restrict beats.
        /// </summary>
        /// <param name="bvr"></param>
        /// <param name="restrictToBeats"></param>
        /// <param name="positions"></param>
        /// <param name="beats"></param>
        public static void CalculatePickableBeats(BarVisualRep bvr, XPosCalculator2 calc, IEnumerable<float> restrictToBeats, bool getLEftAndRight, BeatPickerMode? currBPMOrNullForGuidesOrToIgnore, out int[] positions, out float[] beats)
        {
            // Barline picking yields at most two candidates, each added only if restrictToBeats
            // contains its beat. One sits at the left of the fixed beat below; the other is the
            // bar end, using the calculator's cached right edge and the time signature's
            // end-of-bar beat. restrictToBeats must not be null in this branch.
            if (currBPMOrNullForGuidesOrToIgnore == BeatPickerMode.StartAndEndOfBars_BarlinePicking)
            {
                List<int> xVals = new List<int>(2);
                List<float> beatVals = new List<float>(2);


                if (restrictToBeats.Contains(0.3f))
                {
                    xVals.Add(calc.GetLeftOfBeat(0.3f));
                    beatVals.Add(0.3f);
                }

                if (restrictToBeats.ContainsFloat(bvr.b.TimeSig.EndOfBar))
                {
                    xVals.Add(calc._RightLastCached);
                    beatVals.Add(bvr.b.TimeSig.EndOfBar);
                }

                positions = xVals.ToArray();
                beats = beatVals.ToArray();

                return;
            }

            float[] beatz;
            // Otherwise every calculator position is a candidate; positions and beatz are parallel
            // arrays.
            calc.GetAllPositions(out positions, out beatz);
            if (restrictToBeats != null)
            {
                // interset all with the ones that are given in rest.
                List<float> beatsLeft = new List<float>();
                List<int> posLeft = new List<int>();
                for (int i = 0; i < beatz.Length; i++)
                {
                    // Matching uses BeatEquals rather than ==, so float beats that differ only by
                    // rounding still match.
                    if (restrictToBeats.Any(a => a.BeatEquals(beatz[i])))
                        if (getLEftAndRight == false)
                        {
                            beatsLeft.Add(beatz[i]);
                            posLeft.Add(positions[i]);
                        }
                        else
                        {
                            // With getLEftAndRight each matching beat yields two entries with the
                            // same beat: its position plus the relative left, and its position
                            // plus the relative right. Example: a beat at 100 with relative left
                            // -6 and right 8 gives 94 and 108.
                            beatsLeft.Add(beatz[i]);
                            posLeft.Add(positions[i] +
                                        calc.GetRelativeLeftOfBeat(beatz[i]));

                            beatsLeft.Add(beatz[i]);
                            posLeft.Add(positions[i] +
                                        calc.GetRelativeRightOfBeat(beatz[i]));
                        }
                }
                beatz = beatsLeft.ToArray();
                positions = posLeft.ToArray();
            }
            // With no restriction the arrays pass through unchanged.
            beats = beatz;
        }


        private void BeatPickerMode_SetupPickableBeats(IEnumerable<float> restrictToBeats, bool guides)
        {
            // Both callers ask for left and right edges. Only the non-guide call passes the
            // current mode, so the barline branch can apply only to the beat picker.
            if (guides)
                CalculatePickableBeats(this.bvr, this.posXCalculator, restrictToBeats, true, null, out this.GuidePickerMode_pos_legal, out this.GuidePickerMode_beats_Legal);
            else
                CalculatePickableBeats(this.bvr, this.posXCalculator, restrictToBeats, true, this.beatPickerModeCurrent, out this.BeatPickerMode_pos_legal, out this.BeatPickerMode_beats_Legal);
        }


        internal bool StartBeatPickerMode(BeatPickerMode bpm, MouseEventArgs e, IEnumerable<float> restrictToBeatsIfInBeatPickerMode)
        {
            

            // Barline picking and the invisible picker run without showing the rectangle.
            if(bpm != BeatPickerMode.StartAndEndOfBars_BarlinePicking && bpm != BeatPickerMode.Beats_InvisibleBeatPicker)
                this.beatPicker.Visibility = Visibility.Visible;
            
            // The mode is set before the measure request and before computing beats, since both
            // read it.
            this.beatPickerModeCurrent = bpm;
            this.InvalidateMeasure();
            this.beatPicker_BeatAfter = float.NaN;

            this.BeatPickerMode_SetupPickableBeats(restrictToBeatsIfInBeatPickerMode, false);


            // The handler is subscribed before the first evaluation. If that evaluation fails, the
            // crash routine ends the mode, unsubscribes the handler again and returns false to the
            // caller.
            this.MouseMove += this.XLinkedPanel_MouseMove_BeatPicker;
            return this.XLinkedPanel_MouseMove_BeatPicker(e);
        }

        internal void EndBeatPickerMode()
        {
            this.beatPicker.Visibility = Visibility.Collapsed;
            this.beatPickerModeCurrent = BeatPickerMode.Off;
            this.MouseMove -= this.XLinkedPanel_MouseMove_BeatPicker;

            // Besides hiding and unsubscribing, this drops every BeatPicker_BeatChanged
            // subscriber, so each new session needs fresh subscriptions.
            this.BeatPicker_BeatChanged = null;
        }

        #endregion

        #region MouseEvents

        public void EndGuidePickerMode()
        {
            this.guidePickerModeOn = false;
            // Also removes all GuidePicker_MouseMoved subscribers. The guide positions stay
            // computed but are ignored while the flag is off.
            this.GuidePicker_MouseMoved = null;
            this.MouseMove -= this.XLinkedPanel_MouseMove_GuidePicker;
        }

        /// <summary>
        /// Get the last mousexpos and determine what beat it refers to.
        /// But only for the Last mouse position that differs significantly.
        /// </summary>
        /// <param name="sender">XLinkedPanel instance.</param>
        /// <param name="e">The MouseEventArgs.</param>
        void XLinkedPanel_MouseMove_GuidePicker(object sender, MouseEventArgs e)
        {

            // Ignored when the mode is off or no guides were found. The legal array must already
            // exist, which StartGuidePickerMode ensures.
            if(!this.guidePickerModeOn || !this.GuidePickerMode_pos_legal.Any())
                return;

            // The position is read from Mouse rather than from e, so the direct call from
            // StartGuidePickerMode behaves the same way.
            Point mpos_current = Mouse.GetPosition(this);

            Point mousePosChange = mpos_current.Minus(GuidePicker_LastMousePosition);

            // we dont want to call this obsesively, so we suppress if the mouse  doesnt move at least a little.
            if(Math.Abs(mousePosChange.X) < guidesPicker_minMouseMovementForMouseMoveToNotBeIgnored && Math.Abs(mousePosChange.Y) < guidesPicker_minMouseMovementForMouseMoveToNotBeIgnored)
                return;

            // a moment of silence.
            GuidePicker_LastMousePosition = mpos_current;

            // there is not much information in the first argument. It is the relative position however.
            int posCurr = this.GetXPos(GuidePicker_LastMousePosition);

            // Min_Pos gives the index of the legal position closest to the mouse x, and the
            // parallel array supplies its beat. Example: legal 94, 108 and 194 with the mouse at
            // 150 picks 108, at distance 42 against 44 for 194.
            int closestIndex = this.GuidePickerMode_pos_legal.Min_Pos(a => Math.Abs(a - posCurr));
            this.guidePicker_beat = this.GuidePickerMode_beats_Legal[closestIndex];

            // Raised on every accepted move, even if the beat did not change.
            if (this.GuidePicker_MouseMoved != null)
                this.GuidePicker_MouseMoved(this, new EventArgs_Generic<Tuple<float, MouseEventArgs>>(new Tuple<float, MouseEventArgs>(this.guidePicker_beat, e)));


        }

        /// <summary>
        /// A trampoline method that calls the Actual Method (defined below)
        /// which can not be called as a MouseEventHandler signature match.
        /// And adds the exception handling.
        /// </summary>
        void XLinkedPanel_MouseMove_BeatPicker(object sender, MouseEventArgs e)
        {
            // The bool result is discarded on the event path.
            XLinkedPanel_MouseMove_BeatPicker(e);
        }

        /// <summary>
        /// Gets the beat represented by the last mouse coordinates.
        /// Current 2012: for all barlines with hot spots (before and after barlines (also double and thick barlines)
        /// </summary>
        /// <param name="e">Mouse event args.</param>
        bool XLinkedPanel_MouseMove_BeatPicker(MouseEventArgs e)
        {
            // might throw and thar cant be removed.
            try
            {
                // Mouse x in panel coordinates, floored to an int.
                int posCurr = this.GetXPos(e);

                // Kept to decide at the end whether BeatPicker_BeatChanged should fire.
                float lastBeat = this.beatPicker_BeatAfter;

                if (this.beatPickerModeCurrent == BeatPickerMode.Beats_On || 
                    this.beatPickerModeCurrent == BeatPickerMode.Beats_InvisibleBeatPicker ||
                    this.beatPickerModeCurrent == BeatPickerMode.StartAndEndOfBars_BarlinePicking)
                {
                    // An empty candidate list goes through the crash routine, which ends the mode
                    // and returns false.
                    if (this.BeatPickerMode_beats_Legal.Any() == false)
                        return this.MouseMove_BeatPicker_Crash(null);

                    // Nearest legal position, as in the guide handler.
                    int closestIndex = this.BeatPickerMode_pos_legal.Min_Pos(a => Math.Abs(a - posCurr));
                    this.beatPicker_BeatAfter = this.BeatPickerMode_beats_Legal[closestIndex];


                }
                else if (this.beatPickerModeCurrent == BeatPickerMode.Beats_Before) 
                {
                    // Beats_Before picks the first legal position at or right of the mouse,
                    // falling back to the last one when the mouse is right of all of them.
                    // Example: legal 94, 108, 194 and 208 with the mouse at 150 picks index 2.
                    int isGreater = this.BeatPickerMode_pos_legal.IndexOf(a=>a >= posCurr);
                    if(isGreater == -1)
                        isGreater = this.BeatPickerMode_pos_legal.Length - 1;
                    this.beatPicker_BeatAfter = this.BeatPickerMode_beats_Legal[isGreater];
                }
                else if (this.beatPickerModeCurrent == BeatPickerMode.StartAndEndOfBars_BeforeAndAfterBarlines)
                {
                    // Barline candidates are built from this panel's barline marks and its bar
                    // context, not from the precomputed arrays.
                    MarkControl_Simple[] barlines =
                        this.Children.OfType<MarkControl_Simple>().Where(a => (a.M.MusicRepresentation as Mark).Marktype.IsBarline()).ToArray();


                    List<Tuple<int, float>> posTobeat = new List<Tuple<int, float>>();
                    Bar myBar = this.GetFirstParentOfType<BarControl>(true).b.b;
                    // BarNumber 0 marks the first bar, which gets an extra candidate at the left
                    // of the fixed beat below.
                    bool firstBar = myBar.BarNumber == 0;


                    if(firstBar)
                        posTobeat.Add(new Tuple<int, float>(this.posXCalculator.GetLeftOfBeat(0.1f), .1f));


                    ControlMusObjBase[] thirdBeatCondit = this.Children.OfType<MarkControl_Simple>().Where(a=>a.M.MusicRepresentation.beat.BeatSmallerThan(1)).ToArray();
                    ControlMusObjBase del = thirdBeatCondit.Max_Safe(a => true, a=>a.M.MusicRepresentation.beat);
                    // The latest beat among marks before beat 1, or 0 when there are none, gives a
                    // candidate at its right edge.
                    float endOf3rdBeat = del == null ? 0 : del.M.MusicRepresentation.beat;

                    posTobeat.Add(new Tuple<int, float>(this.posXCalculator.GetRightOfBeat(endOf3rdBeat), endOf3rdBeat));

                    // the closing barline
                    VR_MusObj closingBarline = barlines.Select(a => a.M).Last(a => a.MusicRepresentation.beat.BeatLargerThan(1));
                    // Candidate at the closing barline's left visible edge.
                    posTobeat.Add(this.XLinkedPanel_MouseMove_GetBeatAndPosition_Left(closingBarline));

                    // final item for last bar.
                    if (myBar.NextBar == null)
                        posTobeat.Add(this.XLinkedPanel_MouseMove_GetBeatAndPosition_Right(closingBarline));


                    // Only the last bar also gets the closing barline's right edge; the nearest
                    // candidate is then chosen by distance to the mouse x.
                    Tuple<int, float> min = GenMethods.Min(posTobeat, a => Math.Abs(a.Item1 - posCurr));
                    // The nearest candidate's list index minus 1 selects the location. For a first
                    // bar, indices 0 to 3 map to -1 to 2; for other bars, 0 to 2 map to -1 to 1.
                    // Example: in a middle bar the closing barline's left edge has index 1, giving
                    // 0 and Before.
                    int indexOfLocation = posTobeat.IndexOf(min) - 1;
                    if (indexOfLocation < 0)
                        if (firstBar)
                            this.StartAndEndOfBars_BeforeAndAfterBarlines = BeatPickerModeLocation.StartOfFirstThirdOfFirstBar;
                        else
                            this.StartAndEndOfBars_BeforeAndAfterBarlines = BeatPickerModeLocation.StartOfThirdOfFirstBar;

                    else if (indexOfLocation == 0)
                        if (firstBar)
                            this.StartAndEndOfBars_BeforeAndAfterBarlines = BeatPickerModeLocation.StartOfThirdOfFirstBar;
                        else
                            this.StartAndEndOfBars_BeforeAndAfterBarlines = BeatPickerModeLocation.Before;

                    else if(indexOfLocation == 1)
                        if(firstBar)
                            this.StartAndEndOfBars_BeforeAndAfterBarlines = BeatPickerModeLocation.Before;
                        else
                            this.StartAndEndOfBars_BeforeAndAfterBarlines = BeatPickerModeLocation.After;

                    else
                        this.StartAndEndOfBars_BeforeAndAfterBarlines = BeatPickerModeLocation.After;
                    

                    // After and StartOfThirdOfFirstBar both count as positions after a barline.
                    this.beatPicker_BeforeAndAfterBarlines_AfterBarline = this.StartAndEndOfBars_BeforeAndAfterBarlines == BeatPickerModeLocation.After || this.StartAndEndOfBars_BeforeAndAfterBarlines == BeatPickerModeLocation.StartOfThirdOfFirstBar;

                    // The picked beat and x come from the same candidate; ArrangeOverride uses the
                    // x.
                    this.beatPicker_BeatAfter = min.Item2;
                    this.beatPicker_BeforeAndAfterBarlines_location = min.Item1;
                }

                // Fires only when the beat differs from the value held before this evaluation.
                if(this.beatPicker_BeatAfter.BeatEquals(lastBeat) == false)
                    if (this.BeatPicker_BeatChanged != null)
                        this.BeatPicker_BeatChanged(this, new EventArgs_Generic<float>(this.beatPicker_BeatAfter));


                // Barline picking shows no rectangle, so no arrange is requested for it.
                if (this.beatPickerModeCurrent != BeatPickerMode.StartAndEndOfBars_BarlinePicking && this.beatPickerModeCurrent != BeatPickerMode.StartAndEndOfBars_BarlinePicking)
                    this.InvalidateArrange();

                return true;
            }
            catch (System.Exception ex)
            {
                // Any exception ends the modes and is logged, and the caller gets false.
                return this.MouseMove_BeatPicker_Crash(ex);
                
            }
        }

        private bool MouseMove_BeatPicker_Crash(Exception ex)
        {
            // Builds a diagnostic report, ends the beat and guide modes, asks the main control to
            // cancel its picker, and logs the report as non-fatal with user notification. Each
            // stage has its own try, so one failure is noted in the report while the other stages
            // still run.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("KNOWN BUG #456934987");

            try
            {
                this.EndBeatPickerMode();
                this.EndGuidePickerMode();
            }
            catch (Exception endEx)
            {
                sb.AppendLine("Crash trying to end beat or guide picker mode in catch: " + endEx.Message);
            }

            try
            {
                MainControl main = this.GetFirstParentOfType<MainControl>(true);
                if (main != null)
                {
                    main.EmergencyBeatOrBarPickerCancel();
                    // Whether a MainControl ancestor was found is recorded in the report.
                    sb.AppendLine("Has parent main control. Probably not virtualised");
                }
                else
                    sb.AppendLine("Has no parent main control! Probably virtualised");
            }
            catch 
            {
                sb.AppendLine("Crash trying to get MainControl");
            }

            try
            {
                sb.AppendLine("Bar: " + (this.bvr?.b == null ? "null" : this.bvr.b.ToString()));
                sb.AppendLine("Mode: " + this.beatPickerModeCurrent.ToString() + "\nGuidePickerMode: " + this.PlaybackModeOn.ToString());

                sb.AppendLine("BeatPickerMode_beats_Legal");
                sb.AppendLine(this.BeatPickerMode_beats_Legal == null ? "null " : this.BeatPickerMode_beats_Legal.Array2ConcatenatedString("\t"));

                sb.AppendLine("BeatPickerMode_pos_legal");
                sb.AppendLine(this.BeatPickerMode_pos_legal == null ? "null " : this.BeatPickerMode_pos_legal.Array2ConcatenatedString("\t"));

                sb.AppendLine("GuidePickerMode_beats_Legal");
                sb.AppendLine(this.GuidePickerMode_beats_Legal == null ? "null " : this.GuidePickerMode_beats_Legal.Array2ConcatenatedString("\t"));

                sb.AppendLine("GuidePickerMode_pos_legal");
                sb.AppendLine(this.GuidePickerMode_pos_legal == null ? "null " : this.GuidePickerMode_pos_legal.Array2ConcatenatedString("\t"));
            }
            catch { 
                sb.AppendLine("Crash writing extra data"); }

            
            // ex is null when this routine is called for an empty candidate list.
            ErrorLogger.LogError_NonFatal_OBSELETE(
                e: ex, 
                notifyUser: true, 
                sendTrueSaveFalse: false, 
                extraInfo: sb.ToString()


                  );
            // Always false, which StartBeatPickerMode passes on to its caller.
            return false;
        }

        private int GetXPos(MouseEventArgs e)
        {
            // A null e yields x 0. Positions are floored, so 12.9 becomes 12.
            return (int)Math.Floor(e == null ? 0 : e.GetPosition(this).X);
        }

        private int GetXPos(Point pt)
        {
            return (int)Math.Floor(pt.X);
        }

        private Tuple<int, float> XLinkedPanel_MouseMove_GetBeatAndPosition_Left(VR_MusObj a)
        {
            // Candidate x is the object's on-beat x plus its AOI left. Example: on-beat 200 with
            // AOI left -3 gives 197.
            return new Tuple<int, float>(
                this.posXCalculator.GetOnBeat(a.MusicRepresentation.beat) + a.AreaOfInfluence.Left,
                a.MusicRepresentation.beat);
        }

        private Tuple<int, float> XLinkedPanel_MouseMove_GetBeatAndPosition_Right(VR_MusObj a)
        {
            // Same as the left variant but adds the AOI right edge.
            return new Tuple<int, float>(
                this.posXCalculator.GetOnBeat(a.MusicRepresentation.beat) + a.AreaOfInfluence.Right,
                a.MusicRepresentation.beat);
        }


        #endregion MouseEvents

        #region PlayBackMode

        public void StartPlayBackMode(float firstplaybackBeat)
        {
            // Shows the rectangle at the first beat; the arrange request places it.
            this.playbackPicker.Visibility = System.Windows.Visibility.Visible;
            this.playbackPickerBeat = firstplaybackBeat;
            this.InvalidateArrange();
        }

        public void SetPlayBackModeBeat(float timing)
        {
            // Only a timing that matches a note in the bar moves the rectangle; any other timing
            // leaves it where it is.
            if(this.bvr.b.MyNotes.Any(a=>a.beat.BeatEquals(timing)))
            {
                this.playbackPickerBeat = timing;
                this.InvalidateArrange();
            }
        }

        public void EndPlayBackMode()
        {
            // Only hides the rectangle; the stored beat stays.
            this.playbackPicker.Visibility = Visibility.Collapsed;
        }

        #endregion PlayBackMode

        #region Invalidation
        internal void OnBarControlAttach(BarVisualRep b, Session sessionCurr)
        {
            // bvr and sess are stored first, because preparing the rectangles reads the session
            // and AddObj needs the calculator attached below.
            this.bvr = b;
            this.sess = sessionCurr;
            this.OnBarControlAttach_PrepRect(this.beatPicker);
            this.OnBarControlAttach_PrepRect(this.playbackPicker);
            this.AttachToPosXCalc(b.b.PosX);

            this.invalidate_checkPosX = false;
            this.invalidate_OldLineZero = null;
            this.InvalidateLayoutItems.Clear();
            // The bar's notifier is what posXCalculator_KeyXValChanged calls.
            this.LayoutInvalidated = b.NotifyLayoutInvalidated;
            // Objects are added only after the calculator is attached, since AddObj ignores them
            // otherwise.
            foreach (VR_MusObj obj in b.Kids)
                this.AddObj(obj);
        }


        private void OnBarControlAttach_PrepRect(Rectangle r)
        {
            // Picker width is twice the session's stem width.
            r.Width = this.sess.P.stemWidth * 2;
            r.Height = this.sess.Line2YPos(0, 10);
        }

        internal void OnBarControlDetach()
        {
            // Modes are ended first, so their handlers and subscribers are removed while bvr and
            // the calculator are still present.
            if (this.beatPickerModeCurrent != BeatPickerMode.Off)
            {
                this.EndBeatPickerMode();
            }

            if (this.guidePickerModeOn)
            {
                this.EndGuidePickerMode();
            }

            this.EndPlayBackMode();
            this.DetachFromPosXCalc();


            // A snapshot array is needed because RemoveChild changes Children during the loop.
            // Picker rectangles are not music-object controls, so they stay.
            VR_MusObj[] myChildren = this.Children.OfType<ControlMusObjBase>().Select(a => a.M).ToArray();
            for (int i = 0; i < myChildren.Length; i++)
                this.RemoveChild(myChildren[i]);


            // The calculator is cleared only after unsubscribing, so no position event reaches
            // this panel once LayoutInvalidated is null.
            this.posXCalculator = null;
            this.bvr = null;

            this.Invalidate_PosXPositions = null;

            this.invalidate_checkPosX = false;
            this.invalidate_OldLineZero = null;
            this.InvalidateLayoutItems.Clear();
            this.LayoutInvalidated = null;

            this.sess = null;
        }

        internal void AttachToPosXCalc(XPosCalculator2 newVal)
        {
            this.posXCalculator = newVal;

            // Baseline for the position comparison in CheckForInvalidateRequests.
            this.Invalidate_PosXPositions = this.posXCalculator.GetAllPositions();

            // Only RightChanged is observed; any right-edge change starts the position check.
            this.posXCalculator.RightChanged += this.posXCalculator_RightChanged;
        }

        internal void DetachFromPosXCalc()
        {
            if(this.posXCalculator != null)
                this.posXCalculator.RightChanged -= this.posXCalculator_RightChanged;
        }

        void posXCalculator_RightChanged(object sender, EventArgs_ChangedGeneric<int> e)
        {
            // Forwards to the shared handler with no args.
            this.posXCalculator_KeyXValChanged(null);
        }

        void posXCalculator_KeyXValChanged(EventArgs_AOIsNeedRecalculating e)
        {
            // The flag defers the actual comparison to CheckForInvalidateRequests, and
            // LayoutInvalidated lets the bar schedule that check. LayoutInvalidated must be
            // non-null, which holds between attach and detach.
            this.invalidate_checkPosX = true;
            this.LayoutInvalidated();

            // try to update guide picker mode beats if we are in such a mode.
            if (guidePickerModeOn)
            {
                // Guide beats are recomputed from the first music child's parent container, so
                // this needs at least one such child.
                this.GuidePickerMode_SetPickableBeats(this.Children.OfType<ControlMusObjBase>().First().M.ParentContainer);
            }
        }

        internal void CheckForInvalidateRequests()
        {
            // A changed position set invalidates measure and skips the rest. Otherwise a changed
            // line zero or changed areas of influence invalidate arrange or measure. Queued
            // requests and the position flag are cleared in all cases.
            bool invalidatedMeasure = false;


            if (invalidate_checkPosX)
            {
                // Skipped after detach, when the snapshot is null. Positions are compared element
                // by element against the last snapshot.
                if (this.Invalidate_PosXPositions != null
                    && !this.posXCalculator.GetAllPositions().
                        ArrayContentsMatch(this.Invalidate_PosXPositions)
                        
                    )
                {
                    // recalculate using bars measure-method
                    this.InvalidateMeasure();
                    invalidatedMeasure = true;
                }
            }

            if (!invalidatedMeasure)
            {
            
                bool invalidatedArrange = false;
           
                // Applies only when an old line-zero value has been recorded.
                if (
                    this.invalidate_OldLineZero.HasValue &&
                        this.invalidate_OldLineZero != this.bvr.LineZeroPos
                    )
                {
                    // recalculate using bars measure-method
                    this.InvalidateArrange();
                    invalidatedArrange = true;
                }

                // Entries whose area did not change are ignored.
                foreach (AOIChangedEntry itm in this.InvalidateLayoutItems)
                {
                    if (itm.obj2Invalidate.AreaOfInfluence != itm.AOIB4Change)
                    {
                        if (itm.invalidateArrangeRatherThanMeasure)
                        {
                            // The loop continues after an arrange request, so a later entry can
                            // still require a measure.
                            if (!invalidatedArrange)
                            {
                                this.InvalidateArrange();
                                // dont set to true to keep checking invalid measure reqs!
                            }
                        }
                        else
                        {
                            // A measure implies a new arrange, so the first measure request ends
                            // the loop.
                            this.InvalidateMeasure();
                            break;
                        }
                    }
                }  
            }

            // Everything pending is dropped, including entries after a break.
            this.invalidate_checkPosX = false;
            this.InvalidateLayoutItems.Clear();
        }
        #endregion Invalidation
    }
}
