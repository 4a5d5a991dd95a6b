/*
 * Answers timing and context lookups for one bar: how long the note or rest at a beat lasts, which
 * notes belong to each tuplet, what follows a beat, and which clef, key signature or mark is in
 * force before or after a beat. When the bar itself has no match, those lookups go on to
 * neighbouring bars through ChainReaction_Get_DoNotExecuteInThisBar; the call sites here pass true
 * as its last argument for backward lookups and false for forward ones. Durations are measured in
 * real beats up to the nearest later note, rest, timing break or tuplet boundary, and can then be
 * converted into tuplet units with TupletType.RealDuration2TupletDuration. The remaining helpers
 * read stem direction, parent objects, barlines and voltas, and move the bar's visual objects onto
 * a new XPosCalculator2.
 */
namespace DRWPF.SydeRio
{
    #region Namespaces
    using System;
    using DRWPF.ControlLibrary;
    using System.Collections.Generic;
    using System.Windows;
    using System.Linq;
    using ProtoBuf;
    #endregion

    public partial class Bar : SafeActionObjectDud, IDocumentComponent
    {
        #region TPExtra

        /// <summary>
        /// Uses the tuplet passed in, or else the one VR reports at beatNum. Inside a tuplet the
        /// real length stops at the tuplet's next timing break or end; otherwise it stops at the
        /// next note, rest or timing break of the bar. A Tuplet result converts that real length
        /// with the same tuplet, and any other DurationType throws NotSupportedException.
        /// </summary>
        public float GetBeatDuration(float beatNum, TupletType? tup, DurationType durType, bool restTrueNoteFalse)
        {
            TupletType ttp = (tup.HasValue) ? tup.Value : GetTupletAtBeat(beatNum);

            float beatDurReal;
            if (ttp.IsATuplet == true)
            {
                beatDurReal = GetBeatTupDuration_TupletLimited(beatNum, ttp, DurationType.Real, restTrueNoteFalse);
            }
            else
            {
                beatDurReal = GetBeatDuration_NotTupletLimited_Real(beatNum);
            }

            float retValue;
            switch (durType)
            {
                case DurationType.Real:
                    retValue = beatDurReal;
                    break;
                case DurationType.Tuplet:
                    retValue = (TupletType.RealDuration2TupletDuration(beatDurReal, ttp));
                    break;
                default:
                    throw new NotSupportedException("Duration type '" + durType.ToString() + "' not supported in this version");
            }
            return retValue;
        }

        public float GetBeatDuration_NotTupletLimited_Real(float beatNum)
        {
            // Uses the First branch, so this overload throws when no timing break lies after
            // beatNum.
            return GetBeatDuration_NotTupletLimited_Real(beatNum, false);
        }
        /// <summary>
        /// With returnNaNIfIllegal, FirstOrDefault gives 0 when no timing break follows beatNum,
        /// and that 0 is returned as NaN instead of letting First throw. Example: beatNum 2, notes
        /// at 2.5 and 3, next break at 4 gives candidates {2.5, 3, 4}, and the result is 2.5 - 2 =
        /// 0.5.
        /// </summary>
        public float GetBeatDuration_NotTupletLimited_Real(float beatNum, bool returnNaNIfIllegal)
        {
            float nextBeat;
            if (returnNaNIfIllegal == true)
            {
                nextBeat = GetTimingBreaks(false, true, true).FirstOrDefault(a => GenMethods.BeatLargerThan(a, beatNum));
                if (nextBeat == 0) { return float.NaN; }
            }
            else
            {
                nextBeat = GetTimingBreaks(false, true, true).First(a => GenMethods.BeatLargerThan(a, beatNum));
            }

            // Only notes and rests between beatNum and the next break, as GenMethods' beat
            // comparisons judge it, can cut the length short.
            List<float> collNb = MyNotes.Notes.Where(a => GenMethods.Beat1LargerThan(a.beat, beatNum) && GenMethods.Beat1SmallerThan(a.beat, nextBeat)).Select(a => a.beat).ToList();
            collNb.AddRange(MyNotes.Rests.Where(a => GenMethods.Beat1LargerThan(a.beat, beatNum) && GenMethods.Beat1SmallerThan(a.beat, nextBeat)).Select(a => a.beat));
            // Adding the break keeps the list non-empty, so Min cannot throw and the length never
            // runs past the break.
            collNb.Add(nextBeat);
            float retVal = collNb.Min() - beatNum;
            return retVal;
        }

