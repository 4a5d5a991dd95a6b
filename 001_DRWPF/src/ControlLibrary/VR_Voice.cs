/*
 * Tracks the on-screen layout of one Voice, meaning the horizontal place of each bar, the total
 * extent width, and the vertical offset of stave line zero. Attach links it to a Voice and listens
 * for bars being added or removed. Each change calls InvalidateSize, which goes through the
 * session's global safe-action helper, and the helper's EndSafeAction_ToDo callback runs
 * RecalcSize. RecalcSize refreshes left positions and width, then line zero and bottom, and asks
 * the Control to remeasure when either changed. Guide-note line limits are cached lazily and
 * recomputed after InvalidateGuideNoteMaxAndMin.
 */
namespace DRWPF.ControlLibrary
{
    using DRWPF.SydeRio;
    using ProtoBuf;
    using Sanford.Multimedia.Midi;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using SCG = System.Collections.Generic;

    [ProtoContract]
    public partial class VR_Voice : SafeActionObjectDud, IDocumentComponentSurrogate, ISafeActionPerformer, ISafeActionObject
    {
        // NON-SERIALISED
        public VirtualisedPanel_Voice Control;

        /// <summary>
        /// Set by Attach and cleared by Detach; most members read it directly, so they need an
        /// attached voice.
        /// </summary>
        Voice _music;

        float _lineZeroPos = 0f;

        // NON-PERSISTANT MEMBERS
        sbyte guideNoteHighestAllowed_StemsDown;
        /// <summary>
        /// These limits are valid only while guideNoteRestrictionsInvalid is false.
        /// </summary>
        sbyte guideNoteHighestAllowed_StemsUp;
        sbyte guideNoteLowestAllowed;

        // NON-SERIALISED METADATA
        Size _size;
        /// <summary>
        /// Zoom-scaled left edge of each bar by index; ExtendWidthForFreeText indexes into it, so
        /// CalculateExtent refreshes it before that call.
        /// </summary>
        List<double> _leftPositions_LastCalculated = new List<double>();
        public double ExtentWidth { get; private set; }
        double _zoom = 1.0;

        /// <summary>
        /// Starts true so the first limit query computes the values.
        /// </summary>
        bool guideNoteRestrictionsInvalid = true;


        public Voice Music
        {
            get
            {
                return _music;
            }
        }
        IDocumentComponent IDocumentComponentSurrogate.MusicRepresentation
        {
            get
            {
                return _music;
            }
        }
        public float LineZeroPos
        {
            get
            {
                return _lineZeroPos;
            }
        }
        public IEnumerable<double> LeftPositions_LastCalculated
        {
            get
            {
                return _leftPositions_LastCalculated;
            }
        }

        public double Zoom
        {
            get
            {
                return _zoom;
            }
            set
            {
                // Only a real change invalidates, so assigning the same zoom queues no
                // recalculation.
                if (_zoom != value)
                {
                    _zoom = value;
                    this.InvalidateSize();

                    if (Control != null)
                        Control.NotifyZoomChanged();
                }
            }
        }

        public Size Size
        {
            get
            {
                return _size;
            }
        }

        public VR_Voice()
            : base()
        {
        }

        public void Attach(Voice voice)
        {
            _music = voice;
            _music.VR_Display = this;

            _music.Bars.CollectionChanged_Suppressable += bars_ItemsAddedOrRemoved;
            // The setter invalidates only if the zoom differs from the current one, so the
            // unconditional InvalidateSize below still schedules the first layout when both are
            // 1.0.
            this.Zoom = MainControl.Zoom;

            this.InvalidateSize();
        }
        
        public void Detach()
        {
            // Unsubscribe while _music is still set, because the subscription lives on its Bars
            // collection.
            _music.Bars.CollectionChanged_Suppressable -= bars_ItemsAddedOrRemoved;
            _music.VR_Display = null;
            _music = null;
        }

        private void bars_ItemsAddedOrRemoved(object sender, object e)
        {
            this.InvalidateSize();
        }

        private void PosX_RightChanged(object sender, EventArgs_ChangedGeneric<int> e)
        {
            this.InvalidateSize();
        }
        
        public IEnumerable<Bar> GetItemsAsBar()
        {
            return this.Music.Bars;
        }
        
