/*
 * Rebuilds a bar's tuplet layout, keeps a cache of the highest and lowest legal staff lines per
 * beat, and generates notes across bars. ChangeTupType and ChangeTupBeamingRule run
 * ChangeTupType_Sub, and ChangeTupForceSplit reaches it through ChangeTupType. The sub lays new
 * tuplets from the old tuplet's start and can move the bar's notes and marks onto their legal
 * beats. CheckLegalToChangeTupType runs the same sub without moving anything, as a dry run. The
 * legal-line cache is filled lazily by the first query after it is invalidated. GenerateNotes
 * walks bars from startBar, turns generated rests into notes tuplet by tuplet, and finally ties
 * every note it made.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.SydeRio
{
    // Ported from the 001 copies of Bar (Bar.cs, Bar.2.cs, Bars.cs; left out of the build): tuplet
    // type changes, the legal-line cache and note generation, which the 001 BarVisualRep and
    // Automation call.
    public partial class Bar
    {
        // Legal-line cache per beat at which a key signature or clef starts; rebuilt after
        // InvalidateHighestLowestLegalLines.
        private readonly SortedList<float, sbyte> _highestLegalLine = new SortedList<float, sbyte>();
        /// <summary>
        /// Holds the same keys as _highestLegalLine. Entries are added and removed in pairs, so a
        /// beat found in one list is also in the other.
        /// </summary>
        private readonly SortedList<float, sbyte> _lowestLegalLine = new SortedList<float, sbyte>();
        /// <summary>
        /// Starts true, so the first legal-line query builds the cache.
        /// </summary>
        private bool HighestLowestLegalIsInvalid = true;

        /// <summary>
        /// Replaces every tuplet that starts in [old start, old start + new length) with tuplets
        /// laid back to back up to endOfAll. Example: the old tuplet is at 1, the new length is
        /// 1.5, and existing tuplets are at 1 and 2, each of length 1. Both are removed,
        /// endOfFirstNewTuplet is 2.5 and endOfAll is 3. A new tuplet goes at 1, then a filler
        /// fills 2.5 to 3.
        /// </summary>
        private List<TupletType> ChangeTupType_Sub(TupletType oldOnBeat, ForceSplitOption split, BeamingRule beaming, TupletType newType, bool changeMusObjs, out TupletType[] tupletsRemoved)
        {
            var newTups = new List<TupletType>();
            TupletType lastTup;
            float currStart = oldOnBeat.timingStartOn;
            float endofFirstNewTuplet = oldOnBeat.timingStartOn + newType.TotalLengthReal;
            // Max on the next line needs at least one tuplet starting in this span.
            tupletsRemoved = VR.GetTuplets(false).Where(a => a.timingStartOn.BeatLargerThanOrEqual(oldOnBeat.timingStartOn) && a.timingStartOn.BeatSmallerThan(endofFirstNewTuplet)).ToArray();
            float endOfRemoved = tupletsRemoved.Max(a => a.timingStartOn + a.TotalLengthReal);
            // The new tuplets must cover any removed tuplet that ran past the first new one, so no
            // gap is left.
            float endOfAll = Math.Max(endofFirstNewTuplet, endOfRemoved);
            var beatsMovedTo = new List<float>();
            do
            {
                float newLength = newType.TotalLengthReal;
                TupletType curr;
                // A full copy of newType would overrun endOfAll, so a filler covering only the
                // remainder is made instead.
                if ((currStart + newLength).BeatLargerThan(endOfAll))
                {
                    float remaining = endOfAll - currStart;
                    // Before the bar's last timing break, the time signature's own grouping is
                    // used when it fits the remainder. Otherwise a time-signature tuplet clipped
                    // to endOfAll is used.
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
                        // Past the last timing break there is no time-signature grouping, so the
                        // grouping is derived from the remaining duration, with default split and
                        // beaming.
                        byte groupsOf, groupedIn;
                        TupletType.DurationToTupletParams(remaining, out groupsOf, out groupedIn);
                        curr = new TupletType(groupsOf, groupedIn, remaining, currStart, default(ForceSplitOption), default(BeamingRule));
                    }
                }
                else
                {
                    // A full copy of newType placed at currStart, carrying the requested split and
                    // beaming.
                    curr = new TupletType(newType.GroupsOf, newType.GroupedIn, newType.TotalLengthReal, currStart, split, TimeSig, parentVoice.settings, beaming);
                }
                if (changeMusObjs)
                {
                    // Moves this tuplet's notes and marks now and collects the beats the notes
                    // landed on.
                    ChangeTupType_ChangeMusObjs_Sub(beatsMovedTo, curr);
                }
                newTups.Add(curr);
                lastTup = curr;
                currStart = lastTup.timingStartOn + lastTup.TotalLengthReal;
            } while ((lastTup.timingStartOn + lastTup.TotalLengthReal).BeatSmallerThan(endOfAll));
            // The clean-up runs after the loop, so duplicates are removed only once every tuplet's
            // objects are in place.
            if (changeMusObjs)
            {
                foreach (var beat in beatsMovedTo.Distinct())
                {
                    RemoveDoubledUpStemsAndMarks(beat, true);
                }
                foreach (var tt in newTups)
                {
                    NotifyStemDirChanged(tt);
                }
            }
            return newTups;
        }

        /// <summary>
        /// Applies the object moves for tuplets that were already computed, for example by a run
        /// with changeMusObjs false. The rests under splitting marks are first flagged as not
        /// automatic, so the sub does not dispose of them.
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
                NotifyStemDirChanged(tt);
            }
        }

        /// <summary>
        /// Takes the notes and marks strictly inside the tuplet, leaving out AOI children except
        /// marks that are auto-align dependents. Notes are removed from the bar and all of these
        /// objects from PosX. Marks are snapped to the nearest legal beat and notes are re-added,
        /// then InsertRests fills the gaps.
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
                // Standalone beat-shifted marks are stored offset from their beat. The offset is
                // added before snapping and taken off afterwards, so the unshifted beat is the one
                // that snaps.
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

        /// <summary>
        /// Discards automatically generated rests when no splitting mark shares their beat. It also
        /// discards grace notes whose target beat already holds a married bar's grace note for
        /// another notehead. Any other object moves to the nearest legal beat, with its stem
        /// direction kept. It is disposed of if AddNote refuses it.
        /// </summary>
        private void ChangeTupType_changeMusObjs_ApplyAndAddIn(List<float> beatsNoteTypesMovedTo, TupletType newTuplet, float[] legalbeats, MusObj_NoteType curr)
        {
            float newBeat = GenMethods.Closest(legalbeats, curr.beat);
            // Matched against the object's current, unmoved beat. Shifted marks are compared with
            // the offset taken off.
            var marksOnBeat = MyMarks.Marks.Where(a => a.IsStandalone_BeatShifted() ? a.beat.BeatEquals(curr.beat - 0.0011000001f) : a.beat.BeatEquals(curr.beat));
            if ((curr is Rest && curr.VR.IsAutomaticallyGenerated && marksOnBeat.All(a => !SymbolAndEnumMethods.IsSplittingMark(a.Marktype)))
                || (curr is Notehead_Grace && GraceNoteOnBeat_AllMarried(newBeat).Any(a => !ReferenceEquals(a.AssocNh, (curr as Notehead_Grace).AssocNh))))
            {
                curr.DeepDispose();
                return;
            }
            curr.SetBeat(newBeat, true, default(UpdateType));
            beatsNoteTypesMovedTo.Add(newBeat);
            var stemDir = curr.StemDirection;
            if (curr is Notehead || curr is Rest)
            {
                // Noteheads and rests are reset to their whole-note equivalent symbol before they
                // are added back.
                curr.SetSymbolType(SymbolAndEnumMethods.ToWholeNoteEquiv(curr.SymbolType));
            }
            if (AddNote(curr, true))
            {
                PosX.AddObject(curr.VR, curr.beat);
                curr.SetStemDir(stemDir);
                return;
            }
            curr.DeepDispose();
        }

        /// <summary>
        /// Grace notes at this timing in the bars returned by GetBarsToBeMarried, including this
        /// bar's own if that list holds it.
        /// </summary>
        internal IEnumerable<Notehead_Grace> GraceNoteOnBeat_AllMarried(float timing)
        {
            return GetBarsToBeMarried().SelectMany(a => a.MyNotes.GraceNotes).Where(a => a.beat.BeatEquals(timing));
        }

        /// <summary>
        /// At this timing, keeps the first non-grace stem and removes the rest. For each mark type
        /// shared by all notes on a beat, it keeps only the first mark of that type. Grace-size
        /// objects are left untouched.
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

        /// <summary>
        /// Flags the rest under each splitting mark as not automatically generated, so the tuplet
        /// rebuild keeps it.
        /// </summary>
        private void ConfirmRestsAroundSplittingMarks()
        {
            foreach (var m in MyMarks.Marks.Where(a => SymbolAndEnumMethods.IsSplittingMark(a.Marktype)).ToArray())
            {
                ConfirmRestsAroundSplittingMark(m);
            }
        }

        /// <summary>
        /// Matches on Beat_NotShifted, so a shifted mark still finds the rest on its true beat.
        /// </summary>
        private void ConfirmRestsAroundSplittingMark(Mark m)
        {
            var rest = MyNotes.Rests.FirstOrDefault(a => a.beat.BeatEquals(m.Beat_NotShifted));
            if (rest != null)
            {
                rest.VR.IsAutomaticallyGenerated = false;
            }
        }

        /// <summary>
        /// The next legal-line query then rebuilds the whole bar, from beat 1 to EndOfBar.
        /// </summary>
        internal void InvalidateHighestLowestLegalLines() => HighestLowestLegalIsInvalid = true;

        /// <summary>
        /// The line in force is the last cache entry whose key is at or before beat; the rebuild
        /// always adds key 1, so one is found. Beats before 1 are clamped to 1. The result is the
        /// higher of that line and the display's guide limit for this stem direction.
        /// </summary>
        internal sbyte GetHighestLegalLine(float beat, StemDirection sd)
        {
            if (HighestLowestLegalIsInvalid)
            {
                CalculateHighestLowestLegalLine(new Pair_Range_float(1, TimeSig.EndOfBar));
                HighestLowestLegalIsInvalid = false;
            }
            if (GenMethods.BeatSmallerThan(beat, 1))
                beat = 1;
            return Math.Max(parentVoice.VR_Display.GetGuideNoteHighestAllowedLine(sd),
                _highestLegalLine.Last(a => GenMethods.BeatSmallerThanOrEqual(a.Key, beat)).Value);
        }

        /// <summary>
        /// This mirrors GetHighestLegalLine but takes the lower of the cached line and the
        /// display's guide limit.
        /// </summary>
        internal sbyte GetLowestLegalLine(float beat)
        {
            if (HighestLowestLegalIsInvalid)
            {
                CalculateHighestLowestLegalLine(new Pair_Range_float(1, TimeSig.EndOfBar));
                HighestLowestLegalIsInvalid = false;
            }
            if (GenMethods.BeatSmallerThan(beat, 1))
                beat = 1;
            return Math.Min(parentVoice.VR_Display.GetGuideNoteLowestAllowedLine(),
                _lowestLegalLine.Last(a => GenMethods.BeatSmallerThanOrEqual(a.Key, beat)).Value);
        }

        /// <summary>
        /// Clears the cached keys inside the range, then adds a key at 1 when the range starts at
        /// or before beat 1. It also adds a key at each key signature or clef mark from firstKey
        /// on. Each key stores the highest and lowest legal lines computed for that beat.
        /// </summary>
        private void CalculateHighestLowestLegalLine(Pair_Range_float between)
        {
            foreach (float key in _highestLegalLine.Keys.Where(a => between.BeatIsWithin_Inclusive(a)).ToArray())
            {
                _highestLegalLine.Remove(key);
                _lowestLegalLine.Remove(key);
            }
            var interestingBeats = new List<float>();
            float firstKey;
            if (GenMethods.BeatSmallerThanOrEqual(between.From, 1))
                interestingBeats.Add(firstKey = 1);
            else
                firstKey = between.From;
            // The scan starts at the first mark at or after firstKey.
            int c = MyMarks.Marks.IndexOf(a => GenMethods.BeatLargerThanOrEqual(a.beat, firstKey));
            while (true)
            {
                c = GenMethods.IndexOf(MyMarks.Marks, a => a is KeySignature || SymbolAndEnumMethods.IsClef(a.Marktype), c);
                if (c <= -1) break;
                var m = MyMarks.Marks[c];
                interestingBeats.Add(m.beat);
                ++c;
            }
            // This ensures at least one key exists when the range starts after 1 and holds no key
            // signature or clef.
            if (!interestingBeats.Any())
                interestingBeats.Add(1);

            // Distinct matters because SortedList.Add throws on a duplicate key, for example two
            // clefs on one beat.
            foreach (var lineStartBeat in interestingBeats.Distinct())
            {
                GetHighestLowestLegalLine_Nh(lineStartBeat, out int highest, out int lowest);
                _highestLegalLine.Add(lineStartBeat, (sbyte)highest);
                _lowestLegalLine.Add(lineStartBeat, (sbyte)lowest);
            }
        }

        /// <summary>
        /// Each bar is handled inside its own safe action. Within a bar, rests are generated per
        /// tuplet for the span left and then converted to notes on line. If the last note overruns,
        /// it is cut back with a rest that is then filled. The loop moves to the next bar at beat 1
        /// until the duration is used up or no bar remains.
        /// </summary>
        internal static List<Notehead> GenerateNotes(Bar startBar, float startAt, float totalDuration_Tup, sbyte line, DurationLengthType minNoteDur_Std, DurationLengthType minNoteDur_Tuplets, ref List<Notehead> notesCreatedToRetainDurs, QuantiseMethod howToDealWithBadDurs = QuantiseMethod.Undefined, bool retainExistingNoteDurations = true)
        {
            //convert generated rests into notes, but retain note heads that existed previously
            Bar curB = startBar;
            List<Notehead> made = new List<Notehead>();
            float totalDurLeft = totalDuration_Tup;
            float curBeat = startAt;
            bool ForceLoopStop = false;
            while (GenMethods.BeatLargerThan(totalDurLeft, 0) && !ForceLoopStop)
            {
                if (curB == null) break;
                curB.VR.StartSafeAction(default(UndoLevel), SafeActionType.preMultiUpdateOperation);
                // Example: startAt is 3, the total is 4 and EndOfBar is 5. This bar takes beats 3
                // to 5, and the remaining 2 continue from beat 1 of the next bar.
                float thisBarEndBeat = Math.Min(startAt + totalDuration_Tup, curB.TimeSig.EndOfBar);
                while (GenMethods.BeatSmallerThan(curBeat, thisBarEndBeat) && GenMethods.BeatLargerThan(totalDurLeft, 0))
                {
                    //generate notes in current tuplet.
                    #region 1 make rests
                    TupletType tup = curB.VR.GetTupletType(curBeat);
                    StemDirection newDur_StemD = curB.GetStemDirection(tup);
                    // The span is capped at the tuplet's end. Example: curBeat is 2, totalDurLeft
                    // is 3 and the tuplet ends at 3, giving 1.
                    float toNextTup_real = Math.Min(curBeat + totalDurLeft, tup.End) - curBeat;
                    float remainderUnusableDur_Tup;
                    DurationLengthType minNoteDur = tup.IsATuplet ? minNoteDur_Tuplets : minNoteDur_Std;
                    Rest[] maybeSplitIfNotToNextLargestNoteOut_Rest = GenerateRests_Tuplet(tup, curBeat, toNextTup_real, newDur_StemD, line, false, Session.SessionCurrent, minNoteDur, out remainderUnusableDur_Tup, howToDealWithBadDurs);
                    // A tail that is too short to be written is dropped from this step's span.
                    toNextTup_real -= remainderUnusableDur_Tup;
                    if (GenMethods.BeatEquals(toNextTup_real, 0))
                    {
                        //strange scenario where the duration left is so tiny it can't remain.
                        ForceLoopStop = true;
                        break;
                    }
                    #endregion 1 make rests
                    #region convert rests -> notes
                    Notehead lastNoteAdded = null;
                    foreach (Rest curR in maybeSplitIfNotToNextLargestNoteOut_Rest)
                    {
                        lastNoteAdded = GenerateNotes_CreateNote(line, curB, made, newDur_StemD, lastNoteAdded, curR, retainExistingNoteDurations, lastNoteAdded, ref notesCreatedToRetainDurs);
                    }
                    // The generated rests only served as templates for the notes' beats and
                    // durations, so they are disposed of here.
                    GenMethods.ForEach(maybeSplitIfNotToNextLargestNoteOut_Rest, (a) => a.DeepDispose());
                    #region end with a note if end of tuplet NoteOrRestOnOrPrecedes ends a rest
                    if (lastNoteAdded != null)
                    {
                        float desiredEndOfLastNote = curBeat + toNextTup_real;
                        desiredEndOfLastNote = GenMethods.Closest(tup.GetLegalTimings_Real(true), desiredEndOfLastNote);//need this, as sometimes the duration of the rests never aproaches the end of the tuplet. Gradually over more recursion calls, we get closer to the end of the tuplet

                        // A cut is needed only when the desired end is not the tuplet's end, the
                        // last note runs past it, and no other note or rest lies in between.
                        if (!GenMethods.BeatEquals(desiredEndOfLastNote, tup.End) && GenMethods.BeatLargerThan(curB.GetBeatDuration(lastNoteAdded.beat, tup, DurationType.Real, false) + lastNoteAdded.beat, desiredEndOfLastNote) && !curB.NoteOrRestBetween_ExclusiveFrom(lastNoteAdded.beat, desiredEndOfLastNote))
                        {
                            curB.VR.RequestRest_Unsafe(desiredEndOfLastNote, 0, false);

                            IEnumerable<Rest> allRests = from a in curB.MyNotes.Rests where GenMethods.BeatLargerThan(a.beat, lastNoteAdded.beat) && GenMethods.BeatSmallerThan(a.beat, desiredEndOfLastNote) select a;
                            // allRests is a lazy query over the bar, so it is re-evaluated on
                            // every pass. Each new note replaces a rest, which is what lets the
                            // loop finish. A request that fails to make a note gives back the
                            // previous note, which ends the loop.
                            while (allRests.Any())
                            {
                                Notehead prevNoteAdded = lastNoteAdded;
                                lastNoteAdded = GenerateNotes_CreateNote(line, curB, made, newDur_StemD, lastNoteAdded, allRests.First(), retainExistingNoteDurations, lastNoteAdded, ref notesCreatedToRetainDurs);
                                if (lastNoteAdded == null || ReferenceEquals(lastNoteAdded, prevNoteAdded)) break;
                            }
                        }
                    }
                    #endregion end with a note if end of tuplet NoteOrRestOnOrPrecedes ends a rest
                    #endregion convert rests -> notes
                    curBeat += toNextTup_real;
                    totalDurLeft -= toNextTup_real;
                }
                curB.VR.EndSafeAction();
                curB = curB.NextBar;
                curBeat = 1;
            }
            Automation.TieNotes(made.ToArray());
            return made;
        }

        /// <summary>
        /// When retaining durations and an earlier note is sounding at the rest's beat, each note
        /// spanning that beat (except ignoreFor...) is split there. Each split-off tail goes to
        /// notesCreatedToRetainDurs. A note is then requested at the rest's beat. If the request
        /// fails, the previous lastNoteAdded comes back unchanged.
        /// </summary>
        private static Notehead GenerateNotes_CreateNote(sbyte line, Bar curB, List<Notehead> made, StemDirection sd, Notehead lastNoteAdded, Rest curR, bool retainExistingNoteDurations, Notehead ignoreForRetainExistingNoteDurs, ref List<Notehead> notesCreatedToRetainDurs)
        {
            if (retainExistingNoteDurations)
            {
                var onOrPreceeds = curB.GetNoteOrRestOnOrPreceeds(curR.beat);
                if (onOrPreceeds != null && GenMethods.BeatSmallerThan(onOrPreceeds.beat, curR.beat) && onOrPreceeds is Notehead)
                {
                    //if an existing note is within the timeframe of the Rest, with the notes starting midway through - chop off the end of the note, and create a dud object with the end of the original note.
                    foreach (var curNote in curB.MyNotes.Notes.Where((Notehead a) => GenMethods.BeatLargerThan(a.beat_to, curR.beat) && GenMethods.BeatSmallerThan(a.beat, curR.beat) && !ReferenceEquals(ignoreForRetainExistingNoteDurs, a)).ToList())
                    {
                        Notehead splt = curB.SplitNote(curNote, curR.beat);
                        notesCreatedToRetainDurs.Add(splt);
                    }
                }
            }

            Notehead curN = curB.VR.RequestNote_Unsafe(curR.beat, line, sd, curB.VR.DefSymbol);
            if (curN != null)
            {
                made.Add(curN);
                lastNoteAdded = curN;
            }
            return lastNoteAdded;
        }

        /// <summary>
        /// Passes old as newType, so the span and grouping stay the same and only the split option
        /// and old beaming are applied.
        /// </summary>
        public List<TupletType> ChangeTupForceSplit(TupletType old, ForceSplitOption forceSplit, bool changeMusObjs, out TupletType[] tupletsRemoved)
        {
            return ChangeTupType(old, forceSplit, old.BeamingRequested, old, changeMusObjs, out tupletsRemoved);
        }

        /// <summary>
        /// Passes old as newType and keeps its split option, so only the beaming rule changes.
        /// </summary>
        public List<TupletType> ChangeTupBeamingRule(TupletType old, BeamingRule beamingRule, bool changeMusObjs, out TupletType[] tupletsRemoved)
        {
            return ChangeTupType_Sub(old, old.forceSplit, beamingRule, old, changeMusObjs, out tupletsRemoved);
        }

        /// <summary>
        /// Precondition: the bar contains a timing change, and the tuplet
        /// inserted is identical to one that is currently in the bar already. <br/>
        /// Postcondition:<br/>
        /// All succeeding tuplets (on the LCM) are removed. E.g.
        /// if the new Tuplet is a 4:3 on 0.25, the 8:6 immcediately following will be removed as they are an exact LCM duplicate.
        /// </summary>
        public List<TupletType> ChangeTupType(TupletType oldOnBeat, ForceSplitOption split, BeamingRule beaming, TupletType newType, bool changeMusObjs, out TupletType[] tupletsRemoved)
        {
            return ChangeTupType_Sub(oldOnBeat, split, beaming, newType, changeMusObjs, out tupletsRemoved);

        }
    
        #region CheckLegalToChangeTupType (ported from 001 Bars.cs)
        /// <summary>
        /// The tuplet must match the one at its start beat, and the new tuplet must end by the last
        /// timing break. The rebuild is then computed without moving objects. A key signature in
        /// the span that is off the new legal timings is refused. A lone stave in a lone section is
        /// legal. Otherwise every-stave marks, then this muso's every-stave marks, must fall on
        /// legal timings; any failed precondition gives timingChangeAccelsErr.
        /// </summary>
        public TupletChangeLegality CheckLegalToChangeTupType(TupletType currTupletType, TupletType newType)
        {
            //note - tuplet may occupy more than one bar, hence the need to match on the timingsBeat
            if (GetTupletAtBeat(currTupletType.timingStartOn).Equals(currTupletType, false, true, false))
            {
                if (GenMethods.BeatSmallerThanOrEqual(currTupletType.timingStartOn + newType.TotalLengthReal, TimeSig.TimingBreaks.Last()))
                {
                    TupletType[] curTTAffected;
                    var newTTs = ChangeTupType_Sub(currTupletType, currTupletType.forceSplit, currTupletType.BeamingRequested, newType, false, out curTTAffected);
                    var legalTimingsInNewtup = newTTs.SelectMany(a => a.GetLegalTimings_Real(false)).ToArray();
                    float endOfTuplets = newTTs.Last().timingStartOn + newTTs.Last().TotalLengthReal;

                    //check keysigs changes
                    if (KeySigManager.GetAllKS().Select(a => a.Value.Beat_NotShifted).Where(a => GenMethods.BeatLargerThanOrEqual(a, newType.timingStartOn) && GenMethods.BeatSmallerThanOrEqual(a, endOfTuplets)).Any(beatNotShifted => !legalTimingsInNewtup.Contains(beatNotShifted, Comparers.BeatComparer)))
                    {
                        return TupletChangeLegality.timingChangeKeySigErr;
                    }

                    if (GetParentSection().Music.Count == 1 && parentVoice.ParentMuso.Music.Count == 1)
                        return TupletChangeLegality.legal;//highly unlikley edge case, but timing changes will affect all staves if there is only one stave.

                    //check accels/rallys.
                    var appearInEveryStave = MyMarks.Marks.Where((a) => SymbolAndEnumMethods.ShouldAppearInEveryStave(a.Marktype)).ToArray();
                    var checkWhole = CheckLegalToChangeTupType_Sub(newTTs, legalTimingsInNewtup, appearInEveryStave);

                    if (checkWhole != TupletChangeLegality.legal) return checkWhole;
                    var appearInEveryStave_thisMusoOnly = MyMarks.Marks.Where((a) => SymbolAndEnumMethods.ShouldAppearInEveryStave_OfThisMusoOnly(a.Marktype)).ToArray();
                    return CheckLegalToChangeTupType_Sub(newTTs, legalTimingsInNewtup, appearInEveryStave_thisMusoOnly);
                }
            }
            return TupletChangeLegality.timingChangeAccelsErr;
        }

        /// <summary>
        /// A mark is refused when a new tuplet crosses its start or end beat and that beat is not
        /// one of the new legal timings. Example: with legal timings 1, 1.5 and 2, a mark starting
        /// at 1.75 inside a new tuplet gives timingChangeAccelsErr.
        /// </summary>
        private static TupletChangeLegality CheckLegalToChangeTupType_Sub(List<TupletType> newTTs, float[] legalTimingsInNewtup, Mark[] appearInEveryStave)
        {
            var overDurs = appearInEveryStave.Where((a) => newTTs.Any((tt) => tt.TraversesOverBeat(a.Beat_NotShifted, true)));
            var overDurs2 = appearInEveryStave.Where((a) => newTTs.Any((tt) => tt.TraversesOverBeat(a.beat_to, true)));
            var allDurBeats = overDurs.Select(a => a.Beat_NotShifted).Distinct(Comparers.BeatComparer);
            var allDurBeats2 = overDurs2.Select(a => a.beat_to).Distinct(Comparers.BeatComparer);
            var addRemoveRhythmicTiming = ((allDurBeats.Any(a => !legalTimingsInNewtup.Contains(a, Comparers.BeatComparer)))
                                            ||
                                             (allDurBeats2.Any(a => !legalTimingsInNewtup.Contains(a, Comparers.BeatComparer))));
            return addRemoveRhythmicTiming ? TupletChangeLegality.timingChangeAccelsErr : TupletChangeLegality.legal;
        }
        #endregion
}
}
