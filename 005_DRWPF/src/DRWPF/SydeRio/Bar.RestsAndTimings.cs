using DRWPF.ControlLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
namespace DRWPF.SydeRio
{
    public partial class Bar
    {
        #region inserting rests
        /// <summary>
        /// Does nothing and returns true when a note or rest already sits on startAt; otherwise
        /// generates rests for the gap and returns false only when AddRests rejects them.
        /// </summary>
        private bool InsertRests_Sub(float startAt, TupletType? tup, StemDirection? sdOverride)
        {
            var success = true;
            if (!NoteOrRestOnBeat(startAt))
            {
                // With no tuplet given, the one covering startAt is looked up, and tup.Value below
                // relies on that lookup giving a value.
                if (!tup.HasValue)
                {
                    tup = GetTupletAtBeat(startAt);
                }
                // The gap length from startAt is capped at the tuplet's extent, so generated rests
                // never run past the tuplet.
                var dur = GetBeatTupDuration_TupletLimited(startAt, tup.Value, DurationType.Act, true);
                // An explicit override wins; otherwise the rests copy the stem direction of the
                // next note.
                var sd = sdOverride == null ? GetStemDirOfNextNote(startAt) : sdOverride.Value;
                Rest[] rr;
                // Tuplet gaps use the tuplet-aware generator with the voice's default rest line
                // and the document's forceRestsToFallOnTheStave setting; plain gaps are split by
                // the time signature.
                if (tup.Value.IsATuplet)
                {
                    rr = GenerateRests_Tuplet(tup.Value, startAt, dur, sd, parentVoice.DefaultLine_Rests, GetParentDocument().S.forceRestsToFallOnTheStave, this.GetSession(), QuantiseMethod.WhenAdded);
                }
                else
                {
                    rr = GenerateRests(TimeSig, startAt, tup.Value, dur, sd);
                }

                if (!AddRests(rr))
                {
                    success = false;
                }
            }

            return success;
        }
        /// <summary>
        /// Puts one rest at each must-split break of the tuplet, excluding the last, that is not
        /// already occupied, and returns the tuplet unchanged. Every inserted rest uses the
        /// whole-rest symbol whatever the gap length, so no duration is computed here.
        /// </summary>
        public TupletType InsertRests(TupletType newTuplet, StemDirection? sdOverride)
        {
            var breaks0 = newTuplet.GetTimingBreaks_Real_MustSplitOn_ExludeLast();
            var session = this.GetSession();
            foreach (var breakk in breaks0)
            {
                var beat = breakk.Item1;
                // When the break's flag is set, only an object exactly on the beat counts;
                // otherwise the looser NoteOrRestOnOrNoteheadPreceeds check decides.
                var completelyOccupied = breakk.Item2 ? NoteOrRestOnBeat(beat) : NoteOrRestOnOrNoteheadPreceeds(beat);
                if (!completelyOccupied)
                {
                    var sd = sdOverride == null ? GetStemDirOfNextNote(beat) : sdOverride.Value;
                    var r = new Rest(Symbol.rest_whole, parentVoice.DefaultLine_Rests, breakk.Item1, GetParentDocument().S.forceRestsToFallOnTheStave, session);
                    // The stem direction is set before AddNote so the rest is added with its final
                    // direction.
                    r.SetStemDir(sd, false, false, false, UpdateType.WhileDrag);
                    AddNote(r, true);
                }
            }
            return newTuplet;
        }
        /// <summary>
        /// Builds a break list with startAt first, flagged as exact, followed by the tuplet's
        /// must-split breaks after startAt. The loop stops one short of the end, so the last break
        /// only bounds the final gap. Example: breaks 0, 1, 2, 3, 4 and startAt 1 give the list 1,
        /// 2, 3, 4, and gaps are filled from 1, 2 and 3. When no break follows startAt, the list
        /// has one entry and nothing is inserted.
        /// </summary>
        public TupletType InsertRests(float startAt, TupletType? newTupletOrNull, StemDirection? sdOverride)
        {
            var tuplet = newTupletOrNull ?? GetTupletAtBeat(startAt);
            // Breaks at or before startAt are dropped so startAt is not listed twice and earlier
            // beats are left untouched.
            var breaks0 = new[] { new Tuple<float, bool>(startAt, true) }.Concat(tuplet.GetTimingBreaks_Real_MustSplitOn().Where(a => a.Item1.BeatLargerThan(startAt))).ToArray();
            var session = this.GetSession();
            for (var i = 0; i < breaks0.Length - 1; i++)
            {
                var breakk = breaks0[i];
                var beat = breakk.Item1;
                var completelyOccupied = breakk.Item2 ? NoteOrRestOnBeat(beat) : NoteOrRestOnOrNoteheadPreceeds(beat);
                if (!completelyOccupied)
                {
                    InsertRests_Sub(beat, tuplet, sdOverride);
                }
            }

            return tuplet;
        }
        /// <summary>
        /// Only an exact beat match counts; an object that starts earlier and lasts over currBeat
        /// does not.
        /// </summary>
        public bool NoteOrRestOnBeat(float currBeat)
        {
            return MyNotes.Notes.Any(a => a.beat.BeatEquals(currBeat)) || MyNotes.Rests.Any(a => a.beat.BeatEquals(currBeat));
        }
        /// <summary>
        /// The range is half-open: an object on fromExclusive is ignored and one on toInclusive is
        /// counted.
        /// </summary>
        public bool NoteOrRestBetween_ExclusiveFrom(float fromExclusive, float toInclusive)
        {
            return MyNotes.Notes.Any(a => a.beat.BeatLargerThan(fromExclusive) && a.beat.BeatSmallerThanOrEqual(toInclusive)) || MyNotes.Rests.Any(a => a.beat.BeatLargerThan(fromExclusive) && a.beat.BeatSmallerThanOrEqual(toInclusive));
        }
        #endregion inserting rests
        #region simplify rests
        private void JoinHalfNoteRests()
        {
            for (var i = MyNotes.Rests.Count - 1; i > 0; i--)
            {

                var beat1 = MyNotes.Rests[i];
                var beat0 = MyNotes.Rests[i - 1];
                if (MyNotes.Rests[i].SymbolType == Symbol.rest_half && MyNotes.Rests[i - 1].SymbolType == Symbol.rest_half)
                {
                    var restTup = GetTupletAtMusobj(beat1);

                    // Merging happens when the bar is a tuplet without a forced split, or is not a
                    // tuplet but has a forced split; it is skipped when both or neither hold.
                    if (beat0.BeatWithinTuplet(restTup) && restTup.IsATuplet != (restTup.forceSplit == ForceSplitOption.ForceSplit)) //xor condition
                    {
                        MyNotes.Rests.RemoveAt(i);
                        MyNotes.Rests.RemoveAt(i - 1);
                        var newRest = new Rest(Symbol.rest_whole, 0, 1, GetParentDocument().S.forceRestsToFallOnTheStave, this.GetSession());
                        MyNotes.Rests.Add(newRest);
                        // Two entries were removed, so the extra decrement moves the scan past
                        // both.
                        i--;
                    }
                }
            }
        }
        private void Simplify_AutoGeneratedRests(MusObj_NoteType m)
        {
            var tup = GetTupletAtMusobj(m);
            float bg;
            Mark tickTimeSignaturesBeat;
            // A splitting mark on m's own beat pins the walk-back start at m; otherwise the walk
            // may go back to the previous or same tuplet timing break.
            SplittingMarkIsOnSameBeat(m.beat, out tickTimeSignaturesBeat);
            if (tickTimeSignaturesBeat == null)
            {
                bg = tup.PrevOrSameTupTimingBreak_MustSplitOn_Real(m.beat, true);
            }
            else
            {
                bg = m.beat;
            }

            if (m is Rest && m.VR.IsAutomaticallyGenerated)
            {                
                while (true)
                {
                    //if the immidate note behind me is not a rest, then i shouldnt be either if i was cut off early by a note or clef.
                    var nextDownWithSameType = MyNotes.MaxBeatSmallerThan_AllOfSame(m.beat).FirstOrDefault(a => a is Rest || a is Notehead);
                    if (nextDownWithSameType == null || !nextDownWithSameType.beat.BeatLargerThanOrEqual(bg)) //less or eq.
                    {
                        break;
                    }
                    m = nextDownWithSameType;
                    if (m is Notehead)
                    {
                        break;
                    }
                }
            }

            var nextSplittingMark = MyMarks.Marks.FirstOrDefault(a => a.beat.BeatLargerThan(m.beat) && a.Marktype.IsSplittingMark());
            var nextNonAutoGenRest = MyNotes.Rests.FirstOrDefault(a => a.beat.BeatLargerThan(m.beat) && !a.VR.IsAutomaticallyGenerated);
            var nextNote = MyNotes.Notes.FirstOrDefault(a => a.beat.BeatLargerThan(m.beat));


            // A splitting mark for which IsStandalone_BeatShifted is true is treated as lying
            // slightly later than its beat.
            float nextSplittingMarkBeat = nextSplittingMark == null ? float.PositiveInfinity : nextSplittingMark.beat + (!nextSplittingMark.IsStandalone_BeatShifted() ? 0f : 0.0011000001f);

            float nextNoteBeat = nextNote == null ? float.PositiveInfinity : nextNote.beat;
            float nextNonAutoGenRestBeat = nextNonAutoGenRest == null ? float.PositiveInfinity : nextNonAutoGenRest.beat;

            var min = Math.Min(nextSplittingMarkBeat, Math.Min(nextNoteBeat, nextNonAutoGenRestBeat));
            // The tuplet further clamps the end to its next timing break or its end.
            var endsOn = tup.NextTupTimingBreakOrTupEnd_Real(m.beat, min, m is Rest); //ensures that if inside, will be chopped off at current note beat.

            // Auto rests from m's beat up to but not including endsOn, other than m itself, are
            // the ones to be moved or removed; if none exist, nothing changes.
            var autoGenRestsUntil = MyNotes.Rests.Where(a => a.beat.BeatLargerThanOrEqual(m.beat) && a.beat.BeatSmallerThan(endsOn) && a != m && a.VR.IsAutomaticallyGenerated).ToList();
            if (autoGenRestsUntil.Any())
            {
                // The real gap is converted into tuplet units so the symbol lookup works in the
                // tuplet's own durations.
                var durationFiller = TupletType.RealDuration2TupletDuration(endsOn - m.beat, tup);
                float firstBeat;
                List<float> measuredBeats;
                // The anchor takes the first symbol of the spelling. firstBeat is where that first
                // piece ends, converted back to real beats, and is where the remaining rests
                // begin.
                if (m is Notehead)
                {
                    m.SetSymbolType(SymbolAndEnumMethods2.Duration2NoteSymbol_safe(m, durationFiller, true, out measuredBeats)[0]);
                    firstBeat =  m.beat + TupletType.TupletDuration2RealDuration(measuredBeats[0], tup, true);                
                }
                else
                {
                    m.SetSymbolType(durationFiller.Duration2RestSymbol_safe(true, out measuredBeats)[0]);
                    firstBeat = m.beat + TupletType.TupletDuration2RealDuration(measuredBeats[0], tup, true);
                }


                // The full rest spelling is recomputed and its first entry dropped, because the
                // anchor already covers it; the remaining symbols and their durations are what the
                // existing auto rests get paired with.
                var symbols = durationFiller.Duration2RestSymbol_safe(false, out measuredBeats);
                measuredBeats.RemoveAt(0);
                symbols.RemoveAt(0);
                var pair = SimplifyAutoGenRests_GetPairings(firstBeat, symbols, measuredBeats, autoGenRestsUntil);

                    // Each pairing either removes a rest or moves it, and the symbol change runs
                    // inside ChangeNoteBeat so the rest is reinserted already carrying its new
                    // symbol.
                    for (var j = 0; j < pair.Count; j++)
                    {
                        var cur = pair[j];
                        if (cur.Item2 < 0) //<0 is a sentinal value meaning the rests runs off the end of the bar. This only sohuld happen on the last bar.
                        {                        
                            RemoveNote(cur.Item1,false, true);
                        }
                        else
                        {
                            ChangeNoteBeat(cur.Item1, cur.Item2, false, a => { a.SetSymbolType(cur.Item3); });
                        }
                    }                    
            }
        }
        /// <summary>
        /// When the beat changes, the rest is taken out of MyNotes and PosX before SetBeat, because
        /// PosX is keyed by the old beat. The callback always runs, and only a real beat change
        /// reinserts the rest and notifies VR with the old beat; with an unchanged beat only the
        /// callback runs.
        /// </summary>
        private void ChangeNoteBeat(Rest rest, float newBeat, bool reAddSafely,  Action<Rest> actionToPerformBetweenBeatChangeAndReinsert)
        {
            var beatOld = rest.beat;
            if (!beatOld.BeatEquals(newBeat))
            {
                MyNotes.Remove(rest,false);
                PosX.RemoveObject(rest.VR, rest.beat);
                rest.SetBeat(newBeat, true,UpdateType.Final);
            }
            if (actionToPerformBetweenBeatChangeAndReinsert != null)
            {
                actionToPerformBetweenBeatChangeAndReinsert(rest);
            }
            if (!beatOld.BeatEquals(newBeat))
            {

                AddNote(rest, reAddSafely);
                PosX.AddObject(rest.VR, rest.beat);                
                VR.NotifyObjectBeatChanged(rest, beatOld);
            }
        }
        /// <summary>
        /// Turns the remaining durations into target beats, then assigns existing auto rests to
        /// them in three passes: same beat first, then same symbol, then whatever is left in order.
        /// Rests left over once the beats run out get a beat of -1 and Symbol.none, which the
        /// caller treats as removal. restsAuto must be non-empty, since its first rest supplies the
        /// tuplet.
        /// </summary>
        private static List<Tuple<Rest, float,Symbol>> SimplifyAutoGenRests_GetPairings(float firstBeat, List<Symbol> symbols, List<float> durs_tup, List<Rest> restsAuto)
        {
            
            var tt = restsAuto[0].GetTupType();

            // Accumulating in double keeps rounding error from building up over many small
            // durations. Example with a tuplet factor of 1: firstBeat 2 and durations 1 and 0.5
            // give target beats 2 and 3.
            var cumBeat = (double)firstBeat;
            var beats_Raw = new List<float>(durs_tup.Count);
            for (var j = 0; j < durs_tup.Count; j++)
            {
                beats_Raw.Add((float) cumBeat);
                cumBeat += TupletType.TupletDuration2RealDuration_Double(durs_tup[j], tt, true);
            }

            var result = new List<Tuple<Rest, float,Symbol>>();
            // Iterating backward keeps the earlier indices valid after RemoveAt, and the beat and
            // symbol lists are cut at the same index so they stay aligned.
            for (var i = beats_Raw.Count - 1; i >= 0; i--)
            {
                var beat = beats_Raw[i];
                var matchingWithSameBeat = restsAuto.IndexOf(a => a.beat.BeatEquals(beat));
                if (matchingWithSameBeat > 0)
                {
                    result.Add(new Tuple<Rest, float,Symbol>(restsAuto[matchingWithSameBeat], beat, symbols[i]));
                    restsAuto.RemoveAt(matchingWithSameBeat);
                    beats_Raw.RemoveAt(i);
                    symbols.RemoveAt(i);
                }
            }


            for (var i = symbols.Count - 1; i >= 0; i--)
            {
                var matchingS = symbols[i];
                var matchingWithSameBeat = restsAuto.IndexOf(a => a.SymbolType == matchingS);
                if (matchingWithSameBeat > 0)
                {
                    result.Add(new Tuple<Rest, float, Symbol>(restsAuto[matchingWithSameBeat], beats_Raw[i], matchingS));
                    restsAuto.RemoveAt(matchingWithSameBeat);
                    beats_Raw.RemoveAt(i);
                    symbols.RemoveAt(i);
                }
            }
                    
            // The last pass pairs leftovers by position, so rest i gets beat i and symbol i of
            // what remains.
            for (var i = 0; i < restsAuto.Count; i++)
            {
                if (beats_Raw.Count > i)
                {
                    result.Add(new Tuple<Rest, float, Symbol>(restsAuto[i], beats_Raw[i], symbols[i]));
                }
                else
                {
                    result.Add(new Tuple<Rest, float, Symbol>(restsAuto[i], -1f, Symbol.none));
                }
            }
                        
            return result;
        }
        #endregion simplify rests
        #region get timing breaks
        /// <summary>
        /// Removes each timing break that any tuplet in this bar spans over, iterating backward so
        /// removals do not shift unvisited indices.
        /// </summary>
        private List<float> RemoveTraversedOver_TType(List<float> timingBreaks)
        {
            var allTupsHere = VR.GetTuplets(false);
            for (var i = timingBreaks.Count - 1; i > -1; i--)
            {
                if (allTupsHere.Any(a => a.TraversesOverBeat(timingBreaks[i], false)))
                {
                    timingBreaks.RemoveAt(i);
                }
            }
            return timingBreaks;
        }
        /// <summary>
        /// Removes breaks lying inside the span of any note, then any rest. The inner loop stops at
        /// the first object starting after the break, which is only correct if Notes and Rests are
        /// kept in beat order.
        /// </summary>
        private static void RemoveTraversedOver_Symbol(List_NoteType MyNotes, ref List<float> tb)
        {
            for (var i = tb.Count - 1; i > -1; i--)
            {
                foreach (var noteBeat in MyNotes.Notes)
                {

                    if (noteBeat.beat.Beat1LargerThan(tb[i]))
                    {
                        break;
                    }

                    if (noteBeat.TraversesOverBeat(tb[i], false))
                    {
                        tb.RemoveAt(i);
                        break;
                    }
                }
            }
            for (var i = tb.Count - 1; i > -1; i--)
            {
                foreach (var noteBeat in MyNotes.Rests)
                {
                    if (noteBeat.beat.Beat1LargerThan(tb[i]))
                    {
                        break;
                    }

                    if (noteBeat.TraversesOverBeat(tb[i], false))
                    {
                        tb.RemoveAt(i);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Only top-level objects, not AOI children, that have a visual and whose type
        /// Arranger_Control accepts are entered into PosX at their beat.
        /// </summary>
        internal void RegisterVR(MusObj m, VR_MusObj ivr)
        {
            if (!m.IsAOIChild && ivr != null && Arranger_Control.SuitableForOffsettingX_type(m))
            {
                PosX.AddObject(ivr, m.beat);
            }
        }
        /// <summary>
        /// Deregistration has no type check, so removal is attempted for any object with a visual.
        /// </summary>
        internal void DeRegisterVR(MusObj m, VR_MusObj ivr)
        {            
            if (ivr != null)
            {
                PosX.RemoveObject(ivr, m.beat);
            }
        }
        #endregion get timing breaks
        #region durations and timings
        /// <summary>
        /// Takes the real duration from the stem's beat, clips it at the tuplet's end and converts
        /// it to tuplet units. Example: beat 3, duration 2 and tuplet end 4 give min(5, 4) - 3 = 1
        /// real beat before conversion.
        /// </summary>
        public float GetDuration_Tup_TupLimited(Stem curr)
        {
            var tt = GetTupletAtMusobj(curr);
            var dur = GetBeatDuration_NotTupletLimited_Real(curr.beat);
            return TupletType.RealDuration2TupletDuration(Math.Min(curr.beat + dur, tt.End) - curr.beat, tt);
        }
        /// <summary>
        /// Starts from the time signature's breaks. Tuplet traversal prunes only those, because it
        /// runs before any tuplet breaks are added. Note traversal prunes the combined list, and
        /// the result is sorted. Duplicates are removed only when tuplet breaks are included, using
        /// exact float equality.
        /// </summary>
        public float[] GetTimingBreaks(bool includeTupletBreaks, bool removeBreaksTraversedOverByNotes, bool removeBreaksTraversedOverByTuplets)
        {
            var tb = new List<float>(TimeSig.TimingBreaks);

            if (removeBreaksTraversedOverByTuplets)
            {
                tb = RemoveTraversedOver_TType(tb);
            }
            if (includeTupletBreaks)     //include the tuplet breakpoints
            {
                foreach (var tt in VR.GetTuplets(false))
                {
                    // Both output lists of each tuplet are appended.
                    tt.GetTimingBreaks_Real_MustSplitOn(out var r3, out var r2);
                    tb.AddRange(r2); tb.AddRange(r3);
                }
                tb = tb.Distinct().ToList();
            }
            if (removeBreaksTraversedOverByNotes)
            {
                RemoveTraversedOver_Symbol(MyNotes, ref tb);
            }
                        
            tb.Sort();
            return tb.ToArray();
        }
        /// <summary>
        /// Returns the next beatStart: the beat of the next note or rest after beatAfter,
        /// unless the next timing break of the tuplet comes first.
        /// </summary>
        public float GetNextBeat(float beatAfter, TupletType tt, bool ignoreAutoRests, bool restTrueNoteheadFalse)
        {
            var nextNote = MyNotes.MinBeatLargerThan(beatAfter, a => (a is Notehead || (a is Rest && (!ignoreAutoRests || !a.VR.IsAutomaticallyGenerated))));
            var nextBreakValue = tt.NextTupTimingBreakOrTupEnd_Real(beatAfter, restTrueNoteheadFalse);
            // The break wins only when the note lies strictly beyond it; with no note, the break
            // is returned.
            return nextNote == null 
                ? nextBreakValue 
                : nextNote.beat.BeatLargerThan(nextBreakValue) ? nextBreakValue : nextNote.beat;
        }
        #endregion durations and times
        /// <summary>
        /// Mark beats come before note beats, and duplicates are kept.
        /// </summary>
        internal List<float> GetAllBeats()
        {
            var l = MyMarks.GetAllBeats();
            l.AddRange(MyNotes.GetAllBeats());
            return l;
        }
        /// <summary>
        /// The tuplet in effect a thirty-second before the bar's end decides the last legal note
        /// beat.
        /// </summary>
        public float GetLastLegalBeatForNote_Real()
        {
            var lastEligableTtype = GetTupletAtBeat(TimeSig.EndOfBar - GenMethods.DurationType2DurationTup(DurationLengthType.ThirtySecond));
            return lastEligableTtype.GetLastLegalBeatForNote_Real();
        }


        /// <summary>
        /// Uses the voice's default stem direction, or Auto if it has none, unless a note follows
        /// afterBeat, in which case that note's direction is returned.
        /// </summary>
        public StemDirection GetStemDirOfNextNote(float afterBeat)
        {
            var def = !parentVoice.settings.defStemDirection.HasValue ? StemDirection.Auto : parentVoice.settings.defStemDirection.Value;
            var firstMatch = MyNotes.Notes.FirstOrDefault(a => a.beat.Beat1LargerThan(afterBeat));
            if (firstMatch != null)
            {
                def = firstMatch.StemDirection;
            }
            return def;
        }
        private sbyte GetLineOfFirstBeat()
        {
            sbyte sb = 5;
            if (MyNotes.Any())
            {
                sb = MyNotes[0].line;
            }
            return sb;
        }
        /// <summary>
        /// Same as the parameterless form, except the caller supplies the empty-bar line.
        /// </summary>
        public sbyte GetLineOfFirstBeat(sbyte def)
        {
            sbyte sb = def;
            if (MyNotes.Any())
            {
                sb = MyNotes[0].line;
            }
            return sb;
        }
        /// <summary>
        /// Makes two passes, grace-size stems first and then normal ones, opening a new group at
        /// each stem flagged as the start of a tuplet group. Rest stems can open a group but are
        /// never added to one. Group numbering runs on across both passes, so the first stem must
        /// open a group or the index -1 is used.
        /// </summary>
        internal List<StemGroup> GetStemsGrouped()
        {
            var sgr = new List<StemGroup>();
            if (MyNotes.Stems.Any())
            {
                var currentTupNumber = -1;                
                var lookAtGrace = true;
                for (var i = 0; i < 2; i++)
                {
                    var destSi = MyNotes.Stems.Where(a => a.IsGraceNoteSize == lookAtGrace).OrderByBeatAndParentAAP();
                    var destSi_0_len = destSi.Length;
                    for (var j = 0; j < destSi_0_len; j++)
                    {
                        if (destSi[j].isNewTupletGroup_stem)
                        {
                            currentTupNumber++;
                            var ttype = GetTupletAtMusobj(destSi[j]);
                            sgr.Add(new StemGroup(ttype.GroupsOf, ttype.GroupedIn));
                        }
                        if (!destSi[j].isRest)//rests not allowed
                        {
                            sgr[currentTupNumber].Add(destSi[j]);
                        }
                    }

                    lookAtGrace = false;
                }      
            }
            return sgr;        
        }
        /// <summary>
        /// Collects non-grace objects within the tuplet, opening a new group at each rest under the
        /// default beaming rule and isolating each whole-note stem in a group of its own. Empty
        /// groups are dropped at the end. Example: stem A, a rest, whole-note B, stem C give groups
        /// [A], [], [B], [C], which become [A], [B], [C].
        /// </summary>
        public List<StemGroup> GetStemsGrouped_NonGrace(TupletType t)
        {
            var sgr = new List<StemGroup>();

            var destSi = MyNotes.Where(a => !a.IsGraceNoteSize && a.BeatWithinTuplet(t)).ToArray();
            var currentTupNumber = 0;
            sgr.Add(new StemGroup(t.GroupsOf, t.GroupedIn));
            for (var j = 0; j < destSi.Length; j++)
            {
                if (destSi[j] is Rest && t.BeamingRule == BeamingRule.Default)
                {//Thsi is to exclude FMRs
                    currentTupNumber++;
                    sgr.Add(new StemGroup(t.GroupsOf, t.GroupedIn));
                }

                if (destSi[j] is Stem)
                {
                    if ((destSi[j] as Stem).ParentNote.SymbolType.IsWholeNote())
                    {
                        currentTupNumber++;
                        sgr.Add(new StemGroup(t.GroupsOf, t.GroupedIn));
                        sgr[currentTupNumber].Add(destSi[j] as Stem);
                        currentTupNumber++;
                        sgr.Add(new StemGroup(t.GroupsOf, t.GroupedIn));
                    }
                    else
                    {
                        sgr[currentTupNumber].Add(destSi[j] as Stem);
                    }
                }
            }


            for (var j = sgr.Count - 1; j > -1; j--)
            {
                if (!sgr[j].Any())
                {
                    sgr.RemoveAt(j);
                }
            }

            return sgr;            
        }
        /// <summary>
        /// Grace notes on exactly this beat form one group: a single grace note gets duration type
        /// 8, and several get 16. Each one is represented by its first AOI stem. Returns null when
        /// there are none.
        /// </summary>
        internal StemGroup<Stem> GetStemsGrouped_Grace(float timing)
        {
            var destSi = MyNotes.GraceNotes.Where(a =>a.beat.BeatEquals(timing)).ToArray();
            if (destSi.Any())
            {
                var dur = destSi.Length == 1 ? (byte)8 : (byte)16;
                var b = new StemGroup<Stem>(dur, (byte)destSi.Length);
                var durT = GenMethods.DurationType2DurationTup(dur);
                b.AddRange(destSi.Select(a=> new StemDurPair<Stem>(durT, a.AOIDeps_Stems.First())));                
                return b;
            }
            return null;
        }
        /// <summary>
        /// Unlike the other groupers, no splitting happens here: every matching stem inside the
        /// tuplet goes into one group.
        /// </summary>
        public StemGroup GetStemGroup(TupletType t, bool gracenotes)
        {
            var sgr = new StemGroup(t.GroupsOf, t.GroupedIn);
            var destSi = MyNotes.Stems.Where(a => a.IsGraceNoteSize == gracenotes && a.BeatWithinTuplet(t));
            sgr.AddRange(destSi);
            return sgr;
        }
        #region beaming
        /// <summary>
        /// A voice group of zero or more gives the same-numbered bar from every voice in that
        /// group, this one included; a negative group gives only this bar.
        /// </summary>
        public IEnumerable<Bar> GetBarsToBeMarried()
        {
            if (parentVoice.VoiceGroup >= 0)
            {
                return parentVoice.ParentMuso.Music.Where(a => a.VoiceGroup == parentVoice.VoiceGroup).Select(a => a.Bars[BarNumber]).ToArray();
            }
            else
            {
                return new[] { this };
            }
        }
        #endregion beaming
        public List<MusObj_NoteType> GetTupletGroup_NotesAndRestsOnly(float timing)
        {
            var a = GetTupletAtBeat(timing);
            return GetTupletGroup_NotesAndRestsOnly(a);
        }
        /// <summary>
        /// The result lists the tuplet's notes before its rests; the two are not merged by beat.
        /// </summary>
        public List<MusObj_NoteType> GetTupletGroup_NotesAndRestsOnly(TupletType tt)
        {
            var notes = GenMethods.FindAll_AssumeMatchingAreTogether_Linear(MyNotes.Notes,a=>a.BeatWithinTuplet(tt));
            var rr = GenMethods.FindAll_AssumeMatchingAreTogether_Linear(MyNotes.Rests, a => a.BeatWithinTuplet(tt));
            var rr2 = new List<MusObj_NoteType>(notes);
            rr2.AddRange(rr);
            return rr2;
        }

        /// <summary>
        /// Marks come first and notes follow, evaluated lazily; GetAOIDependents builds the same
        /// sequence as a list.
        /// </summary>
        public IEnumerable<MusObj> GetAOIDependents_IEnum()
        {            
            return MyMarks.AsEnumerable<MusObj>().Concat(MyNotes);
        }
        public List<MusObj> GetAOIDependents()
        {
            var a =new List<MusObj>();
            a.AddRange(MyMarks);
            a.AddRange(MyNotes);            
            return a;
        }
        public List<MusObj> GetAOIDependents_BeatsRangeBetween(float betweenMeInclusive, float andMeInclusive)
        {
            var a = new List<MusObj>();
            a.AddRange(MyMarks.FindAll_BeatsRangeBetween(betweenMeInclusive, andMeInclusive));
            a.AddRange(MyNotes.FindAll_BeatsRangeBetween(betweenMeInclusive, andMeInclusive));
            return a;
        }
        /// <summary>
        /// An object counts only when its whole arrange range, from Beat_Arrange_From to
        /// Beat_Arrange_To, lies within the bounds.
        /// </summary>
        public List<MusObj> GetAOIDependents_BeatsRangeBetween_Arrange(float betweenMeInclusive, float andMeInclusive)
        {
            var b = new List<MusObj>();
            b.AddRange(MyMarks.Where(a=>a.VR.Beat_Arrange_From.BeatLargerThanOrEqual(betweenMeInclusive) && a.VR.Beat_Arrange_To.BeatSmallerThanOrEqual(andMeInclusive)));
            b.AddRange(MyNotes.Where(a=>a.VR.Beat_Arrange_From.BeatLargerThanOrEqual(betweenMeInclusive) && a.VR.Beat_Arrange_To.BeatSmallerThanOrEqual(andMeInclusive)));
            return b;
        }
        /// <summary>
        /// Only objects whose beat is strictly before B4Me are included.
        /// </summary>
        public List<MusObj> GetAOIDependents_BeatB4(float B4Me)
        {
            var a = new List<MusObj>();
            a.AddRange(MyMarks.FindAll_BeatSmallerThan(B4Me));
            a.AddRange(MyNotes.FindAll_BeatSmallerThan(B4Me));
            return a;
        }
        /// <summary>
        /// Notes, then rests, then grace notes, each in its collection's own order.
        /// </summary>
        public IEnumerable<MusObj_NoteType> GetAllNotesRestsGracenotes()        
        {
            return MyNotes.Notes.Concat<MusObj_NoteType>(MyNotes.Rests).Concat(MyNotes.GraceNotes);
        }
        public IEnumerable<MusObj_NoteType> GetAllNotesRests()
        {
            return MyNotes.Notes.Concat<MusObj_NoteType>(MyNotes.Rests);
        }
    }
}
