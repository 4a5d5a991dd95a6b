/*
 * Static helpers that change a score: adding notes, rests, marks, fermatas, clefs, key signatures
 * and lyric text marks, changing note symbols, applying accidentals, articulations and rolls,
 * tying and slurring, and changing settings or cutting. Nearly every edit is wrapped in a safe
 * action, either StartSafeAction/EndSafeAction on a bar's visual rep or a SafeActionObjectDud
 * registered with the session's SafeActionHelper_Global, so that each group of changes forms one
 * undo step. The registration must come before the edits and the deregistration after them. For
 * marks, AddMarkIfLegal first narrows the beats where a mark type may go and snaps the request to
 * one of them. It then settles whether a note or rest is split or the mark is moved, and hands off
 * to AddKeySignature, AddClef, AddFermata or AddStandaloneMark.
 */
using DRWPF.ControlLibrary;
using DRWPF.HighLevel;
using DRWPF.Import;
using ST.ControlLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DRWPF.SydeRio
{
    public static class Automation
    {
        /// <summary>
        /// Adds one notehead at currBeat on currLine. The stem direction is taken from the bar's
        /// rule for the tuplet in force at that beat. The result can be null, and in that case no
        /// act is requested on it.
        /// </summary>
        public static Notehead AddNote(Bar curBar, float currBeat, sbyte currLine, Symbol s, ActionRequestType? selectToMakeNonAutomaticallyGeneratedOrNull = null)
        {
            // Everything between here and EndSafeAction, including the optional act request, joins
            // one safe action on this bar.
            curBar.VR.StartSafeAction(UndoLevel.FollowSafeActions, SafeActionType.AddAuto_AddNote);
            StemDirection sd = curBar.GetStemDirection(curBar.VR.GetTupletType(currBeat));
            var newNH = curBar.VR.RequestNote_Unsafe(currBeat, currLine, sd, s);

            // The act is requested only when a note was actually created and an act type was
            // given.
            if (newNH != null && selectToMakeNonAutomaticallyGeneratedOrNull != null)
            {
                // To make this undo recordable
                newNH.VR.RequestAct(new ActionRequest((ActionRequestType)selectToMakeNonAutomaticallyGeneratedOrNull));
            }

            curBar.VR.EndSafeAction();
            return newNH;
        }

        /// <summary>
        /// Fills dur_real from currBeat with one or more notes via Bar.GenerateNotes, bounded below
        /// by the given minimum standard and tuplet durations. notesCreatedToRetainDurs is passed
        /// on by reference, so GenerateNotes can update the caller's list.
        /// </summary>
        public static List<Notehead> AddNotes(Bar curBar, float currBeat, float dur_real, sbyte currLine, Symbol s, ActionRequestType? selectToMakeNonAutomaticallyGeneratedOrNull, DurationLengthType minNoteDur_Std, DurationLengthType minNoteDur_Tuplets, ref List<Notehead> notesCreatedToRetainDurs, QuantiseMethod howToDealWithBadDurs = QuantiseMethod.Undefined)
        {
            curBar.VR.StartSafeAction(UndoLevel.FollowSafeActions, SafeActionType.AddAuto_AddMultipleInput);
            var newNs = Bar.GenerateNotes(curBar, currBeat, dur_real, currLine, minNoteDur_Std, minNoteDur_Tuplets, ref notesCreatedToRetainDurs, howToDealWithBadDurs, true);

            if (selectToMakeNonAutomaticallyGeneratedOrNull != null)
            {
                // To make this undo recordable
                foreach (var nh in newNs)
                {
                    // Entries of the generated list can be null and are skipped, so only real
                    // noteheads receive the act.
                    if (nh != null)
                    {
                        nh.VR.RequestAct(new ActionRequest((ActionRequestType)selectToMakeNonAutomaticallyGeneratedOrNull));
                    }
                }
            }

            curBar.VR.EndSafeAction();
            return newNs;
        }

        /// <summary>
        /// Adds a rest at currBeat/currLine inside its own safe action and, when an act type is
        /// given, requests it on the new rest so the change is recorded for undo.
        /// </summary>
        public static Rest AddRest(Bar curBar, float currBeat, sbyte currLine, ActionRequestType? selectToMakeNonAutomaticallyGeneratedOrNull = null)
        {
            curBar.VR.StartSafeAction(UndoLevel.FollowSafeActions, SafeActionType.AddAuto_AddRest);
            StemDirection sd = curBar.GetStemDirection(curBar.VR.GetTupletType(currBeat));
            var newR = curBar.VR.RequestRest_Unsafe(currBeat, currLine);

            if (selectToMakeNonAutomaticallyGeneratedOrNull != null)
            {
                // To make this undo recordable
                newR.VR.RequestAct(new ActionRequest((ActionRequestType)selectToMakeNonAutomaticallyGeneratedOrNull));
            }

            curBar.VR.EndSafeAction();
            return newR;
        }

        /// <summary>
        /// Only fermatas and the listed clef, key signature, barline, repeat, Segno-related and
        /// Fine marks are handled. Any other mark type returns without a change, and so does a mark
        /// whose bar offers no legal beat.
        /// </summary>
        internal static void AddMarkIfLegal(Intermediate_Mark curMark, Bar b, bool useClosestLegalBeat)
        {
            var curMarktype = curMark.Mt;
            IEnumerable<float> legalBeatSpots;

            if (curMarktype == MarkType.Fermata)
            {
                // The list starts null, so the short-circuit in AddFermata_RestrictToLegalBeats
                // recomputes the spots and never reads the null old bar passed next.
                List<float> legalSplittingMarkSpots = null;
                legalBeatSpots = AddFermata_RestrictToLegalBeats(ref legalSplittingMarkSpots, null, b.VR);
            }
            else if (curMarktype.IsClef() || curMarktype == MarkType.KeySignature || curMarktype == MarkType.BarLine ||
                curMarktype == MarkType.DoublebarLine || curMarktype == MarkType.BarLine_Leading ||
                curMarktype == MarkType.DoublebarLine_Leading || curMarktype == MarkType.RepeatBarLine_Start ||
                curMarktype == MarkType.RepeatBarLine_End || SymbolAndEnumMethods.MarkTypesAreRelated(curMarktype, MarkType.Segno) ||
                curMarktype == MarkType.Fine)
            {
                legalBeatSpots = AddStandAloneMark_SplittingMarkOrSimilar_RestrictSelectableBeats(b.VR, curMark.Mt);
            }
            else
            {
                return;
            }

            // With no legal beat at all the mark is dropped without notice.
            if (legalBeatSpots.Any())
            {
                float realBeat = GenMethods.Closest(legalBeatSpots, curMark.Loc.ActualBeat);

                // The mark is added when the requested beat is itself legal, or when
                // useClosestLegalBeat allows it to move to the beat returned by Closest.
                if (GenMethods.BeatEquals(realBeat, curMark.Loc.ActualBeat) || useClosestLegalBeat)
                {
                    if (curMark.Mt.IsClef() || curMark.Mt == MarkType.KeySignature)
                    {
                        AddKSOrClef_DetermineSplitParameter(curMark.Mt, b, b.BarNumber, realBeat, out float newBeat, out var split, out var newBarNo, out var legal2Move);

                        // Asking counts as splitting here; only an explicit No moves the mark
                        // instead of splitting the note or rest under it.
                        bool split_ = split != YesNoWindowResponse.No;

                        // On No the mark goes to the beat found by the split check, which can be
                        // beat 1 of the following bar, so b is switched to that bar of the same
                        // voice.
                        if (!split_)
                        {
                            realBeat = newBeat;
                            b = b.parentVoice.Bars[newBarNo];
                        }

                        if (curMark.Mt == MarkType.KeySignature)
                        {
                            // Key signatures and clefs are generated in every voice of the bar's
                            // musician, not only in b's voice.
                            Automation.AddKeySignature(curMark.KeySigType, b, b.BarNumber, realBeat, split_);
                        }
                        else
                        {
                            AddClef(curMark.Mt, b.BarNumber, realBeat, split_, b.parentVoice.ParentMuso);
                        }
                    }
                    else if (curMark.Mt == MarkType.Fermata)
                    {
                        // Fermatas skip the split check and attach to the note or rest starting at
                        // realBeat.
                        AddFermata(b.VR, realBeat, curMark.MidiData);
                    }
                    else
                    {
                        // The bars are chosen by mark type, so the split check below considers
                        // every stave the mark will appear in.
                        var barsToAddTo = AddStandAloneMark_GetBarsToAddTo(b.VR, curMarktype);
                        AddStandaloneMark_DetermineSplitParameter(curMark.Mt, realBeat, barsToAddTo, out var newBeat, out var newBarNo, out var split);

                        if (split == YesNoWindowResponse.No)
                        {
                            realBeat = newBeat;
                            b = b.parentVoice.Bars[newBarNo];
                        }

                        AddStandaloneMark(curMark.Mt, b, realBeat, split != YesNoWindowResponse.No, barsToAddTo, curMark.MidiData);
                    }
                }
            }
        }

        /// <summary>
        /// Legal fermata beats are those where a note or rest starts and which are also legal spots
        /// for a splitting mark. The ref list acts as a cache: it is rebuilt when null or when old
        /// and newBc are in different bars. Otherwise the caller's earlier list is reused.
        /// </summary>
        internal static IEnumerable<float> AddFermata_RestrictToLegalBeats(ref List<float> legalSplittingMarkSpots, BarVisualRep old, BarVisualRep newBc)
        {
            if (legalSplittingMarkSpots == null || old.b.BarNumber != newBc.b.BarNumber)
            {
                legalSplittingMarkSpots = AddStandAloneMark_SplittingMarkOrSimilar_RestrictSelectableBeats(newBc, MarkType.Fermata);
            }

            // Start beats of every note and rest in the bar, with near-equal float beats merged by
            // BeatComparer.
            var illegalNoteLocs = newBc.b.MyNotes.Notes.Select(a => a.beat).Concat(newBc.b.MyNotes.Rests.Select(a => a.beat)).Distinct(Comparers.BeatComparer).ToArray();
            // Example: notes at 1 and 2.5, a rest at 3, legal spots {1, 2, 3, 4} gives {1, 3}.
            return illegalNoteLocs.Intersect(legalSplittingMarkSpots, Comparers.BeatComparer).ToArray();
        }

        /// <summary>
        /// Returns the beats a standalone mark of type mt may take in newBc's bar, taking every
        /// stave the mark spans into account.
        /// </summary>
        public static List<float> AddStandAloneMark_SplittingMarkOrSimilar_RestrictSelectableBeats(BarVisualRep newBc, MarkType mt)
        {
            // Marks related to a closing repeat barline get a single spot, the end of the bar from
            // the time signature.
            if (SymbolAndEnumMethods.MarkTypesAreRelated(mt, MarkType.RepeatBarLine_End)) // All barlines legal just before the line
            {
                List<float> legalSpots = new List<float>();
                legalSpots.Add(newBc.b.TimeSig.EndOfBar);
                return legalSpots;
            }

            var barsToAddTo = AddStandAloneMark_GetBarsToAddTo(newBc, mt);

            // Only Segno and Coda in bar 0 get the extra beat; for any other bar or mark type it
            // is null and nothing is added.
            float? extraBeatToInclude = (mt == MarkType.Segno || mt == MarkType.Coda) && newBc.b.BarNumber == 0 ?
                //Segnos and codas can be before their 'official' time. We need slightly more leeway than this though, because
                //the timings are stored as floats, which means there's rounding errors like going from 2/12 > 1/6.
                0.1f : (float?)null;

            return AddStandAloneMark_SplittingMarkOrSimilar_RestrictSelectableBeats_Sub(newBc,
                mt.IsAllowedToFallOnLastBeatOfBar(),
                mt.IsNOTAllowedOnOrBeforeBeat1_ExcludingStartOfNewRow(), barsToAddTo,
               extraBeatToInclude);     //Not NotReliesOnTimeSigChange() because that is too broad,
                                       //q.v. Tempo marks can be freely moved etc
        }

        /// <summary>
        /// Builds the candidate beats from the tuplets of all given bars, then adds the optional
        /// extra beat and bar end, and finally drops early beats outside the first bar.
        /// </summary>
        internal static List<float> AddStandAloneMark_SplittingMarkOrSimilar_RestrictSelectableBeats_Sub(BarVisualRep newBc, bool isAllowedToFallOnLastBeatOfBar, bool IsNOTAllowedOnOrBeforeBeat1_ExcludingStartOfNewRow, Bar[] bars,
            float? extraBeatToInclude)
        {
            List<TupletType> tupTypes = new List<TupletType>();

            foreach (var b in bars)
            {
                tupTypes.AddRange(b.VR.GetTuplets());
            }

            // maxLen shouldn't be needed as this beat Should fall on a beat in time sig mode as this function's
            // retVal can't go above that level anyway
            float[] tupLegalBeats = tupTypes.SelectMany(a => a.GetLegalTimings_Real()).ToArray();

            // A timing is kept only if it occurs at least as often as there are bars in the
            // flattened list. Example: bar A gives {1, 2, 3} and bar B gives {1, 3}, so the list
            // is {1, 2, 3, 1, 3}. Then 1 and 3 occur twice, which is at least 2, and 2 occurs
            // once, so the result is {1, 3}.
            List<float> legalSpots = new List<float>(tupLegalBeats.Distinct(Comparers.BeatComparer).ToArray().Where(a => tupLegalBeats.Count(b => GenMethods.BeatEquals(b, a)) >= bars.Length));

            // The extra beat is appended without checking whether it is already present.
            if (extraBeatToInclude != null)
            {
                // Possibly doesn't count as a timing break in time sig, e.g. Segnos
                legalSpots.Add((float)extraBeatToInclude);
            }

            if (isAllowedToFallOnLastBeatOfBar)
            {
                // The last timing break of the first bar's time signature marks the end of that
                // bar.
                var a = bars[0].TimeSig.TimingBreaks.Last(); // We should be leaning towards gross compat
                legalSpots.Add(a);
            }

            // Only for bars after the first: any beat at or before beat 1 is removed. {1, 2, 3.5}
            // becomes {2, 3.5}, while bar 0 keeps beat 1.
            if (IsNOTAllowedOnOrBeforeBeat1_ExcludingStartOfNewRow && newBc.b.BarNumber > 0)
            {
                legalSpots.RemoveAll(a => GenMethods.BeatSmallerThanOrEqual(a, 1));
            }

            return legalSpots;
        }

        /// <summary>
        /// Picks the bars a mark is written into. The checks run in this order and the first match
        /// wins: every stave of the section, splitting marks, every stave of this musician, else
        /// only this bar.
        /// </summary>
        internal static Bar[] AddStandAloneMark_GetBarsToAddTo(BarVisualRep bc, MarkType mt)
        {
            Bar[] barsToAddTo;
            if (mt.ShouldAppearInEveryStave())
            {
                // One bar per voice in the section, all with the same bar number as bc's bar.
                barsToAddTo = bc.b.GetSection().GetAllVoices().Select(a => a.Bars[bc.b.BarNumber]).ToArray();
            }
            else if (mt.IsSplittingMark())
            {
                barsToAddTo = AddStandAloneMark_GetBarsToAddTo_SplittingMark(bc, mt);
            }
            else if (mt.ShouldAppearInEveryStave_OfThisMusoOnly())
            {
                barsToAddTo = AddStandAloneMark_GetBarsToAddTo_ShouldAppearInEveryStave_OfThisMusoOnly(bc);
            }
            else
            {
                barsToAddTo = new Bar[] { bc.b };
            }

            return barsToAddTo;
        }

        /// <summary>
        /// Barlines and fermatas span every voice of the section; any other splitting mark spans
        /// only the voices of this musician.
        /// </summary>
        internal static Bar[] AddStandAloneMark_GetBarsToAddTo_SplittingMark(BarVisualRep newBc, MarkType mt)
        {
            Bar[] barsToAddTo;
            if (mt == MarkType.BarLine || mt == MarkType.Fermata)
            {
                //From ver 1.1.7, barlines will run all the way through, not just one stave.
                //Ditto Fermata.
                barsToAddTo = newBc.b.GetSection().GetAllVoices().Select(c => c.Bars[newBc.b.BarNumber]).ToArray();
            }
            else
            {
                //Espr and Slur (e.g) doesn't run all the way through any more.
                return AddStandAloneMark_GetBarsToAddTo_ShouldAppearInEveryStave_OfThisMusoOnly(newBc);
            }
            return barsToAddTo;
        }

        internal static Bar[] AddStandAloneMark_GetBarsToAddTo_ShouldAppearInEveryStave_OfThisMusoOnly(BarVisualRep newBc)
        {
            // One bar per voice of the musician, indexed by the same bar number, so every voice is
            // expected to have a bar at that index.
            return newBc.b.parentVoice.ParentMuso.Music.Select(c => c.Bars[newBc.b.BarNumber]).ToArray();
        }

        /// <summary>
        /// Whether a mark put at beat in these bars splits a note or rest, and where it goes if it
        /// does not: the first beat from there that is legal for a splitting mark in every bar,
        /// or beat 1 of the next bar when that is the end of the bar. A mark that splits nothing,
        /// or a beat legal in every bar, gives Yes; otherwise the user's stored answer to the split
        /// question, or Asking when there is none.
        /// </summary>
        internal static void AddStandaloneMark_DetermineSplitParameter(MarkType mt, float beat, IEnumerable<Bar> barsToAddTo,
            out float beatToFallOnIfNotSplitting, out int barNoIfNotSplitting, out YesNoWindowResponse splitPrevNoteOrRest)
        {
            Bar[] bars = barsToAddTo.ToArray();
            // These defaults stand for the non-splitting case: same bar, same beat.
            barNoIfNotSplitting = bars[0].BarNumber;
            beatToFallOnIfNotSplitting = beat;
            // A mark that never splits needs no check and keeps the requested beat.
            if (!mt.IsSplittingMark())
            {
                splitPrevNoteOrRest = YesNoWindowResponse.Yes;
                return;
            }

            // A beat legal in one bar may fall inside a note of another, so move on until every
            // bar allows it; the end of the bar is always legal.
            bool moved;
            // Repeats full passes over every bar until one pass moves nothing. Example: from beat
            // 2, bar A accepts 2 but bar B moves it to 2.5. On the next pass A moves it to 3, and
            // the third pass finds 3 legal everywhere and stops.
            do
            {
                moved = false;
                foreach (Bar b in bars)
                {
                    float nextLegalBeat;
                    if (!b.BeatIsLegalForSplittingTypeMark(beatToFallOnIfNotSplitting, false, out nextLegalBeat))
                    {
                        beatToFallOnIfNotSplitting = nextLegalBeat;
                        moved = true;
                    }
                }
            } while (moved);

            // When no bar needed a move the requested beat is already clean, so Yes is returned
            // and the stored answer is not consulted.
            if (GenMethods.BeatEquals(beatToFallOnIfNotSplitting, beat))
            {
                splitPrevNoteOrRest = YesNoWindowResponse.Yes;
                return;
            }
            // A beat that reaches the bar's last timing break is carried to beat 1 of the next bar
            // number.
            if (GenMethods.BeatLargerThanOrEqual(beatToFallOnIfNotSplitting, bars[0].TimeSig.TimingBreaks.Last()))
            {
                barNoIfNotSplitting = bars[0].BarNumber + 1;
                beatToFallOnIfNotSplitting = 1;
            }

            YesNoWindowResponse stored;
            // Only a stored Yes or No is honoured; a missing entry or any other stored value leads
            // to Asking.
            if (ControlSettings.S.DoWithoutAsking_YesNo.TryGetValue(Messages.MsgKey_MoveMarkOrSplitNoteType, out stored) && (stored == YesNoWindowResponse.Yes || stored == YesNoWindowResponse.No))
                splitPrevNoteOrRest = stored;
            else
                splitPrevNoteOrRest = YesNoWindowResponse.Asking;
        }

        internal static void AddKSOrClef_DetermineSplitParameter(MarkType mt, Bar b, int barNo, float beat,
            out float beatToFallOnIfNotSplitting, out YesNoWindowResponse splitPrevNoteOrRest, out int barNoIfNotSplitting, out bool legalToMoveMark)
        {
            // Checks the same-numbered bar in every voice of b's musician, matching the voices
            // AddClef and AddKeySignature write to.
            var barsToAddTo = b.parentVoice.ParentMuso.Music.Select(a => a.Bars[barNo]);
            AddStandaloneMark_DetermineSplitParameter(mt, beat, barsToAddTo, out beatToFallOnIfNotSplitting, out barNoIfNotSplitting,
                out splitPrevNoteOrRest);
            // Moving is legal when the mark stays in barNo, or when it moves on and b has a
            // following bar.
            legalToMoveMark = (barNoIfNotSplitting == barNo || b.NextBar != null);
        }

        internal static void AddClef(MarkType mt, int barNo, float beat, bool splitPrevNoteOrRest, Musician_Silverlight stave)
        {
            ///<summary><para>
            ///This is a bit hackish, but it's to do with the way that 'autoclefs' are disabled when anything else
            ///happens.
            ///</para>
            ///<para>
            ///I.e. we don't want the safeaction stack to be empty when the clef is generated, but we can't disable autoclef
            ///until *after* the clef has been generated..
            ///</para></summary>
            var safeactionset = new SafeActionObjectDud();
            // The dud object is registered before any voice is touched and deregistered after the
            // last, so the clefs in all voices form one action.
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(safeactionset, UndoLevel.FollowSafeActions, SafeActionType.AllOptions_AddClef);

            // The clef is generated in every voice of the musician, passing the document's
            // retainPitches_AlsoMoveRests setting through.
            foreach (Voice v in stave.Music)
            {
                v.Bars[barNo].VR.GenerateStandaloneMark(mt, beat, false, Session.SessionCurrent.Doc.S.retainPitches_AlsoMoveRests, splitPrevNoteOrRest, null);
            }
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(safeactionset);
        }

        internal static void AddKeySignature(KeySigType mt, Bar b, int barNo, float beat, bool splitPrevNoteOrRest)
        {
            // The clef and key signature in force just before beat are looked up so that a repeat
            // of the current key can be spotted.
            Mark leftClef = b.GetPrevClef(beat);
            KeySignature leftKS = b.GetPrevKS(beat);
            bool equalToLeftAndSopRightmostXNote;

            // When CalcIsSameAsPreviousKS reports the same key nothing is generated and no safe
            // action is registered.
            if (!KeySignature.CalcIsSameAsPreviousKS(mt, leftClef, leftKS, out equalToLeftAndSopRightmostXNote))     //Implicit filtering
            {
                var safeactionset = new SafeActionObjectDud();
                Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(safeactionset, UndoLevel.FollowSafeActions, SafeActionType.AllOptions_AddKeySig);

                // One key signature per voice of the musician, all in the single registered
                // action.
                foreach (Voice v in b.parentVoice.ParentMuso.Music)
                {
                    v.Bars[barNo].VR.GenerateKS(mt, beat, false, Session.SessionCurrent.Doc.S.retainPitches_AlsoMoveRests, splitPrevNoteOrRest);
                }
                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(safeactionset);
            }
        }

        /// <summary>
        /// Generates mt at beat in each bar of barsToAddTo inside one registered action and returns
        /// the created marks in the same order as the bars.
        /// </summary>
        internal static List<Mark> AddStandaloneMark(MarkType mt, Bar b, float beat, bool splitPrevNoteOrRestIfSplitType, Bar[] barsToAddTo, int? MidiData = null)
        {
            var retval = new List<Mark>();

            var safeactionset = new SafeActionObjectDud();
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(safeactionset, UndoLevel.FollowSafeActions, SafeActionType.AllOptions_AddMark_All);

            foreach (Bar bar in barsToAddTo)
            {

                // Unlike AddClef, false is passed in the position where AddClef passes the
                // retainPitches setting.
                Mark curRetVal = bar.VR.GenerateStandaloneMark(mt, beat, false, false, splitPrevNoteOrRestIfSplitType, MidiData);

                retval.Add(curRetVal);
            }
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(safeactionset);
            return retval;
        }

        /// <summary>
        /// Adds a fermata at timing in every section bar with that bar number, unless the note or
        /// rest at timing in bvr's bar already carries one. Each bar gets its own internal safe
        /// action.
        /// </summary>
        internal static void AddFermata(BarVisualRep bvr, float timing, int? midiTempoChangeDenominator)
        {
            if (!AddFermata_GetNoteOrRestToAddTo(bvr, timing).AOIDeps_Marks.Any(a => a.Marktype == MarkType.Fermata))
            {
                var barsToAddTo2 = AddStandAloneMark_GetBarsToAddTo_SplittingMark(bvr, MarkType.Fermata);

                foreach (var b in barsToAddTo2)
                {
                    b.VR.StartSafeAction_InternalOnly();
                    // Every bar is searched separately, because other voices may have no note or
                    // rest starting at timing.
                    var m = AddFermata_GetNoteOrRestToAddTo(b, timing);

                    // With nothing starting at timing, a stub is created in the shape of the last
                    // note or rest before timing in this bar.
                    if (m == null)
                    {
                        // We need to make a stub note here
                        var closestNote = (MusObj_NoteType)b.MyNotes.Notes.LastOrDefault(a => GenMethods.BeatSmallerThan(a.beat, timing));
                        var closestRest = (MusObj_NoteType)b.MyNotes.Rests.LastOrDefault(a => GenMethods.BeatSmallerThan(a.beat, timing));
                        // Chooses between the last earlier note and the last earlier rest by
                        // comparing their beats, so the stub copies whichever comes later.
                        MusObj_NoteType theDeal = GenMethods.MaxWithCriteria<MusObj_NoteType>(closestNote, closestRest, a1 => a1 != null, (a1, b1) => GenMethods.BeatLargerThanOrEqual(a1.beat, b1.beat));
                        if (theDeal is Rest)
                        {
                            // The chosen item is fetched again from the rest list before its line
                            // is used for the new rest.
                            theDeal = b.MyNotes.Rests.Last(a => GenMethods.BeatSmallerThan(a.beat, timing));
                            m = b.VR.RequestRest_Unsafe(timing, theDeal.line);
                        }
                        else
                        {
                            // A note stub copies the line, stem direction and symbol of the
                            // earlier note.
                            m = b.VR.RequestNote_Unsafe(timing, theDeal.line, theDeal.StemDirection, theDeal.SymbolType);
                        }
                    }

                    // The target, whether found or just created, is flagged as not automatically
                    // generated.
                    m.VR.IsAutomaticallyGenerated = false;
                    // The fermata's line comes from the musician's FermataAAD setting, and its
                    // start and end beat are both the target's beat.
                    sbyte line = Mark.MarkType2Line_Default(MarkType.Fermata, b.parentVoice.ParentMuso.Settings.FermataAAD);
                    Mark m2 = new Mark(MarkType.Fermata, line, m.beat, m.beat, null, Session.SessionCurrent);
                    if (midiTempoChangeDenominator == null)
                    {
                        // Without MIDI data the value 15 is used; the parameter is overwritten, so
                        // later bars in this loop also receive 15.
                        midiTempoChangeDenominator = 15;
                    }
                    m2.SetMidiMarkMessage(midiTempoChangeDenominator);
                    b.AddMark(m2);
                    b.VR.EndSafeAction();
                }
            }
        }

        internal static MusObj_NoteType AddFermata_GetNoteOrRestToAddTo(BarVisualRep bc, float timing)
        {
            return AddFermata_GetNoteOrRestToAddTo(bc.b, timing);
        }

        /// <summary>
        /// Returns the note or rest starting exactly at timing in theB, or null when there is none.
        /// </summary>
        internal static MusObj_NoteType AddFermata_GetNoteOrRestToAddTo(Bar theB, float timing)
        {
            var notes2SearchThrough = theB.MyNotes.Notes.FindAll_AssumeMatchingAreTogether_Linear(a => GenMethods.BeatEquals(a.beat, timing));

            MusObj_NoteType noteToAddTo;
            // Notes take priority; rests are only searched when no note starts at timing.
            if (notes2SearchThrough.Any()) // First determine whether it's a rest or note that we're adding to.
            {
                // Among notes at the beat, the first one that has any stem is chosen; First
                // requires at least one of them to have a stem.
                noteToAddTo = notes2SearchThrough.First(a => a.AOIDeps_Stems.Any()); // Normal note.
            }
            else
            {
                noteToAddTo = theB.MyNotes.Rests.FirstOrDefault(a => GenMethods.BeatEquals(a.beat, timing)); // Rest.
            }
            return noteToAddTo;
        }

        /// <summary>
        /// Snaps desiredBeat to one of the legal beats and creates the text mark there. With no
        /// legal beat it returns false and an empty array.
        /// </summary>
        internal static bool AddTextMark_Fuzzy(BarVisualRep bvr, float desiredBeat, TextMarkType tmt, out TextMark[] created)
        {
            var legalBeats = AddTextMark_RestrictSelectableBeats(bvr, tmt);

            if (legalBeats.Any())
            {
                var b = GenMethods.Closest(legalBeats, desiredBeat);
                created = AddTextMark_AssumesLegal(tmt, bvr, b);
                return true;
            }
            else
            {
                created = new TextMark[] { };
                return false;
            }
        }

        /// <summary>
        /// Text marks go into every voice of this musician; they may not sit on the bar end, and
        /// early beats are not removed.
        /// </summary>
        internal static List<float> AddTextMark_RestrictSelectableBeats(BarVisualRep newBc, TextMarkType tmt)
        {
            var barsToAddTo = AddStandAloneMark_GetBarsToAddTo_ShouldAppearInEveryStave_OfThisMusoOnly(newBc);

            var retval = AddStandAloneMark_SplittingMarkOrSimilar_RestrictSelectableBeats_Sub(newBc, false,
                false, barsToAddTo, null);     //Not NotReliesOnTimeSigChange() because that is too broad,
                                               //q.v. Tempo marks can be freely moved etc

            if (tmt == TextMarkType.Normal)
            {
                // Normal text marks also allow beat 0, placed at the front; Lyrical ones do not.
                retval.Insert(0, 0);
            }

            return retval;
        }

        //May return an empty array
        internal static TextMark[] AddTextMark_AssumesLegal(TextMarkType mt, BarVisualRep bvr, float beat)
        {
            var barsToAddTo = AddStandAloneMark_GetBarsToAddTo_ShouldAppearInEveryStave_OfThisMusoOnly(bvr);
            // A SyncHelper is made only when more than one bar is involved; with a single bar the
            // new mark's syncBuddy is left untouched.
            var resultHelper = barsToAddTo.Length > 1 ? new ControlLibrary.SyncHelper<TextMark, string>(true) : null;

            // One text mark per bar, at the same index as its bar, so an empty bar list gives an
            // empty array.
            var retval = new TextMark[barsToAddTo.Length];
            for (int i = 0; i < barsToAddTo.Length; i++)
            {
                var bc = barsToAddTo[i];
                var t = bc.VR.GenerateTextMark(mt, beat);

                if (resultHelper != null)
                {
                    resultHelper.Add(t);
                    // Every mark in the group refers to the same helper, which later lets
                    // AddOrGetTextMark_NextLyrical reach the whole group from any one mark.
                    t.syncBuddy = resultHelper;
                }

                retval[i] = t;
            }

            return retval;
        }

        internal static void NotifySpacePressedWhileEditingLyrics(TextMark tm, KeyCombination kc)
        {
            // Space moves on to the next syllable, '-' also leaves a dash to it. Once laid out, the
            // next syllable in this voice is selected and its text box focused for typing.
            TextMark next = AddOrGetTextMark_NextLyrical(tm, kc.key == System.Windows.Input.Key.OemMinus).FirstOrDefault(a => a.ParentBar.parentVoice == tm.ParentBar.parentVoice);
            // With no next syllable, for example at the end of the music or when the next beat is
            // not legal for a lyric, nothing is selected.
            if (next != null)
            {
                // The selection is deferred to the current dispatcher; next is captured and used
                // when the callback runs.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                {
                    TextMarkControl next_control = (next.VR as VR_TextMark).ControlGeneric;
                    ModeManager.SetSelected(new[] { next.VR });
                    next_control.tb.Focus();
                    next_control.tb.SelectAll();
                }));
            }
        }

        /// <summary>
        /// Returns the lyric marks on the next note, rest or grace after last, creating them when
        /// needed and optionally dashing to them. When nothing follows, or the next beat is not
        /// legal for a lyric, it returns an empty array.
        /// </summary>
        private static TextMark[] AddOrGetTextMark_NextLyrical(TextMark last, bool dashToTms)
        {
            TextMark[] returnval;

            // The next object can lie in a later bar, so the bar and beat are taken from that
            // object rather than from last.
            var nextNMusObj = last.ParentBar.GetNextNoteRestOrGraceNotes(last.beat).FirstOrDefault();
            if (nextNMusObj == null)
                returnval = new TextMark[] { };
            else
            {
                var barToUse = nextNMusObj.ParentBar;
                var beatToUse = nextNMusObj.beat;
                var gnOrderToUse = nextNMusObj.GnOrder;
                // An existing lyric is looked for only among last's mutual mark dependants,
                // matched by bar and by beat together with grace order.
                var existing = last.GetMutualAOIDependants_MarkType().OfType<TextMark>().FirstOrDefault(a => a.ParentBar == barToUse &&
                    a.BeatOn(beatToUse, gnOrderToUse));

                if (existing != null)
                {
                    // A synced lyric returns its whole group, one mark per voice.
                    returnval = existing.syncBuddy != null ? existing.syncBuddy.Items.ToArray() : new TextMark[] { existing };

                    // A dash is added only when no TextMarkDash already starts at last's bar and
                    // exact beat.
                    if (dashToTms && !last.GetAllAOIDependants().OfType<Mark_Ranging>().Where(a => a.Marktype == MarkType.TextMarkDash && a.Bar_Left == last.ParentBar && a.BeatFromInLeftBar == last.beat).Any())
                    {
                        var safeactionset = new SafeActionObjectDud();
                        Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(safeactionset, UndoLevel.FollowSafeActions, SafeActionType.AddAuto_AddTextMark_Auto);

                        foreach (TextMark cur in returnval)
                        {
                            // The dash runs from the previous lyric in cur's own voice to cur.
                            var inOtherVoice = last.syncBuddy == null ? last : last.syncBuddy.Items.First(a => a.ParentBar.parentVoice == cur.ParentBar.parentVoice);

                            DashBetweenTextMarks_OneVoiceOnly(inOtherVoice, cur);
                        }
                        Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(safeactionset);
                    }
                }
                else
                {
                    // A new lyric is created only if its beat passes the same restriction used for
                    // lyrical text marks.
                    if (AddTextMark_RestrictSelectableBeats(barToUse.VR, TextMarkType.Lyrical).ContainsFloat(beatToUse))
                    {
                        var safeactionset = new SafeActionObjectDud();
                        Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(safeactionset, UndoLevel.FollowSafeActions, SafeActionType.AddAuto_AddTextMark_Auto);

                        // The new marks are created inside the registered action, so creation,
                        // linking and dashes form one undo step.
                        returnval = AddTextMark_AssumesLegal(TextMarkType.Lyrical, barToUse.VR, beatToUse);
                        foreach (TextMark cur in returnval)
                        {
                            var inOtherVoice = last.syncBuddy == null ? last : last.syncBuddy.Items.First(a => a.ParentBar.parentVoice == cur.ParentBar.parentVoice);
                            // Link the lyric dependents, together with their textmarks, and add a dependency on the new one
                            MusObj_MarkType.MakeMutuallyDependent(inOtherVoice.GetMutualAOIDependants_MarkType_All().Concat(new MusObj_MarkType[] { cur }), true, true);

                            if (dashToTms)
                            {
                                DashBetweenTextMarks_OneVoiceOnly(inOtherVoice, cur);
                            }
                        }

                        Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(safeactionset);
                    }
                    else
                    {
                        // No lyric can go on the next beat, so nothing is returned.
                        returnval = new TextMark[] { };
                    }
                }
            }
            return returnval;
        }
        /// <summary>
        /// Draws one dash as a ranging mark in onLeft's voice, from onLeft's bar and beat to
        /// onRight's. onLeft's mutual dependants are passed as its dependants.
        /// </summary>
        private static void DashBetweenTextMarks_OneVoiceOnly(TextMark onLeft, TextMark onRight)
        {
            onLeft.ParentBar.parentVoice.GenerateRangingMark(onLeft.ParentBar.BarNumber,
                onRight.ParentBar.BarNumber, onLeft.beat, onRight.beat, MarkType.TextMarkDash,
                onLeft.GetMutualAOIDependants_MarkType_All().ToArray(), out _);
        }

        #region Changing Symbols
        public static void ToHalfNoteEtc(MusObj_NoteType[] nhs, Symbol s, out List<VR_Notehead> newItems, out bool selectNewItems)
        {
            ToHalfNoteEtc_Sub(nhs, s, out newItems, out selectNewItems);
        }

        /// <summary>
        /// Each selected item keeps its notehead family while taking the duration of s. Rests and
        /// round heads take the round form, X heads the X form, and triangle heads the percussion
        /// form. All three groups append to newItems, and selectNewItems is true if any group asked
        /// for it.
        /// </summary>
        private static void ToHalfNoteEtc_Sub(MusObj_NoteType[] nhs, Symbol s, out List<VR_Notehead> newItems, out bool selectNewItems)
        {
            newItems = new List<VR_Notehead>();
            bool selectNewItems1;

            SetSymbol(nhs.Where(a => a.SymbolType.IsRest() || a.SymbolType.IsRoundTypeNotehead()).ToArray(), s.ToRoundTypeNotehead(), ref newItems, out selectNewItems1);
            bool selectNewItems2;
            SetSymbol(nhs.Where(a => a.SymbolType.IsXTypeNotehead()).ToArray(), s.ToXTypeNotehead(), ref newItems, out selectNewItems2);
            selectNewItems = selectNewItems1 || selectNewItems2;
            bool selectNewItems3;
            SetSymbol(nhs.Where(a => a.SymbolType.IsTriangleTypeNotehead()).ToArray(), s.ToPercussionTypeNotehead(), ref newItems, out selectNewItems3);
            selectNewItems = selectNewItems || selectNewItems3;
        }

        /// <summary>
        /// Changes symbols which are in about the same 'family'.
        /// </summary>
        public static void SetSymbolFamily(MusObj_NoteType[] nhs, Symbol newSymbolFamily, out List<VR_Notehead> newItems, out bool selectNewItems)
        {
            // Inputting a 2 or 4 changes all the notes to their alternative in the current family
            newSymbolFamily = newSymbolFamily.ToShortEquiv();
            // A fresh list is created, so anything the caller had in newItems is replaced.
            newItems = new List<VR_Notehead>();
            bool selectNewItems1;

            // && binds tighter than ||: a note is changed if it is exactly Symbol.WholeNote, or
            // any whole-note kind whose family differs from the new one.
            SetSymbol(
              nhs.Where(a => a.SymbolType == Symbol.WholeNote || a.SymbolType.IsWholeNote() && !a.SymbolType.ToShortEquiv().Equals(newSymbolFamily)).ToArray(),
              newSymbolFamily.ToWholeNoteEquiv(), ref newItems, out selectNewItems1);
            bool selectNewItems2;
            SetSymbol(
              nhs.Where(a => a.SymbolType == Symbol.HalfNote || a.SymbolType.IsHalfNote() && !a.SymbolType.ToShortEquiv().Equals(newSymbolFamily)).ToArray(),
              newSymbolFamily.ToHalfNoteEquiv(), ref newItems, out selectNewItems2);

            selectNewItems = selectNewItems1 || selectNewItems2;
            bool selectNewItems3;
            // Rests always take the new short symbol; short notes only when their symbol differs.
            SetSymbol(
              nhs.Where(a => a.SymbolType.IsRest() || a.SymbolType.IsShortNote() && !a.SymbolType.Equals(newSymbolFamily)).ToArray(),
              newSymbolFamily, ref newItems, out selectNewItems3);
            selectNewItems = selectNewItems || selectNewItems3;
        }

        /// <summary>
        /// Only a Notehead with no other note on the same beat can become a rest, so a chord is
        /// never turned into a rest.
        /// </summary>
        public static bool ToRest_Legal(MusObj_NoteType m)
        {
            return m is Notehead && !(m.ParentBar.MyNotes.Notes.Where(a => GenMethods.BeatEquals(a.beat, m.beat) && a != m).Any());
        }

        /// <summary>
        /// Applies newS to each eligible item through BarVisualRep.PerformASafeAction, keyed by
        /// each item's bar visual rep. Created or kept visuals are appended to newItems, which is
        /// added to rather than replaced.
        /// </summary>
        public static void SetSymbol(MusObj_NoteType[] nhs, Symbol newS, ref List<VR_Notehead> newItems, out bool selectNewItems)
        {
            selectNewItems = false;

            var newItens = new List<VR_Notehead>();
            // To a rest: noteheads are exchanged for rests and the new items are always flagged
            // for selection.
            if (newS == Symbol.Rest)
            {
                Action<MusObj_NoteType> run = cur =>
                {
                    if (cur is Notehead && !cur.IsDisposed)
                        newItens.Add(cur.ParentBar.VR.ExchangeNoteForRest(cur.VR as VR_Notehead, cur as Notehead));
                };
                BarVisualRep.PerformASafeAction(nhs.Where(a => ToRest_Legal(a)).ToArray(), a => a.ParentBar.VR, run, UndoLevel.FollowSafeActions, SafeActionType.AddAuto_AddRest);
                selectNewItems = true;
            }
            else
            {
                var deletedItems = new List<VR_Notehead>();
                Action<MusObj_NoteType> run = cur => SetSymbol_Sub(newS, newItens, ref deletedItems, cur);
                BarVisualRep.PerformASafeAction(nhs.Where(a => SymbolLegalToChange(a, newS)).ToArray(), a => a.ParentBar.VR, run, UndoLevel.FollowSafeActions, SafeActionType.AllOptions_ImposeSymbols);

                // Selection is requested only when some rest was exchanged for a note. The list
                // then also gets the original items' visuals, except the ones that were replaced.
                if (deletedItems.Any())
                {
                    newItens.AddRange(nhs.Select(a => a.VR as VR_Notehead).Except(deletedItems));
                    selectNewItems = true;
                }
            }

            newItems.AddRange(newItens);
        }

        private static void SetSymbol_Sub(Symbol newS, List<VR_Notehead> newItens, ref List<VR_Notehead> deletedItems, MusObj_NoteType cur)
        {
            // Items already disposed by an earlier change in the same run are skipped.
            if (cur.IsDisposed)
                return;

            // A rest is replaced by a new note of newS, and the old visual is recorded as deleted.
            if (cur is Rest)
            {
                deletedItems.Add(cur.VR as VR_Notehead);
                var newItem = cur.VR.ParentContainer.ExchangeRestForNote(cur.VR as VR_Notehead, cur as Rest, newS);
                newItens.Add(newItem);

                // If a whole or half note could not be created directly, the new note is run
                // through this method again, now taking the notehead path below.
                if ((newS.IsWholeNote() || newS.IsHalfNote()) && newItem.MRGeneric.SymbolType != newS)
                {
                    SetSymbol_Sub(newS, newItens, ref deletedItems, newItem.MRGeneric as MusObj_NoteType);
                }
            }
            else if (cur.SymbolType != newS)
            {
                var newIsWholeNote = newS.IsWholeNote(); var newIsHalfNote = newS.IsHalfNote();
                if (cur is Notehead && (newIsWholeNote || newIsHalfNote))
                {
                    bool oldIsWholeNote = cur.SymbolType.IsWholeNote(), oldIsHalfNote = cur.SymbolType.IsHalfNote();
                    // A whole-to-whole or half-to-half change needs only the new symbol.
                    if (oldIsWholeNote && newIsWholeNote || oldIsHalfNote && newIsHalfNote)
                    {
                        cur.SetSymbolType(newS);
                    }
                    else
                    {
                        // Otherwise the note length changes, so the code checks whether it fits in
                        // the current tuplet or whether a whole or half non-tuplet group can
                        // replace it.
                        Legal4WholeOrHalfNote(cur, newS, out bool fitsInCurrTuplet, out bool newTupletIsLegal);
                        var oldTT = cur.GetTupType();

                        if (fitsInCurrTuplet)
                        {
                            // A whole note becoming a half note is shortened; in every other case
                            // that fits, the symbol is set and the note is removed and re-added.
                            if (oldIsWholeNote)
                            {
                                Symbol2MusObj_Shorten(cur.VR.ParentContainer, cur, newS);
                            }
                            else
                            {
                                cur.SetSymbolType(newS);

                                // Reflicker is actually pretty minor because the changes aren't vertical, but we want to be sure it's definitely up
                                // to date, or we'll get a crash/clicking on the note silently fails during the next repaint -
                                cur.ParentBar.RemoveNote(cur, true, false);
                                cur.ParentBar.AddNote(cur, false);
                                cur.VR.ParentContainer.RefreshSplitInto(oldTT);
                            }
                        }
                        else if (newTupletIsLegal)
                        {
                            // The tuplet starting at this note is changed to a single whole or
                            // half non-tuplet group, and the head family is then matched to newS.
                            if (newIsWholeNote)
                                cur.VR.ParentContainer.ChangeTupletType(oldTT, TupletType.Type.Whole1_nonTup);
                            else
                                cur.VR.ParentContainer.ChangeTupletType(oldTT, TupletType.Type.Half1_nonTup);
                            if (!SymbolAndEnumMethods.SymbolFamilyTypesSame(newS, cur.SymbolType))
                            {
                                Symbol sym = cur.SymbolType;
                                var newSym = newS.IsRoundTypeNotehead() ? sym.ToRoundTypeNotehead() : (newS.IsXTypeNotehead() ? sym.ToXTypeNotehead() : (newS.IsTriangleTypeNotehead() ? sym.ToPercussionTypeNotehead() : cur.SymbolType));
                                cur.SetSymbolType(newSym);
                            }
                        }
                    }
                }
                else
                {
                    // Leaving a whole or half note for another value needs a shorten; other
                    // changes just set the symbol.
                    if (cur.SymbolType.IsWholeNote() || cur.SymbolType.IsHalfNote())
                        Symbol2MusObj_Shorten(cur.VR.ParentContainer, cur, newS);
                    else
                    {
                        // Precedence: a Notehead always, or a grace note when newS is not a rest.
                        if (cur is Notehead || cur is Notehead_Grace && newS != Symbol.Rest)
                            cur.SetSymbolType(newS);
                    }
                }
            }
        }

        /// <summary>
        /// Shortens m to newS. When m starts a non-default tuplet of type Quaver2, Whole1_nonTup,
        /// Hemi5 or Half1_nonTup, that tuplet is first changed to a non-tuplet half or quaver
        /// group.
        /// </summary>
        private static void Symbol2MusObj_Shorten(BarVisualRep bc, MusObj_NoteType m, Symbol newS)
        {
            TupletType tt = bc.GetTupletType(m.beat);
            var sect = m.ParentBar.TimeSig;
            // The default is the tuplet type derived from the bar's time signature; notes inside
            // it go straight to ShortenNote.
            if (!tt.Equals(sect.ToTupletType(1, bc.b.parentVoice.settings, false), false, false, false))
            {
                if (GenMethods.BeatEquals(m.beat, tt.timingStartOn))
                {
                    if (tt.MatchesTupletType(TupletType.Type.Quaver2, sect) ||
                        tt.MatchesTupletType(TupletType.Type.Whole1_nonTup, sect) ||
                        tt.MatchesTupletType(TupletType.Type.Hemi5, sect) ||
                        tt.MatchesTupletType(TupletType.Type.Half1_nonTup, sect))
                    {
                        if (newS.IsHalfNote())
                        {
                            bc.ChangeTupletType(tt, TupletType.Type.Half1_nonTup);
                        }
                        else
                        {
                            bc.ChangeTupletType(tt, TupletType.Type.Quaver2_nonTup);
                            // Durations are compared at the same scale of 1, and the note is
                            // shortened only when its old value is longer.
                            if (GenMethods.BeatLargerThan(m.SymbolType.Symbol2Duration_NoteOrRestOnly(1f, false), newS.Symbol2Duration_NoteOrRestOnly(1f, false)))
                                bc.ShortenNote(m, newS);
                            if (m.SymbolType != newS)
                                m.SetSymbolType(newS);
                        }
                        // The tuplet path is finished here, so the plain ShortenNote below is not
                        // applied a second time.
                        return;
                    }
                }
            }
            bc.ShortenNote(m, newS);
        }

        private static bool SymbolLegalToChange(MusObj_NoteType mn, Symbol s)
        {
            // Grace notes may not become rests, whole notes or half notes.
            if (mn is Notehead_Grace)
            {
                if (s.IsRest() || s.IsWholeNote() || s.IsHalfNote())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reports whether m can become a whole or half note newS in its present tuplet, and if
        /// not, whether a new whole or half non-tuplet group starting at m would be legal.
        /// </summary>
        public static void Legal4WholeOrHalfNote(MusObj_NoteType m, Symbol newS, out bool fitsInCurrTuplet, out bool newTupletIsLegal)
        {
            newTupletIsLegal = false;
            // Grace notes have no tuplet of their own here, so both results stay false.
            if (m is Notehead_Grace)
            {
                fitsInCurrTuplet = false; //Always illegal anyway, graces don't have InTupType but do have ParentBar
                return;
            }

            var currtt = m.GetTupType();
            // The new symbol's length converted into real beats within the current tuplet.
            var nsDur = TupletType.TupletDuration2RealDuration(newS.Symbol2Duration_NoteOrRestOnly(0.125f, false), currtt, true);
            var spaceForDurs = DurWillFit(m, nsDur); //spaceForDurs means it WILL fit in the current bar (prior to subsequent splits being applied, anyway).
            currtt.GetTimingBreaks_Real_MustSplitOn(out _, out float[] beats4MoveOn);
            // The earliest must-split beat after m's beat; the note must not cross it.
            var moveOnPoint = beats4MoveOn.Where(a => GenMethods.BeatLargerThan(a, m.beat)).Min();
            // Example: m at beat 1 with nsDur 2, the next real note at 4 and the next split point
            // at 3. Then 1+2=3 is within both limits, so the note fits.
            fitsInCurrTuplet = spaceForDurs && GenMethods.BeatSmallerThanOrEqual(m.beat + nsDur, moveOnPoint);

            // A new group is considered only when m starts its tuplet.
            if (!fitsInCurrTuplet && GenMethods.BeatEquals(m.beat, currtt.timingStartOn))
            {
                TupletType.Type newTT = newS.IsWholeNote() ? TupletType.Type.Whole1_nonTup : TupletType.Type.Half1_nonTup;
                float dur = TupletType.Type2Length_Real(newTT);
                // True when no notehead and no rest that is not automatically generated lies
                // strictly inside the span of the new group.
                bool qqNoteInNextSpot = !m.ParentBar.MyNotes.FindAll_BeatBetweenExclusiveExclusive(m.beat, m.beat + dur).Where(a => (a is Notehead || a is Rest) && !a.VR.IsAutomaticallyGenerated).Any();
                bool newSplittingMarksInTheWay = m.ParentBar.MyMarks.Marks.Where(a => a.Marktype.IsSplittingMark() && GenMethods.BeatLargerThan(a.Beat_NotShifted, m.beat) &&
                  GenMethods.BeatSmallerThan(a.Beat_NotShifted, m.beat + dur)).Any();
                // The bar must also allow the tuplet change, and the current tuplet must not
                // already be the target type.
                newTupletIsLegal = qqNoteInNextSpot && !newSplittingMarksInTheWay && m.ParentBar.VR.CheckLegalToChangeTupType(currtt, newTT) == TupletChangeLegality.Legal && !currtt.MatchesTupletType(newTT, m.ParentBar.TimeSig);
            }
        }

        /// <summary>
        /// Returns whether m.beat + dur reaches no further than the next notehead or non-automatic
        /// rest after m. Without one, the limit is the bar's last timing break.
        /// </summary>
        private static bool DurWillFit(MusObj_NoteType m, float dur)
        {
            MusObj_NoteType nR_Or_Note = m.ParentBar.MyNotes.MinBeatLargerThan(m.beat, a => (a is Rest && !a.VR.IsAutomaticallyGenerated) || a is Notehead);
            var nRBReal = nR_Or_Note == null ? m.ParentBar.TimeSig.TimingBreaks.Last() : nR_Or_Note.beat;
            return GenMethods.BeatSmallerThanOrEqual(m.beat + dur, nRBReal);
        }
        #endregion

        #region Accidentals

        public static List<Mark> ApplyMark(MarkType markAddOrRemove, MusObj_NoteType[] notesAndGrace)
        {
            // An empty selection returns an empty list without registering any safe action.
            if (!notesAndGrace.Any())
                return new List<Mark>();

            var session = notesAndGrace.First().ParentBar.GetSession();

            // One outer registered action groups the per-note safe actions started inside the
            // loop.
            var setUndoLevel = new SafeActionObjectDud();
            session.SafeActionHelper_Global.RegisterSafeAction(setUndoLevel, UndoLevel.FollowSafeActions, SafeActionType.AllOptions_Articulation);
            List<Mark> newMarks = new List<Mark>();
            foreach (MusObj_NoteType cur in GetNotesToAddMarkTo(notesAndGrace, markAddOrRemove))
            {
                #region Per Note
                cur.ParentBar.VR.StartSafeAction(UndoLevel.FollowSafeActions, SafeActionType.AddManual_ApplyMark);

                // Accidentals go through the bar's legality check and are not included in the
                // returned list; every other mark is created and returned.
                if (markAddOrRemove.IsAccidental())
                {
                    var theBar = cur.ParentBar;
                    if (theBar.Legal2AddAccidental(cur, markAddOrRemove))
                        theBar.ApplyAccidental_Unsafe(cur, markAddOrRemove);
                }
                else
                {
                    // The mark spans the note's own beat to beat_to, on the note's line.
                    Mark newM = new Mark(markAddOrRemove, cur.line, cur.beat, cur.beat_to, cur, session);
                    cur.ParentBar.AddMark(newM);
                    newMarks.Add(newM);
                }
                cur.ParentBar.VR.EndSafeAction();
                #endregion
            }
            session.SafeActionHelper_Global.DeRegisterSafeAction(setUndoLevel);

            return newMarks;
        }

        /// <summary>
        /// Resolves the selection to the notes that receive the mark. Any exception raised while
        /// building the collection is logged without being fatal, and an empty set is returned.
        /// </summary>
        private static IEnumerable<MusObj_NoteType> GetNotesToAddMarkTo(MusObj_NoteType[] itemsSelected, MarkType markAddOrRemove)
        {
            IEnumerable<MusObj_NoteType> notes;
            try
            {
                // For marks shared by a chord, each grace note is kept. Each distinct bar and beat
                // of the selected noteheads adds only the parent of the first full-size stem
                // there, so one target per chord.
                if (markAddOrRemove.IsSharedByAllNotesOnSameBeat())
                {
                    var notesOnBeats = new List<MusObj_NoteType>(itemsSelected.Where(a => a is Notehead_Grace).Select(a => a));
                    foreach (var cur in itemsSelected.Where(a => a is Notehead).Select(a => new Tuple<Bar, float>(a.ParentBar, a.beat)).Distinct())
                    {
                        notesOnBeats.Add(cur.Item1.MyNotes.Stems.First(a => GenMethods.BeatEquals(a.beat, cur.Item2) && !a.IsGraceNoteSize).GetParent() as MusObj_NoteType);
                    }
                    notes = notesOnBeats;
                }
                else
                {
                    // This branch returns a deferred query that runs when the caller enumerates
                    // it.
                    notes = Mark2MusObj_SubMethod_GetNotes(itemsSelected, markAddOrRemove);
                }
            }
            catch (Exception e)
            {
                notes = Enumerable.Empty<MusObj_NoteType>();
                // The logged message records which of the three null cases held for the selection.
                string message = "Known issue 4D8F0. ";
                try
                {
                    if (itemsSelected == null)
                        message += "items selected is null";
                    else if (itemsSelected.Any(a => a == null))
                        message += "One or more items are null";
                    else
                        message += "Items not null and no items in it are null";
                }
                catch
                {
                    message += "Crash trying to make message";
                }
                RegisteredManagers.GetErrorLogger()?.LogError_NonFatal_Async(e, true, message, null);
            }
            return notes;
        }

        public static IEnumerable<MusObj_NoteType> Mark2MusObj_SubMethod_GetNotes(MusObj_NoteType[] itemsSelected, MarkType markAddOrRemove)
        {
            IEnumerable<MusObj_NoteType> notes;
            // Accidentals also reach notes directly tied in a chain to selected noteheads; the set
            // is ordered by beat and filtered by the voice check below.
            if (markAddOrRemove.IsAccidental())
            {
                var extra = itemsSelected.Where(a => a is Notehead).
                  SelectMany(a => ((Notehead)a).GetTiedTo_Chain(Strictness.MustBeTechnicallyTiedDirectly)).Distinct().
                  Select(a => a as Notehead);
                notes = itemsSelected.Where(a => a is Notehead || a is Notehead_Grace).Concat(extra).OrderBy(a => a, Comparers.BeatComparer_M);
                notes = notes.Where(a => Legal2AddAccidentalsToMusObj(a));
            }
            else
            {
                // Other marks use the selected noteheads and grace notes as they are.
                notes = itemsSelected.Where(a => a is Notehead || a is Notehead_Grace);
            }

            return notes;
        }

        public static bool Legal2AddAccidentalsToMusObj(MusObj_NoteType nh)
        {
            // True only when GetMarriedVoices returns exactly one voice for the note's voice.
            return nh.ParentBar.parentVoice.ParentMuso.GetMarriedVoices(nh.ParentBar.parentVoice).Length == 1;
        }
        #endregion

        #region Articulation
        /// <summary>
        /// Adds a roll tail to s, or changes the first existing roll tail, inside one safe action.
        /// Returns null when a roll exists and addOnly_DoNothingIfRollAlreadyExists is true.
        /// </summary>
        public static Tail AddOrChangeRoll(TailType tt, Stem s, bool addOnly_DoNothingIfRollAlreadyExists)
        {
            var tails = s.GetAllTails<Tail>().Where(a => Tail.TailTypeIsRoll(a.TType)).ToArray();
            Tail returnval = null;
            s.ParentBar.VR.StartSafeAction(UndoLevel.FollowSafeActions, SafeActionType.AllOptions_AddRoll);
            if (tails.Any())
            {
                if (addOnly_DoNothingIfRollAlreadyExists == false)
                {
                    // Undefined is written as the tail type; any other value is set as the roll
                    // target.
                    if (tt == TailType.Undefined)
                        tails[0].SetTType(tt);
                    else
                        tails[0].SetRollTarget(tt);

                    returnval = tails[0];
                }
            }
            else
            {
                var newT = new Tail(s, tt);
                s.ParentBar.AddTail(newT);
                returnval = newT;
            }
            s.ParentBar.VR.EndSafeAction();
            return returnval;
        }

        /// <summary>
        /// Only the first roll tail on the stem is disposed, and no safe action is opened here.
        /// </summary>
        public static void RemoveTail_Unsafe(Stem s)
        {
            var tails = s.GetAllTails().Where(a => Tail.TailTypeIsRoll(a.TType)).ToArray();
            if (tails.Any())
            {
                tails[0].DeepDispose();
            }
        }
        #endregion Articulation

        #region Ties/Slurs
        /// <summary>
        /// Ties each selected note to its next legal tie target. Notes are first sorted by
        /// location, and ties that already exist are skipped.
        /// </summary>
        internal static void TieNotes(Notehead[] curV)
        {
            // A single note has nothing to tie to.
            if (curV.Length > 1)
            {
                curV = curV.OrderBy(a => a, Comparers.LocComparer).ToArray();
                foreach (Notehead nh in curV)
                {
                    // Without forcing, each note gets at most one target: the first later note it
                    // can legally be tied to.
                    var correct = Tie_GetNotesToTieTo(nh, curV, false, Strictness.NeedNotBeTechnicallyTie);
                    var barsInolved = correct.Select(a => a.ParentBar).Distinct();
                    // Safe actions are opened on the bars of the targets, and each one is closed
                    // after that note's ties are made.
                    barsInolved.ForEach(a => a.VR.StartSafeAction(UndoLevel.FollowSafeActions, SafeActionType.AddManual_AddTiesSlurs));

                    foreach (Notehead nh2 in correct)
                    {
                        if (!nh.IsTiedTo(nh2, Strictness.NeedNotBeTechnicallyTie))
                        {
                            BarVisualRep.GenerateTieOrSlur(nh, nh2, MarkType.Tie);
                        }
                    }
                    barsInolved.ForEach(a => a.VR.EndSafeAction());
                }
            }
        }

        /// <summary>
        /// Adds at most one slur, from the array's first note to the last note in the array that
        /// can be slurred to it; all other notes get no target.
        /// </summary>
        internal static void SlurNotes(Notehead[] curV)
        {
            if (curV.Length > 1)
            {
                foreach (Notehead nh in curV)
                {
                    var correct = Slur_GetNotesToSlurTo(nh, curV);
                    var barsInolved = correct.Select(a => a.ParentBar).Distinct();
                    barsInolved.ForEach(a => a.VR.StartSafeAction(UndoLevel.FollowSafeActions, SafeActionType.AddManual_AddSlurs));
                    foreach (Notehead nh2 in correct)
                    {
                        if (!nh.IsSlurredTo(nh2))
                        {
                            BarVisualRep.GenerateTieOrSlur(nh, nh2, MarkType.Slur);
                        }
                    }
                    barsInolved.ForEach(a => a.VR.EndSafeAction());
                }
            }
        }

        internal static Notehead[] Tie_GetNotesToTieTo(Notehead nh, Notehead[] selectedNotesInSameVoiceOrderedByBeat, bool force_getAllTiesBetweenNotes, Strictness tiesMustBeTechnicallyTies)
        {
            // The last note has nothing after it to tie to.
            if (nh == selectedNotesInSameVoiceOrderedByBeat.Last())
                return new Notehead[] { };

            int nhIndex = selectedNotesInSameVoiceOrderedByBeat.IndexOf(a => a == nh);
            // When forced, every later note that is a legal tie target is returned, not just the
            // first.
            if (force_getAllTiesBetweenNotes)
                return selectedNotesInSameVoiceOrderedByBeat.SubArray_Ienum(nhIndex + 1).Where(a => nh.IsLegalToTieTo(a, tiesMustBeTechnicallyTies)).ToArray();

            var curToTieTo = selectedNotesInSameVoiceOrderedByBeat.SubArray_Ienum(nhIndex + 1).FirstOrDefault(a => nh.IsLegalToTieTo(a, tiesMustBeTechnicallyTies));
            return curToTieTo == null ? new Notehead[] { } : new Notehead[] { curToTieTo };
        }

        internal static Notehead[] Slur_GetNotesToSlurTo(Notehead nh, Notehead[] selectedNotesInSameVoiceOrderedByBeat)
        {
            // Only the first note of the array starts a slur; every other note gets an empty
            // array.
            if (nh == selectedNotesInSameVoiceOrderedByBeat.First())
            {
                var curTarget = selectedNotesInSameVoiceOrderedByBeat.Where(a => a.IsLegalToSlurTo(nh)).LastOrDefault();
                return curTarget == null ? new Notehead[] { } : new Notehead[] { curTarget };
            }
            return new Notehead[] { };
        }

        #endregion Ties/Slurs

        #region Settings/Cut/Copy etc

        public static void ChangeSettings(SettingsFile s, DRWPF.WCF.ControlSettingsFile cs = null)
        {
            // The control settings undo state is opened only when control settings are supplied.
            bool bothSettings = cs != null;
            if (bothSettings)
            {
                UndoHelper.StartUndoState_HigherLevel_ControlSettings();
            }
            UndoHelper.StartUndoState_HigherLevel_Document(SafeActionType.AllOptions_SettingsChange);

            var sao = new SafeActionObjectDud();
            // A null undo level is passed to this registration, unlike the mark and note helpers.
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(sao, null, SafeActionType.AllOptions_SettingsChange);
            UndoHelper.UndoRecording_Override = UndoLevel.IndupSafeAction;          // Needed to allow non-document settings to make it through - shouldn't impact SettingsFile-change action performance becuase they shouldn't be in a SafeActionSet anyway.
            Session.SessionCurrent.Doc.SetSettings(s);

            //Since these are only UI settings done by the user they should not be recorded
            if (bothSettings)
                ControlSettings.SetSettings(cs, false);
            // The override is cleared and the action deregistered once both settings have been
            // applied.
            UndoHelper.UndoRecording_Override = null;
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(sao);
        }

        ///<remarks> 
        ///This one shouldn't save to the undo-queue, but record only a settings change (could be faster).
        ///</remarks>
        internal static void ChangeSettings_ThatDoNOTAffectDocument(SettingsFile s)
        {
            UndoHelper.StartUndoState_HigherLevel_DocSettings(SafeActionType.AllOptions_SettingsChange);
            var set = new SafeActionObjectDud();
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(set, null, SafeActionType.AllOptions_SettingsChange);
            // false is passed here where ChangeSettings uses the one-argument call.
            Session.SessionCurrent.Doc.SetSettings(s, false);
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(set);
        }

        /// <summary>
        /// Sets or clears the Publish don't-draw flag. Objects that are disposed, have no parent
        /// bar, or have a disposed visual or no container are filtered out first. The change runs
        /// in safe actions keyed by each object's container.
        /// </summary>
        internal static void SetPublishVisibility_AssumesAllSiblingsSelected(bool dontDraw, IEnumerable<MusObj> ms)
        {
            BarVisualRep.PerformASafeAction(ms.Where(a => !a.IsDisposed && !(a.ParentBar is null) && !a.VR.IsDisposed && !(a.VR.ParentContainer is null)).ToArray(), a => a.VR.ParentContainer, cur => cur.SetDontDraw_SingleFlag(DontDraw_Reasons.Publish, dontDraw, false), UndoLevel.FollowSafeActions, SafeActionType.AllOptions_PublishLock);
        }
        #endregion

        #region Standalone File Actions
        ///<summary>
        ///Should be handled by session's own actionhelper.
        ///</summary>
        public static void Cut(IEnumerable<MusObj> toCutIncludingSiblings)
        {
            var a = new SafeActionObjectDud();
            //Wrapper for others - prevents flicker, allows undo as a single action
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(a, UndoLevel.FollowSafeActions, SafeActionType.AllOptions_Cut);
            // Copy returns the items that are then deleted, so the deletion covers exactly what
            // the copy helper reports.
            MainControl.DeleteItems(Session.SessionCurrent.CopyHelper_Global.Copy(toCutIncludingSiblings), true); //True = wasCutPerformed

            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(a);
        }

        #endregion

    }
}