        public float GetBeatTupDuration_TupletLimited(float beatNumReal, DurationType durType, bool restTrueNoteFalse)
        {
            return GetBeatTupDuration_TupletLimited(beatNumReal, GetTupletAtBeat(beatNumReal), durType, null, restTrueNoteFalse);
        }

        public float GetBeatTupDuration_TupletLimited(float beatNumReal, TupletType tupt, DurationType durType, bool restTrueNoteFalse)
        {
            return GetBeatTupDuration_TupletLimited(beatNumReal, tupt, durType, null, restTrueNoteFalse);
        }

        /// <summary>
        /// The tuplet supplies the limiting break, and noteBeatsNotAddedYet and restTrueNoteFalse
        /// are passed on to it unchanged. Only Rest and Notehead objects found by
        /// FindAll_BeatBetweenExclusiveExclusive between beatNumReal and that break can shorten the
        /// result. Example: beat 1, break at 2, notehead at 1.333 gives a real length of 0.333.
        /// </summary>
        public float GetBeatTupDuration_TupletLimited(float beatNumReal, TupletType tupt, DurationType durType, float[] noteBeatsNotAddedYet, bool restTrueNoteFalse)
        {
            float tupBreak = tupt.NextTupTimingBreakOrTupEnd_Real(beatNumReal, noteBeatsNotAddedYet, restTrueNoteFalse);

            List<float> sortCol_Real = new List<float>();

            MusObj[] timingPreventOnNote = MyNotes.FindAll_BeatBetweenExclusiveExclusive(beatNumReal, tupBreak).Where(a => a is Rest || a is Notehead).ToArray();
            if (timingPreventOnNote.Any())
            {
                sortCol_Real.AddRange(timingPreventOnNote.Select(a => a.beat).ToList());
            }
            // The break is always a candidate, so Min has a value even when no note or rest lies
            // in between.
            sortCol_Real.Add(tupBreak);

            float retValReal = sortCol_Real.Min() - beatNumReal;

            switch (durType)
            {
                case DurationType.Real:
                    return retValReal;
                case DurationType.Tuplet:
                    return (TupletType.RealDuration2TupletDuration(retValReal, tupt));
                default:
                    throw new NotSupportedException("Duration type '" + durType.ToString() + "' not supported in this version");
            }
        }