        public void InvalidateSize()
        {
            // No size work happens here; the recalculation runs later through EndSafeAction_ToDo,
            // the ISafeActionPerformer callback for this InvalidateExtents registration.
            SafeActionHelper b = this.GetSession().SafeActionHelper_Global;
            b.RegisterSafeAction(this, null, SafeActionType.InvalidateExtents);
            b.DeRegisterSafeAction(this);
        }

        void ISafeActionPerformer.EndSafeAction_ToDo()
        {
            // Skipped once detached or disposed, since RecalcSize walks Music's bars.
            if (Music != null && !Music.IsDisposed)
                this.RecalcSize();
        }

        public void RecalcSize()
        {
            // Order matters: CalculateExtent sets ExtentWidth, which feeds _size, and CalcLineZero
            // supplies the height.
            var oldSize = _size;

            // ExtentWidth
            this.CalculateExtent();

            // LineZeroPos
            double offsetBelow;
            float oldLineZeroPos = _lineZeroPos;
            // Passing the field as out makes the assignment inside CalcLineZero land in
            // _lineZeroPos at once, so its later Line2YPos call already uses the new line zero.
            this.CalcLineZero(out _lineZeroPos, out offsetBelow);

            _size = new Size(this.ExtentWidth, offsetBelow);

            if (this.Control != null)
                if (oldSize != _size || oldLineZeroPos != _lineZeroPos)
                    this.Control.InvalidateMeasure();
        }

        public void InvalidateGuideNoteMaxAndMin()
        {
            this.guideNoteRestrictionsInvalid = true;
        }
        internal sbyte GetGuideNoteHighestAllowedLine(StemDirection sd)
        {
            // Recomputed on demand, not when invalidated.
            if (this.guideNoteRestrictionsInvalid) this.CalcGuideNoteMaxAndMin();

            // Down uses the stems-down limit; up (None is up) the stems-up limit.
            if (sd != StemDirection.None)
                return guideNoteHighestAllowed_StemsDown;
            else
                return guideNoteHighestAllowed_StemsUp;
        }
        internal sbyte GetGuideNoteLowestAllowedLine()
        {
            if (this.guideNoteRestrictionsInvalid) this.CalcGuideNoteMaxAndMin();

            return guideNoteLowestAllowed;
        }
        public void CalcGuideNoteMaxAndMin()
        {
            // Only noteheads and rests not marked DontDraw take part; with none, Min and Max below
            // throw InvalidOperationException on the empty sequences.
            var drawnNotes = _music.Bars.SelectMany((aBar) => aBar.MyNotes.Where((a) => (a is Notehead || a is Rest) && !a.DontDraw)).ToArray();
            List<MusObj_NoteType> inverse, notInverse;

            GenMethods.Split(drawnNotes, (a) => a is Rest || a.StemDirection == StemDirection.None, out inverse, out notInverse);
            var abovePossibleMin = inverse.Select((a) => (sbyte)(a.line - 2)).Concat(notInverse.Select((a) => (sbyte)(a.line + 4)));
            this.guideNoteHighestAllowed_StemsUp = Math.Min(abovePossibleMin.Min(), _music.StaveLine_Top);

            var belowPossibleMin = inverse.Select((a) => (sbyte)(a.line - 6)).Concat(notInverse.Select((a) => (sbyte)(a.line - 2)));
            this.guideNoteHighestAllowed_StemsDown = Math.Min(belowPossibleMin.Min(), _music.StaveLine_Top);

            IEnumerable<sbyte> lineNumbers = drawnNotes.Select((a) => a.line);
            // The lowest limit is the largest drawn line number, and at least StaveLine_Bottom.
            this.guideNoteLowestAllowed = Math.Max(lineNumbers.Max(), _music.StaveLine_Bottom);

            guideNoteRestrictionsInvalid = false;
        }

