/*
 * Holds one sub-row of a page: the bars placed on it, grouped by bar number with one bar per
 * voice, plus margins, stave geometry and an optional title. Y positions come from a zero line and
 * a fixed line spacing. RecalcBounds rebuilds the music and overall bounds from every bar's area
 * of influence and places the title. It can also shift the sub-row and raise ShiftedDown so
 * listeners learn how far this sub-row's bottom dropped. AddMusic appends a group of bars, tidies
 * the previous last group and reattaches one voice renderer per voice over the whole bar range.
 * RowDetails carries per-row flags and a sub-row count.
 */
using DRWPF.SydeRio;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Publisher
{
    /// <remarks>
    /// Row = Line - surely?
    ///     
    /// Sub-Row = the lines on which music is written (1 in a 'normal row', 2 in a 'piano and cello row')
    /// </remarks>
    internal struct RowDetails
    {
        private const int mostRecentFileVersion = 1;
        internal bool StartsNewPage;
        internal bool StartsNewSection;
        internal int noSubrows;
        /// <summary>
        /// Copies the flags and count straight into the fields with no validation, so a zero or
        /// negative count is stored as given.
        /// </summary>
        internal RowDetails(bool mustBeAtTopOfPage, bool firstRowOfSection, int numberOfSubRows)
        {
            this.StartsNewPage = mustBeAtTopOfPage;
            this.StartsNewSection = firstRowOfSection;
            this.noSubrows = numberOfSubRows;
        }
    }

    internal class SubRow : DRWPF.ControlLibrary.SafeActionObjectDud, IDisposable
    {
        private const int mostRecentFileVersion = 1;


        /// <summary>
        /// Each entry holds one bar number's bars, one per voice, in the order they were added;
        /// positions within an entry line up with VoiceVR.
        /// </summary>
        private List<Bar[]> _music = new List<Bar[]>();
        internal List<Bar[]> Music { get { return _music; } }
        public SubRowControl Control;
        /// <summary>
        /// One renderer per voice, created on the first AddMusic call and sized by that call's bar
        /// count.
        /// </summary>
        public DRWPF.ControlLibrary.VR_Voice[] VoiceVR;
        private DRWPF.Templates.TemplateItem _title;
        internal DRWPF.Templates.TemplateItem Title
        {
            get { return _title; }
            private set { _title = value; }
        }
        /// <summary>
        /// Y of stave line zero; every line position is an offset from it, so changing it moves the
        /// whole stave.
        /// </summary>
        private int _lineZeroPosition;

        internal RectangleInt Bounds;
        internal RectangleInt MusicBounds;
        internal int LineZeroPos
        {
            get { return _lineZeroPosition; }
            set { _lineZeroPosition = value; }
        }

        private int distBetweenLines;
        private int subRowNo;

        /// <summary>
        /// While set, bounds still change but ShiftedDown is not raised.
        /// </summary>
        internal bool suppressRowsShiftedEvent;
        internal EventHandler<EventArgs_SubRowsShiftedDown> ShiftedDown;

        private int marginL; 
        private int marginLMusic;
        private int marginR;
        private int marginRMusic;

        public int MarginL { get { return marginL; } }
        public int MarginLMusic { get { return marginLMusic; } }
        public int MarginR { get { return marginR; } }
        public int MarginRMusic { get { return marginRMusic; } }

        internal SubRow(int marginLeft, int marginRight, int musicMarginLeft, int topOfBounds, int distanceBetweenLines, int subRowNumber, DRWPF.Templates.TemplateItem title)
        {
            SubRowCommon(marginLeft, marginRight, musicMarginLeft, distanceBetweenLines, subRowNumber, topOfBounds, title);
        }

        /// <summary>
        /// Sets the fields, then recalculates bounds with pushDown, which may move the zero line
        /// and raise ShiftedDown unless it is suppressed.
        /// </summary>
        internal void SubRowCommon(int marginLeft, int marginRight, int musicMarginLeft, int distanceBetweenLines, int subRowNumber, int topOfBounds, DRWPF.Templates.TemplateItem title)
        {
            SubRowCommon_Common(marginLeft, marginRight, musicMarginLeft, distanceBetweenLines, subRowNumber, topOfBounds, title);
            RecalcBounds(true, true);
        }
        internal void SubRowCommonXML(int marginLeft, int marginRight, int musicMarginLeft, int distanceBetweenLines, int subRowNumber, int topOfBounds, DRWPF.Templates.TemplateItem title, List<List<Bar>> musik, bool suppressShift)
        {
            SubRowCommon_Common(marginLeft, marginRight, musicMarginLeft, distanceBetweenLines, subRowNumber, topOfBounds, title);
            // Each inner list is copied into an array. The flag ends as suppressShift, which then
            // decides whether the final RecalcBounds raises ShiftedDown.
            this.suppressRowsShiftedEvent = true;
            _music = new List<Bar[]>(musik.Count);
            foreach (var b in musik)
            {
                _music.Add(b.ToArray());
            }
            this.suppressRowsShiftedEvent = suppressShift;
            RecalcBounds(true, true);
        }

        internal void SubRowCommon_Common(int marginLeft, int marginRight, int musicMarginLeft, int distanceBetweenLines, int subRowNumber, int topOfBounds, DRWPF.Templates.TemplateItem title)
        {
            this.distBetweenLines = distanceBetweenLines;
            this.subRowNo = subRowNumber;

            SetMarginL(marginLeft, musicMarginLeft, false);
            // The right music margin gets the same value as the absolute right margin; both
            // setters skip recalculation because the callers do it afterwards.
            SetMarginR(marginRight, marginRight, false);
            Title = title;

            // Only the Y of Bounds and MusicBounds is set here; their other fields keep their
            // values until RecalcBounds.
            LineZeroPos = topOfBounds;

            this.Bounds.Y = topOfBounds;
            this.MusicBounds.Y = this.Bounds.Y;
        }

        /// <summary>
        /// Returns 0 when there is no music. Otherwise it measures whole bars from the first bar of
        /// the first group to the first bar of the last group and discards the repeat offset list
        /// the arranger fills.
        /// </summary>
        internal float GetWidthBetweenBarlines_Outside()
        {
            if (this.Music != null && this.Music.Any())
            {
                Bar rightBar = this.Music.Last()[0];
                var repeatBarLineOffsetStoryLocal = new List<int>();
                return DRWPF.ControlLibrary.Arranger_Control.DistanceBetween_WholeBars(this.Music[0][0], rightBar, ref repeatBarLineOffsetStoryLocal, true);
            }
            else
            {
                return 0;
            }
        }
 
        /// <summary>
        /// Only LEFT and RIGHT are handled; any other side changes nothing.
        /// </summary>
        internal void SetMarginValue(int absMargin, int musicMargin, Side s, bool recalcBounds)
        {
            switch (s)
            {
                case Side.LEFT:
                    SetMarginL(absMargin, musicMargin, recalcBounds);
                    break;
                case Side.RIGHT:
                    SetMarginR(absMargin, musicMargin, recalcBounds);
                    break;
            }
        }

        /// <summary>
        /// Recalculating here never pushes down, so a margin change alone never raises ShiftedDown.
        /// </summary>
        internal void SetMarginR(int absRight, int musicRight, bool recalcBounds)
        {
            this.marginR = absRight;
            this.marginRMusic = musicRight;
            if (recalcBounds)
            {
                this.RecalcBounds(false, false);
            }
        }
        internal void SetMarginL(int absLeft, int musicLeft, bool recalcBounds)
        {
            this.marginL = absLeft;
            this.marginLMusic = musicLeft;
            if (recalcBounds)
            {
                this.RecalcBounds(false, false);
            }
        }
        public float Line2YPos(sbyte lineNo, float yOffset)
        {
            return LineZeroPos + lineNo * this.distBetweenLines + yOffset;
        }
        /// <summary>
        /// Inverse of Line2YPos, with the division done in float: y 112 with zero at 100 and
        /// spacing 5 gives 2.4, so floor gives 2 and the ceiling version gives 3. The ceiling
        /// version ignores its row argument.
        /// </summary>
        private sbyte YPos2Line_floor(float y)
        {
            return (sbyte)Math.Floor((y - LineZeroPos) / this.distBetweenLines);
        }
        private sbyte YPos2Line_ceil(float y, int row)
        {
            return (sbyte)Math.Ceiling((y - LineZeroPos) / this.distBetweenLines);
        }
        /// <summary>
        /// The integer top and bottom are summed and then halved in float, so top 10 and bottom 15
        /// give 12.5.
        /// </summary>
        private float SubRowCentre_Y()
        {
            return (this.Bounds.Bottom + this.Bounds.Top) / 2f;
        }

        internal void AddMusic(Bar[] barsOfTheSameNo, int thisRowsPageNo, int thisRowsRowNo, bool recalcBoundsAndPushDown)
        {
            // Each bar is stamped with this sub-row's page, row and sub-row location before it is
            // stored.
            Location_Doc loc = new Location_Doc(thisRowsPageNo, thisRowsRowNo, this.subRowNo);
            foreach (Bar b in barsOfTheSameNo)
            {
                b.SetRow(loc, false);
            }
            // When music already exists, the previous last group loses its end stub marks. This
            // runs inside a safe action registered with the session, and each bar's renderer is
            // wrapped in its own start and end.
            if (this.Music.Any())
            {
                Session global = this.Music[0][0].GetSession();
                global.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.c_03_Diff_Doc_Diff_Bar_Contents, SafeActionType.MISCELLANEOUS_02);
                GenMethods.ForEach(this.Music.Last(), a =>
                {
                    a.VR.StartSafeAction_InternalOnly();
                    a.RemoveEndStubMarks();
                    a.VR.EndSafeAction();
                });
                global.SafeActionHelper_Global.DeRegisterSafeAction(this);
            }
            Music.Add(barsOfTheSameNo.ToArray());
            if (this.VoiceVR == null)
            {
                // The array length is fixed by the first group added, so later groups must not
                // hold more bars than that or indexing fails.
                this.VoiceVR = new DRWPF.ControlLibrary.VR_Voice[barsOfTheSameNo.Count()];
            }
            for (int i = 0; i < barsOfTheSameNo.Length; i++)
            {
                if (this.VoiceVR[i] == null)
                {
                    this.VoiceVR[i] = new DRWPF.ControlLibrary.VR_Voice();
                }
                else
                {
                    this.VoiceVR[i].Detach();
                }
                // Each voice renderer is detached if it already exists, then reattached over the
                // whole bar range from the first group's bar number to the last, so groups for
                // bars 5 to 8 give 5 and 8.
                this.VoiceVR[i].Attach(this.Music[0][i].parentVoice, this.Music[0][0].BarNumber, this.Music.Last()[0].BarNumber);
            }
            if (recalcBoundsAndPushDown)
            {
                this.RecalcBounds(true, true);
            }
        }

        internal void RecalcBounds(bool pushDown, bool maintainSameSubRowTopIfpushDown)
        {
            int oldTop = Bounds.Top;
            int oldBottom = Bounds.Bottom;
            // A stave is ten line spacings high. The blank rectangle, one unit wide at the music
            // margin, keeps the bounds at least stave-sized even when the bars are smaller or
            // absent.
            int staveHeight = distBetweenLines * 10;
            RectangleInt blankMusBounds = new RectangleInt(this.MarginLMusic, LineZeroPos, 1, staveHeight);

            if (this.Music.Any())
            {
                var bars = this.Music.SelectMany(a => a).ToArray();
                // Music bounds are the union of the blank stave rectangle and every bar's area of
                // influence, measured against the current zero line.
                RectangleInt[] musicBounds = bars.Select(a => a.VR.GetAOI_Bar(true, LineZeroPos)).ToArray();
                int musicLeft = Math.Min(blankMusBounds.Left, musicBounds.Min(a => a.Left));
                int musicTop = Math.Min(blankMusBounds.Top, musicBounds.Min(a => a.Top));
                int musicRight = Math.Max(blankMusBounds.Right, musicBounds.Max(a => a.Right));
                int musicBottom = Math.Max(blankMusBounds.Bottom, musicBounds.Max(a => a.Bottom));
                MusicBounds = RectangleInt.FromLTRB(musicLeft, musicTop, musicRight, musicBottom);
            }
            else
            {
                MusicBounds = blankMusBounds;
            }
            // Overall bounds widen the music bounds out to the left and right margins but keep the
            // music's vertical extent.
            Bounds = RectangleInt.FromLTRB(Math.Min(MusicBounds.Left, MarginL), this.MusicBounds.Y, Math.Max(MusicBounds.Right, MarginR), MusicBounds.Bottom);

            if (this.Title != null)
            {
                int titleTop = (int)Math.Round(this.Line2YPos(5, 0) - this.Title.VR.GetHeight() / 2);
                int titleLeft = (int)Math.Round(this.MarginL + this.Title.VR.GetWidth() / 2);
                this.Title.LocationTopCentre = new PointInt(titleLeft, titleTop);
            }
            if (pushDown)
            {
                // When the old top is kept, the sub-row shifts back by how far its top rose, and
                // extHeight is how far the bottom ends up below the old bottom: old top 100 and
                // bottom 150, new top 90 and bottom 150, give a shift of 10 and extHeight 150 + 10
                // - 150 = 10.
                int shiftDownThisMuch = maintainSameSubRowTopIfpushDown ? oldTop - Bounds.Top : 0;
                int extHeight = this.Bounds.Bottom + shiftDownThisMuch - oldBottom;
                ShiftDown(shiftDownThisMuch, extHeight);
            }
        }

        /// <summary>
        /// Moves this sub-row without further pushing, then tells listeners how far its bottom
        /// dropped. Nothing is raised when the event is suppressed, has no handler or the bottom
        /// did not move.
        /// </summary>
        private void ShiftDown(int shiftThisDownBy, int amountBottomHasBeenLowered)
        {
            ShiftDown(shiftThisDownBy, false);
            if (!suppressRowsShiftedEvent && this.ShiftedDown != null && amountBottomHasBeenLowered != 0)
            {
                this.ShiftedDown(this, new EventArgs_SubRowsShiftedDown(this.subRowNo, amountBottomHasBeenLowered));
            }
        }
        /// <summary>
        /// Shifts (whole subrow downwards, including its barlines etc., and other stuff shifted down as a result of making the bottom of this one lower).
        /// Doesn't shift stuff 'further up the subrow', ie. music belonging to earlier bars (unless that music itself happens to overlay stuff belonging to a later bar)
        /// </summary>
        internal void ShiftDown(int shiftDownThisMuch, bool pushDownLaterSubRows)
        {
            // A zero shift returns at once. Otherwise the recalculation never keeps the old top,
            // so it cannot shift again, and with pushDownLaterSubRows it reports only the bottom's
            // change.
            if (shiftDownThisMuch != 0)
            {
                this.LineZeroPos += shiftDownThisMuch;
                RecalcBounds(pushDownLaterSubRows, false);
            }
        }

        internal void HideUneccessaryLeftBarlines()
        {
            // Starts at the second group so the first bar on the sub-row keeps its opening
            // barline. In later bars the first barline mark at beat 0 is set never to draw rather
            // than removed.
            for (int mi = 1; mi < this.Music.Count; mi++)
            {
                foreach (var bar in this.Music[mi])
                {
                    Mark tlm = bar.MyMarks.Marks.FirstOrDefault(a => a.Marktype.IsBarline() && a.beat.BeatsEqual(0)); //top barline since engine always processes top to bottom
                    if(tlm != null)
                    {
                        tlm.SetDontDraw_NeverDraw(true);
                    }
                }
            }
        }

        public void Dispose()
        {
            // Detaches each voice renderer and drops the control and the bar list; unlike
            // RemoveAllMusic, it leaves the bars' contents alone.
            if(this.VoiceVR != null)
            {
                GenMethods.ForEach(this.VoiceVR, a =>
                {
                    a.Detach();
                });
            }
            this.Control = null;
            this.Music.Clear();
        }

        internal void RemoveAllMusic(bool disposeItems)
        {
            // Walks the groups from last to first, clearing each bar's content before emptying the
            // list; voice renderers stay attached.
            for (int mi = _music.Count - 1; mi >= 0; mi--)
            {
                foreach (var bar in _music[mi])
                { //bars don't know about extrabars (extrabars isn't a class, it's just made of bars, so you have to do this from subrow level not bar)
                    bar.RemoveAllMusic(disposeItems);
                }
            }
            _music.Clear();
        }
    }
}
