/*
 * Creates, removes, places and shows the guide noteheads (empty placeholder noteheads held in
 * empties) of a bar's visual representation, and answers range queries over the bar's tuplets and
 * objects. Tuplet splitting and GenerateEmptyControls turn tuplet timings into one guide per gap,
 * and LineForEmptyNotehead picks the staff line each guide sits on. SetMouseOver, driven by the
 * layout root's GuidePicker_MouseMoved event, keeps static hover state (_hasMouseOver and
 * MouseOverLine_Last) that all bars share. It switches guide visibility between bars and queues
 * line refreshes. Refreshes are only recorded in record_RefreshGuideLine and are applied later by
 * RefreshEmptyLine_Do.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Input;

using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public partial class BarVisualRep : SafeActionObjectDud
    {
        /// <summary>
        /// Builds one half of a tuplet split at splitAt: the left half runs from the tuplet start
        /// to splitAt, the right half from splitAt to the tuplet end. For example, with a start of
        /// 1, a real length of 2 and a split at 2, the left half starts at 1 with length 1 and the
        /// right half starts at 2 with length 1+2-2=1.
        /// </summary>
        private TupletType SplitTuplet_CreateTuplet(float splitAt, TupletType tup2Split, LeftOrRight whichTupToGet)
        {
            float length;
            if (whichTupToGet == LeftOrRight.LeftTuplet)
            { length = splitAt - tup2Split.timingStartOn; }
            else
            {
                length = tup2Split.timingStartOn + tup2Split.TotalLengthReal - splitAt;
            }

            byte num; byte den;
            // The real length is converted to a tuplet duration and then to numerator and
            // denominator; forceSplit, time signature, voice settings and beaming are carried over
            // from the tuplet being split.
            TupletType.DurationToTupletParams(TupletType.RealDuration2TupletDuration(length, tup2Split), out num, out den);
            float beat = whichTupToGet == LeftOrRight.LeftTuplet ? tup2Split.timingStartOn : splitAt;
            return new TupletType(num, den, length, beat, tup2Split.forceSplit, b.TimeSig, b.parentVoice.settings, tup2Split.BeamingRequested);
        }
        private void RemoveGuideControls(TupletType tt)
        {
            // Cast throws if any guide's VR is not a VR_Notehead.
            VR_Notehead[] removeMe = GetGuidesInTuplet(tt).Select(a => a.VR).Cast<VR_Notehead>().ToArray();
            RemoveGuideControls(removeMe);
        }
        private void RemoveGuideControls(VR_Notehead[] removeMe)
        {
            // The previous SuppressTailGeneration value is saved and restored at the end, so tail
            // generation stays off for the whole removal.
            bool suppressTail = SuppressTailGeneration;
            SuppressTailGeneration = true;
            foreach (VR_Notehead noteheadBeingDeleted in removeMe)
            {
                // First pass: each guide plus all of its AOI dependants, collected through
                // GetAllDeps, is flagged to skip AOI requests and calculations and parent
                // AOI-change notifications. Every flag is set before any disposal starts in the
                // second loop.
                List<VR_MusObj> allOthersToRemove = noteheadBeingDeleted.GetAllDeps(a => a.MusicRepresentation.GetAllAOIDependants_Yield().Select(b => b.VR));
                allOthersToRemove.Add(noteheadBeingDeleted);
                foreach (VR_MusObj guideDep in allOthersToRemove)
                {
                    guideDep.suppressAOIRequestsAndCalcs.Suppress = true;
                    guideDep.suppressParentAOIChangedNotification = true;
                }
            }
            foreach (VR_Notehead noteheadBeingRemoved in removeMe)
            {
                // Second pass: each guide's music object is disposed with DeepDispose.
                noteheadBeingRemoved.MusicRepresentation.DeepDispose();
            }
            SuppressTailGeneration = suppressTail;
        }
        private void GenerateEmptyControls(TupletType tt)
        {
            // Note timings use the split type stored for the tuplet's start; the tuplet end is
            // appended so each consecutive pair bounds one guide. For example, timings 0, 1, 2
            // plus end 3 give four entries and three guides.
            List<float> timings = tt.GetTimings_Real(TupType[tt.timingStartOn].Item2, false).ToList();
            timings.Add(tt.timingStartOn + tt.TotalLengthReal);

            int count;
            // For Quarter3_nonTup and Half3_nonTup with exactly three entries (two positions plus
            // the end), only the first gap gets a guide; every other case gets one guide per gap.
            if (tt.ToTupletType() == TupletType.Type.Quarter3_nonTup || tt.ToTupletType() == TupletType.Type.Half3_nonTup)
            {
                if (timings.Count == 3)
                {
                    count = 1;
                }
                else
                {
                    count = timings.Count - 1;
                }
            }
            else
            {
                count = timings.Count - 1;
            }

            // One stem direction is computed from the line the first guide would take and is
            // reused for every guide in the tuplet.
            StemDirection sd = b.GetStemDirection_OrCalc(tt, new sbyte[] { LineForEmptyNotehead_Sub(tt.timingStartOn) });
            for (int i = 0; i < count; i++)
            {
                GenerateEmptyNoteheadControl(timings[i], TupletType.RealDuration2TupletDuration(timings[i + 1] - timings[i], tt), sd);
            }
        }
        private void RestOrNote_LineChanged(object sender, EventArgs_Generic<sbyte> e)
        {
            // Inside an L0 safe action, a notehead sender also gets its stem refreshed; any sender
            // queues a guide-line refresh at its beat and invalidates the guide max and min.
            StartSafeAction(UndoLevel.L0, SafeActionType.Misc_LineChanged);
            if (sender is Notehead)
            {
                b.RefreshStemAndMarkParent((sender as Notehead).beat);
            }
            RefreshEmptyLine_Request((sender as MusObj).beat);
            ParentVR.InvalidateGuideNoteMaxAndMin();
            EndSafeAction();
        }
        private void RefreshEmptyLine_Request(float beat)
        {
            // Only records the beat; RefreshEmptyLine_Do recomputes the line later, so repeated
            // requests for one beat lead to a single recalculation.
            record_RefreshGuideLine.Add(beat);
        }
        private void RefreshEmptyLine_Do()
        {
            if (record_RefreshGuideLine.Any())
            {
                // Beats are deduplicated with BeatEquals tolerance. Beats with no guide in empties
                // are skipped, and the record is cleared afterwards.
                foreach (float beat in record_RefreshGuideLine.Distinct(new Func<float, float, bool>((a, b) => GenMethods.BeatEquals(a, b))))
                {
                    VR_Notehead thisGuide = empties.FirstOrDefault(a => GenMethods.BeatEquals(a.MusicRepresentation.GetBeat(), beat));
                    if (thisGuide != null)
                    {
                        sbyte newLine = LineForEmptyNotehead(thisGuide);
                        thisGuide.MusicRepresentation.SetLine(newLine);
                    }
                }
                record_RefreshGuideLine.Clear();
            }
        }

        /// <summary>
        /// The guide under the mouse follows the last mouse line, kept inside the legal range; any
        /// other guide uses the default search in LineForEmptyNotehead_Sub.
        /// </summary>
        private sbyte LineForEmptyNotehead(VR_Notehead guide)
        {
            if (MouseOverGuide == guide)
            {
                // Constrain to staff lines.
                sbyte idealLine = b.GetHighestLegalLine(guide.MusicRepresentation.beat, guide.StemDir);
                sbyte lowestLine = b.GetLowestLegalLine(guide.MusicRepresentation.beat);
                sbyte result;
                // Smaller line numbers are higher on the staff. For example, with ideal -2 and
                // lowest 10, a mouse line of -5 gives -2, 12 gives 10 and 4 stays 4.
                if (MouseOverLine_Last < idealLine)
                {
                    result = idealLine;
                }
                else if (MouseOverLine_Last > lowestLine)
                {
                    result = lowestLine;
                }
                else
                {
                    result = MouseOverLine_Last;
                }

                // Move up or down if necessary while it's on a notehead!
                if (!ControlSettings.S.AllowGuidesOnSameLineAsNoteheads)
                {
                    // Forbidden lines are each notehead's line at this beat and the lines just
                    // above and below it.
                    sbyte[] forbidden = b.MyNotes.Notes.Where(a => GenMethods.BeatEquals(a.beat, guide.MusicRepresentation.beat)).SelectMany(a => new sbyte[] { (sbyte)(a.line - 1), (sbyte)a.line, (sbyte)(a.line + 1) }).ToArray();

                    // The guide steps away from the nearer limit: when it is closer to the top it
                    // moves down (line++), otherwise up. For example, with ideal 0, lowest 8 and
                    // result 2, 2 < 6, so it steps 2, 3, 4 until a free line is found; the result
                    // is then clamped back into the legal range.
                    bool HigherThanMid = (result - idealLine) < (lowestLine - result);
                    while (forbidden.Contains(result))
                    {
                        if (HigherThanMid) { result++; }
                        else { result--; }
                    }

                    result = (sbyte)Math.Max(Math.Min(result, lowestLine), idealLine);
                }

                return result;
            }
            else
            {
                float beat = guide.MusicRepresentation.beat;

                return LineForEmptyNotehead_Sub(beat);
            }
        }

        private sbyte LineForEmptyNotehead_Sub(float beat)
        {
            // Occupied lines come from noteheads and rests at this beat, each widened by
            // Symbol2LinesTaken.
            int[] linesTaken = b.MyNotes.FindAll_BeatEqualTo(beat).Where(a => a is Notehead || a is Rest).SelectMany(a => Symbol2LinesTaken(a)).ToArray();
            b.GetHighestLowestLegalLine_Nh(beat, out int highestLine, out int lowestLine);
            // The search starts at the voice's default line and, on each round, tests the upward
            // candidate (mlc) before the downward one (addMore). For example, with a default of 4
            // and taken lines {3,4,5}, it tests 4, then 5, then 3, and picks 6.
            int mlc = b.parentVoice.DefLine;
            int addMore = mlc + 1;
            int result = mlc;

            bool stopMore = false;
            bool stopLess = false;
            do
            {
                if (!stopMore && !linesTaken.Contains(mlc))
                {
                    result = mlc;
                    break;
                }
                else if (!stopLess && !linesTaken.Contains(addMore))
                {
                    result = addMore;
                    break;
                }

                mlc--;
                addMore++;

                // Each direction stops once it passes its legal limit; when both have stopped with
                // nothing free, the default line is returned.
                if (mlc < highestLine)
                {
                    stopMore = true;
                }
                if (addMore > lowestLine)
                {
                    stopLess = true;
                }
            } while (!(stopMore && stopLess));

            return (sbyte)result;
        }

        /// <summary>
        /// Lines a symbol covers around its own line: Sustain2 covers -1..+3, Sustain1 -1..+5,
        /// Sustain0 -3..+5, BreveRest -3..+3, and every other symbol covers its line and one either
        /// side.
        /// </summary>
        public static int[] Symbol2LinesTaken(MusObj_NoteType noteOrRest)
        {
            switch (noteOrRest.SymbolType)
            {
                case Symbol.Sustain2:
                    return new int[] { noteOrRest.line - 1, noteOrRest.line, noteOrRest.line + 1, noteOrRest.line + 2, noteOrRest.line + 3 };
                case Symbol.Sustain1:
                    return new int[] { noteOrRest.line - 1, noteOrRest.line, noteOrRest.line + 1, noteOrRest.line + 2, noteOrRest.line + 3, noteOrRest.line + 4, noteOrRest.line + 5 };
                case Symbol.Sustain0:
                    return new int[] { noteOrRest.line - 3, noteOrRest.line - 2, noteOrRest.line - 1, noteOrRest.line, noteOrRest.line + 1, noteOrRest.line + 2, noteOrRest.line + 3, noteOrRest.line + 4, noteOrRest.line + 5 };
                case Symbol.BreveRest:
                    return new int[] { noteOrRest.line - 3, noteOrRest.line - 2, noteOrRest.line - 1, noteOrRest.line, noteOrRest.line + 1, noteOrRest.line + 2, noteOrRest.line + 3 };
                default:
                    return new int[] { noteOrRest.line - 1, noteOrRest.line, noteOrRest.line + 1 };
            }
        }

        /// <summary>
        /// True only when this bar holds the mouse and the stored beat matches startOfTuplet within
        /// BeatEquals tolerance.
        /// </summary>
        public bool MouseIsOver(float startOfTuplet)
        {
            return MouseIsOverThis() && GenMethods.BeatEquals(_hasMouseOver.Item2, startOfTuplet);
        }
        public bool MouseIsOverThis()
        {
            return _hasMouseOver != null && _hasMouseOver.Item1 == this;
        }
        public void NotifyAlwaysShowAllGuidesChanged()
        {
            // In All mode, or for the bar under the mouse, every guide is shown; other bars
            // collapse theirs.
            if (ControlSettings.S.ShowGuides == ShowGuidesType.All || MouseIsOverThis())
            {
                ShowGuides();
            }
            else
            {
                HideGuides();
            }
        }
        private void HideGuides()
        {
            SetGuideVisibility(empties, Visibility.Collapsed);
        }
        public void NotifyMouseEntered()
        {
            // Removing the handler before adding it keeps exactly one subscription, however often
            // the mouse enters.
            control.LayoutRoot.GuidePicker_MouseMoved -= new EventHandler<EventArgs_Generic<Tuple<float, MouseEventArgs>>>(LayoutRoot_GuidePicker_BeatChanged);
            control.LayoutRoot.GuidePicker_MouseMoved += new EventHandler<EventArgs_Generic<Tuple<float, MouseEventArgs>>>(LayoutRoot_GuidePicker_BeatChanged);
        }
        private void LayoutRoot_GuidePicker_BeatChanged(object sender, EventArgs_Generic<Tuple<float, MouseEventArgs>> e)
        {
            // Item1 of the event data is the beat under the pointer.
            SetMouseOver(this, e.ProvidedData.Item1);
        }
        public static void SetMouseOver(BarVisualRep bvr, float timing)
        {
            // Nothing happens while no section is loaded.
            if (Session.SessionCurrent.LoadedSection == null)
            {
                return;
            }

            bool beatLineChanged = true;
            if (HasMouseOver != null && HasMouseOver.Item1 == bvr)
            {
                beatLineChanged = !GenMethods.BeatEquals(HasMouseOver.Item2, timing);
            }

            // A null bvr means the mouse has left every bar, so the new hover record is null.
            // beatChanged is true when hovering starts, or when the stored beat differs from
            // timing by plain Equals.
            BarVisualRep bvr_Last = _hasMouseOver == null ? null : _hasMouseOver.Item1;
            Tuple<BarVisualRep, float> hasMouseOver = bvr == null ? null : new Tuple<BarVisualRep, float>(bvr, timing);
            bool beatChanged = _hasMouseOver == null ? hasMouseOver != null : !_hasMouseOver.Item2.Equals(timing);

            // In All mode guides are always visible, so only the hover record changes.
            if (ControlSettings.S.ShowGuides == ShowGuidesType.All)
            {
                _hasMouseOver = hasMouseOver;
            }
            else if (bvr == null || _hasMouseOver == null || bvr_Last != bvr || beatChanged)
            {
                // On a change of bar or beat, the previous bar hides its guides if the mouse left
                // it. The record is then updated, and the new bar shows all its guides in Bar
                // mode, or otherwise those of the hovered tuplet and the next one.
                if (_hasMouseOver != null)
                {
                    if (bvr == null || bvr_Last != bvr)
                    {
                        bvr_Last.HideGuides();
                    }
                }

                _hasMouseOver = hasMouseOver;
                if (bvr != null)
                {
                    if (ControlSettings.S.ShowGuides == ShowGuidesType.Bar)
                    {
                        _hasMouseOver.Item1.ShowGuides();
                    }
                    else
                    {
                        _hasMouseOver.Item1.ShowGuides(_hasMouseOver.Item2);
                    }
                }
            }

            // The line comes from the parent's Y position, rounded; it is kept unchanged when no
            // bar is hovered.
            sbyte lineLast = MouseOverLine_Last;
            if (bvr != null)
            { MouseOverLine_Last = bvr.ParentVR.YPos2Line_round(); }
            bool lineChanged = !(lineLast == MouseOverLine_Last);

            // Check that the mouse isn't over a music object before allowing guides on already occupied lines.
            bool mouseActuallyOverThisParticularGuide = GuidePicker_LineChangingOn && bvr != null && (bvr != bvr_Last || lineChanged || beatChanged);
            // A hovered guide is picked only when line changing is on, a bar is hovered, and the
            // bar, line or beat changed. Unless low-CPU options are set, a text mark under the
            // cursor cancels the pick. Over any other mark, the pick stands only if that mark is
            // selectable and not standalone.
            if (mouseActuallyOverThisParticularGuide && !ControlSettings.S.UseLowCPUOptions)
            {
                ControlMusObjBase cmo = DRWPF.SydeRio.GenMethods_Silverlight.GetControlTypeUnderCursor<ControlMusObjBase>();
                if (cmo != null)
                {
                    if (cmo is TextMarkControl)
                    {
                        mouseActuallyOverThisParticularGuide = false;
                    }
                    else if (cmo.M.MusicRepresentation is Mark)
                    {
                        mouseActuallyOverThisParticularGuide = cmo.M.IsSelectable != Selectability.None && (cmo.M.MusicRepresentation as Mark).Marktype.IsStandalone() == false;
                    }
                }
            }

            // The old bar's hovered guide is cleared when a new pick is made or when the mouse has
            // left all bars.
            bool clearOldGuide = bvr_Last != null && bvr_Last.MouseOverGuide != null && (mouseActuallyOverThisParticularGuide || bvr == null);

            if (clearOldGuide || mouseActuallyOverThisParticularGuide)
            {
                // A dud safe-action object registered at L100 as Misc_SupressUndo brackets both
                // updates and is deregistered at the end.
                SafeActionObjectDud safeActionHelper = new SafeActionObjectDud();
                Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(safeActionHelper, UndoLevel.L100, SafeActionType.Misc_SupressUndo);

                if (clearOldGuide)
                {
                    bvr_Last.StartSafeAction(UndoLevel.L100, SafeActionType.NoteheadChanged);
                    // The old guide's beat is read before the reference is dropped; after
                    // clearing, that guide's next line recomputation uses LineForEmptyNotehead_Sub
                    // instead of the mouse line.
                    bvr_Last.RefreshEmptyLine_Request(bvr_Last.MouseOverGuide.MusicRepresentation.beat);
                    bvr_Last.MouseOverGuide = null;
                    bvr_Last.EndSafeAction();
                }
                if (mouseActuallyOverThisParticularGuide)
                {
                    bvr.StartSafeAction(UndoLevel.L100, SafeActionType.NoteheadChanged);
                    // only proceed if currently active tuplet is there.
                    bvr.MouseOverGuide = bvr.empties.FirstOrDefault(a => GenMethods.BeatEquals(a.MusicRepresentation.beat, timing));
                    bvr.RefreshEmptyLine_Request(timing);
                    bvr.EndSafeAction();
                }

                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(safeActionHelper);
            }
        }
        private void ShowGuides(float timing)
        {
            // First throws if no tuplet contains timing. The next tuplet is the first in TupType's
            // enumeration order that starts after timing; in Nothing mode only the hovered tuplet
            // counts.
            TupletType hoveredOver = TupType.Values.First(a => a.Item1.BeatWithin(timing)).Item1;
            TupletType? nextTup;

            if (ControlSettings.S.ShowGuides == ShowGuidesType.Nothing)
            {
                nextTup = null;
            }
            else
            {
                Tuple<TupletType, DurationLengthType> nextTupType = TupType.Values.FirstOrDefault(a => a.Item1.timingStartOn.BeatLargerThan(timing));
                if (nextTupType == null)
                {
                    nextTup = null;
                }
                else
                { nextTup = nextTupType.Item1; }
            }

            List<VR_Notehead> onTuplet, offTuplet;
            if (!nextTup.HasValue)
            {
                // Guides on the chosen tuplets become visible and all the others collapse.
                empties.Split(a => a.MusicRepresentation.BeatWithinTuplet(hoveredOver), out onTuplet, out offTuplet);
            }
            else
            {
                empties.Split(a => a.MusicRepresentation.BeatWithinTuplet(hoveredOver) || a.MusicRepresentation.BeatWithinTuplet(nextTup.Value), out onTuplet, out offTuplet);
            }

            SetGuideVisibility(onTuplet, Visibility.Visible);
            SetGuideVisibility(offTuplet, Visibility.Collapsed);
        }
        private static void SetGuideVisibility(IEnumerable<VR_Notehead> onTuplet, Visibility vb)
        {
            foreach (VR_Notehead a in onTuplet)
            {
                // Visibility is trickled down each guide's AOI dependants so attached objects
                // follow their guide.
                a.TrickleDown(delegate (VR_MusObj b) { b.Visibility = vb; },
                    c => c.MusicRepresentation.GetAllAOIDependants_Yield().Select(d => d.VR));
            }
        }
        private void ShowGuides()
        {
            foreach (VR_Notehead a in empties)
            {
                a.TrickleDown(delegate (VR_MusObj b) { b.Visibility = Visibility.Visible; },
                    c => c.MusicRepresentation.GetAllAOIDependants_Yield().Select(d => d.VR));
            }
        }

        public TupletType[] GetTuplets(bool drawnTupletsOnly = false)
        {
            // Sorted by start beat; drawnTupletsOnly keeps only tuplets whose IsATuplet is set.
            IEnumerable<TupletType> returnMe = TupType.Values.Select(a => a.Item1).OrderBy(a => a.timingStartOn);
            if (drawnTupletsOnly)
            {
                return returnMe.Where(a => a.IsATuplet).ToArray();
            }
            else
            {
                return returnMe.ToArray();
            }
        }
        public TupletType GetTupletType(float beat)
        {
            // The covering tuplet is keyed by the largest start not after beat. For example, with
            // keys 0, 1.5 and 3, beat 2 gives 1.5.
            float timingStart = TupType.Keys.MaxWithCriteria(a => a.BeatSmallerThanOrEqual(beat));
            return TupType[timingStart].Item1;
        }
        public DurationLengthType GetTupletSplit(float beat)
        {
            float timingStart = TupType.Keys.MaxWithCriteria(a => a.BeatSmallerThanOrEqual(beat));
            return TupType[timingStart].Item2;
        }

        /// <summary>
        /// Collects notehead VRs and marks between two inclusive positions (beat plus GnOrder): one
        /// in this bar, the other in bar barToNo of the same voice. The ends are ordered so the
        /// "from" end comes first; within one bar at equal beats, the smaller GnOrder becomes
        /// gnFrom.
        /// </summary>
        public List<VR_MusObj> GetAllStandaloneBetween(float beatThisBarInc, byte gnThisBarInc, int barToNo, float beatForOtherBarToInc, byte gnForOtherBarToInc)
        {
            float beatFrom; float beatTo; byte gnFrom; byte gnTo;
            List<VR_MusObj> returnMe = new List<VR_MusObj>();
            Bar b1;
            Bar b2 = b.parentVoice.Bars[barToNo];
            if (b2.BarNumber < b.BarNumber)
            {
                b1 = b2;
                b2 = this.b;
                beatFrom = beatForOtherBarToInc;
                beatTo = beatThisBarInc;
                gnFrom = gnForOtherBarToInc;
                gnTo = gnThisBarInc;
            }
            else
            {
                b1 = b;
                if (b1 == b2)
                {
                    // same bar.
                    // Start should be earlier than end.
                    if (beatForOtherBarToInc.BeatLargerThan(beatThisBarInc))
                    {
                        beatFrom = beatThisBarInc;
                        beatTo = beatForOtherBarToInc;
                        gnFrom = gnThisBarInc;
                        gnTo = gnForOtherBarToInc;
                    }
                    else
                    {
                        beatFrom = beatForOtherBarToInc;
                        beatTo = beatThisBarInc;
                        if (beatFrom.BeatEquals(beatTo))
                        {
                            // The same.
                            gnFrom = Math.Min(gnForOtherBarToInc, gnThisBarInc);
                            gnTo = Math.Max(gnForOtherBarToInc, gnThisBarInc);
                        }
                        else
                        {
                            gnFrom = gnForOtherBarToInc;
                            gnTo = gnThisBarInc;
                        }
                    }
                }
                else
                {
                    beatFrom = beatThisBarInc;
                    beatTo = beatForOtherBarToInc;
                    gnFrom = gnThisBarInc;
                    gnTo = gnForOtherBarToInc;
                }
            }
            Bar cur_b = b1;
            // Walks from b1 through NextBar up to b2. Only the last bar ends at beatTo, others at
            // their end of bar, and after the first bar beatFrom resets to 0.
            while (cur_b != null && cur_b.BarNumber <= b2.BarNumber)
            {
                bool inBarFrom = cur_b == b1;
                bool inBarTo = cur_b == b2;
                float niceEnd = inBarTo ? beatTo : cur_b.TimeSig.EndOfBar;
                IEnumerable<VR_MusObj> add = cur_b.MyNotes.FindAll_BeatsRangeBetween(beatFrom, niceEnd).Where(a => a.VR != null && a.VR is VR_Notehead).Where(a => BetweenGN(a, inBarFrom, inBarTo, beatFrom, beatTo, gnFrom, gnTo)).Select(a => a.VR);
                returnMe.AddRange(add);

                // Marks with AutoArrangeDir Free skip the GnOrder check; AOI children and marks
                // without a VR are left out.
                IEnumerable<VR_MusObj> addMarks = cur_b.MyMarks.FindAll_BeatsRangeBetween(beatFrom, niceEnd).Where(a => a.AutoArrangeDir == AutoArrangeDirection.Free || BetweenGN(a, inBarFrom, inBarTo, beatFrom, beatTo, gnFrom, gnTo)).Where(a => a.IsAOIChild == false && a.VR != null).Select(a => a.VR);
                returnMe.AddRange(addMarks);

                cur_b = cur_b.NextBar;
                beatFrom = 0f;
            }
            return returnMe;
        }
        private bool BetweenGN(MusObj a, bool inBarFrom, bool inBarTo, float beatFrom, float beatTo, byte gnFrom, byte gnTo)
        {
            // GnOrder matters only on the boundary beats: at beatFrom in the first bar it must be
            // >= gnFrom, and at beatTo in the last bar <= gnTo. For example, with beatFrom 1 and
            // gnFrom 2, an object at beat 1 with GnOrder 1 is excluded.
            bool lt1 = inBarFrom && (a.beat.BeatEquals(beatFrom)) ? a.GnOrder >= gnFrom : true;
            bool lt2 = inBarTo && (a.beat.BeatEquals(beatTo)) ? a.GnOrder <= gnTo : true;
            return lt1 && lt2;
        }
        public IOrderedEnumerable<IMusObjPlaceHolder> GetAllGuides()
        {
            // Dependants are appended while iterating, and Count is re-read each pass, so
            // dependants of dependants are gathered too; the whole tree is then ordered by beat.
            List<IMusObjPlaceHolder> allGuides = new List<IMusObjPlaceHolder>(empties.Select(a => a.MusicRepresentation));
            for (int i = 0; i < allGuides.Count; i++)
            {
                allGuides.AddRange(allGuides[i].GetAllAOIDependants_Yield());
            }
            return allGuides.OrderBy(a => a.beat);
        }
        private BarVisualRep[] GetBarsToBeMarried()
        {
            // Maps the bars that the underlying Bar reports as to be married to their visual reps.
            return b.GetBarsToBeMarried().Select(a => a.VR).ToArray();
        }
    }
}