        public int GetItemsCount()
        {
            return this.GetItemsAsBar().Count();
        }
        private void CalculateExtent()
        {
            var oldExtentWidth = this.ExtentWidth;

            this._leftPositions_LastCalculated = GetLeftPositions();

            ExtentWidth = 0;
            double RHSWithoutFreeText = 0;

            if (this.Music != null)
            {
                Bar[] theseBars = this.GetItemsAsBar().ToArray();

                for (int i = 0; i < theseBars.Length; i++)
                {
                    var theseBarVR = theseBars[i].VR;
                    var thisBar = theseBarVR.b;                        
                    // The last bar may be wider than its PosX right edge because of text, so its
                    // width is rounded up and the larger value is taken. For example, rights of
                    // 100 and 120 plus a last bar of 80 with text 95.3 give 316, or 474 at zoom
                    // 1.5.
                    if (i == theseBars.Length - 1)
                    {
                        RHSWithoutFreeText += Math.Max(thisBar.PosX.RightLastSentOut, Math.Ceiling(theseBarVR.widthIncludingText_LastCalculated));
                    }
                    else
                    {
                        RHSWithoutFreeText += thisBar.PosX.RightLastSentOut;
                    }
                }
                RHSWithoutFreeText *= this.Zoom;
                // For an empty voice, workBackwardFromIndex is -1 and the free-text loop never
                // runs, so the width stays 0.
                ExtentWidth = (int)Math.Ceiling(ExtendWidthForFreeText(RHSWithoutFreeText, 0, theseBars.Length - 1));
            }                                   

            // The parent panel is remeasured only when the rounded width actually changed.
            if (ExtentWidth != oldExtentWidth && Control != null && Control.Parent != null)
                ((Control.Parent as FrameworkElement)).InvalidateMeasure();
        }

        public double GetOverhangWidth_MarksOnly(BarControl child)
        {
            // (So only need to deal with text overlaying right hand barlines, but not figures. Also only need to deal with child[i] overlaying
            // child[i + 1], but not child[i + 2], etc. This is not as useful going into the future, but it is the smallest amount of work to do
            // at this point.)

            // (also *assumes* no right hand barline junkers)

            {
                var bar = child.b.b;
                // Only marks sitting at the bar's end beat are considered.
                var allMarks = bar.MyMarks.Marks.Where((a) => a.beat.BeatEquals(bar.TimeSig.EndOfBar)).ToArray();
                var allBarlines = allMarks.Where((a) => a.Marktype.IsBarline()).ToArray();
                var notBarlines = allMarks.Except(allBarlines);
                if (notBarlines.Any())
                {
                    // If non-barline marks exist but no barline does, Max on the empty barline set
                    // throws InvalidOperationException.
                    double allBarlineAOLRightMax = allBarlines.Max((a) => a.VR.AreaOfInfluenceDouble_Group_X.Right);
                    double notBarlinesAOLRightMax = notBarlines.Max((a) => a.VR.AreaOfInfluenceDouble_Group_X.Right);

                    // How far end-of-bar marks reach past the barline, scaled by zoom and never
                    // negative.
                    return Math.Max(notBarlinesAOLRightMax - allBarlineAOLRightMax, 0) * this.Zoom;
                }
            }
            return 0;
        }

        public double ExtendWidthForFreeText(double width, int mostLeftwardToCheckAllowed_SLOnly, int workBackwardFromIndex)
        {
            // Free text of earlier bars can overhang the last bar, so the last 2 (low-CPU) or 4
            // bars are checked.
            int stopCheckingNextBarVR_At = ControlSettings.S.UseLowCPUOptions ? 2 : 4;
            {
                Bar[] music = _music.Bars.ToArray();
                // Example: workBackwardFromIndex 9 with limit 4 gives stopAt 5 and checks bars 9
                // to 6. With mostLeftwardToCheckAllowed_SLOnly 8, stopAt is 7 and only bars 9 and
                // 8 are checked.
                int stopAt = Math.Max(workBackwardFromIndex - stopCheckingNextBarVR_At, mostLeftwardToCheckAllowed_SLOnly - 1);
                for (int i = workBackwardFromIndex; i > stopAt; i--)
                {
                    var lhs = this._leftPositions_LastCalculated[i];                    
                    // The right edge with text is the bar's left position plus its zoomed
                    // text-inclusive width, and the width grows to the farthest one.
                    double rhs = lhs + (music[i].VR.widthIncludingText_LastCalculated * this.Zoom);
                    if (rhs > width)
                        width = rhs;
                }
            }
            return width;
        }