        /// <summary>
        /// For each tuplet from VR.GetTuplets(true), picks the first note or rest whose beat equals
        /// the tuplet's timingStartOn; First throws if a tuplet starts where there is no note or
        /// rest.
        /// </summary>
        private MusObj_NoteType[] GetFirstNotesAndRestsFromTuplets(bool drawnTupletsOnly)
        {
            return VR.GetTuplets(true).Select(a => GetAllNotesRests().First(m => GenMethods.BeatEquals(m.beat, a.timingStartOn))).ToArray();
        }
        /// <summary>
        /// Walks the tuplets in order and keeps a resume index into Notes and into Rests, so each
        /// list is scanned only once across all tuplets. The resume indices assume the tuplets and
        /// both lists are in ascending beat order. Inside each group, the notes come before the
        /// rests rather than being ordered by beat.
        /// </summary>
        private List<MusObj_NoteType>[] GetNotesGroupedAsTuplets(bool drawnTupletsOnly)
        {
            TupletType[] tups = VR.GetTuplets(true);
            List<List<MusObj_NoteType>> retTups = new List<List<MusObj_NoteType>>();

            int startNoteArrayNum = -1;
            int startRestArrayNum = -1;
            foreach (TupletType tup in tups)
            {
                List<MusObj_NoteType> curTup = new List<MusObj_NoteType>();

                for (int i = startNoteArrayNum + 1; i < MyNotes.Notes.Count; i++)
                {
                    MusObj_NoteType nh = MyNotes.Notes[i];
                    // Items before the tuplet start are passed over, and the index moves past them
                    // so later tuplets do not see them again.
                    if (GenMethods.BeatSmallerThan(nh.beat, tup.timingStartOn) == false)
                    {
                        // An item at or after the tuplet end stops the scan before the index
                        // advances, so that item is checked again for the next tuplet.
                        if (GenMethods.BeatLargerThanOrEqual(nh.beat, tup.End) == true) { break; }
                        curTup.Add(nh);
                    }
                    startNoteArrayNum = i;
                }
                for (int i = startRestArrayNum + 1; i < MyNotes.Rests.Count; i++)
                {
                    MusObj_NoteType nh = MyNotes.Rests[i];
                    if (GenMethods.BeatSmallerThan(nh.beat, tup.timingStartOn) == false)
                    {
                        if (GenMethods.BeatLargerThanOrEqual(nh.beat, tup.End) == true) { break; }
                        curTup.Add(nh);
                    }
                    startRestArrayNum = i;
                }
                // Tuplets that hold no notes or rests are dropped, so an index in the returned
                // array need not match the same index in tups.
                if (curTup.Any()) { retTups.Add(curTup); }
            }


            return retTups.ToArray();
        }
        private TupletType GetTupletAtMusobj(MusObj me)
        {
            return GetTupletAtBeat(me.beat);
        }
        private TupletType GetTupletAtBeat(float atBeat)
        {
            return VR.GetTupletType(atBeat);
        }
        public IEnumerable<MusObj_NoteType> GetNextNoteRestOrGraceNotes(float afterBeat)
        {
            return GetNextNoteRestOrGraceNotes(afterBeat, 0);
        }
        /// <summary>
        /// Returns the first rest, notehead or grace note after afterBeat. A notehead starts a
        /// chord, and the loop keeps adding noteheads at that same beat. skipThisMany drops that
        /// many items from the start of MyNotes before the search.
        /// </summary>
        public IEnumerable<MusObj_NoteType> GetNextNoteRestOrGraceNotes(float afterBeat, int skipThisMany)
        {
            bool foundFirstNote = false;
            List<MusObj_NoteType> coll = new List<MusObj_NoteType>();
            foreach (MusObj_NoteType mo in MyNotes.Skip(skipThisMany))
            {
                {
                    if (GenMethods.BeatLargerThan(mo.beat, afterBeat))
                    {
                        if (mo is Rest || mo is INoteheadOrGracenote)
                        {
                            // Once a chord has begun, the first item at a different beat ends the
                            // search.
                            if (foundFirstNote == true && GenMethods.BeatEquals(mo.beat, coll.First().beat) == false) { break; }
                            coll.Add(mo);
                            // A rest or grace note is returned alone, so the loop stops right
                            // after adding it.
                            if ((mo is Notehead) == false) { break; }
                            foundFirstNote = true;
                        }
                    }
                }
            }

            // With nothing found here, the result becomes whatever the next bar holds at beat 1,
            // taken without the rest and notehead filter.
            if (NextBar != null && coll.Any() == false)
            {
                coll = NextBar.MyNotes.FindAll_BeatEqualTo(1);
            }

            // If grace notes are present, only they are returned, so they win over the main notes
            // at the same point.
            if (coll.Any(a => a is Notehead_Grace) == true)
            {
                return coll.Where(a => a is Notehead_Grace);
            }
            else
            {
                return coll.AsEnumerable<MusObj_NoteType>();
            }
        }
        /// <summary>
        /// Searches this bar after afterBeat first, then takes the first clef other than
        /// mustNotMatch in later bars. The cross-bar search always scans MyMarks, whatever
        /// manualTrueFastFalse is.
        /// </summary>
        public Mark GetNextClef(float afterBeat, Mark mustNotMatch, bool manualTrueFastFalse)
        {
            Mark ms = GetNextClef_ThisBarOnly(afterBeat, mustNotMatch, manualTrueFastFalse);
            if (ms == null)
            {
                Func<Bar, Mark> func = (a) => a.MyMarks.Marks.FirstOrDefault(b => SymbolAndEnumMethods.IsClef(b.Marktype) && b != mustNotMatch);
                ms = ChainReaction_Get_DoNotExecuteInThisBar(func, (a) => true, null, false);
            }

            return ms;
        }
        /// <summary>
        /// Searches this bar on or before onOrBeforeBeat, then earlier bars. In earlier bars the
        /// manual flag picks between the last clef in MyMarks and KeySigManager's last clef.
        /// </summary>
        public Mark GetPrevClef(float onOrBeforeBeat, MusObj mustNotMatch = null, bool manualTrueFastFalse = false)
        {
            Mark ms = GetPrevClef_ThisBarOnly(onOrBeforeBeat, mustNotMatch, manualTrueFastFalse);
            if (ms == null)
            {
                Func<Bar, Mark> func;
                if (manualTrueFastFalse == true)
                {
                    func = (a) => a.MyMarks.Marks.LastOrDefault(b => SymbolAndEnumMethods.IsClef(b.Marktype) && b != mustNotMatch);
                }
                else
                {
                    func = (a) => a.KeySigManager.GetLastClef_ThisBarOnly(mustNotMatch);
                }

                ms = ChainReaction_Get_DoNotExecuteInThisBar(func, (a) => true, null, true);
            }

            return ms;
        }
        /// <summary>
        /// Same as GetPrevClef, except that a clef sitting exactly at beforeBeat in this bar is not
        /// counted.
        /// </summary>
        public Mark GetPrevClef_Exclusive(float beforeBeat, MusObj mustNotMatch = null, bool manualTrueFastFalse = false)
        {
            Mark ms = GetPrevClef_Exclusive_ThisBarOnly(beforeBeat, mustNotMatch, manualTrueFastFalse);
            if (ms == null)
            {
                Func<Bar, Mark> func = (a) => a.MyMarks.Marks.LastOrDefault(b => SymbolAndEnumMethods.IsClef(b.Marktype) && b != mustNotMatch);
                ms = ChainReaction_Get_DoNotExecuteInThisBar(func, (a) => true, null, true);
            }

            return ms;
        }
        /// <summary>
        /// The manual path takes the last matching clef in MyMarks list order, and the fast path
        /// asks KeySigManager; both exclude mustNotMatch.
        /// </summary>
        public Mark GetPrevClef_ThisBarOnly(float onOrBeforeBeat, MusObj mustNotMatch, bool manualTrueFastFalse)
        {
            Mark ms;
            if (manualTrueFastFalse == true)
            {
                ms = MyMarks.Marks.LastOrDefault(b => SymbolAndEnumMethods.IsClef(b.Marktype) && GenMethods.Beat1SmallerThanOrEqual(b.beat, onOrBeforeBeat) && b != mustNotMatch);
            }
            else
            {
                ms = KeySigManager.GetPrevClef_ThisBarOnly(onOrBeforeBeat, mustNotMatch);
            }

            return ms;
        }
        /// <summary>
        /// The manual path takes the first clef after afterBeat in MyMarks list order, and the fast
        /// path asks KeySigManager.
        /// </summary>
        public Mark GetNextClef_ThisBarOnly(float afterBeat, MusObj mustNotMatch, bool manualTrueFastFalse)
        {
            Mark ms;
            if (manualTrueFastFalse == true)
            {
                ms = MyMarks.Marks.FirstOrDefault(b => SymbolAndEnumMethods.IsClef(b.Marktype) && GenMethods.Beat1LargerThan(b.beat, afterBeat) && b != mustNotMatch);
            }
            else
            {
                ms = KeySigManager.GetNextClef_ThisBarOnly(afterBeat, mustNotMatch);
            }

            return ms;
        }

