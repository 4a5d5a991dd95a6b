/*
 * Regroups the rhythm of a bar into new tuplets and moves its notes, rests and marks onto the
 * beats each new tuplet allows, then removes duplicate stems and shared marks and picks which
 * notehead owns the stem. Stem directions are cached per tuplet in a map ordered by start beat;
 * the map is rebuilt when tuplets change and read when a stem needs a direction. Static and
 * instance routines turn beat positions into durations and walk beat offsets across neighbouring
 * bars. The rest covers disposal, the interfaces that report the parent voice, and the shift of
 * staff lines that keeps pitches unchanged after a clef change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRWPF.ControlLibrary;

namespace DRWPF.SydeRio
{
    public partial class Bar : SafeActionObjectDud, IDisposable, IProtoSerialisable_HeirachialPostMod, IDocumentComponent, IBubbleGetParent, IComparable<Bar>
    {
        #region Tuplet changes

        /// <summary>
        /// Builds back-to-back tuplets of newType starting at oldOnBeat and covering at least to
        /// the end of every existing tuplet they overlap. Example: old tuplets start at 1 and 2,
        /// each 1 long, and newType is 1.5 long; endOfAll is 3, so one full tuplet covers 1 to 2.5
        /// and a filler tuplet covers 2.5 to 3.
        /// </summary>
        private List<TupletType> ChangeTupType_Sub(TupletType oldOnBeat, ForceSplitOption split, BeamingRule beaming, TupletType newType, bool changeMusObjs, out TupletType[] tupletsRemoved)
        {
            var newTups = new List<TupletType>();
            TupletType lastTup;
            float currStart = oldOnBeat.timingStartOn;
            float endofFirstNewTuplet = oldOnBeat.timingStartOn + newType.TotalLengthReal;
            // The overlapped tuplets are only collected and handed back through the out parameter;
            // this method builds the new list but does not remove them.
            tupletsRemoved = VR.GetTuplets(false).Where(a => a.timingStartOn.BeatLargerThanOrEqual(oldOnBeat.timingStartOn) && a.timingStartOn.BeatSmallerThan(endofFirstNewTuplet)).ToArray();
            // Max throws on an empty sequence, so at least one tuplet must start inside the range.
            float endOfRemoved = tupletsRemoved.Max(a => a.timingStartOn + a.TotalLengthReal);
            float endOfAll = Math.Max(endofFirstNewTuplet, endOfRemoved);
            var beatsMovedTo = new List<float>();
            // do-while makes at least one tuplet; the loop stops once the last tuplet ends at or
            // past endOfAll.
            do
            {
                float newLength = newType.TotalLengthReal;
                TupletType curr;
                // A full newType tuplet would overrun the covered span, so the tail gets a shorter
                // tuplet instead.
                if ((currStart + newLength).BeatLargerThan(endOfAll))
                {
                    float remaining = endOfAll - currStart;
                    // Before the time signature's last timing break, the tail takes the time
                    // signature's own grouping at currStart if it fits in what remains; otherwise
                    // it takes a grouping clipped to endOfAll.
                    if (currStart.BeatSmallerThan(TimeSig.TimingBreaks.Last()))
                    {
                        var fromTimeSig = TimeSig.ToTupletType(currStart, parentVoice.settings, true);
                        if (remaining.BeatLargerThanOrEqual(fromTimeSig.TotalLengthReal))
                        {
                            curr = fromTimeSig;
                        }
                        else
                        {
                            curr = TimeSig.ToTupletType(currStart, endOfAll, parentVoice.settings);
                        }
                    }
                    else
                    {
                        // Past the last break, the group sizes are derived from the remaining
                        // length alone, with default split and beaming options.
                        byte groupsOf, groupedIn;
                        TupletType.DurationToTupletParams(remaining, out groupsOf, out groupedIn);
                        curr = new TupletType(groupsOf, groupedIn, remaining, currStart, default(ForceSplitOption), default(BeamingRule));
                    }
                }
                else
                {
                    curr = new TupletType(newType.GroupsOf, newType.GroupedIn, newType.TotalLengthReal, currStart, split, TimeSig, parentVoice.settings, beaming);
                }
                // Objects are moved into each tuplet as soon as it is built, and the beats that
                // note types land on are recorded for the cleanup below.
                if (changeMusObjs)
                {
                    ChangeTupType_ChangeMusObjs_Sub(beatsMovedTo, curr);
                }
                newTups.Add(curr);
                lastTup = curr;
                currStart = lastTup.timingStartOn + lastTup.TotalLengthReal;
            } while ((lastTup.timingStartOn + lastTup.TotalLengthReal).BeatSmallerThan(endOfAll));
            if (changeMusObjs)
            {
                // Distinct cleans each beat once, even when several moved notes landed on it.
                foreach (var beat in beatsMovedTo.Distinct())
                {
                    RemoveDoubledUpStemsAndMarks(beat, true);
                }
                foreach (var tt in newTups)
                {
                    SetStemDirs(tt);
                }
            }
            return newTups;
        }

        /// <summary>
        /// Runs the same object-moving pass over tuplets that were built earlier. The loop visits
        /// them in list order, then cleans duplicate stems and marks on every beat a note landed
        /// on, then sets stem directions.
        /// </summary>
        internal void ChangeTupType_ChangeMusObjs(List<TupletType> newTups, TupletType[] tupletsRemoved)
        {
            ConfirmRestsAroundSplittingMarks();
            var beatsMovedTo = new List<float>();
            for (int i = 0; i < newTups.Count; i++)
            {
                ChangeTupType_ChangeMusObjs_Sub(beatsMovedTo, newTups[i]);
            }
            foreach (var beat in beatsMovedTo.Distinct())
            {
                RemoveDoubledUpStemsAndMarks(beat, true);
            }
            foreach (var tt in newTups)
            {
                SetStemDirs(tt);
            }
        }

        /// <summary>
        /// Takes the note types and marks found in the tuplet's beat range, leaving out AOI
        /// children except auto-align dependants among marks. Notes leave MyNotes and the position
        /// calculator; marks leave only the position calculator. Each is snapped to the closest
        /// legal beat of the tuplet and added back, and InsertRests then fills any gaps.
        /// </summary>
        private void ChangeTupType_ChangeMusObjs_Sub(List<float> beatsNoteTypesMovedTo, TupletType newTuplet)
        {
            var noteTypes = MyNotes.FindAll_BeatBetweenExclusive(newTuplet.timingStartOn, newTuplet.End).Where(a => !a.IsAOIChild).ToArray();
            var markTypes = MyMarks.FindAll_BeatBetweenExclusive_shiftStandaloneMarksForward(newTuplet.timingStartOn, newTuplet.End).Where(a => !a.IsAOIChild || a.IsAutoAlignDep).ToArray();
            foreach (var nt in noteTypes)
            {
                MyNotes.Remove((MusObj)nt, false);
                PosX.RemoveObject(nt.VR, nt.beat);
            }
            foreach (var mt in markTypes)
            {
                PosX.RemoveObject(mt.VR, mt.beat);
            }
            float[] legalBeats = newTuplet.GetLegalTimings_Real(false);
            foreach (var mt in markTypes)
            {
                // For a standalone beat-shifted mark the offset is added before snapping and taken
                // off after. A mark stored at b minus the offset is snapped as if it were at b,
                // then stored at the snapped beat minus the offset, so the shift is kept.
                float shift = (mt is Mark && (mt as Mark).IsStandalone_BeatShifted()) ? 0.0011000001f : 0f;
                float closest = GenMethods.Closest(legalBeats, mt.beat + shift);
                mt.SetBeat(closest - shift, true, default(UpdateType));
                PosX.AddObject(mt.VR, mt.beat);
            }
            foreach (var nt in noteTypes)
            {
                ChangeTupType_changeMusObjs_ApplyAndAddIn(beatsNoteTypesMovedTo, newTuplet, legalBeats, nt);
            }
            InsertRests(newTuplet, default(StemDirection?));
        }

        private void ChangeTupType_changeMusObjs_ApplyAndAddIn(List<float> beatsNoteTypesMovedTo, TupletType newTuplet, float[] legalbeats, MusObj_NoteType curr)
        {
            float newBeat = GenMethods.Closest(legalbeats, curr.beat);
            var marksOnBeat = MyMarks.Marks.Where(a => a.IsStandalone_BeatShifted() ? a.beat.BeatEquals(curr.beat - 0.0011000001f) : a.beat.BeatEquals(curr.beat));
            if ((curr is Rest && curr.VR.IsAutomaticallyGenerated && marksOnBeat.All(a => !SymbolAndEnumMethods.IsSplittingMark(a.Marktype)))
                || (curr is Notehead_Grace && GraceNoteOnBeat_AllMarried(newBeat).Any(a => !ReferenceEquals(a.AssocNh, (curr as Notehead_Grace).AssocNh))))
            {
                curr.DeepDispose();
                return;
            }
            curr.SetBeat(newBeat, true, default(UpdateType));
            beatsNoteTypesMovedTo.Add(newBeat);
            // The stem direction is read before the symbol change and AddNote, so it can be
            // applied again once the note is back in the bar.
            var stemDir = curr.StemDirection;
            if (curr is Notehead || curr is Rest)
            {
                curr.SetSymbolType(SymbolAndEnumMethods.ToWholeNoteEquiv(curr.SymbolType));
            }
            // If AddNote returns false the note is not placed and falls through to disposal.
            if (AddNote(curr, true))
            {
                PosX.AddObject(curr.VR, curr.beat);
                curr.SetStemDir(stemDir);
                return;
            }
            curr.DeepDispose();
        }

        /// <summary>
        /// Searches grace notes at this timing in every bar returned by GetBarsToBeMarried, not
        /// only in this bar.
        /// </summary>
        internal IEnumerable<Notehead_Grace> GraceNoteOnBeat_AllMarried(float timing)
        {
            return GetBarsToBeMarried().SelectMany(a => a.MyNotes.GraceNotes).Where(a => a.beat.BeatEquals(timing));
        }

        /// <summary>
        /// Keeps the first non-grace stem on the beat and removes the rest. Among marks of types
        /// shared by all notes on a beat, only the first of each type is kept. "First" follows the
        /// order of MyNotes.Stems and MyMarks.Marks.
        /// </summary>
        public void RemoveDoubledUpStemsAndMarks(float timing, bool refreshStemParentOnComplete)
        {
            var stems = MyNotes.Stems.Where(a => a.beat.BeatEquals(timing) && !a.IsGraceNoteSize).ToArray();
            for (int i = 1; i < stems.Length; i++)
            {
                RemoveNote((MusObj_NoteType)stems[i], true, true);
            }
            var marks = MyMarks.Marks.Where(a => a.beat.BeatEquals(timing) && !a.IsGraceNoteSize).ToArray();
            var sharedTypes = marks.Select(a => a.Marktype).Distinct().Where(a => SymbolAndEnumMethods.IsSharedByAllNotesOnSameBeat(a)).ToArray();
            foreach (var markType in sharedTypes)
            {
                var ofType = marks.Where(a => a.Marktype == markType).ToArray();
                for (int i = 1; i < ofType.Length; i++)
                {
                    RemoveMark(ofType[i], true);
                }
            }
            if (refreshStemParentOnComplete)
            {
                RefreshStemAndMarkParent(timing);
            }
        }

        private void ConfirmRestsAroundSplittingMarks()
        {
            foreach (var m in MyMarks.Marks.Where(a => SymbolAndEnumMethods.IsSplittingMark(a.Marktype)).ToArray())
            {
                ConfirmRestsAroundSplittingMark(m);
            }
        }

        private void ConfirmRestsAroundSplittingMark(Mark m)
        {
            var rest = MyNotes.Rests.FirstOrDefault(a => a.beat.BeatEquals(m.Beat_NotShifted));
            if (rest != null)
            {
                rest.VR.IsAutomaticallyGenerated = false;
            }
        }

        /// <summary>
        /// newDurTup is measured in the tuplet's own time, so it is converted with the tuplet at
        /// the note's beat before rests are inserted from the new end point; the note itself is not
        /// changed here.
        /// </summary>
        public void ShortenNote(MusObj_NoteType m, float newDurTup)
        {
            float restsFrom = m.beat + TupletType.TupletDuration2RealDuration(newDurTup, GetTupletAtBeat(m.beat), true);
            InsertRests(restsFrom, null, m.StemDirection);
        }

        /// <summary>
        /// Does nothing unless a notehead sits on the beat. Only shared marks currently parented to
        /// a non-grace note type are passed on for re-parenting.
        /// </summary>
        public void RefreshStemAndMarkParent(float timing)
        {
            if (MyNotes.Notes.Any(a => a.beat.BeatEquals(timing)))
            {
                var stem = MyNotes.Stems.FirstOrDefault(a => a.beat.BeatEquals(timing) && !a.IsGraceNoteSize);
                var sharedMarks = MyMarks.Marks.Where(a => a.beat.BeatEquals(timing)
                    && SymbolAndEnumMethods.IsSharedByAllNotesOnSameBeat(a.Marktype)
                    && a.GetParents().Any(par => par is MusObj_NoteType && !(par is Notehead_Grace))).ToArray();
                RefreshStemAndMarkParent(stem, sharedMarks, timing);
            }
        }

        /// <summary>
        /// Chooses the notehead that owns the stem and the shared marks, and resizes the existing
        /// stem to span the chord.
        /// </summary>
        public void RefreshStemAndMarkParent(Stem alreadyExistingOnBeat, Mark[] sharedMarks, float timing)
        {
            if (sharedMarks.Any() || alreadyExistingOnBeat != null)
            {
                var notesOnBeat = MyNotes.Notes.Where(a => a.beat.BeatEquals(timing)).ToArray();
                Notehead[] candidates;
                // If every note on the beat has the same DontDraw value, all are candidates;
                // otherwise only the drawn ones count.
                if (notesOnBeat.Select(a => a.DontDraw).Distinct().Count() == 1)
                {
                    candidates = notesOnBeat;
                }
                else
                {
                    candidates = notesOnBeat.Where(a => !a.DontDraw).ToArray();
                }
                var minLineNote = GenMethods.Min<Notehead, sbyte>(candidates, a => a.line);
                var maxLineNote = GenMethods.Max<Notehead, sbyte>(candidates, a => a.line);
                int oldHeight = 0;
                if (alreadyExistingOnBeat != null)
                {
                    alreadyExistingOnBeat.VR.suppressAOIRequestsAndCalcs.Suppress = true;
                    oldHeight = alreadyExistingOnBeat.Height;
                    var session = this.GetSession();
                    alreadyExistingOnBeat.Height = (int)Math.Round((double)(session.P.GetStemHeight_def(false) + session.P.distBetweenLines * (maxLineNote.line - minLineNote.line)));
                    alreadyExistingOnBeat.VR.suppressAOIRequestsAndCalcs.RollBack();
                }
                // With no stem on the beat, the direction comes from the cached tuplet that starts
                // before this timing.
                var stemDir = alreadyExistingOnBeat == null ? GetStemDirection_Prior(timing) : alreadyExistingOnBeat.StemDirection;
                // The default StemDirection value takes the note on the highest line; any other
                // value takes the note on the lowest line.
                Notehead newParent = stemDir == default(StemDirection) ? maxLineNote : minLineNote;
                foreach (var m in sharedMarks)
                {
                    if (!ReferenceEquals(newParent, m.GetParent()))
                    {
                        m.SetParents((MusObj)newParent, true);
                    }
                }
                bool parentChanged;
                if (alreadyExistingOnBeat != null && !ReferenceEquals(newParent, alreadyExistingOnBeat.Parent))
                {
                    parentChanged = true;
                    alreadyExistingOnBeat.SetParent((MusObj)newParent, true, true);
                }
                else
                {
                    parentChanged = false;
                }
                // When the parent changed, SetParent was called instead; SetAOI runs only when the
                // height changed and the parent did not.
                if (!parentChanged && alreadyExistingOnBeat != null && oldHeight != alreadyExistingOnBeat.Height)
                {
                    alreadyExistingOnBeat.SetAOI();
                }
            }
        }

        #endregion

        #region Interfaces and comparison

        /// <summary>
        /// Bars report the default undo level and no child components; each GetParent variant
        /// returns the owning voice.
        /// </summary>
        UndoLevel IDocumentComponent.GetUndoLevel()
        {
            return default(UndoLevel);
        }

        IDocumentComponent IDocumentComponent.GetParent()
        {
            return parentVoice;
        }

        IEnumerable<IDocumentComponent> IDocumentComponent.GetChildrenDocComponents()
        {
            return Enumerable.Empty<IDocumentComponent>();
        }

        IProtoSerialisable_HeirachialPostMod IProtoSerialisable_HeirachialPostMod.GetParent()
        {
            return parentVoice;
        }

        IBubbleGetParent IBubbleGetParent.GetBubbleParent()
        {
            return parentVoice;
        }

        /// <summary>
        /// Both operators and CompareTo order bars by BarNumber alone and read members of both
        /// operands, so a null operand throws.
        /// </summary>
        public static bool operator <(Bar b1, Bar b2)
        {
            return b1.BarNumber < b2.BarNumber;
        }

        public static bool operator >(Bar b1, Bar b2)
        {
            return b1.BarNumber > b2.BarNumber;
        }

        int IComparable<Bar>.CompareTo(Bar other)
        {
            return BarNumber.CompareTo(other.BarNumber);
        }

        #endregion

        /// <summary>
        /// Recomputes the cached direction of one tuplet only; NotifyTupletsChanged rebuilds the
        /// whole map.
        /// </summary>
        internal void NotifyStemDirChanged(TupletType tt)
        {
            RefreshStemDirectionMap(tt);
        }

        internal void NotifyTupletsChanged()
        {
            RefreshStemDirectionMap();
        }

        #region Internal housekeeping

        private void RefreshStemDirectionMap()
        {
            // The comparer keys tuplets by start beat, so the map stays in start order, which
            // GetStemDirection_Prior relies on. Add throws if two tuplets share a start beat.
            stemDirectionMap = new SortedDictionary<TupletType, StemDirection>(new LambdaComparer<TupletType>(a => a.timingStartOn));
            foreach (TupletType tt in VR.GetTuplets(false))
            {
                var newStemDir = CalcStemDir(tt);
                stemDirectionMap.Add(tt, newStemDir);
            }
        }

        private void RefreshStemDirectionMap(TupletType tt)
        {
            // The indexer adds the entry or overwrites it, so this also works for a tuplet not yet
            // in the map.
            stemDirectionMap[tt]=CalcStemDir(tt);
        }

        /// <param name="allLinesOfNotesOnThisBeatOrNull">  if a call will be made many times for the same timing, it will be faster for CalcStemDir to not have to keep finding the lines as it runs</param>
        private StemDirection CalcStemDir(TupletType tt, bool includeGuides = true, sbyte[] allLinesOfNotesOnThisBeatOrNull = null)
        {
            StemDirection? ret = null;
            if (includeGuides)
            {
                //'stem-direction', 'beam-type' or 'stem-orientation' guide?
                ret = VR.CalcStemDirectionFromGuides(tt);
            }

            if (ret == null) { 
                var firstNoteOnBeat = MyNotes.FirstOrDefault(a => !a.IsGraceNoteSize && a.BeatWithinTuplet(tt));
                if (firstNoteOnBeat == null)
                {
                    //notehead doesn't exist yet! choose based on its prospective lines (which have been forwarded here via allLinesOfNotesOnThisBeatOrNull)
                    ret = parentVoice.GetStemDirectionBasedOnSettings(allLinesOfNotesOnThisBeatOrNull);
                }
                else
                {
                    ret = firstNoteOnBeat.StemDirection;
                }
            }
            return ret.Value;
        }

        /// <summary>
        /// Uses the cached value when the tuplet is in the map; otherwise it calculates without
        /// guides and does not store the result.
        /// </summary>
        internal StemDirection GetStemDirection_OrCalc(TupletType timing, sbyte[] allLinesOfNotesOnThisBeatOrNull)
        {
            if (stemDirectionMap != null && stemDirectionMap.ContainsKey(timing))
            {
                return GetStemDirection(timing);
            }
            else
            {
                return CalcStemDir(timing, false, allLinesOfNotesOnThisBeatOrNull);
            }
        }

        internal StemDirection GetStemDirection(float timing)
        {
            return GetStemDirection(GetTupletAtBeat(timing));
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for a tuplet that is not cached.
        /// </summary>
        internal StemDirection GetStemDirection(TupletType timing)
        {
            return stemDirectionMap[timing];
        }

        public StemDirection GetStemDirection_Prior(float timing)
        {
            // Last throws if no tuplet starts before the timing.
            return stemDirectionMap.Last(a => a.Key.timingStartOn.BeatSmallerThan(timing)).Value;
        }

        #endregion

        /// <summary>
        /// True when any mark that is drawn regardless of view settings both starts and ends below
        /// beat 0.3.
        /// </summary>
        public bool LeftBarlineIsAllowed()
        {
            return MyMarks.Marks.Any(a => a.beat.BeatSmallerThan(0.3f) && a.beat_to.BeatSmallerThan(0.3f) && !a.DontDraw_IgnoreViewSettings);
        }

        /// <summary>
        /// The last bar never splits its right barline; otherwise the mark type must require a
        /// split and the next bar must allow a left barline.
        /// </summary>
        public bool RightBarlineShouldBeSplit(MarkType mt)
        {
            if (NextBar == null) return false;
            return mt.BarlineMustBeSplit() && NextBar.LeftBarlineIsAllowed();
        }

        #region Static Section (Duration Routines)

        public static float CalculateDuration(MusObj m, MusObj next)
        {
            return CalculateDuration(new Location_Doc_Short(m), new Location_Doc_Short(next), m.ParentBar.parentVoice);
        }

        /// <summary>
        /// Across bars, the result is the rest of the first bar, plus to.ActualBeat - 1 in the last
        /// bar, plus the full quarters of each bar in between. Example: from bar 2 beat 3 with
        /// EndOfBar 5 to bar 4 beat 2, with bar 3 holding 4 quarters: 2 + 1 + 4 = 7.
        /// </summary>
        public static float CalculateDuration(Location_Doc_Short from, Location_Doc_Short to, Voice v)
        {
            //start and end in the same bar
            if (from.barNum == to.barNum)
            {
                return to.ActualBeat - from.ActualBeat;
            }
            float noOfQs_btwBars=0;
            var Bars = v.Bars;
            for (int currBar = from.barNum + 1; currBar < to.barNum; currBar++)
            {
                noOfQs_btwBars += Bars[currBar].TimeSig.noQuartersPerBar;
            }
            return (Bars[from.barNum].TimeSig.EndOfBar - from.ActualBeat + to.ActualBeat - 1 + noOfQs_btwBars);
        }

        /// <summary>
        /// Moves a beat position by incrementNoBeats and crosses bar boundaries as needed. Example:
        /// EndOfBar 5, start 4, increment 2: only 1 beat remains, so it carries 1 into the next bar
        /// and ends at beat 2 there.
        /// </summary>
        public void IncrementNumberOfBeats(float startIn, float incrementNoBeats, bool allowGoBackward, out Bar endBar, out float endBeat)
        {
            float endInBar_tentative = startIn + incrementNoBeats;
            // Going backward starts from the previous bar's end with the shortfall below beat 1.
            // Example: start 1.5, increment -1 gives 0.5, so the previous bar is entered at
            // EndOfBar - 0.5.
            if (allowGoBackward && endInBar_tentative.BeatSmallerThan(1) && PrevBar!=null) {
                PrevBar.IncrementNumberOfBeats(PrevBar.TimeSig.EndOfBar, endInBar_tentative - 1, true, out endBar, out endBeat);
                return;
            }
            float remainGPPluse1 = TimeSig.EndOfBar - startIn;
            if (incrementNoBeats.BeatSmallerThan(remainGPPluse1))
            {
                endBar = this;
                endBeat = startIn + incrementNoBeats;
            }
            else if (incrementNoBeats.BeatEquals(remainGPPluse1) && NextBar == null)
            {
                endBar = this;
                endBeat = startIn + incrementNoBeats;
            }
            else
            {
                incrementNoBeats -= remainGPPluse1;
                // Forward recursion passes false so the walk never turns back, and it needs
                // NextBar to exist.
                NextBar.IncrementNumberOfBeats(1f, incrementNoBeats, false, out endBar, out endBeat);
            }
        }

        #endregion

        public override string ToString()
        {
            var dispDet = IsDisposed ? " DISPOSED" : IsDisposed_Prep ? " DISPOSE-PREPPED" : "";
            return "Bar: " + BarNumber + "/" + barNoPrintable + dispDet + " # NoteType: " + MyNotes.Count + " # MarkType: " + MyMarks.Count;
        }

        #region Disposal

        public void Dispose_Prep(bool sectionDisposing)
        {
            IsDisposed_Prep = true;

            if (sectionDisposing) PosX.Dispose();
        }

        /// <summary>
        /// The IsDisposed guard makes repeated calls harmless. Prep runs with false so PosX is kept
        /// here; music is removed inside a safe action before VR is disposed, and the position
        /// calculator is detached last.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed) return;

            Dispose_Prep(false); IsDisposed = true;

            VR.StartSafeAction_InternalOnly();
            RemoveAllMusic(true);
            VR.EndSafeAction();

            VR.Dispose();
            
            SetXPosCalculator(null);
        }

        #endregion

        /// <summary>
        /// Shifts lines from the clef's beat up to just before the next clef, or to the end of the
        /// voice. The first bar starts at the clef's beat, later bars at 0, and the last bar stops
        /// 0.001 before the next clef. The third lambda given to ChainReaction is false at that
        /// last bar.
        /// </summary>
        public void RetainPitches_Clef(Mark fromClef, bool transposeRests, int noLines2Increment, MusObj[] excludedFromTransposition)
        {
            var nextClef = GetNextClef(fromClef.beat, null, false);
            Func<Bar, bool> isLastBar = a => nextClef == null ? a.NextBar == null : a == nextClef.ParentBar;
            float lastBeat = nextClef == null ? float.PositiveInfinity : nextClef.beat - 0.001f;
            ChainReaction(a => a.RetainPitches_Clef_SetLine(
                noLines2Increment, a == this ? fromClef.beat : 0,
                isLastBar(a) ? lastBeat : float.PositiveInfinity, transposeRests, excludedFromTransposition), b => true, b => !isLastBar(b));
        }

        /// <summary>
        /// Only non-AOI-child objects in the beat range are moved, minus the excluded ones. Marks
        /// move only if not standalone, text marks never, and rests only when transposeRests is
        /// set.
        /// </summary>
        public void RetainPitches_Clef_SetLine(int addThisManyLines, float beatsFromInclusive, float beatsToInclusive, bool transposeRests, MusObj[] excludedFromTransposition)
        {
            Func<MusObj, bool> f = a =>
            {
                var shouldSetLine = !a.IsAOIChild;
                if (shouldSetLine)
                {
                    if (excludedFromTransposition != null && excludedFromTransposition.Contains(a))
                    {
                        shouldSetLine = false;
                    }
                    else if (a is Mark)
                    {
                        shouldSetLine = !(a as Mark).Marktype.IsStandalone();
                    }
                    else if (a is TextMark)
                    {
                        shouldSetLine = false;
                    }
                    else if (!transposeRests)
                    {
                        shouldSetLine = !(a is Rest);
                    }
                }
                return shouldSetLine;
            };

            var aoiSetLines = GetAOIDependents_BeatsRangeBetween(beatsFromInclusive, beatsToInclusive).Where(f);

            VR.StartSafeAction();
            // Accidental refresh is suppressed for the whole loop and rolled back once every line
            // is set.
            SuppressAccidentalRefresh.Suppress = true;
            foreach (var set in aoiSetLines)
            {
                // The sum is cast to sbyte, so in an unchecked context values outside -128 to 127
                // wrap.
                set.SetLine((sbyte)(set.line + addThisManyLines));
            }
            SuppressAccidentalRefresh.RollBack();
            VR.EndSafeAction();
        }

        private Tuple<MusObj_NoteType, Pitch>[] GetRetainPitchesMap(Mark KS2BChanged, bool includeRests)
        {
            // Pairs each affected note type with the pitch it has at the time of the call.
            return GetItemsAffectedByClefOrKSChange(KS2BChanged, includeRests).Select(a => new Tuple<MusObj_NoteType, Pitch>(a, a.GetPitch())).ToArray();
        }

        /// <summary>
        /// Finds all MusObj_NoteType that are affected by a change of KS or clef (until the next such change) and returns them (noteheads and grace notes, plus rests if requested)
        /// </summary>
        private List<MusObj_NoteType> GetItemsAffectedByClefOrKSChange(Mark item2Change, bool includeRests)
        {
            // The range ends at the next key signature change, the next clef (item2Change itself
            // is passed to GetNextClef), or the last bar of the voice.
            float EndBeat;
            int EndBar;
            if (item2Change is KeySignature)
            {
                KeySigManager.GetNextKSChange(item2Change.beat, out EndBar, out EndBeat);
            }
            else
            {
                var nextClef = GetNextClef(item2Change.beat, item2Change, false);
                if (nextClef == null)
                {
                    EndBeat = float.PositiveInfinity;
                    EndBar = parentVoice.Bars.Count - 1;
                }
                else
                {
                    EndBeat = nextClef.beat;
                    EndBar = nextClef.ParentBar.BarNumber;
                }
            }
            var r = new List<MusObj_NoteType>();

            for (int currbar = BarNumber; currbar <= EndBar; currbar++)
            {
                // The first bar is searched from the change's beat and middle bars from beat 1;
                // the end beat is exclusive and applies only in the last bar.
                float currBeatFrom = currbar == BarNumber ? item2Change.beat : 1;
                float currBeatTo = currbar == EndBar ? EndBeat : float.PositiveInfinity;
                var barr = parentVoice.Bars[currbar];
                var noteheads = barr.MyNotes.Notes.Where(a => a.beat.BeatLargerThanOrEqual(currBeatFrom) && a.beat.BeatSmallerThan(currBeatTo));
                if (item2Change is KeySignature)
                {
                    // For key signatures, noteheads whose tie chain reaches a note before the
                    // change are left out.
                    noteheads = noteheads.Where(cur => !cur.GetTiedTo_Chain(Strictness.Closest).Any(a => a.IsBefore(this, item2Change.beat)));
                }
                r.AddRange(noteheads);
                r.AddRange(barr.MyNotes.GraceNotes.Where(a => a.beat.BeatLargerThanOrEqual(currBeatFrom) && 
                    a.beat.BeatSmallerThan(currBeatTo)));
                if (includeRests) r.AddRange(barr.MyNotes.Rests.Where(a => a.beat.BeatLargerThanOrEqual(currBeatFrom) && a.beat.BeatSmallerThan(currBeatTo)));
            }
            // Items are gathered bar by bar, so they are re-sorted with BeatComparer_M before
            // being returned.
            r.Sort(Comparers.BeatComparer_M);
            return r;
        }
    }
}