        public List<double> GetLeftPositions()
        {
            return GetLeftPositions((a) => true);
        }
        public List<double> GetLeftPositions(Func<double, bool> continueWhileRHSTrue)
        {
            return GetLeftPositions(0, continueWhileRHSTrue, this.GetItemsAsBar().ToArray(), this.Zoom);
        }
        public static List<double> GetLeftPositions(double startAt, Func<double, bool> continueWhileRHSTrue, Bar[] music, double Zoom)
        {
            List<double> retVal = new List<double>();
            double currentOffset_interim = startAt;

            for (int i = 0; i < music.Count(); i++)
            {
                var b = music[i];
                var bVR = b.VR;

                double barWidth;
                // The last bar's width comes from its control's DesiredSize when one exists,
                // otherwise from the larger of its PosX right edge and its measured width. Other
                // bars use the PosX right edge.
                if (i == music.Count() - 1)
                {
                    if (bVR.control == null)
                        barWidth = (int)Math.Max(b.PosX.RightLastSentOut, Math.Ceiling(bVR.size_LastCalculated.Width));
                    else
                        barWidth = (int)Math.Ceiling(bVR.control.DesiredSize.Width);
                }
                else
                {
                    if (bVR.control == null)
                        barWidth = b.PosX.RightLastSentOut;
                    else
                        barWidth = bVR.b.PosX.RightLastSentOut;
                }

                barWidth *= Zoom;

                // Stops at the first bar whose right edge fails the predicate, so the list can
                // hold fewer entries than there are bars. Example: startAt 0, zoom 2, widths 50
                // and 60 give [0, 100].
                if (!continueWhileRHSTrue.Invoke(currentOffset_interim + barWidth))
                    break;
                else
                {
                    retVal.Add(currentOffset_interim);
                    currentOffset_interim += barWidth;
                }
            }
            return retVal;
        }
        
        private void CalcLineZero(out float lineZero, out double bottom)
        {
            BarVisualRep[] music;
            {
                var underlyingData = this.GetItemsAsBar().Select((a) => a.VR).ToArray();
                music = underlyingData;
            }
            lineZero = 0;

            if (music.Any())
                lineZero = (float)Math.Max(lineZero, music.Max((a) => a.LineZeroPos) * Zoom);
            else
                lineZero = 0;

            // The copy exists because C# lambdas cannot capture out parameters.
            var lineZero2 = lineZero;
            // Bottom is the deepest bar extent below the shared line-zero, 0 for an empty voice.
            bottom = music.Length == 0 ? 0 : music.Max((a) => lineZero2 + (a.Bottom - a.Top - a.LineZeroPos) * Zoom);

            // StaveDraw
            var sp = IDocumentComponent_ExtensionMethods.GetSession(this).P;
            var from = sp.StaffLineWidth * Zoom;

            // Seems we get in this routine before ExtentHeight etc. has been recalculated
            // so the EnsureSendOutBound has no idea about the VerticalOffset, etc. :)
            bottom = Math.Max(bottom, this.Line2YPos(this._music.StaveLine_Bottom, 0) + (from) / 2.0);
        }
        public float Line2YPos(sbyte lineNo, float yOffset = 0)
        {
            return this.GetSession().Line2YPos(this._lineZeroPos, lineNo, yOffset, (float)Zoom);
        }
        /// <summary>
        /// The line number of the space or staff surrounding the mouse position. (If it's between the a line, it returns the line)
        /// </summary>
        public sbyte YPos2Line_round()
        {
            return (sbyte)Math.Round((Mouse.GetPosition(this.Control).Y - this.LineZeroPos) / (this.GetSession().P.distBetweenLines * _zoom));
        }
        sbyte YPos2Line_floor(float y)
        {
            // Floor gives the smaller line number when y falls between lines; YPos2Line_ceil gives
            // the larger.
            return (sbyte)Math.Floor((y - this._lineZeroPos) / this.GetSession().P.distBetweenLines);
        }
        sbyte YPos2Line_ceil(float y, int row)
        {
            return (sbyte)Math.Ceiling((y - this._lineZeroPos) / this.GetSession().P.distBetweenLines);
        }
    }
}