        public Mark GetNextClefChange_ThisBarOnly_Exclusive(float afterBeat)
        {
            // Needs a clef in force at afterBeat in this bar or an earlier one; a null result
            // would make the Marktype read below throw NullReferenceException.
            Mark currentClef = GetPrevClef(afterBeat, null, false);

            return KeySigManager.GetNextClef_ThisBarOnly(afterBeat, currentClef.Marktype);
        }
        public Mark GetPrevClef_Exclusive_ThisBarOnly(float beforeBeat, MusObj mustNotMatch, bool manualTrueFastFalse)
        {
            Mark ms;
            if (manualTrueFastFalse == true)
            {
                ms = MyMarks.Marks.LastOrDefault(b => SymbolAndEnumMethods.IsClef(b.Marktype) && GenMethods.Beat1SmallerThan(b.beat, beforeBeat) && b != mustNotMatch);
            }
            else
            {
                ms = KeySigManager.GetPrevClef_Exclusive_ThisBarOnly(beforeBeat, mustNotMatch);
            }

            return ms;
        }
        /// <summary>
        /// When the mark is a clef lying at or within 0.0011 of the bar end and a next bar exists,
        /// the key is looked up at the start of that next bar. Example: EndOfBar 5 and clef at
        /// 4.999 gives 4.9991, which counts as at or past 5, so the lookup moves on, and the .2
        /// there is clamped to beat 1.
        /// </summary>
        public KeySignature GetPrevKS(Mark beforeItem, KeySignature mustNotMatch = null)
        {
            if (NextBar != null && SymbolAndEnumMethods.IsClef(beforeItem.Marktype) && GenMethods.BeatLargerThanOrEqual(beforeItem.beat + .0011f, TimeSig.EndOfBar))
            {
                return NextBar.GetPrevKS(.2f, mustNotMatch);
            }
            return GetPrevKS(beforeItem.beat, mustNotMatch);
        }
        public KeySignature GetPrevKS(float onOrBeforeBeat, KeySignature mustNotMatch = null)
        {
            // Any beat at or before 1 is treated as beat 1, so positions before the first beat
            // still find a key signature placed at beat 1.
            if (GenMethods.BeatSmallerThanOrEqual(onOrBeforeBeat, 1)) { onOrBeforeBeat = 1; }
            KeySignature mo = KeySigManager.GetPrevKS_ThisBarOnly(onOrBeforeBeat, mustNotMatch);
            if (mo == null)
            {
                // When this bar has none, earlier bars are searched, each asked for its last key
                // signature other than mustNotMatch.
                Func<Bar, KeySignature> func = (a) => a.KeySigManager.GetLastKS_ThisBarOnly(mustNotMatch);

                mo = ChainReaction_Get_DoNotExecuteInThisBar(func, (a) => true, null, true);
            }

            return mo;
        }
        /// <summary>
        /// Same as GetPrevKS, but a key signature exactly at beforeBeat in this bar is not counted,
        /// and no clamping to beat 1 is done.
        /// </summary>
        public KeySignature GetPrevKS_Exlcusive(float beforeBeat, KeySignature mustNotMatch)
        {
            KeySignature mo = KeySigManager.GetPrevKS_Exclusive_ThisBarOnly(beforeBeat, mustNotMatch);
            if (mo == null)
            {
                Func<Bar, KeySignature> func = (a) => a.KeySigManager.GetLastKS_ThisBarOnly(mustNotMatch);

                mo = ChainReaction_Get_DoNotExecuteInThisBar(func, (a) => true, null, true);
            }

            return mo;
        }
        /// <summary>
        /// Collects key signatures and clefs at or after onOrAfterBeat in this bar. If there is no
        /// clef among them, key signatures from the other bars that ChainReaction_Get visits are
        /// appended, with isClef handed to it as well.
        /// </summary>
        public KeySignature[] GetAllKS_IncludingSubsequentBars(float onOrAfterBeat, Mark ignoreObjectsThatEqualThis)
        {
            List<Mark> coll = MyMarks.Marks.Where(b => (b is KeySignature || SymbolAndEnumMethods.IsClef(b.Marktype)) && GenMethods.Beat1LargerThanOrEqual(b.beat, onOrAfterBeat) && b != ignoreObjectsThatEqualThis).ToList();

            Func<Mark, bool> isClef = (a) => SymbolAndEnumMethods.IsClef(a.Marktype);

            if (coll.Any(a => SymbolAndEnumMethods.IsClef(a.Marktype)) == false)
            {
                Func<Bar, List<Mark>> func = (a) => a.MyMarks.Marks.Where(b => b is KeySignature && b != ignoreObjectsThatEqualThis).ToList();

                coll.AddRange(ChainReaction_Get(func, (a) => a != this, isClef, false));
            }
            // Cutting the list at the first clef keeps only the key signatures that apply before
            // the next clef. Example: KS at 2, clef at 3, KS at 4 gives a clef index of 1, and the
            // result is [KS at 2].
            int newClefPos = coll.IndexOf(a => isClef(a));
            if (newClefPos > -1) { coll.RemoveRange(newClefPos, coll.Count - newClefPos); }

            return coll.ConvertArrayContents(a => a as KeySignature);
        }

