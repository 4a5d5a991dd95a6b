/*
 * Builds a score row as a vertical stack of SubRows that all start their music at one x position,
 * works out how wide the space before the music must be, and keeps the row's bounds as the union
 * of its subrows' bounds. Every constructor funnels into RowCommon, which first stores the session
 * and margins (RowCommon_Common), then sizes the text and bracket area (CalcWidthB4MusicStarts
 * reads the session through docSettings), and only then stacks the subrows top-down. Each subrow's
 * ShiftedDown event is wired to SubRowShifted, which pushes every later subrow down by the same
 * amount. ShiftDown moves the whole row and reports it through the row's own ShiftedDown event.
 */
namespace Publisher
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Collections;
    using DRWPF.SydeRio;
    using DRWPF;
    using System.Windows;
    using DRWPF.ControlLibrary;
    using DRWPF.Templates;

    /// <summary>
    /// This class is the whole row of both music and texts.
    /// </summary>
    internal class Row : SafeActionObjectDud, IDisposable
    {
        #region Public Events

        /// <summary>
        /// Raised by ShiftDown with this row's number and the shift amount, unless
        /// suppressRowsShiftedEvent is set.
        /// </summary>
        internal EventHandler<EventArgs_RowsShiftedDown> ShiftedDown;

        #endregion

        #region Public Fields

        private const int mostRecentFileVersion = 1;

        /// <summary>
        /// Ordered top to bottom. The list index is the index given to each SubRow's constructor,
        /// and AddMusic uses it to pair each set of bars with a subrow.
        /// </summary>
        internal List<SubRow> SubRows;

        internal RowDetails RD;

        /// <summary>
        /// Union of the non-empty subrow bounds. Refreshed by RecalcBounds.
        /// </summary>
        internal RectangleInt Bounds;

        private int rowNo;

        /// <summary>
        /// When true, ShiftDown still moves the row but does not raise ShiftedDown.
        /// </summary>
        internal bool suppressRowsShiftedEvent;

        private int marginL;

        private int marginR;

        /// <summary>
        /// Vertical gap between one subrow's bottom and the next subrow's top. Used when stacking
        /// in RowCommon and ArrangeSubRows.
        /// </summary>
        internal int distanceBetweenSubRows;

        private DRWPF.SydeRio.Session sess;

        public RowControl Control;

        #endregion Public Fields

        #region Properties

        internal bool StartsNewSection
        {
            get
            {
                return this.RD.StartsNewSection;
            }
            set
            {
                this.RD.StartsNewSection = value;
            }
        }

        internal bool MustBeAtTopOfPage
        {
            get
            {
                return this.RD.StartsNewPage;
            }
            set
            {
                this.RD.StartsNewPage = value;
            }
        }

        public int MarginL
        {
            get
            {
                return this.marginL;
            }

            set
            {
                this.marginL = value;
                foreach (SubRow sr in this.SubRows)
                {
                    // Moves each subrow's music margin by the same amount as its outer margin, so
                    // the music keeps its offset. Example: MarginL 20 with MarginLMusic 50, set to
                    // 30, gives a difference of 10 and a music margin of 60.
                    int difference = value - sr.MarginL;
                    sr.SetMarginL(value, sr.MarginLMusic + difference, false);
                }

                // The subrows have changed, so each recalculates its own bounds before the row's
                // union is taken.
                this.RecalcBounds(true);
            }
        }

        public int MarginR
        {
            get
            {
                return this.marginR;
            }

            set
            {
                this.marginR = value;
                foreach (SubRow sr in this.SubRows)
                {
                    // Mirror of MarginL: the right music margin moves by the same difference as
                    // the outer right margin.
                    int difference = value - sr.MarginR;
                    sr.SetMarginR(value, sr.MarginRMusic + difference, false);
                }

                this.RecalcBounds(true);
            }
        }

        /// <summary>
        /// This property uses the doc from the session for quickly and easily accessing
        /// the doc and therefore all its accumulated condition properties.
        /// </summary>
        public DRWPF.ControlLibrary.DrawingParamsHolder_Control docSettings
        {
            get
            {
                // Only valid once RowCommon_Common has stored the session.
                return this.sess.P;
            }
        }

        /// <summary>
        /// This method gets the number of pixels before the music this row must start.
        /// It may include extra space if it has to be wider than minMargin to fit in the text.
        /// </summary>
        public int TotalWidthBeforeMusicStarts_InclMarginL
        {
            get
            {
                // Example: 40 for text and brackets plus a left margin of 20 gives a music start
                // of 60.
                return this.TotalWidthBeforeMusicStarts_ExclMarginL + this.marginL;
            }
        }

        public int TotalWidthBeforeMusicStarts_ExclMarginL
        {
            get;
            private set;
        }

        public double ofWhichIsForBrackets
        {
            get;
            private set;
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// This constructor is for new rows with no previous fileversion serialisations.,
        /// e.g. when creating a new line - typically a blank one.
        /// </summary>
        internal Row(int marginLeft, int marginRight, int distanceBetweenLines, int rowNumber, RowDetails rd, int topLineZeroPos, int distBetweenSubRows, Session s)
        {
            // With no section, CalcWidthB4MusicStarts sets the width before the music to zero, and
            // no subrow gets margin text.
            this.RowCommon(marginLeft, marginRight, distanceBetweenLines, rowNumber, rd, topLineZeroPos, distBetweenSubRows, null, null, s);
        }

        internal Row(int marginLeft, int marginRight, int distanceBetweenLines, int rowNumber, RowDetails rd, int topLineZeroPos, int distBetweenSubRows, TemplateItem[] subRowMarginText, Section sect)
        {
            // No session is passed, so RowCommon takes it from sect, which must therefore be
            // non-null.
            this.RowCommon(marginLeft, marginRight, distanceBetweenLines, rowNumber, rd, topLineZeroPos, distBetweenSubRows, subRowMarginText, sect, null);
        }
            
        /// <summary>
        /// This constructor containing all options is largely for loading rows, but without fileversion (future-proofing) code
        /// </summary>
        internal Row(int marginLeft, int marginRight, int topLineZeroPos, int distanceBetweenLines, int rowNumber, int noSubRows, bool startsNewSection, bool mustBeAtTopOfPage, int distBetweenSubRows, TemplateItem[] subRowMarginText, Section sect)
        {
            // Packs the page and section flags and the subrow count into a new RowDetails. The
            // other steps match the other constructors.
            RowCommon(marginLeft, marginRight, distanceBetweenLines, rowNumber, new RowDetails(mustBeAtTopOfPage, startsNewSection, noSubRows), topLineZeroPos, distBetweenSubRows, subRowMarginText, sect, null);
        }

        /// <summary>
        /// All public constructors end up at this method.
        /// For new lines like the constructor above, the 'Section' sect may be null initially, in which case this constructor gets the session. 
        /// </summary>
        internal void RowCommon(int marginLeft, int marginRight, int distanceBetweenLines, int rowNumber, RowDetails rd, int topLineZeroPos, int distBetweenSubRows, TemplateItem[] subRowMarginText, Section sect, DRWPF.SydeRio.Session sIfSectNull)
        {
            // One of sect or sIfSectNull must be non-null, because the session comes from
            // whichever is given.
            if (sIfSectNull == null)
            {
                sIfSectNull = sect.GetSession();
            }

            this.RowCommon_Common(marginLeft, marginRight, rowNumber, rd, distBetweenSubRows, sIfSectNull);

            // This needs to be after RowCommon_Common because TemplateItemIsEmpty(ti) method gets the session.
            
            CalcWidthB4MusicStarts(sect, subRowMarginText);


            int tempStartMusicPos = topLineZeroPos;

            this.SubRows = new List<SubRow>(rd.noSubrows);
            bool noText = (subRowMarginText == null);
            for (int i = 0; i < rd.noSubrows; i++)
            {
                // When margin texts are given, the array needs at least noSubrows entries, each
                // non-null. An entry whose text is null, empty or whitespace becomes no text for
                // its subrow.
                TemplateItem ti = (noText || TemplateItemIsEmpty(subRowMarginText[i])) ? null : subRowMarginText[i];

                // Every subrow gets the same music start, TotalWidthBeforeMusicStarts_InclMarginL,
                // so the staves of a row line up horizontally.
                SubRow curSubRow = new SubRow(marginLeft, marginRight, this.TotalWidthBeforeMusicStarts_InclMarginL, tempStartMusicPos, distanceBetweenLines, i, ti);

                // Lets a shift of one subrow carry every subrow below it along.
                curSubRow.ShiftedDown += new EventHandler<EventArgs_SubRowsShiftedDown>(this.SubRowShifted);
                SubRows.Add(curSubRow);
                // The next subrow starts one gap below this one. Example: bottom 180 with a gap of
                // 20 puts the next top at 200.
                tempStartMusicPos = curSubRow.Bounds.Bottom + distBetweenSubRows;
            }
            // The subrows have just computed their own bounds, so only the union is taken.
            this.RecalcBounds(false);
        }

        public bool TemplateItemIsEmpty(TemplateItem ti)
        {
            // True for text that is null, empty or only whitespace.
            return String.IsNullOrWhiteSpace(ti.Text);
        }

        /// <summary>
        /// This method calculates how wide the space before the music must be
        /// for the margin texts and the brackets of this row.
        /// </summary>
        private void CalcWidthB4MusicStarts(Section s, TemplateItem[] subRowMarginText)
        {
            // A missing section, or a section with no music, leaves no room for text or brackets.
            if (s == null || !s.Music.Any())
            {
                this.ofWhichIsForBrackets = 0;
                this.TotalWidthBeforeMusicStarts_ExclMarginL = 0;
                return;
            }
            IEnumerable<TemplateItem> normalTextItems;

            if (subRowMarginText == null)
            {
                subRowMarginText = new TemplateItem[0];
                normalTextItems = new TemplateItem[0];
            }
            else
            {
                // Flattens the section's stave bracket ranges into subrow indices and keeps the
                // normal-position margin texts at those indices, so a normal brace is counted only
                // when such a text falls inside a bracket range.
                normalTextItems = from a in s.GetStaveBracketRanges(false).SelectMany(a => a.GetRange())
                                      select subRowMarginText[a]
                              into b
                                      where b != null &&
                                      b.SubRowPosition == RowHeaderPosition.Text_Normal
                                      select b;
            }

            int pianoTextWidthPlusPadding = CalcWidthB4MusicStarts_Sub_GetMaxWidthOfTextAndPadding(subRowMarginText.Where(a => a.SubRowPosition == RowHeaderPosition.Text_Piano));
            // The piano side needs its widest piano text, plus padding, plus one curly bracket.
            int pianoBracketWidth = CalcPianoBracketWidth(subRowMarginText) + pianoTextWidthPlusPadding;

            int normalTextWidthPlusPadding = CalcWidthB4MusicStarts_Sub_GetMaxWidthOfTextAndPadding(subRowMarginText.Where(a => a.SubRowPosition == RowHeaderPosition.Text_Normal));
            int normalBracketWidth = CalcBraceWidth(normalTextItems.ToArray());


            int forNormalBraces = normalTextWidthPlusPadding + normalBracketWidth;

            double rawBracketWidth;
            double maxDimension;

            s.CalcBracketWidth(out rawBracketWidth, out maxDimension);


            // Brackets take the larger of the section's maximum dimension and its raw bracket
            // width plus the normal brace.
            this.ofWhichIsForBrackets = Math.Max(maxDimension, rawBracketWidth + normalBracketWidth);


            int toAdd = (int)Math.Ceiling(Math.Max(maxDimension, rawBracketWidth));

            // Example: raw 5.5, max dimension 4, normal text 30, brace 9, piano text 25 and curly
            // 8 give toAdd 6 plus max(39, 33 + 9), which adds 48.
            this.TotalWidthBeforeMusicStarts_ExclMarginL += toAdd + Math.Max(forNormalBraces, pianoBracketWidth + normalBracketWidth);
        }

        private int CalcPianoBracketWidth(TemplateItem[] subRowMarginText)
        {
            int pianoBrackWidth;

            if (subRowMarginText.Any(t => t.SubRowPosition == RowHeaderPosition.Text_Piano))
            {
                // Width of the curly stave bracket image's area of interest, truncated to whole
                // units.
                pianoBrackWidth = (int)this.sess.P.GetImageInfo_NoModifiers("StaveBracket_Curly", false).AOIWidth.Value;
            }
            else
            {
                pianoBrackWidth = 0;
            }

            return pianoBrackWidth;
        }

        private int CalcBraceWidth(TemplateItem[] subRowMarginText)
        {
            int normBrackWidth;

            if (subRowMarginText.Any(a => a.SubRowPosition == RowHeaderPosition.Text_Normal))
            {
                // Same curly image width as the piano case, plus 1.
                normBrackWidth = (int)this.sess.P.GetImageInfo_NoModifiers("StaveBracket_Curly", false).AOIWidth.Value + 1;
            }
            else
            {
                normBrackWidth = 0;
            }

            return normBrackWidth;
        }

        /// <summary>
        /// This method gets the width of the widest non-empty text plus the padding before the music.
        /// </summary>
        private int CalcWidthB4MusicStarts_Sub_GetMaxWidthOfTextAndPadding(IEnumerable<TemplateItem> subRowMarginText)
        {
            // Whitespace-only texts are dropped first, so they neither widen the area nor trigger
            // the padding.
            subRowMarginText = subRowMarginText.Where(a => !this.TemplateItemIsEmpty(a));

            if (subRowMarginText.Any(a => !String.IsNullOrEmpty(a.Text)))
            {
                // Example: rendered widths 42.7 and 30 give 42 + 1 + the document's gap between
                // title text and music.
                return ((int)subRowMarginText.Max(a => a.VR.GetWidth())) + 1 + docSettings.distBtweenRHSOfSubRowTitleTextAndLHSMusic;
            }
            else
            {
                return 0;
            }
        }

        internal void RowCommon_Common(int marginLeft, int marginRight, int rowNumber, RowDetails rd, int distBetweenSubRows, DRWPF.SydeRio.Session ses)
        {
            this.sess = ses;
            this.rowNo = rowNumber;
            this.marginL = marginLeft;
            this.marginR = marginRight;
            this.RD = rd;
            this.distanceBetweenSubRows = distBetweenSubRows;
            // Placeholder list, replaced by RowCommon when it builds the subrows.
            this.SubRows = new List<SubRow>();
        }

        #endregion Constructors

        #region Margin Methods

        /// <summary>
        /// This just abstracts the 'mirror duplication' of the margin handling for this class.
        /// </summary>
        internal void SetMarginValue(int val, Side s)
        {
            // Going through the properties makes the subrows' margins follow. Any other Side value
            // changes nothing.
            switch (s)
            {
                case Side.Left:
                    this.MarginL = val;
                    break;

                case Side.Right:
                    this.MarginR = val;
                    break;
            }
        }

        #endregion Margin Methods

        #region Music Edit and getting MusSysLines Methods

        /// <summary>
        /// This method returns the Y position for the line in music given.
        /// It offsets the position by the 'yOffset' parameter if given.
        /// </summary>
        public float Line2YPos(int subrow, sbyte lineNo, float yOffset)
        {
            // subrow is an index into SubRows.
            return this.SubRows[subrow].Line2YPos(lineNo, yOffset);
        }

        /// <summary>
        /// This method adds Bars of the same number for different staves.
        /// </summary>
        internal void AddMusic(int thisRowsPageNo, IEnumerable<IEnumerable<Bar>> barsOfDifferentNos, bool recalcBounds)
        {
            //// Dictionary with key the number of the bar, and value a list of bars.
            SortedDictionary<int, List<Bar[]>> barsOrganisedByNumber = new SortedDictionary<int, List<Bar[]>>();

            // The bar number range comes from the first set only: its first and last bars. That
            // set must be non-empty, and those two bars must bound the numbers wanted.
            int firstNo = barsOfDifferentNos.ElementAt(0).ElementAt(0).BarNumber;
            int lastNo = barsOfDifferentNos.ElementAt(0).Last().BarNumber;
            int noOfSets = barsOfDifferentNos.Count();

            //// For each number...
            for (int i = firstNo; i <= lastNo; i++)
            {
                List<Bar[]> barsOfTheSameNo = new List<Bar[]>();

                //// Return one set FOR EACH ONE from the different sets of bars...
                for (int j = 0; j < noOfSets; j++)
                {
                    // Each set gives an array of its bars with number i. The array is empty when
                    // that set has no such bar.
                    Bar[] ba = barsOfDifferentNos.ElementAt(j).FindAll_AssumeMatchingAreTogether_Linear(a => a.BarNumber == i).ToArray();
                    barsOfTheSameNo.Add(ba);
                }

                barsOrganisedByNumber.Add(i, barsOfTheSameNo);
            }

            foreach (KeyValuePair<int, List<Bar[]>> bOBN in barsOrganisedByNumber)
            {
                // Bar numbers are handled in ascending order. Example: numbers 3 to 5 across two
                // staves make three calls, each with two arrays.
                this.AddMusic(bOBN.Value, thisRowsPageNo, recalcBounds);
            }
        }

        /// <summary>
        /// This method adds Bars of the same number for different staves.
        /// </summary>
        internal void AddMusic(IEnumerable<Bar[]> barsOfTheSameNo, int thisRowsPageNo, bool recalcBounds)
        {
            // Set safeaction before the music adding loop so it captures the whole action as it shows in the score.
            sess.SafeActionHelper_Global.RegisterSafeAction(this);

            // Array i goes to SubRows[i], so there must be no more arrays than subrows.
            for (int i = 0; i < barsOfTheSameNo.Count(); i++)
            {
                SubRows[i].AddMusic(barsOfTheSameNo.ElementAt(i), thisRowsPageNo, this.rowNo, recalcBounds);
            }

            sess.SafeActionHelper_Global.DeRegisterSafeAction(this);
        }

        #endregion Music Edit and getting MusSysLines Methods

        #region Sizing and positioning methods

        internal void ArrangeSubRows()
        {
            // Restacking starts from the first subrow's current top.
            int tempVar = this.SubRows[0].Bounds.Top;

            for (int i = 0; i < this.SubRows.Count; i++)
            {
                this.SubRows[i].RecalcBounds(false, false);

                // Example: target 100 and a recalculated top of 95 give a shift of 5.
                int shiftDown = tempVar - this.SubRows[i].Bounds.Top;

                this.SubRows[i].ShiftDown(shiftDown, false);

                // The next subrow's target is one gap below this subrow's recalculated bottom.
                tempVar = this.SubRows[i].Bounds.Bottom + this.distanceBetweenSubRows;
            }

            this.RecalcBounds(false);
        }

        /// <summary>
        /// This method recalculates the bounds based on all of the sub bounds.
        /// </summary>
        internal void RecalcBounds(bool recalcAllSubRowAndMusObjBounds)
        {
            if (recalcAllSubRowAndMusObjBounds)
            {
                foreach (SubRow sr in this.SubRows)
                {
                    if (recalcAllSubRowAndMusObjBounds)
                    {
                        sr.RecalcBounds(true, true);
                    }
                }
            }

            // Empty subrow bounds are left out so they do not stretch the union.
            this.Bounds = RectangleInt.Union(this.SubRows.Select(a => a.Bounds).Where(a => !a.IsEmpty).ToArray());

        }

        private void ShiftSubRowsDown(int fromRow, int amount, bool recalcBoundsAndPushDown)
        {
            if (amount != 0)
            {
                // Moves subrow fromRow and every subrow after it. A zero amount does nothing.
                for (int i = fromRow; i < this.SubRows.Count; i++)
                {
                    SubRows[i].ShiftDown(amount, recalcBoundsAndPushDown);
                }
            }
        }

        internal void ShiftDown(int shiftDownThisMuch)
        {
            if (shiftDownThisMuch != 0)
            {
                // Only subrow 0 is moved directly. The later subrows are moved by SubRowShifted,
                // which is attached to each subrow's ShiftedDown event in RowCommon.
                this.SubRows[0].ShiftDown(shiftDownThisMuch, true);
                this.RecalcBounds(false);
                if (!this.suppressRowsShiftedEvent)
                {
                    this.ShiftedDown(this, new EventArgs_RowsShiftedDown(this.rowNo, shiftDownThisMuch));
                }
            }
        }

        #endregion Sizing and positioning methods

        #region Event handlers

        private void SubRowShifted(object ignored, EventArgs_SubRowsShiftedDown e)
        {
            // Flags the shifted subrow and all below it, so the follow-up shifts raise no events
            // of their own and do not re-enter this handler.
            for (int i = e.subRowShifted; i < this.SubRows.Count; i++)
            {
                this.SubRows[i].suppressRowsShiftedEvent = true;
            }

            // Example: subrow 1 of 4 shifted by 12 moves subrows 2 and 3 by 12.
            this.ShiftSubRowsDown(e.subRowShifted + 1, e.amountShifted, false);

            for (int i = e.subRowShifted; i < this.SubRows.Count; i++)
            {
                this.SubRows[i].suppressRowsShiftedEvent = false;
            }
        }

        #endregion

        internal bool ContainsMusic()
        {
            // True as soon as any subrow has a non-null, non-empty Music collection. False for a
            // row with no subrows.
            for (int i = this.SubRows.Count - 1; i >= 0; i--)
            {
                if (this.SubRows[i].Music != null && this.SubRows[i].Music.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
            foreach(SubRow s in this.SubRows)
            {
                s.Dispose();
            }
        }

        internal void GenerateBrackets(Pair_Range_int curBracketRange, bool isSquareBracket, bool isPianoStaff)
        {
            RowHeaderPosition rowPos;

            // A square bracket takes precedence over the piano flag. A curly brace is chosen as
            // piano or normal by isPianoStaff.
            if (isSquareBracket)
            {
                rowPos = RowHeaderPosition.Bracket;
            }
            else if (isPianoStaff)
            {
                rowPos = RowHeaderPosition.Brace_Piano;
            }
            else
            {
                rowPos = RowHeaderPosition.Brace_Normal;
            }

            BracketViewer bVw = new BracketViewer();
            // Scales the viewer by the session's design-unit factor. Control must be set before
            // this is called.
            bVw.SetFromDesignUnits(this.sess.P.FromDesignUnits);
            bVw.BracketType_SQType_CurlyFalse = isSquareBracket;

            this.Control.AddBracket(bVw, curBracketRange, rowPos);
        }

        /// <summary>
        /// This method has to allow for empty rows.
        /// </summary>
        private Section GetSection()
        {
            // Returns null for a row without music. Otherwise returns the parent section of the
            // first bar in the first subrow's music.
            return this.ContainsMusic() ? this.SubRows[0].Music[0][0].GetParentSection() : null;
        }
    }
}
