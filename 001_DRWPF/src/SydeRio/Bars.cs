/*
 * Fills a span of beats with notes across linked bars and maintains related bar state: notation
 * dots, tuplet splitting and tuplet changes. GenerateNotes moves from a start bar along NextBar,
 * tuplet by tuplet. For each span it makes temporary rests of legal durations, turns each rest
 * into a note, and ties all the new notes at the end. The ChainReaction helpers and
 * IncrementPrintableBarNo recurse through PrevBar or NextBar links, one call per bar. Dot
 * visibility works in two steps: RefreshDotVisibility_Request only records a beat, and
 * RefreshDotVisibility_PerformRequests later applies and clears those records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Runtime.CompilerServices;
using ProtoBuf;
using ProtoBuf.Meta;
using DRWPF.ControlLibrary;
using DRWPF.Windows;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// Stores all notes.<br/>
    /// Note that this object's parent is a Voice, but the parent does not store this object within a list. Lists are stored in the Voice Object, and iterated through from there.<br/>
    /// This object only stores a NoteController oject, which in turn stores all the notes, etc...
    /// </summary>
    public partial class Bar : SafeActionObjectDud, IDisposable, IProtoSerialisable_HeirachialPostMod, IDocumentComponent, IBubbleGetParent, IComparable<Bar>
    {
        /// <summary>
        /// Covers totalDuration_Tup from startAt in startBar and carries on into later bars from
        /// beat 1. It returns the notes it creates, in creation order. Note tails split off to keep
        /// existing durations are appended to notesCreatedToRetainDurs. The loop ends when the
        /// duration is used up, when no bar follows, or when a step cannot move curBeat forward.
        /// </summary>
        internal static List<Notehead> GenerateNotes(Bar startBar, float startAt, float totalDuration_Tup, sbyte line, DurationLengthType minNoteDur_Std, DurationLengthType minNoteDur_Tuplets, ref List<Notehead> notesCreatedToRetainDurs, QuantiseMethod howToDealWithBadDurs = QuantiseMethod.automatic, bool retainExistingNoteDurations = true)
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
                // One safe action is opened per bar and closed before moving to the next bar. The
                // break for a tiny remainder only leaves the inner loop, so EndSafeAction still
                // runs for that bar.
                curB.VR.StartSafeAction(default(UndoLevel), SafeActionType.preMultiUpdateOperation);
                float thisBarEndBeat = Math.Min(startAt + totalDuration_Tup, curB.TimeSig.EndOfBar);
                while (GenMethods.BeatSmallerThan(curBeat, thisBarEndBeat) && GenMethods.BeatLargerThan(totalDurLeft, 0))
                {
                    //generate notes in current tuplet.
                    #region 1 make rests
                    TupletType tup = curB.VR.GetTupletType(curBeat);
                    StemDirection newDur_StemD = curB.GetStemDirection(tup);
                    // The span runs from curBeat to the requested end or the tuplet end, whichever
                    // comes first. Example: curBeat 2, 3 beats left and tup.End 3 give a span of
                    // 1.
                    float toNextTup_real = Math.Min(curBeat + totalDurLeft, tup.End) - curBeat;
                    float remainderUnusableDur_Tup;
                    // Tuplets and ordinary timing can use different smallest note values, so the
                    // limit follows the tuplet found at curBeat.
                    DurationLengthType minNoteDur = tup.IsATuplet ? minNoteDur_Tuplets : minNoteDur_Std;
                    Rest[] maybeSplitIfNotToNextLargestNoteOut_Rest = GenerateRests_Tuplet(tup, curBeat, toNextTup_real, newDur_StemD, line, false, Session.SessionCurrent, minNoteDur, out remainderUnusableDur_Tup, howToDealWithBadDurs);
                    // Duration that the rests cannot express is removed from the span, so curBeat
                    // moves forward only by what was actually filled.
                    toNextTup_real -= remainderUnusableDur_Tup;
                    // A zero span would leave curBeat and totalDurLeft unchanged and the loops
                    // would never end, so all generation stops here.
                    if (GenMethods.BeatEquals(toNextTup_real, 0))
                    {
                        //strange scenario where the duration left is so tiny it can't remain.
                        ForceLoopStop = true;
                        break;
                    }
                    #endregion 1 make rests
                    #region convert rests -> notes
                    Notehead lastNoteAdded = null;
                    // Each rest's beat becomes a note. If a request returns no note, the previous
                    // note is carried on as the last note.
                    foreach (Rest curR in maybeSplitIfNotToNextLargestNoteOut_Rest)
                    {
                        lastNoteAdded = GenerateNotes_CreateNote(line, curB, made, newDur_StemD, lastNoteAdded, curR, retainExistingNoteDurations, lastNoteAdded, ref notesCreatedToRetainDurs);
                    }
                    // The rests are only templates for beats and durations, so they are disposed
                    // once their beats have been used.
                    GenMethods.ForEach(maybeSplitIfNotToNextLargestNoteOut_Rest, (a) => a.DeepDispose());
                    #region end with a note if end of tuplet NoteOrRestOnOrPrecedes ends a rest
                    if (lastNoteAdded != null)
                    {
                        float desiredEndOfLastNote = curBeat + toNextTup_real;
                        // The end point is snapped to the nearest legal timing in the tuplet, so
                        // the rest requested next falls on a beat the tuplet allows.
                        desiredEndOfLastNote = GenMethods.Closest(tup.GetLegalTimings_Real(true), desiredEndOfLastNote);//need this, as sometimes the duration of the rests never aproaches the end of the tuplet. Gradually over more recursion calls, we get closer to the end of the tuplet

                        // This applies only when the snapped end is not the tuplet end, the last
                        // note's duration runs past that end, and nothing sits between the note
                        // and the end. A rest is then requested at the end to cut the note there.
                        // Any rests that appear in between are converted into notes.
                        if (!GenMethods.BeatEquals(desiredEndOfLastNote, tup.End) && GenMethods.BeatLargerThan(curB.GetBeatDuration(lastNoteAdded.beat, tup, DurationType.realDur, false) + lastNoteAdded.beat, desiredEndOfLastNote) && !curB.NoteOrRestBetween_ExclusiveFrom(lastNoteAdded.beat, desiredEndOfLastNote))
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
                    // Both counters move by the same filled amount, so their sum stays at the
                    // original end of the span.
                    curBeat += toNextTup_real;
                    totalDurLeft -= toNextTup_real;
                }
                curB.VR.EndSafeAction();
                curB = curB.NextBar;
                // Beats in a bar count from 1, so each following bar is filled from its start.
                curBeat = 1;
            }
            // Every note made in every bar is tied in one call, so the generated span reads as one
            // held sound.
            Automation.TieNotes(made.ToArray());
            return made;
        }

        /// <summary>
        /// Turns one rest into a note at the rest's beat and returns the new note. If the request
        /// fails, it returns the lastNoteAdded passed in. When retaining durations, existing notes
        /// that straddle the rest's beat are split there first, and the tails are collected.
        /// </summary>
        private static Notehead GenerateNotes_CreateNote(sbyte line, Bar curB, List<Notehead> made, StemDirection sd, Notehead lastNoteAdded, Rest curR, bool retainExistingNoteDurations, Notehead ignoreForRetainExistingNoteDurs, ref List<Notehead> notesCreatedToRetainDurs)
        {
            if (retainExistingNoteDurations)
            {
                var onOrPreceeds = curB.GetNoteOrRestOnOrPreceeds(curR.beat);
                // Splitting is needed only if a note, not a rest, starts strictly before this
                // beat.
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

            Notehead curN = curB.VR.RequestNote_Unsafe(curR.beat, line, sd);
            if (curN != null)
            {
                made.Add(curN);
                lastNoteAdded = curN;
            }
            return lastNoteAdded;
        }

        /// <summary>
        /// Wraps an existing notehead as a grace note and adds it to this bar. The caller gets back
        /// the new object, not nh.
        /// </summary>
        public Notehead_Grace GenerateGraceNote(Notehead nh)
        {
            Notehead_Grace g = new Notehead_Grace(nh);
            AddNote(g);
            return g;
        }

        private void EnsureSameNoteheadOnSameBeat_ox(Symbol symbolForOTypes, float onBeat)
        {
            // Collects every note on the given beat. The helper relies on notes with equal beats
            // sitting next to each other in the list.
            List<Notehead> sameBeatNotes = MyNotes.Notes.FindAll_AssumeMatchingAreTogether_Linear((a) => GenMethods.BeatEquals(a.beat, onBeat));
            EnsureSameNotehead_ox(symbolForOTypes, sameBeatNotes);

        }

        /// <summary>
        /// Converts each notehead's symbol to the whole, half or short form that matches the length
        /// class of symbolForOOrXTypes. All heads on a beat then share the same notehead shape as
        /// the reference symbol.
        /// </summary>
        private void EnsureSameNotehead_ox(Symbol symbolForOOrXTypes, IEnumerable<Notehead> nhs)
        {
            foreach (var curSameBeat in nhs)
            {
                Symbol newSymb;
                if (SymbolAndEnumMethods.IsWholeNote(symbolForOOrXTypes))
                {
                    newSymb = SymbolAndEnumMethods.ToWholeNoteEquiv(curSameBeat.SymbolType);
                }
                else if (SymbolAndEnumMethods.IsHalfNote(symbolForOOrXTypes))
                {
                    newSymb = SymbolAndEnumMethods.ToHalfNoteEquiv(curSameBeat.SymbolType);
                }
                else
                {
                    newSymb = SymbolAndEnumMethods.ToShortEquiv(curSameBeat.SymbolType);
                }
                curSameBeat.SetSymbolType(newSymb);
            }
        }

        /// <summary>
        /// Marks are visited before notes.
        /// </summary>
        internal void ForEachDependant(Action<MusObj> act)
        {
            MyMarks.ForEach(act);
            MyNotes.ForEach(act);
        }

        /// <summary>
        /// Adds incrementBy to this bar's printable number. When updateNextBars is set, it recurses
        /// through every following bar, one call deep per bar.
        /// </summary>
        public void IncrementPrintableBarNo(int incrementBy, bool updateNextBars)
        {
            barNoPrintable += incrementBy;
            if (updateNextBars)
            {
                if (NextBar != null)
                {
                    NextBar.IncrementPrintableBarNo(incrementBy, true);
                }
            }
        }

        #region the dots that overlap double dur notes
        /// <summary>
        /// Only records the beat. Nothing visible changes until
        /// RefreshDotVisibility_PerformRequests runs.
        /// </summary>
        public void RefreshDotVisibility_Request(float timing)
        {
            record_RefreshDots.Add(timing);
        }
        internal void RefreshDotVisibility_PerformRequests()
        {
            // A beat recorded several times is handled once, comparing beats with BeatEquals
            // tolerance.
            var distinct = record_RefreshDots.Distinct(GenMethods.BeatEquals).ToArray();
            var dotRepositionVar = GetParentDocument().S.DotDursOnOddLinesGoWhere;
            foreach (var curBeat in distinct)
            {
                // Duration dots on the current beat, in the order the marks collection holds them.
                var durs = MyMarks.Marks.Where((a) => a.Marktype == MarkType.note_dur && GenMethods.BeatEquals(a.beat, curBeat)).ToArray();

                for (int i = 0; i < durs.Length; i++)
                {
                    var curDurDot = durs[i];

                    var line_effective = RefreshDotVisibility_CalcEffectiveLine(curDurDot, dotRepositionVar);

                    bool dontDraw = durs.Take(i).Where(a => RefreshDotVisibility_CalcEffectiveLine(a, dotRepositionVar) == line_effective).Any(a => !a.DontDraw_Flags.HasFlag(DontDraw_Reasons.pair_some_other_staff_symbol_is_there));

                    curDurDot.SetDontDraw_SingleFlag(DontDraw_Reasons.pair_some_other_staff_symbol_is_there, dontDraw, false, UpdateType.dontUpdate);
                }
            }
            // Clearing the record means each request is handled exactly once.
            record_RefreshDots.Clear();
        }

        private sbyte RefreshDotVisibility_CalcEffectiveLine(Mark dotDur, AboveBelowAuto dotMovementSetting)
        {
            sbyte line_effective = dotDur.line;
            if ((dotDur.line % 2 != 0) && (dotMovementSetting != AboveBelowAuto.staveLine))
            {
                if (dotMovementSetting == AboveBelowAuto.lineBelow)
                {
                    line_effective--;
                }
                else
                {
                    line_effective++;
                }
            }

            return line_effective;
        }
        #endregion the dots that overlap double dur notes
        #region chainreactions
        /// <summary>
        /// Runs act on this bar if doIf allows it, then moves to NextBar only while
        /// carryOnChainReactIf holds for the current bar. A bar that fails doIf can still pass the
        /// chain on.
        /// </summary>
        protected void ChainReaction(Action<Bar> act, Func<Bar, bool> doIf, Func<Bar, bool> carryOnChainReactIf)
        {
            if (doIf(this)) act(this);
            if (carryOnChainReactIf(this))
            {
                if (NextBar != null) NextBar.ChainReaction(act, doIf, carryOnChainReactIf);
            }
        }

        internal T ChainReaction_Get_DoNotExecuteInThisBar<T>(Func<Bar, T> getMethod, Func<Bar, bool> executeGetMethodIf, T continueSearchingIfFoundValueEquals, bool searchPrevRatherThanNextBar)
        {
            // Same search as ChainReaction_Get, except that this bar is never asked for a value.
            Func<Bar, bool> newExecuteIf = (Bar a) => !ReferenceEquals(a, this) && executeGetMethodIf(a);
            return this.ChainReaction_Get(getMethod, newExecuteIf, continueSearchingIfFoundValueEquals, searchPrevRatherThanNextBar);
        }

        /// <summary>
        /// Returns the first value that is not null and not equal to
        /// continueSearchingIfFoundValueEquals. Bars are visited one at a time, backward or
        /// forward. If the chain ends without a match, default(T) is returned.
        /// </summary>
        internal T ChainReaction_Get<T>(Func<Bar, T> getMethod, Func<Bar, bool> executeGetMethodIf, T continueSearchingIfFoundValueEquals, bool searchPrevRatherThanNextBar)
        {
            if (executeGetMethodIf(this))
            {
                var me = getMethod(this);
                if (me != null)
                {
                    if (!me.Equals(continueSearchingIfFoundValueEquals)) return me;
                }
            }
            if (searchPrevRatherThanNextBar)
            {
                if (PrevBar != null) return PrevBar.ChainReaction_Get(getMethod, executeGetMethodIf, continueSearchingIfFoundValueEquals, true);
            }
            else
            {
                if (NextBar != null) return NextBar.ChainReaction_Get(getMethod, executeGetMethodIf, continueSearchingIfFoundValueEquals, false);
            }
            return default(T);
        }

        /// <summary>
        /// Note that this method does not remove duplicates. It adds all
        /// </summary>
        public List<T> ChainReaction_Get<T>(Func<Bar, IEnumerable<T>> getMethod, Func<Bar, bool> executeGetMethodIf, Func<T, bool> stopSearchingIfFoundValuesContain, bool searchPrevRatherThanNextBar)
        {
            List<T> res = new List<T>();
            if (executeGetMethodIf(this))
            {
                var me = getMethod(this);
                res.AddRange(me);
                if (me.Any(stopSearchingIfFoundValuesContain)) return res;
            }
            if (searchPrevRatherThanNextBar)
            {
                if (PrevBar != null) res.AddRange(PrevBar.ChainReaction_Get(getMethod, executeGetMethodIf, stopSearchingIfFoundValuesContain, true));
            }
            else
            {
                if (NextBar != null) res.AddRange(NextBar.ChainReaction_Get(getMethod, executeGetMethodIf, stopSearchingIfFoundValuesContain, false));
            }
            return res;
        }
        #endregion chainreactions

        /// <summary>
        /// When a note's symbol changes, notes on the same beat get matching notehead shapes; rests
        /// are skipped. Lines below 0 or above 10 lie off the stave, so ledger lines are refreshed.
        /// </summary>
        internal void NotifySymbolChanged(MusObj_NoteType musObj_NoteType, Symbol oldSymbol)
        {
            if (!SymbolAndEnumMethods.IsRest(musObj_NoteType.SymbolType))
            {
                EnsureSameNoteheadOnSameBeat_ox(musObj_NoteType.SymbolType, musObj_NoteType.beat);
            }

            if (musObj_NoteType.line < 0 || musObj_NoteType.line > 10)
            {
                VR.InvalidateLedgerLines(musObj_NoteType);
            }
        }

        #region rests in tuplets
        /// <summary>
        /// Splits every note, then every rest, that lies in a tuplet whose forceSplit is not
        /// dont_force. Only one object per beat is split, and notes go first, so a rest sharing a
        /// note's beat is left alone. New rests are added only after both loops have finished.
        /// </summary>
        public void SplitTupNotesAndRests()
        {
            List<Rest> newRests = new List<Rest>();
            List<float> newRestedBeats = new List<float>();
            for (int i = 0; i < MyNotes.Notes.Count; i++)
            {
                TupletType tt = GetTupletAtMusobj(MyNotes.Notes[i]);
                if (tt.forceSplit != ForceSplitOption.dont_force && !newRestedBeats.Contains(MyNotes.Notes[i].beat))
                {
                    var splitDur = SplitNotesAndRests_CalcMaxAllowedDurTup(MyNotes.Notes[i]);
                    newRests.AddRange(SplitTupNote(MyNotes.Notes[i], splitDur, tt.GroupsOf_AsDurationTup));
                    newRestedBeats.Add(MyNotes.Notes[i].beat);
                }
            }
            for (int i = 0; i < MyNotes.Rests.Count; i++)
            {
                var tt = GetTupletAtMusobj(MyNotes.Rests[i]);
                if (tt.forceSplit != ForceSplitOption.dont_force && !newRestedBeats.Contains(MyNotes.Rests[i].beat))
                {
                    var splitDur = SplitNotesAndRests_CalcMaxAllowedDurTup(MyNotes.Rests[i]);
                    newRests.AddRange(SplitTupNote(MyNotes.Rests[i], splitDur, tt.GroupsOf_AsDurationTup));
                    newRestedBeats.Add(MyNotes.Rests[i].beat);
                }
            }
            AddRests(newRests);
        }

        /// <summary>
        /// Splits a chosen set of objects using the tuplet of the first object for all of them.
        /// Objects are sorted by beat first, so rests are made in time order. The end beats of all
        /// the objects are passed on as beats not yet in the bar.
        /// </summary>
        public void SplitTupNotesAndRests(List<MusObj_NoteType> objsInTuplet)//for tripletize function
        {
            if (!objsInTuplet.Any()) return;
            var tup = GetTupletAtMusobj(objsInTuplet[0]);
            List<Rest> newRests = new List<Rest>();
            List<float> tupCheckAlreadyDone = new List<float>();
            objsInTuplet.Sort((a, b) => a.beat.CompareTo(b.beat));
            for (int i = 0; i < objsInTuplet.Count; i++)
            {
                if (!tupCheckAlreadyDone.Contains(objsInTuplet[i].beat))
                {
                    var splitDur = SplitNotesAndRests_CalcMaxAllowedDurTup(objsInTuplet[i]);
                    newRests.AddRange(SplitTupNote(objsInTuplet[i], splitDur, tup.GroupsOf_AsDurationTup, objsInTuplet.Select(a => a.beat_to).ToArray()));
                    tupCheckAlreadyDone.Add(objsInTuplet[i].beat);
                }
            }
            if (newRests.Count > 1)
            {
                // All rests except the last are added together here. The final rest is added
                // separately through AddNote below.
                AddRests(newRests.SubArray_Ienum(0, newRests.Count - 2).ToArray());
            }
            if (newRests.Any())
            {
                AddNote<object>(newRests.Last(), true, false, null);
            }
        }

        /// <summary>
        /// This method is similar to the one in DR1.<br/>
        /// This method was upgraded - it now calculates the max duration by taking into account that a duration might span over more than one group. The groups can be considered to be atomic objects for this caluculation
        /// </summary>
        public static float SplitNotesAndRests_CalcMaxAllowedDurTup(MusObj_NoteType noteOrRest)
        {
            //Determine if the note overlaps any timing breaks
            float maxAllowedDurReal;
            // Finds the longest duration, in tuplet units, that the object may keep. It measures
            // to the nearest timing break strictly after its beat, converts that to tuplet
            // duration, and caps it at the largest note value the split rules allow. Rests also
            // break at tuplet starts. Example: a note at 1.5 with breaks at 2 and 3 is measured to
            // 2, which is 0.5 real before conversion.
            TupletType tt = noteOrRest.GetTupType();
            tt.GetTimingBreaks_Real_MustSplitOn(out float[] tupletStarts, out float[] timingbreaks);
            //the notes must split on the group borders. if a group border only contains rests within it the note does not need to split.
            if (noteOrRest is Rest)
            {
                timingbreaks = timingbreaks.Concat(tupletStarts).ToArray();
            }
            maxAllowedDurReal = TupletType.RealDuration2TupletDuration(timingbreaks.MinWithCriteria(a => GenMethods.Beat1LargerThan(a, noteOrRest.beat)) - noteOrRest.beat, tt);
            float nextDur = noteOrRest.SymbolType.Symbol2Duration_NoteOrRestOnly(1, true).ClosestNoteDuration_Floor_SplitRules(maxAllowedDurReal);
            maxAllowedDurReal = Math.Min(maxAllowedDurReal, nextDur);
            return maxAllowedDurReal;
        }

        private List<Rest> SplitTupNote(MusObj_NoteType note, float maxAllowedDur_Note_Tup, float maxAllowedDur_Rest_Tup)
        {
            return SplitTupNote(note, maxAllowedDur_Note_Tup, maxAllowedDur_Rest_Tup, null);
        }

        /// <summary>
        /// Set the note duration to be critAllowedDurTup.
        /// Note that this function returns the rests it creates.
        /// </summary>
        private List<Rest> SplitTupNote(MusObj_NoteType note, float maxAllowedDur_Note_Tup, float maxAllowedDur_Rest_Tup, float[] beatsNotAddedYet)
        {
            // Shortens the note or rest to the allowed duration and returns the rests that fill
            // the rest of its original length. The returned rests are not added to the bar here.
            List<Rest> res = new List<Rest>(1);
            var tt = GetTupletAtBeat(note.beat);

            var dur_Real = GetBeatTupDuration_TupletLimited(note.beat, tt, DurationType.tupletDur, beatsNotAddedYet, note is Rest);
            var dur_Tup = Math.Min(dur_Real, maxAllowedDur_Note_Tup);
            if (note is Notehead nh)
            {
                // The symbol chosen may not match dur_Tup exactly, so dur_Tup is replaced with the
                // duration the symbol really stands for. The remainder below depends on that
                // value.
                nh.SetSymbolType(SymbolAndEnumMethods2.Duration2NoteSymbol_safe(note, dur_Tup, true, out var toSymbleDurs)[0]);
                dur_Tup = toSymbleDurs[0];
            }
            else if (note is Rest rt)
            {
                rt.SetSymbolType(SymbolAndEnumMethods.Duration2RestSymbol_safe(dur_Tup, true, out var toSymbleDurs)[0]);
                dur_Tup = toSymbleDurs[0];
            }
            else
            {
                throw new NotSupportedException("Note or Mark type not supported in this version");
            }
            double dur_Real_Calced = TupletType.TupletDuration2RealDuration(dur_Tup, tt, true);

            var firstNoteNeedsAnotherNmberOfRestsAfterIt_Real = note is Rest;

            // Each pass makes one rest for what is left. Every rest is limited by the distance to
            // the next timing break and by maxAllowedDur_Rest_Tup. Each rest starts where the
            // previous object ended.
            if (dur_Real > dur_Tup)
            {
                float DurRemaining = dur_Real - dur_Tup;
                // Positions are summed in double and rounded, so small float errors do not build
                // up over several rests. The beat stored on each rest is rounded to 4 places.
                double lastBeatRoundDouble = Math.Round(note.beat, 5);
                while (GenMethods.Beat1LargerThan(DurRemaining, 0))
                {
                    lastBeatRoundDouble += dur_Real_Calced;
                    var lastBeatAsFloat = (float)Math.Round(lastBeatRoundDouble, 4);
                    var toNextTimingBreak_Real = tt.NextTupTimingBreakOrTupEnd_Real((float)lastBeatRoundDouble, float.NegativeInfinity, firstNoteNeedsAnotherNmberOfRestsAfterIt_Real) - lastBeatRoundDouble;
                    var maxCde2 = Math.Min(TupletType.RealDuration2TupletDuration((float)toNextTimingBreak_Real, tt), maxAllowedDur_Rest_Tup);
                    var dur_inSym = maxCde2.ClosestNoteDuration_Floor_SplitRules(DurRemaining);
                    Rest toAdd = new Rest(dur_inSym, note.line, lastBeatAsFloat, GetParentDocument().S.forceRestsToFallOnTheStave, this.GetSession());
                    res.Add(toAdd); DurRemaining -= dur_inSym;
                    dur_Real_Calced = TupletType.TupletDuration2RealDuration_Double(dur_inSym, tt, true);
                    // After the first rest, later rests always take the stricter set of timing
                    // breaks when finding the next break.
                    firstNoteNeedsAnotherNmberOfRestsAfterIt_Real = true;
                }
            }
            return res;
        }
        #endregion rests in tuplets
        /// <summary>
        /// The tuplet must not have been yet added the the NoteController.
        /// </summary>
        public bool TupletIsAuto(TupletType tt)
        {
            // Tests whether the tuplet equals the one the time signature would produce by itself
            // at the same start beat, under the voice settings.
            return tt.Equals(TimeSig.ToTupletType(tt.timingStartOn, parentVoice.settings, false), false, true, false);
        }

        /// <summary>
        /// //converted duration in tuplet to real duration, and vice versa. If bar contains no notes, real is converted to "vr_tupletDur" (deprecrated) or vice versa.
        /// </summary>
        private float RealDuration2TupletDuration(float durReal, MusObj m)
        {
            return TupletType.RealDuration2TupletDuration(durReal, GetTupletAtMusobj(m));
        }

        #region ChangeTup
        #region CheckLegalToChangeTupType
        /// <summary>
        /// This function checks that no accelleramdas or ritards start partially inside the new tuplet.
        /// </summary>
        public TupletChangeLegality CheckLegalToChangeTupType(TupletType currTupletType, TupletType newType)
        {
            //note - tuplet may occupy more than one bar, hence the need to match on the timingsBeat
            if (GetTupletAtBeat(currTupletType.timingStartOn).Equals(currTupletType, false, true, false))
            {
                // The current tuplet must be the one actually found at its start beat, and the new
                // tuplet must end by the bar's last timing break. Otherwise the change is reported
                // as an accels error.
                if (GenMethods.BeatSmallerThanOrEqual(currTupletType.timingStartOn + newType.TotalLengthReal, TimeSig.TimingBreaks.Last()))
                {
                    TupletType[] curTTAffected;
                    // The new tuplets are built with changeMusObjs false, so no notes are altered
                    // during the check.
                    var newTTs = ChangeTupType_Sub(currTupletType, currTupletType.forceSplit, currTupletType.BeamingRequested, newType, false, out curTTAffected);
                    var legalTimingsInNewtup = newTTs.SelectMany(a => a.GetLegalTimings_Real(false)).ToArray();
                    float endOfTuplets = newTTs.Last().timingStartOn + newTTs.Last().TotalLengthReal;

                    //check keysigs changes
                    if (KeySigManager.GetAllKS().Select(a => a.Value.Beat_NotShifted).Where(a => GenMethods.BeatLargerThanOrEqual(a, newType.timingStartOn) && GenMethods.BeatSmallerThanOrEqual(a, endOfTuplets)).Any(beatNotShifted => !legalTimingsInNewtup.Contains(beatNotShifted, Comparers.BeatComparer)))
                    {
                        return TupletChangeLegality.timingChangeKeySigErr;
                    }

                    // With one stave in one section there is no other stave to conflict with, so
                    // the change is allowed.
                    if (GetParentSection().Music.Count == 1 && parentVoice.ParentMuso.Music.Count == 1)
                        return TupletChangeLegality.legal;//highly unlikley edge case, but timing changes will affect all staves if there is only one stave.

                    //check accels/rallys.
                    var appearInEveryStave = MyMarks.Marks.Where((a) => SymbolAndEnumMethods.ShouldAppearInEveryStave(a.Marktype)).ToArray();
                    // Marks shared by every stave are checked first, then marks shared only within
                    // this muso. The first failing group's result is returned.
                    var checkWhole = CheckLegalToChangeTupType_Sub(newTTs, legalTimingsInNewtup, appearInEveryStave);

                    if (checkWhole != TupletChangeLegality.legal) return checkWhole;
                    var appearInEveryStave_thisMusoOnly = MyMarks.Marks.Where((a) => SymbolAndEnumMethods.ShouldAppearInEveryStave_OfThisMusoOnly(a.Marktype)).ToArray();
                    return CheckLegalToChangeTupType_Sub(newTTs, legalTimingsInNewtup, appearInEveryStave_thisMusoOnly);
                }
            }
            return TupletChangeLegality.timingChangeAccelsErr;
        }

        private static TupletChangeLegality CheckLegalToChangeTupType_Sub(List<TupletType> newTTs, float[] legalTimingsInNewtup, Mark[] appearInEveryStave)
        {
            // A mark blocks the change if its start or end beat falls inside any new tuplet but
            // not on one of that tuplet's legal timings.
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
        #region ChangeTupType

        public List<TupletType> ChangeTupForceSplit(TupletType old, ForceSplitOption forceSplit, bool changeMusObjs, out TupletType[] tupletsRemoved)
        {
            // Changes only the split option and keeps the old beaming and tuplet shape. It goes
            // through ChangeTupType, whereas the beaming variant below calls ChangeTupType_Sub
            // directly.
            return ChangeTupType(old, forceSplit, old.BeamingRequested, old, changeMusObjs, out tupletsRemoved);
        }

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
            // Both public entry points forward to ChangeTupType_Sub. The tuplets removed are
            // reported through tupletsRemoved.
            return ChangeTupType_Sub(oldOnBeat, split, beaming, newType, changeMusObjs, out tupletsRemoved);

        }
        #endregion
        #endregion  ChangeTup
    }
}