        /// <summary>
        /// The last mark in this bar that meets criteria on or before the beat, or else the last
        /// mark meeting criteria in earlier bars.
        /// </summary>
        public Mark GetPrevMark(float onOrBeforeBeat, Func<Mark, bool> criteria)
        {
            Mark ms = GetPrevMark_ThisBarOnly(onOrBeforeBeat, criteria);
            if (ms == null)
            {
                Func<Bar, Mark> func = (a) => a.MyMarks.Marks.LastOrDefault(b => criteria(b));
                ms = ChainReaction_Get_DoNotExecuteInThisBar(func, (a) => true, null, true);
            }

            return ms;
        }

        public Mark GetPrevMark_ThisBarOnly(float onOrBeforeBeat, Func<Mark, bool> criteria)
        {
            Mark ms = MyMarks.Marks.LastOrDefault(b => criteria(b) && GenMethods.Beat1SmallerThanOrEqual(b.beat, onOrBeforeBeat));

            return ms;
        }

        /// <summary>
        /// The first mark in this bar that meets criteria after the beat, or else the first mark
        /// meeting criteria in later bars.
        /// </summary>
        public Mark GetNextMark(float afterBeat, Func<Mark, bool> criteria)
        {
            Mark ms = GetNextMark_ThisBarOnly(afterBeat, criteria);
            if (ms == null)
            {
                Func<Bar, Mark> func = (a) => a.MyMarks.Marks.FirstOrDefault(b => criteria(b));
                ms = ChainReaction_Get_DoNotExecuteInThisBar(func, (a) => true, null, false);
            }

            return ms;
        }

