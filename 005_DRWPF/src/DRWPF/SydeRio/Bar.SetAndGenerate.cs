/*
 * Keeps a bar's position, numbering, neighbour links, time signature, hide state and generated
 * marks and rests consistent when the bar is edited. Bars form a doubly linked chain through
 * NextBar and PrevBar, and several methods recurse along NextBar so that one change spreads to
 * every later bar. A time signature change runs in two steps: SetTimeSig_Step1 swaps the signature
 * and repairs the time-signature and key marks, then SetTimeSig_Step2 trims the marks that no
 * longer fit the new bar length. Rest generation splits a duration greedily into legal rest
 * symbols, and dot visibility works from beats queued in record_RefreshDots that are processed
 * later in one batch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DRWPF.ControlLibrary;
using ProtoBuf;
using System.Printing;
using System.Windows;


namespace DRWPF.SydeRio
{
    public partial class Bar:SafeActionObjectDud,IDisposable
    {
        /// <summary>
        /// Stores the new location, then gives a full row/page update to every top-level note and
        /// mark; AOI children are skipped, so only objects that are not AOI children are told
        /// directly.
        /// </summary>
        internal void SetRow(Location_Doc loc, bool recalclateAOIs)
        {
            _location = loc;
            // Notes are updated before marks.
            for (int i = 0; i < MyNotes.Count; i++)
            {
                if(!MyNotes[i].IsAOIChild) MyNotes[i].RowOrPageChanged(UpdateType.Full, recalclateAOIs);
            }
            for (int i = 0; i < MyMarks.Count; i++)
            {
                if (!MyMarks[i].IsAOIChild) MyMarks[i].RowOrPageChanged(UpdateType.Full, recalclateAOIs);
            }
        }
        /// <summary>
        /// Shifts this bar's row number by incrementBy, reusing SetRow so its notes and marks
        /// follow the bar.
        /// </summary>
        internal void SetRow_Increment(int incrementBy, bool updateNextBars, bool updateAOIs)
        {
            Location_Doc loc = Location;
            // The modified copy is passed on explicitly through SetRow below, which is what
            // actually stores it in _location.
            loc.RowNo += incrementBy;
            SetRow(loc, updateAOIs);
            // Recursion passes updateNextBars as true, so one call moves every following bar in
            // the chain by the same amount, one call level per bar.
            if (updateNextBars && NextBar != null)
            {
                NextBar.SetRow_Increment(incrementBy, true,updateAOIs);
            }
        }


        /// <summary>
        /// Stores the zero-based bar index and, if asked, the printable number, which is one
        /// higher: val 0 is printed as bar 1.
        /// </summary>
        internal void SetBarNo(int val, bool setPrintableToo)
        {
            _barNumber = val;
            if (setPrintableToo) barNoPrintable = val + 1;
            // The horizontal position object keeps its own copy of the bar number, so it is
            // updated whenever one exists.
            if(_posX!=null)
                _posX.associatedWithBarsNumbered = _barNumber;
        }
        internal void SetNextBar(Bar val) { SetNextBar(val, true); }
        /// <summary>
        /// Relinks the chain: the old next bar loses its back link before the new one is attached,
        /// so a bar is never left pointing back to this one after being replaced.
        /// </summary>
        internal void SetNextBar(Bar newNextBar, bool refreshInvisibleBarlinesForDrumKey)
        {
            if (_nextBar != null) {
                _nextBar._prevBar = null;
                // In percussion sections, the old next bar, the new next bar and this bar each
                // queue a refresh of invisible drum-key barlines, to run once the current safe
                // action finishes.
                if (refreshInvisibleBarlinesForDrumKey && parentVoice.ParentMuso.ParentSection.SectionType == SectionType.Percussion)
                    _nextBar.RequestActionOnSafeActionCompleted(SafeActionTasks.RefreshInvisibleBarlinesForDrumKey);
            }
            _nextBar = newNextBar;
            if (newNextBar != null) {
                // Keeps the back link in step with the forward link; a null newNextBar simply
                // leaves this bar as the end of the chain.
                _nextBar._prevBar = this;
                if (refreshInvisibleBarlinesForDrumKey && parentVoice.ParentMuso.ParentSection.SectionType == SectionType.Percussion)
                    _nextBar.RequestActionOnSafeActionCompleted(SafeActionTasks.RefreshInvisibleBarlinesForDrumKey);
            }

            if (refreshInvisibleBarlinesForDrumKey && parentVoice.ParentMuso.ParentSection.SectionType == SectionType.Percussion)
                RequestActionOnSafeActionCompleted(SafeActionTasks.RefreshInvisibleBarlinesForDrumKey);
        }

        /// <summary>
        /// Runs the dot check over noteheads first and then over rests.
        /// </summary>
        public void SetDotted()
        {
            SetDotted<Notehead>(MyNotes.Notes);
            SetDotted<Rest>(MyNotes.Rests);
        }
        /// <summary>
        /// Adds or removes the NoteDot mark on each note or rest so that its dotted state matches
        /// its duration.
        /// </summary>
        public void SetDotted<T>(ICollection<T> NotesOrRests) where T : MusObj_NoteType
        {
            for (int i = NotesOrRests.Count - 1; i >= 0; i--)
            {
                T check = NotesOrRests.ElementAt(i);
                bool needed;
                // A NaN real duration means no duration could be worked out, and it is treated as
                // not needing a dot.
                float realDuration = GetBeatDuration_NotTupletLimited_Real(check.beat, true);
                if (float.IsNaN(realDuration)) needed = false;
                else needed = SeeIfNoteNeeds2BDotted(TupletType.RealDuration2TupletDuration(realDuration, this.GetTupletAtMusobj(check)));

                if (needed)
                {
                    if (!check.isDotted)
                    {
                        // The new dot mark sits on the note's line and beat and spans zero length,
                        // with the note passed as its parent object.
                        Mark m = new Mark(MarkType.NoteDot, check.line, check.beat, check.beat, check, this.GetSession());
                        AddMark(m);
                    }
                }
                else
                {
                    // An undotted duration on a dotted object removes the first NoteDot dependent
                    // of that object.
                    if (check.isDotted) check.RemoveAOIDependent(check.AOIDeps_Marks.First(a => a.Marktype == MarkType.NoteDot), true);
                }
            }
        }
        /// <summary>
        /// 6, 3, 1.5, .75, .375, .1875, .09375
        /// </summary>
        public static bool SeeIfNoteNeeds2BDotted(float noteDuration_tup, MusObj obj)
        {
            // Gives true only for a Notehead or Rest that has no dot yet and whose tuplet duration
            // is in the dotted table; anything else, including an already dotted note, gives
            // false.
            bool is_NoteOrRest = obj is Notehead || obj is Rest;
            bool hasDotMark = obj.isDotted;
            return is_NoteOrRest && !hasDotMark && SeeIfNoteNeeds2BDotted(noteDuration_tup);
        }
        /// <summary>
        /// 6, 3, 1.5, .75, .375, .1875, .09375
        /// </summary>
        public static bool SeeIfNoteNeeds2BDotted(float noteDuration_tup)
        {
            // Each table entry is 1.5 times a power of two: 6 is 1.5 × 4 and 0.09375 is 1.5 / 16.
            // Matching uses Comparers.BeatComparer rather than exact float equality.
            return (new float[] { 6, 3, 1.5f, .75f, .375f, .1875f, .09375f }).Contains(noteDuration_tup, Comparers.BeatComparer);
        }

        /// <summary>
        /// Applies newTS only when the current signature has no timing breaks or its type differs
        /// from the new one; otherwise the call does nothing.
        /// </summary>
        public void SetTimeSig_Step1(TimeSignature newTS)
        {
            TimeSignature oldTS = TimeSig;
            if (oldTS.TimingBreaks == null || newTS.MyType != TimeSig.MyType)
            {
                // Records the next bar's key at beat 1 before anything changes, defaulting to C
                // major when there is no next bar.
                KeySigType prevKT = NextBar != null ? NextBar.KeySigManager.GetKSType(1f) : KeySigType.CMajor;
                Mark tsMark = MyMarks.Marks.FirstOrDefault(a => a.Marktype == MarkType.TimeSigChange);
                if (tsMark != null)
                {
                    // A time-signature change mark is disposed when the previous bar already has
                    // the new signature, since no change would then be shown; otherwise the mark
                    // takes the new signature.
                    if (PrevBar != null && PrevBar.TimeSig.Equals(newTS))
                        tsMark.DeepDispose();
                    else tsMark.TimeSig = newTS;
                }

                // If the next bar's key at beat 1 no longer matches the recorded one after the
                // mark update, a key signature of the recorded type is added back there, keeping
                // pitches according to the document setting.
                if (NextBar != null && NextBar.KeySigManager.GetKSType(1f) != prevKT)
                {
                    KeySignature r = new KeySignature(1, prevKT, this.GetSession());
                    NextBar.AddKSAndRetainPitches(r, GetParentDocument().S.retainPitches_AlsoMoveRests, false);
                }
                // The stored signature changes only after the mark and key repair, and the
                // position object is given the same signature.
                _TimeSig = newTS;
                if (PosX != null)
                    PosX.TSOfParentBar = _TimeSig;
            }
        }
        /// <summary>
        /// Must be called after SetTimeSig_Step1 since it relies on TS stuff having been altered already
        /// </summary>
        internal void SetTimeSig_Step2(TimeSignature oldTS)
        {
            // Marks are trimmed before rests are inserted at the start of splitting marks.
            SetTimeSig_CleanUpMarks(oldTS);
            VR.InsertRestsAtStartOfSplittingMarks();
        }
        /// <summary>
        /// Removes or shortens marks that no longer fit once the bar's last timing break has
        /// changed.
        /// </summary>
        private void SetTimeSig_CleanUpMarks(TimeSignature oldTS)
        {
            // The last timing break marks where the bar now ends.
            float lastTupBreak = TimeSig.TimingBreaks.Last();

            // Works on a snapshot taken from the end backwards, because removing marks and their
            // mutual dependants changes MyMarks during the loop.
            MusObj_MarkType[] marks = MyMarks.ToArray();
            // A slightly lower threshold is used for standalone beat-shifted marks: with a last
            // break at 3, they are tested against about 2.9989 instead of 3.
            float thresh = lastTupBreak - 0.0011000001f;
            for (int i = marks.Length - 1; i >= 0; i--)
            {
                MusObj_MarkType curMark = marks[i];
                Mark curMark1 = curMark is Mark ? (Mark)curMark : null;
                if (curMark.IsDisposed) continue;//this Mark got deleted elsewhere, because it belonged to a barline that was itself deleted
                // Mark types that move to the new bar end on a time signature change are left
                // alone here.
                if (curMark1 != null && SymbolAndEnumMethods.MoveToNewBarEndOnTSChange(curMark1.Marktype)) continue;
                float newThresh = (curMark1 != null && curMark1.IsStandalone_BeatShifted()) ? thresh : lastTupBreak;
                bool mustDel;
                // Types allowed on the last beat are deleted only when strictly past the
                // threshold; all other marks are deleted at or past it.
                if (curMark1 != null && SymbolAndEnumMethods.IsAllowedToFallOnLastBeatOfBar(curMark1.Marktype))
                    mustDel = curMark.beat.BeatLargerThan(newThresh);
                else if (curMark is TextMark)
                {
                    // A text mark linked to a ranging mark in this bar is kept, so the pair is not
                    // split apart. A lyric dash's mutual group is its whole line: a syllable goes by its own beat.
                    if (curMark.GetMutualAOIDependants_MarkType().Any(a => a is Mark_Ranging r && r.Marktype != MarkType.TextMarkDash && a.ParentBar == this)) mustDel = false;
                    else mustDel = curMark.beat.BeatLargerThanOrEqual(newThresh);
                }
                else mustDel = curMark.beat.BeatLargerThanOrEqual(newThresh);
                // A mark that survives may still have its end adjusted: free-text marks are
                // clamped to the threshold, and other text marks keep a beat_to that follows the
                // bar.
                if (mustDel) RemoveMarkAndAllMutuals(curMark);
                else if (curMark is TextMark) { 
                    if (SymbolAndEnumMethods.IsFreeTextType((curMark as TextMark).TMType)) curMark.beat_to = newThresh; //else, do nothing (beat_to follows bar)
                }else if (curMark is Mark_Ranging)
                {
                    // A ranging mark is re-ended when its end reaches or passes the end of the
                    // bar, when its type must end on the last beat, or when its right-hand bar
                    // compares greater than its parent bar.
                    Mark_Ranging asRanging = curMark as Mark_Ranging;
                    // Records whether the mark's own bar is its right-hand bar, which decides the
                    // last-beat rule for its type.
                    bool onRightBar = curMark1.ParentBar == asRanging.Bar_Right;
                    if (asRanging.beat_to.BeatLargerThanOrEqual(TimeSig.EndOfBar)
                        || SymbolAndEnumMethods.BeatToMustBeOnLastBeatOfBar(asRanging.Marktype, onRightBar) 
                        || asRanging.Bar_Right > asRanging.ParentBar)
                    {
                        // The new end comes from MoveRangingMark_GetBeatTo; when no single end is
                        // valid, the whole range and its mutuals are removed.
                        MoveRangingMark_GetBeatTo(asRanging, out bool delete, out float beatTo);
                        if (delete)
                        {
                            RemoveMarkAndAllMutuals(asRanging);
                        }
                        else
                        {
                            curMark1.beat_to = beatTo;
                        }
                    }
                }
            }
        }

        /// <param name="delete">If true, all destinations lay beyond the edge of this bar, so this range can be deleted. If false, then beatTo is the destination.</param>
        internal void MoveRangingMark_GetBeatTo(Mark_Ranging asMR, out bool delete, out float beatTo)
        {
            // Chooses the end beat for a ranging mark in this bar, or reports that it must be
            // deleted.
            delete = false;
            if (SymbolAndEnumMethods.BeatToMustBeOnLastBeatOfBar(asMR.Marktype, asMR.ParentBar == asMR.Bar_Right))
            {//eg arrows
                // Types that must end on the last beat, such as arrows, take the signature's
                // EndOfBar.
                beatTo = TimeSig.EndOfBar;
            }
            else
            {
                // Collects the last legal note beat of this bar number in every voice of the
                // parent, merging values that BeatEquals treats as the same.
                float[] distinctEndsTups = parentVoice.ParentMuso.Music.Select(a => a.Bars[BarNumber].GetLastLegalBeatForNote_Real()).Distinct((a1, a2) => a1.BeatEquals(a2)).ToArray();
                // Voices that disagree about where the bar ends leave no single destination, so
                // the range is marked for deletion with a beatTo of -1.
                if (distinctEndsTups.Length > 1)
                {
                    delete = true;
                    beatTo = -1;
                }
                else beatTo = distinctEndsTups[0];
            }
            // An end at or before the mark's start beat also means deletion: a start of 2.5 with
            // an end of 2 deletes it.
            delete = delete || beatTo.BeatSmallerThanOrEqual(asMR.beat);
        }
        /// <summary>
        /// Disposes the trailing notes that lie at or beyond lastTupBreak.
        /// </summary>
        public void SetTimeSig_CleanUpNotes(float lastTupBreak)
        {
            // Works on a snapshot so disposing notes does not disturb the loop.
            MusObj_NoteType[] notes = MyNotes.ToArray();
            for (int i = notes.Length - 1; i >= 0; i--)
            {
                MusObj_NoteType curNote = notes[i];
                if (curNote.IsDisposed) continue;//this Note got deleted elsewhere, because it belonged to a barline that was itself deleted
                // Scanning from the end, the first note found before the break stops the loop, so
                // only the trailing run of notes at or past the break is disposed.
                if (!curNote.beat.BeatLargerThanOrEqual(lastTupBreak)) break;
                curNote.DeepDispose();
            }
        }

        /// <summary>
        /// Sets the user-controlled hide flag; the effective HideModeOn is read before and after,
        /// and child flags change only when the effective value flips.
        /// </summary>
        internal void SetHideMode(bool on)
        {
            bool prevHideModeOn = HideModeOn;
            _hideModeOn_settable = on;
            if (HideModeOn == prevHideModeOn) return;
            SetHideMode_SUB();
            
        }
        
        internal void SetHideMode_Repeat2BarsMark(bool on)
        {
            SetHideMode_Repeat2BarsMark(on, true);
        }
        /// <summary>
        /// Sets the hide flag used for two-bar repeat marks and, if asked, copies it to the bar
        /// with the same number in every other voice of the parent.
        /// </summary>
        internal void SetHideMode_Repeat2BarsMark(bool on, bool applyToOtherVoices_PUBLISHERONLY)
        {
            bool prevHideModeOn = HideModeOn;
            _hideModeOn_Repeat2BarsMark = on;
            if (HideModeOn == prevHideModeOn) { }
            else SetHideMode_SUB();
            if (applyToOtherVoices_PUBLISHERONLY && parentVoice != null)
                parentVoice.ParentMuso.Music.Select(a => a.Bars[BarNumber]).Where(a=>a!=this).ForEach(a => a.SetHideMode_Repeat2BarsMark(on,false));
        }

        /// <summary>
        /// Pushes the effective hide state down to children as the HideMode don't-draw flag,
        /// without an immediate redraw.
        /// </summary>
        private void SetHideMode_SUB()
        {
            if (HideModeOn)
            {
                //on: write over the top. MarkTypes that are listed in the HideMode exempt list (e.g. repeat1Bar, Repeat2Bars)
                MyNotes.ForEach(a => a.SetDontDraw_SingleFlag(DontDraw_Reasons.HideMode, true, false, UpdateType.None));
                // Only marks that are not hide-mode exempt are hidden, while every note is hidden.
                MyMarks.ForEach(a => a.SetDontDraw_SingleFlag(DontDraw_Reasons.HideMode, true, false, UpdateType.None), a =>!a.IsHideModeExempt);
               
            }
            else//off
            {
                // Turning hide mode off clears the flag on every mark and note, exempt or not.
                MyMarks.ForEach(a => a.SetDontDraw_SingleFlag(DontDraw_Reasons.HideMode, false, false, UpdateType.None));
                MyNotes.ForEach(a => a.SetDontDraw_SingleFlag(DontDraw_Reasons.HideMode, false, false, UpdateType.None));
            }
        }






        /// <summary>
        /// Creates or updates a tuplet sweep and its invert mark for the first note or rest of each
        /// tuplet in the bar.
        /// </summary>
        public void GenerateTupletMarks()
        {
            // Existing sweeps are gathered first so one already at a tuplet's start beat is reused
            // and not duplicated.
            Mark[] sweps = MyMarks.Marks.Where(a => a.Marktype == MarkType.BeginOfTuplSweep_Above || a.Marktype == MarkType.BeginOfTuplSweep_Below).ToArray();

            MusObj_NoteType[] firstNotesAndRestsInTuplets = GetFirstNotesAndRestsFromTuplets(true);
            for (int i = 0; i < firstNotesAndRestsInTuplets.Length; i++)
            {
                MusObj_NoteType asNote = firstNotesAndRestsInTuplets[i];

                MarkType MT, invert;
                // The parent's setting decides the side; in Auto, a down stem puts the sweep above
                // and an up stem puts it below, and other stem directions throw.
                if (parentVoice.ParentMuso.Settings.TupletsRelativeToStave == AboveBelowAuto.PreferAbove) { MT = MarkType.BeginOfTuplSweep_Above; invert = MarkType.InvertTuplSweep_Above; }
                else if (parentVoice.ParentMuso.Settings.TupletsRelativeToStave == AboveBelowAuto.PreferBelow) { MT = MarkType.BeginOfTuplSweep_Below; invert = MarkType.InvertTuplSweep_Below; }
                else if (parentVoice.ParentMuso.Settings.TupletsRelativeToStave == AboveBelowAuto.Auto)
                {
                    switch (asNote.StemDirection)
                    {
                        case StemDirection.Down:
                            MT = MarkType.BeginOfTuplSweep_Above; invert = MarkType.InvertTuplSweep_Above; break;
                        case StemDirection.Up:
                            MT = MarkType.BeginOfTuplSweep_Below; invert = MarkType.InvertTuplSweep_Below; break;
                        default:
                            throw new NotSupportedException("StemDirection type is not supported in this version");
                    }
                }
                else throw new NotSupportedException("Setting is not supported in this version");


                float endOfThisTuplet = this.GetTupletAtBeat(asNote.beat).End;
                // The sweep runs from the first note to the latest position key that lies before
                // the tuplet's end.
                var timingRange = new Pair_Range_float(asNote.beat, PosX.GetRepKeys().Where(a => a.BeatSmallerThan(endOfThisTuplet)).Max());

                Mark newSweep = sweps.FirstOrDefault(a => a.beat.BeatEquals(timingRange.From));
                if (newSweep != null)
                {
                    // A reused sweep takes the side and end just computed, and its invert
                    // dependent is switched to the matching side.
                    newSweep.Marktype = MT;
                    newSweep.beat_to = timingRange.To;
                    Mark newSweepInvert = newSweep.AOIDeps_Marks.First(a => a.Marktype == MarkType.InvertTuplSweep_Below || a.Marktype == MarkType.InvertTuplSweep_Above);
                    newSweepInvert.Marktype = invert;
                }
                else
                {
                    Session s = this.GetSession();
                    newSweep = new Mark(MT, MT ==MarkType.BeginOfTuplSweep_Above?(sbyte)00:(sbyte)10, timingRange.From, timingRange.To, null, s);
                    AddMark(newSweep);

                    // The invert mark shares the sweep's line, sits at the sweep's start beat, and
                    // has the sweep as its parent.
                    Mark invertSweep = new Mark(invert, newSweep.line, timingRange.From, timingRange.From, newSweep, s);
                    AddMark(invertSweep);
                }
            }
        }

        /// <summary>
        /// Finds the next notehead or rest after iBeat and reports the current note as last in its
        /// group when there is none or when that next note starts a new group.
        /// </summary>
        private static bool SeeIfLastNoteInNoteGroup(List_NoteType allNotes, int iBeat, TimeSignature TS)
        {
            int j = iBeat + 1;
            for (; j < allNotes.Count; j++)
            {
                if (allNotes[j] is Notehead || allNotes[j] is Rest) break;
            }

            if (j == allNotes.Count || SeeIf2Switch2NewNoteGroup(allNotes, j, TS, true))
            {
                //this is last note in new group
                return true;
            }
            return false;
        }
        /// <summary>
        /// Starts a new group when there is no earlier note to compare with, or when the tuplet
        /// type differs from the previous notehead or rest.
        /// </summary>
        public static bool SeeIf2Switch2NewNoteGroup(List_NoteType allNotes, int iBeat, TimeSignature TS, bool payAttentionToRests)
        {
            bool changeGroup = false;

            //find previous note and see if it was tuplet or not
            //must be notehead for comparison of tuplets                

            MusObj_NoteType prevNote;
            // payAttentionToRests decides whether rests count when looking for the previous note.
            if (payAttentionToRests) prevNote = allNotes.FindPrev(a => a is Notehead || a is Rest, iBeat - 1);
            else prevNote = allNotes.FindPrev(a => a is Notehead, iBeat - 1);

            if (prevNote != null)
            {
                //check if not tuplet
                MusObj_NoteType prevNoteInCompsOfTups;
                // Even when rests are ignored for finding the previous note, the tuplet comparison
                // always uses the nearest previous notehead or rest.
                if ( (payAttentionToRests)) prevNoteInCompsOfTups = prevNote;
                else prevNoteInCompsOfTups = allNotes.FindPrev(a => a is Notehead || a is Rest, iBeat - 1);

                if (!allNotes[iBeat].GetTupType().Equals(prevNoteInCompsOfTups.GetTupType(), false, true, false))
                {
                    changeGroup = true;
                }
            }
            else changeGroup = true;

            return changeGroup;
        }
        /// <summary>
        /// Includes Grace notes
        /// </summary>
        internal static bool SeeIf2Switch2NewNoteGroup_stems(Stem[] allStems, int iBeat, TimeSignature TS)
        {
            // Compares a stem with the nearest earlier stem of the same grace size, so grace notes
            // and normal notes are grouped separately.
            bool changeGroup = false;
            int prevIBeat = -1;
            for (int i = iBeat-1; i >= 0; i--)
            {
                if (allStems[i].IsGraceNoteSize == allStems[iBeat].IsGraceNoteSize)
                {
                    prevIBeat = i;
                    break;
                }
            }

            // A stem with no earlier stem of its size always starts a group.
            if (allStems.Length < 1 || prevIBeat < 0)
                changeGroup = true;
            else
            {

                MusObj_NoteType prevNote = allStems[prevIBeat];
                if (prevNote != null)
                {
                    // A change of tuplet type, a timing break between the two stems, or a
                    // difference in grace size starts a new group.
                    if (
                        (!allStems[iBeat].GetTupType().Equals(prevNote.GetTupType(), false, true, false)) ||//need to begin a new group if now in a tuplet or leaving one 
                        SeeIf2Switch2NewNoteGroup_beatOnly(allStems[iBeat], prevNote, TS) ||//include rests to properly display tup sweeps through rests
                        allStems[iBeat].IsGraceNoteSize != prevNote.IsGraceNoteSize
                        )
                        changeGroup = true;
                }
                else changeGroup = true;
            }

            return changeGroup;
        }
        /// <summary>
        /// Reports a new group when some timing break b lies after the previous note's beat and at
        /// or before the current one.
        /// </summary>
        private static bool SeeIf2Switch2NewNoteGroup_beatOnly(MusObj noteOfInterest, MusObj prevNote, TimeSignature TS)
        {
            bool changeGroup = false;

            // Notes on the same beat, as in a chord, never split.
            if (GenMethods.BeatsEqual(noteOfInterest.beat, prevNote.beat)) changeGroup = false;
            else
            {
                // With breaks at 1, 2 and 3, a previous beat of 1.5 and a current beat of 2 meet
                // break 2, so a new group starts.
                foreach (float tsBreak in TS.TimingBreaks)
                {
                    if (tsBreak.Beat1LargerThan(prevNote.beat) &&
                        tsBreak.Beat1SmallerThanOrEqual(noteOfInterest.beat))
                    {
                        changeGroup = true;
                        break;
                    }

                }
            }
            return changeGroup;
        }
        
        /// <summary>
        /// Adds a barline at the last timing break; the last bar in the chain gets the section's
        /// default final barline type when requested.
        /// </summary>
        internal void GenerateBarlines(bool createEndBarlineIfLastBar)
        {
            MarkType bType = createEndBarlineIfLastBar && NextBar == null ?
                parentVoice.ParentMuso.ParentSection.DefLastBarlineType :
                MarkType.BarLine;

            Mark barline = new Mark(bType, TimeSig.TimingBreaks.Last(), this.GetSession(),parentVoice.settings);
            AddMark(barline);
        }

        /// <summary>
        /// Splits restDuration greedily, each time taking the largest legal duration that fits,
        /// until nothing remains; the loop always makes at least one rest.
        /// </summary>
        private Rest[] GenerateRests(TimeSignature timeSig, float beatNum, TupletType tt, float restDuration, StemDirection stemDir)
        {
            sbyte newY = parentVoice.DefaultLine_Rests;
            List<Symbol> newSymbols = new List<Symbol>();
            // Offsets start at 0 and each rest adds its duration, so rest i starts at beatNum plus
            // offset i; the final offset is not used.
            List<float> restOffsets_ABSOLUTE = new List<float>() { 0 };

            do
            {
                float newDur = GenMethods.LegalDurations_Tup.Where(a => a.BeatSmallerThanOrEqual(restDuration)).Max();
                restOffsets_ABSOLUTE.Add(restOffsets_ABSOLUTE.Last() + newDur);
                newSymbols.Add(SymbolAndEnumMethods.Duration2RestSymbol(newDur));
                restDuration -= newDur;

            } while (restDuration.BeatLargerThan(0));
            Rest[] rests = new Rest[newSymbols.Count];
            var session = this.GetSession();
            for (int i = 0; i < rests.Length; i++)
            {
                float newBeat = beatNum + restOffsets_ABSOLUTE[i];
                rests[i] = new Rest(newSymbols[i], newY, newBeat, GetParentDocument().S.forceRestsToFallOnTheStave, session);
                rests[i].SetStemDir(stemDir);
            }
            

            return rests;
        }
        /// <summary>
        /// Fills from startAt to the next beat of the tuplet, converting that real gap into tuplet
        /// duration first.
        /// </summary>
        private Rest[] GenerateRests_Tuplet(TupletType tt, float startAt, StemDirection stemDir,sbyte lineRestIsOn)
        {
            float wholeDur_tup = TupletType.RealDuration2TupletDuration(GetNextBeat(startAt, tt, false, true) - startAt, tt);
            return GenerateRests_Tuplet(tt, startAt, wholeDur_tup, stemDir, lineRestIsOn, GetParentDocument().S.forceRestsToFallOnTheStave, this.GetSession());
        }
        /// <param name="ignoreBadDurations">If set true, bad durations will be ignored, so long as resultant rests have a legal duration. Enables container rests to be any length.</param>
        private static Rest[] GenerateRests_Tuplet(TupletType tt, float startAt, float restDuration_Tup, StemDirection stemDir, sbyte lineRestIsOn, 
            bool restsMustFallOnStave, Session sess, QuantiseMethod ignoreBadDurations = QuantiseMethod.Fail
            )
        {
            // Uses a semiquaver as the shortest rest and discards the unused remainder.
            return GenerateRests_Tuplet(tt, startAt, restDuration_Tup, stemDir, lineRestIsOn, restsMustFallOnStave, sess, DurationLengthType.Semiquaver, out _, ignoreBadDurations);
        }
        /// <summary>
        /// Breaks a tuplet-duration span into rests; offsets are kept in tuplet units and converted
        /// to real beats only when the rests are placed.
        /// </summary>
        private static Rest[] GenerateRests_Tuplet( TupletType tt, float startAt, float restDuration_Tup, StemDirection stemDir, sbyte lineRestIsOn,
             bool restsMustFallOnStave, Session sess, DurationLengthType dontCreateRestsShorterThan, out float unusedDur_tup,
            QuantiseMethod howToDealWithBadDurs = QuantiseMethod.Fail            )
        {
            List<Symbol> newSymbols = new List<Symbol>();
            List<float> restOffsets_ABSOLUTE = new List<float>() { 0 };
            float sum = 0;
            float minimumLegalDuration_Tup = GenMethods.DurationType2DurationTup(dontCreateRestsShorterThan);
            Rest[] rests;
            do
            {
                float newDur;
                if(howToDealWithBadDurs == QuantiseMethod.Approximate)
                {
                    // Approximate mode allows legal durations no shorter than the minimum, plus 0
                    // as a way to stop.
                    var candidateRestDurs = GenMethods.LegalDurations_Tup.Where
                    (a => a.BeatLargerThanOrEqual(minimumLegalDuration_Tup)).Concat(new float[] { 0 });
                    float durRemainingInTuplet_tup = tt.GetTotalLength_Tup() -
                        (TupletType.RealDuration2TupletDuration(startAt - tt.timingStartOn, tt) + sum);
                    var probableRestDurs = candidateRestDurs.Where(a => a.BeatSmallerThanOrEqual(durRemainingInTuplet_tup)).ToArray();
                    // When nothing fits in what is left of the tuplet, the loop ends, because
                    // rounding can leave a remainder too small for any rest.
                    if (!probableRestDurs.Any()) break;//we've more or less reached the end of the tuplet- rounding errors cause noise, eg 0.00156 beats left over, not enough for a 32nd note, so break here
                    // Chooses the candidate closest to the requested remainder, so the rests may
                    // be longer or shorter than asked.
                    newDur = GenMethods.Min(probableRestDurs, a => Math.Abs(a - restDuration_Tup));
                    if (newDur.BeatEquals(0)) break;//We've already approximated all that is required. No place for any more rests.
                }
                else
                {
                    // In other modes, the largest legal duration that fits and is not below the
                    // minimum is taken, or -1 when none qualifies.
                    newDur = GenMethods.LegalDurations_Tup.Where
                    (a => a.BeatSmallerThanOrEqual(restDuration_Tup) && a.BeatLargerThanOrEqual(minimumLegalDuration_Tup)).Max_Safe(-1);
                    if (newDur.BeatSmallerThan(0)){ 
                        // Fail throws on a remainder that cannot be split, and Drop stops, leaving
                        // the remainder unused.
                        if (howToDealWithBadDurs == QuantiseMethod.Fail) throw new ArgumentException("Specified duration (or remainder after subtraction) does not split evenly into rests");
                        else if (howToDealWithBadDurs == QuantiseMethod.Drop) break;
                    }
                        
                }

                restOffsets_ABSOLUTE.Add(sum + newDur);
                sum += newDur;
                newSymbols.Add(SymbolAndEnumMethods.Duration2RestSymbol(newDur));
                restDuration_Tup -= newDur;
            } while (restDuration_Tup.BeatLargerThan(0));  //end while : restDuration!=0                          

            rests = new Rest[newSymbols.Count];
            for (int i = 0; i < rests.Length; i++)
            {
                float absolute = startAt + TupletType.TupletDuration2RealDuration(restOffsets_ABSOLUTE[i], tt,false);
                rests[i] = new Rest(newSymbols[i], lineRestIsOn, absolute, restsMustFallOnStave,sess);
                rests[i].SetStemDir(stemDir);
            }
            // Reports the duration not turned into rests, which is non-zero after Drop or when
            // approximation stops early.
            unusedDur_tup = restDuration_Tup;
            return rests;
        }

        /// <summary>
        /// Builds a grace note from the given notehead, adds it to this bar, and returns it.
        /// </summary>
        public Notehead_Grace GenerateGraceNote(Notehead nh)
        {
            Notehead_Grace grn = new Notehead_Grace(nh);
            AddNote(grn,true);
            return grn;
        }


        /// <summary>
        /// Used as a workaround for when editing XML exported parts in lilypond. Should not be necessary in DR itself as you would not have a 
        /// chord with different noteheads in it, and all such errors can be avoided by using MusicXML import files.
        /// </summary>
        private void EnsureSameNoteheadOnSameBeat_ox(Symbol symbolForOTypes, float onBeat)
        {
            // Collects the noteheads on onBeat with a search that expects matching notes to sit
            // next to each other in MyNotes.Notes.
            var nhsOnThisBeat = MyNotes.Notes.
                FindAll_AssumeMatchingAreTogether_Linear(a => a.beat.BeatEquals(onBeat));
            EnsureSameNotehead_ox(symbolForOTypes, nhsOnThisBeat);
        }
        /// <summary>
        /// Make all notes in a row/list the same
        /// </summary>
        private void EnsureSameNotehead_ox( Symbol symbolForOOrXTypes, IEnumerable<Notehead> nhs)
        {
            // Each notehead keeps its own shape family but takes the whole, half or short form
            // that matches symbolForOOrXTypes.
            foreach (Notehead nh in nhs)
            {
                Symbol newSym;
                if (SymbolAndEnumMethods.IsWholeNote(symbolForOOrXTypes)) newSym = nh.SymbolType.ToWholeNoteEquiv();
                else if (SymbolAndEnumMethods.IsHalfNote(symbolForOOrXTypes)) newSym = nh.SymbolType.ToHalfNoteEquiv();
                else newSym = nh.SymbolType.ToShortEquiv();
                nh.SetSymbolType(newSym);
            }
        }

        /// <summary>
        /// Visits marks first and then notes.
        /// </summary>
        internal void ForEachDependant(Action<MusObj> act)
        {
            MyMarks.ForEach(act);
            MyNotes.ForEach(act);
        }

        /// <summary>
        /// Adds to the printable number only, recursing along NextBar like SetRow_Increment.
        /// </summary>
        public void IncrementPrintableBarNo(int incrementBy, bool updateNextBars)
        {
            barNoPrintable += incrementBy;
            if (updateNextBars && NextBar != null)
            {
                NextBar.IncrementPrintableBarNo(incrementBy, true);
            }
        }


        #region RefreshDotAboveOrBelow
        /// <summary>
        /// For graphical placement reasons, some dotted dur marks will sit above the others. Although they are the same beat, their
        /// visibility logic is different. Only the Mark on the highest line (or rightmost Mark if lines are the same) should show
        /// </summary>
        public void RefreshDotVisibility_Request(float timing)
        {
            // Only queues the beat; nothing changes until RefreshDotVisibility_PerformRequests
            // runs.
            record_RefreshDots.Add(timing);
        }
        #endregion RefreshDotAboveOrBelow



        /// <summary>
        /// Each queued beat is processed once; a NoteDot is suppressed when an earlier dot at that
        /// beat, in MyMarks order, has the same effective line and is itself not suppressed.
        /// </summary>
        internal void RefreshDotVisibility_PerformRequests()
        {
            float[] beats = record_RefreshDots.Distinct(GenMethods.BeatEquals).ToArray();

            AboveBelowAuto dotMovementSetting = this.GetParentDocument().S.DotDursOnOddLinesGoWhere;
            foreach (float curBeat in beats)
            {
                Mark[] dotRythms = MyMarks.Marks.Where(a => a.Marktype == MarkType.NoteDot && a.beat.BeatEquals(curBeat)).ToArray();
                for (int i = 0; i < dotRythms.Length; i++)
                {
                    Mark curItem = dotRythms[i];
                    sbyte line_effective = RefreshDotVisibility_CalcEffectiveLine(curItem, dotMovementSetting);


                    //These dots are to the right of the highest dot, and may need to be suppressed
                    var dotsEffectivelyAtOrAboveThisOne = dotRythms.Take(i).Where(a => RefreshDotVisibility_CalcEffectiveLine(a, dotMovementSetting) == line_effective);
                    // Three dots on one effective line: the first stays visible, and the second
                    // and third are suppressed because the first is visible.
                    bool suppress = dotsEffectivelyAtOrAboveThisOne.Any(a => !a.DontDraw_Flags.HasFlag(DontDraw_Reasons.DotOnLowerLine));

                    curItem.SetDontDraw_SingleFlag(DontDraw_Reasons.DotOnLowerLine, suppress, false, UpdateType.Full);
                }
            }
            // The queue is emptied afterwards, so each request is handled only once.
            record_RefreshDots.Clear();
        }
        private sbyte RefreshDotVisibility_CalcEffectiveLine(Mark dotDur, AboveBelowAuto dotMovementSetting)
        {
            sbyte effectiveLine = dotDur.line;

            // An odd line moves one step when the setting is not Auto: PreferAbove turns 5 into 4,
            // and otherwise it becomes 6; even lines are unchanged.
            if (dotDur.line % 2 != 0 && dotMovementSetting != AboveBelowAuto.Auto)
            {
                if (dotMovementSetting == AboveBelowAuto.PreferAbove) effectiveLine--;
                else effectiveLine++;
            }
            return effectiveLine;
        }



        /// <summary>
        /// Applies act to each bar whose doIf is true, and moves to NextBar while
        /// carryOnChainReactIf holds, whether or not act ran.
        /// </summary>
        protected void ChainReaction(Action<Bar> act, Func<Bar, bool> doIf, Func<Bar, bool> carryOnChainReactIf)
        {
            if (doIf(this)) act(this);
            if (carryOnChainReactIf(this) && NextBar != null)
                NextBar.ChainReaction(act, doIf,carryOnChainReactIf);
        }

        internal T ChainReaction_Get_DoNotExecuteInThisBar<T>(Func<Bar, T> getMethod, Func<Bar, bool> executeGetMethodIf, T continueSearchingIfFoundValueEquals, bool searchPrevRatherThanNextBar)
        {
            // Wraps the predicate so getMethod never runs on this bar, then hands the search to
            // ChainReaction_Get with the other arguments unchanged.
            var doIf = new Func<Bar, bool>(a => a !=this && executeGetMethodIf(a));
            return ChainReaction_Get(getMethod, doIf, continueSearchingIfFoundValueEquals, searchPrevRatherThanNextBar);
            
        }
    }
}