        internal Mark GetNextMark_ThisBarOnly(float afterBeat, Func<Mark, bool> criteria)
        {
            return MyMarks.Marks.FirstOrDefault(b => criteria(b) && GenMethods.Beat1LargerThan(b.beat, afterBeat));
        }


        /// <summary>
        /// Keeps only the marks whose beat range covers the given beat and that
        /// MusObj_MarkType.IsSharedType accepts.
        /// </summary>
        public List<MusObj_MarkType> GetSharedAOIDependents(float onOrRangingOverBeat)
        {
            List<MusObj_MarkType> bars = new List<MusObj_MarkType>(MyMarks.FindAll_BeatsRangeOver(onOrRangingOverBeat));

            List<MusObj_MarkType> shareds = new List<MusObj_MarkType>();
            foreach (MusObj_MarkType mark in bars)
            {
                if (MusObj_MarkType.IsSharedType(mark) == true)
                {
                    shareds.Add(mark);
                }
            }

            return shareds;
        }
        /// <summary>
        /// Starts from the clef in force and steps back while the previous clef has the same type
        /// and line, so it returns the first clef of the current run. Example: bass in bar 2,
        /// treble in bar 3, treble again in bar 5 gives the bar 3 clef. A clef must be in force, or
        /// retval.ParentBar throws.
        /// </summary>
        public Mark GetPrevClefChange(float beforeInclusive)
        {
            Mark curClef = GetPrevClef(beforeInclusive, null, false);
            Mark retval = curClef;
            while (true)
            {
                // Passing retval as mustNotMatch stops the on-or-before search from returning the
                // same clef forever.
                Mark possClef = retval.ParentBar.GetPrevClef(retval.beat, retval, false);
                {
                    if (possClef == null || possClef.Marktype != curClef.Marktype || possClef.line != curClef.line)
                    {
                        break;
                    }
                    else
                    {
                        retval = possClef;
                    }
                }
            }
            return retval;
        }
        /// <summary>
        /// Returns true only when the current clef run begins in this bar, and gives that beat out.
        /// If the run reaches into another bar, the result is false and the out value is a beat in
        /// that other bar. It is also false with -1 when no earlier clef exists at all, even if the
        /// current clef sits in this bar.
        /// </summary>
        public bool ClefChangeOccursInThisBar(float beforeInclusive, out float changeOccursOnBeat)
        {
            Mark curClef = GetPrevClef(beforeInclusive, null, false);
            if (curClef == null) { changeOccursOnBeat = -1; return false; }
            if (curClef.ParentBar != this)
            {
                changeOccursOnBeat = curClef.beat;
                return false;
            }

            Mark previousClef = curClef;
            Mark possClef;

            while (true)
            {
                possClef = previousClef.ParentBar.GetPrevClef(previousClef.beat, previousClef, false);
                if (possClef == null) { changeOccursOnBeat = -1; return false; }
                if (possClef.Marktype != curClef.Marktype || possClef.line != curClef.line)
                {
                    break;
                }
                else if (possClef.ParentBar != this)
                {
                    changeOccursOnBeat = possClef.beat;
                    return false;
                }
                else
                {
                    previousClef = possClef;
                }
            }
            changeOccursOnBeat = previousClef.beat;
            return true;
        }

        public bool GetStartsNewRow()
        {
            // A bar starts a row when it is first, or when its predecessor is on a different page
            // or row.
            return PrevBar == null || PrevBar.PageNo != PageNo || PrevBar.RowNo != RowNo;
        }

        #region Stem Directions

        /// <summary>
        /// Grace notes take the voice's grace setting. Otherwise the tuplet group is gathered from
        /// this bar and its married bars, rests are dropped whenever any notehead is present, and
        /// the remaining lines decide through the voice settings.
        /// </summary>
        public StemDirection GetStemDirection_Def(TupletType ttype, bool gracenotes)
        {
            if (gracenotes)
            {
                return parentVoice.GetStemDirection_Grace();
            }
            IEnumerable<MusObj_NoteType> allTupletGroup = parentVoice.ParentMuso.GetMarriedBars(this).ToArray().SelectMany(curB => curB.GetTupletGroup_NotesAndRestsOnly(ttype));
            if (allTupletGroup.Any(a => a is Notehead))
            {
                allTupletGroup = allTupletGroup.Where(a => a is Notehead);
            }

            SByte[] allLines = allTupletGroup.Select(a => a.line).ToArray();
            return parentVoice.GetStemDirectionBasedOnSettings(allLines);
        }

        #endregion StemDirections

        public Document_Silverlight GetParentDocument()
        {
            return parentVoice.ParentMuso.ParentSection.ParentDoc;
        }
        public Section GetParentSection()
        {
            return parentVoice.ParentMuso.ParentSection;
        }
        public Mark GetLeftBarline()
        {
            // Only a barline mark at beat .3 counts as the left barline; null when there is none.
            return MyMarks.Marks.FirstOrDefault(a => GenMethods.BeatEquals(a.beat, .3f) && SymbolAndEnumMethods.IsBarline(a.Marktype));
        }
        public Mark GetRightBarline()
        {
            // Last match in list order; Last throws InvalidOperationException if the bar has no
            // barline mark.
            return MyMarks.Marks.Last(a => SymbolAndEnumMethods.IsBarline(a.Marktype));
        }
        /// <summary>
        /// Can be invoked from WPF UI Thread
        /// </summary>
        /// <returns></returns>
        public Mark GetRightBarline_WPFSafe()
        {
            // Reads the bar with the same BarNumber from ParentMuso.Music[0], not from this
            // instance.
            return parentVoice.ParentMuso.Music[0].Bars[BarNumber].GetRightBarline();
        }

        internal Notehead GetGraceNoteOwner(float timing)
        {
            // Maps a grace note at the given timing to its AssocNh; null when no grace note sits
            // there.
            Notehead_Grace gr = MyNotes.GraceNotes.FirstOrDefault(a => GenMethods.BeatEquals(a.beat, timing));
            if (gr != null) { return gr.AssocNh; }
            return null;
        }
        public MusObj_MarkType[] GetVoltas()
        {
            // Starts from the first volta-related mark and collects its mutual AOI dependants that
            // are Marks, sorted by bar number. Returns null, not an empty array, when the bar has
            // none.
            Mark firstVolta = MyMarks.Marks.FirstOrDefault(a => SymbolAndEnumMethods.MarkTypesAreRelated(a.Marktype, MarkType.Volta));
            MusObj_MarkType[] voltas = null;
            if (firstVolta != null)
            {
                voltas = firstVolta.
                                        GetMutualAOIDependants_MarkType_All().
                                        Where(a => a is Mark).
                                        OrderBy(a => a.ParentBar.BarNumber).ToArray();
            }
            return voltas;
        }

        public void SetXPosCalculator(XPosCalculator2 posXCalc)
        { SetXPosCalculator(posXCalc, true); }
        /// <summary>
        /// Removes every visual object from the old calculator at its beat, detaches the bar's VR
        /// and offers the old calculator for disposal before _posX is replaced. The objects are
        /// then re-added and the VR reattached within a single StartMassAction/EndMassAction pair.
        /// visReps is built first, so the same set is removed and re-added.
        /// </summary>
        public void SetXPosCalculator(XPosCalculator2 posXCalc, bool allowAddObjectsToPosX)
        {
            List<VR_MusObj> visReps = new List<VR_MusObj>(MyNotes.AsEnumerable().Select(a => a.VR));
            visReps.AddRange(MyMarks.AsEnumerable().Select(a => a.VR));

            if (PosX != null)
            {
                if (VR != null) { VR.DetachFromPosXCalc(); }
                foreach (DRWPF.ControlLibrary.VR_MusObj vr in visReps)
                {
                    if (vr.MusicRepresentation != null) { PosX.RemoveObject(vr, vr.MusicRepresentation.beat); }
                }
                PosX.OfferDispose();
            }

            _posX = posXCalc;

            // PosX is read again after the assignment, so adding happens only when a calculator is
            // now present.
            if (PosX != null)
            {
                posXCalc.StartMassAction();
                // With allowAddObjectsToPosX false, the calculator is still attached to the VR but
                // is given no note or mark objects.
                if (allowAddObjectsToPosX == true)
                {
                    foreach (DRWPF.ControlLibrary.VR_MusObj vr in visReps)
                    {
                        PosX.AddObject(vr, vr.MusicRepresentation.beat);
                    }
                }
                if (VR != null)
                {
                    VR.AttachToPosXCalc(PosX);

                }
                posXCalc.EndMassAction();
            }
        }
        /// <summary>
        /// Adds addThisManyPages, which may be negative, to the page number of Location and passes
        /// the result to SetRow together with the AOI flag.
        /// </summary>
        public void SetPage_Increment(int addThisManyPages, bool recalclateAOIs)
        {
            Location_Doc loc = Location;
            loc.PageNo += addThisManyPages;
            SetRow(loc, recalclateAOIs);
        }
        #endregion TPExtra
    }
}
