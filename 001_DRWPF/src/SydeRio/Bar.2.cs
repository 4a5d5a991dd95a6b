/*
 * Handles the pitches and accidental marks of the notes in a bar. SetPitches and SetPitch_Unsafe
 * turn a Pitch into a staff line, using the clef and key signature in force at the note's beat,
 * then pass the needed accidental to ApplyAccidental_Unsafe. That method adds, retypes or removes
 * the note's accidental Mark. The Notify methods respond to accidentals being added, removed or
 * retyped, and to notes being moved. Each fixes the next note on the same line before any clef or
 * key-signature change, so that note keeps the accidental GetPrevAccidental says was already in
 * force. SuppressAccidentalRefresh is the shared guard: a method sets Suppress before its own mark
 * edits and calls RollBack afterwards, so the notifications those edits raise do nothing. The bar
 * also caches the highest and lowest legal lines, keyed by clef and key-signature beats, and
 * rebuilds them lazily once flagged invalid.
 */
using DRWPF.ControlLibrary;
using Multimedia.Utilities;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using static DRWPF.SydeRio.GenMethods;

namespace DRWPF.SydeRio
{
    public partial class Bar : SafeActionObjectDud, IProtoSerialisable_HeirachialPostMod
    {
        /// <summary>
        /// Pitches every (note, pitch) pair in array order, and does nothing for an empty array.
        /// Each affected bar has accidental refresh suppressed and a temporary safe action open for
        /// the whole run, so the per-note edits don't set off notification chains.
        /// </summary>
        internal static void SetPitches(Tuple<MusObj_NoteType, Pitch>[] map)
        {
            if (map.Any())
            {
                // Holds each parent bar once: three notes spread over two bars give two entries.
                var modifiedBars =
                    map.Select(a => a.Item1.ParentBar).Distinct().ToArray(); // Largest range of bars that will be affected by this opertion.

                foreach (var vr in modifiedBars)
                {
                    vr.SuppressAccidentalRefresh.Suppress = true; //This will make steup and changing pitch faster.
                    // Wraps the bar's edits in a temporary safe action; it is closed in the
                    // tidy-up loop below.
                    vr.VR.StartSafeAction(UndoLevel.Temporary);
                }

                // The key signature is looked up for each note, from that note's own bar and beat,
                // so every note is pitched against the key signature in force where it sits.
                var prevKS = modifiedBars[0].GetPrevKS(map[0].Item1.beat); //Start the ball rolling.
                for (int i = 0; i < map.Length; i++)
                {
                    var a = map[i];
                    prevKS = a.Item1.ParentBar.GetPrevKS(a.Item1.beat);
                    // The line depends on both the clef and the key signature at the note's own
                    // beat, so the same Pitch can land on different lines in different parts of a
                    // bar.
                    var line = PitchMethods.Pitch2Line(a.Item1.ParentBar.GetPrevClef(a.Item1.beat), a.Item2, prevKS);
                    a.Item1.SetLine(line);

                    // The result is passed on even when it is MarkType.None, so
                    // ApplyAccidental_Unsafe can fall back to the key signature's accidental.
                    MarkType mt = PitchMethods.GetAccidentalRequired(a.Item2, prevKS);
                    a.Item1.ParentBar.ApplyAccidental_Unsafe(a.Item1, mt);
                }

                //tidy up.
                foreach (var vr in modifiedBars)
                {
                    // Suppression is rolled back for each bar before its safe action ends,
                    // visiting the bars in the same order they were opened.
                    vr.SuppressAccidentalRefresh.RollBack();
                    vr.VR.EndSafeAction();
                }
            }
        }

        /// <summary>
        /// Pitches a single note without opening a safe action or suppressing refresh, so the
        /// caller must handle both. Unlike SetPitches, it leaves accidentals alone for rests and
        /// for bars where Legal2AddAccidentalsToBar is false.
        /// </summary>
        public static void SetPitch_Unsafe(MusObj_NoteType m, Pitch p)
        {
            var ks = m.ParentBar.GetPrevKS(m.beat);
            var line = PitchMethods.Pitch2Line(m.ParentBar.GetPrevClef(m.beat), p, ks);
            m.SetLine(line);

            if (!(m is Rest) && m.ParentBar.Legal2AddAccidentalsToBar())
            {
                MarkType mt = PitchMethods.GetAccidentalRequired(p, ks);
                m.ParentBar.ApplyAccidental_Unsafe(m, mt);
            }
        }

        /// <summary>
        /// If there is another bar in this voice that is in the same location as this
        /// bar in another voice, accidentals management will be difficult at best.
        /// </summary>
        public bool Legal2AddAccidentalsToBar() => parentVoice.ParentMuso.GetMarriedBars(this).Count() < 2;

        /// <summary>
        /// Returns true only for a notehead or grace notehead whose current accidental differs from
        /// the requested one; any other note type gives false.
        /// </summary>
        public bool Legal2AddAccidental(MusObj_NoteType m, MarkType accidental2Add)
        {
            if (m is Notehead || m is Notehead_Grace)
                if (PitchMethods.GetAccidental(m) != accidental2Add)
                    return true;
            return false;
        }

        public void ApplyAccidental_Unsafe(MusObj_NoteType nh, MarkType accidentalOrNone)
        {
            var forceApply = false;
            ApplyAccidental_Unsafe(nh, accidentalOrNone, forceApply);
        }

        /// <summary>
        /// If the note's accidental differs from the requested one: None reverts it to the key
        /// signature; an existing mark is either removed, when the implied accidental already
        /// matches, or retyped; with no mark, a new one is attached at the note's line and beat. If
        /// they already match, an explicit mark that only repeats the implied accidental is
        /// removed.
        /// </summary>
        private void ApplyAccidental_Unsafe(MusObj_NoteType nh, MarkType accidentalOrNone, bool forceApply)
        {
            if (PitchMethods.GetAccidental(nh) != accidentalOrNone)
            {
                if (accidentalOrNone == MarkType.None)
                    ApplyAccidentalOfKeySignature(nh);
                else
                {
                    var mark = GetAccidentalMark(nh);
                    if (mark != null)
                    {
                        // When GetAccidental with true already gives the requested type, the
                        // explicit mark adds nothing, so it is removed rather than retyped.
                        if (mark != null && PitchMethods.GetAccidental(nh, true) == accidentalOrNone)
                            RemoveMark(mark, true);
                        else
                            mark.Marktype = accidentalOrNone;
                        // this case is the accidental wasn't at the note, demanded accidental isn't what was at note already.
                        // -> mark must change.
                    }
                    else
                    { //either to add, or update.
                      //note the case that we want to update the bar even though the accidental isn't
                        //the one demanded. OK if this is the case if we think about it.
                        var mk = new Mark(accidentalOrNone, nh.line, nh.beat, nh.beat, nh, IDocumentComponent_ExtensionMethods.GetSession(this));
                        AddMark(mk); //suppression means that below function will accept non-needed
                                     //additions unless mark done this way.
                    }
                }
            }
            else
            {
                // The note already shows the requested accidental, so only a redundant explicit
                // mark needs clearing.
                var mark = GetAccidentalMark(nh);
                if (mark != null && PitchMethods.GetAccidental(nh, true) == accidentalOrNone)
                    RemoveMark(mark, true); //stop duplications.
            }
        }

        /// <summary>
        /// Uses the key signature's accidental if the note's line is one of its AccidentalLines,
        /// and Natural otherwise. For example, a line listed in a sharp key gives a sharp, and any
        /// unlisted line gives a natural. The chosen type is then applied through
        /// ApplyAccidental_Unsafe inside its own safe action.
        /// </summary>
        public void ApplyAccidentalOfKeySignature(MusObj_NoteType nh)
        {
            VR.StartSafeAction();
            var prevKS = GetPrevKS(nh.beat);
            MarkType mt;
            if (prevKS.AccidentalLines.Contains(nh.line))
                mt = prevKS.Accidental;
            else
                mt = MarkType.Natural;
            ApplyAccidental_Unsafe(nh, mt);
            VR.EndSafeAction();
        }

        public void AccidentalAboutToBeAdded(Mark accid)
        {
            // Finds accidental marks on the same line, at the same beat and with the same GnOrder.
            // Disposing them before the add means a note position never carries two accidentals.
            var relevantAccidentals = MyMarks.Marks.Where(a => a.line == accid.line && a.Marktype.IsAccidental() && BeatEquals(a.beat, accid.beat) && a.GnOrder == accid.GnOrder).ToArray();
            relevantAccidentals.ForEach(a => a.DeepDispose());
        }

        public void NotifyAccidentalAdded(Mark accid)
        {
            if (!SuppressAccidentalRefresh.Suppress)
            {
                SuppressAccidentalRefresh.Suppress = true;

                // Finds the next notehead or grace note on this line strictly after the new mark,
                // skipping the note the mark belongs to. The search stops at the next clef or
                // key-signature change in the bar.
                var postMod_accidentalNote = Accidental_GetNextNH(accid.beat, accid.GnOrder, accid.line, true, accid.GetParent_RightMost() as MusObj_NoteType);
                if (postMod_accidentalNote != null)
                {
                    var accMark = GetAccidentalMark(postMod_accidentalNote);
                    if (accMark != null)
                    {
                        // The following note's mark now repeats the new accidental, so it is
                        // disposed. A mark of another type is kept, because it still changes the
                        // pitch.
                        if (accMark.Marktype == accid.Marktype) //check so other notes don't cancel.
                            accMark.DeepDispose();
                    }
                    else
                    {
                        // The unmarked following note used to inherit the accidental in force
                        // before the new mark. It is given that accidental explicitly so it keeps
                        // its pitch. Example: F sharp at beat 1, a new natural on F at beat 2, an
                        // unmarked F at beat 3 gets a sharp.
                        var addMe = new Mark(GetPrevAccidental(accid.beat, accid.GnOrder, accid.line),
                            postMod_accidentalNote.line, postMod_accidentalNote.beat, postMod_accidentalNote.beat, postMod_accidentalNote, IDocumentComponent_ExtensionMethods.GetSession(this));
                        AddMark(addMe);
                    }
                }
                SuppressAccidentalRefresh.RollBack();
            }
        }

        /// <summary>
        /// Returns the first accidental-type mark among the note's dependent marks, or null when
        /// there is none.
        /// </summary>
        private Mark GetAccidentalMark(MusObj_NoteType m) => m.AOIDeps_Marks.FirstOrDefault(a => a.Marktype.IsAccidental());

        public void NotifyNoteheadOrGNMoved(MusObj_NoteType nh, sbyte oldLine)
        {
            if (!SuppressAccidentalRefresh.Suppress)
            {
                SuppressAccidentalRefresh.Suppress = true;
                // Only a note that carried an accidental affects the notes after it on its old
                // line.
                var accMark = nh.AOIDeps_Marks.FirstOrDefault(a => a.Marktype.IsAccidental());
                if (accMark != null)
                {
                    accMark.DeepDispose();
                    // Passing false makes the search start at the note's own beat and GnOrder,
                    // inclusive. The note has already left oldLine, so it is not found itself. The
                    // next note on oldLine gets the moved accidental if unmarked, keeping its
                    // pitch.
                    NotifyAccidentalChanged_AddMark2Subsequent(nh.beat, nh.GnOrder, oldLine, accMark.Marktype, false);
                }
                SuppressAccidentalRefresh.RollBack();
            }
        }

        public void NotifyAccidentalChanged_MarkType(Mark changed, MarkType old)
            => NotifyAccidentalChanged_MarkType(changed.beat, changed.GnOrder, changed.line, changed.Marktype, old);

        /// <summary>
        /// The note after the changed mark takes over the old type, or drops a mark that is now
        /// redundant. If the accidental in force before the change already equals the new type, the
        /// changed mark itself is redundant and is disposed. First requires such a mark to exist at
        /// that line, beat and GnOrder, otherwise it throws InvalidOperationException.
        /// </summary>
        public void NotifyAccidentalChanged_MarkType(float timing, byte gnOrder, sbyte line, MarkType newMt, MarkType old)
        {
            if (!SuppressAccidentalRefresh.Suppress)
            {
                NotifyAccidentalChanged_AddMark2Subsequent(timing, gnOrder, line, old, true);
                if (GetPrevAccidental(timing, gnOrder, line) == newMt)
                    MyMarks.Marks.First(a => a.Marktype.IsAccidental() && a.line == line && a.BeatOn(timing, gnOrder)).DeepDispose();
            }
        }

        /// <summary>
        /// Do this after the actual removal.
        /// </summary>
        public void NotifyAccidentalRemoved(Mark m)
        {
            if (!SuppressAccidentalRefresh.Suppress)
            {
                SuppressAccidentalRefresh.Suppress = true;
                // Searches strictly after the removed mark's position on its line, before any clef
                // or key-signature change in this bar.
                var postMod_accidentalNote = Accidental_GetNextNH(m.beat, m.GnOrder, m.line, true);
                if (postMod_accidentalNote != null)
                {
                    var accMark = GetAccidentalMark(postMod_accidentalNote);
                    // An unmarked next note relied on the removed accidental, so that accidental
                    // is written on it explicitly and its pitch stays the same.
                    if (accMark == null)
                        ApplyAccidental_Unsafe(postMod_accidentalNote, m.Marktype);
                    else
                    {
                        // A marked next note whose mark now equals the accidental in force is
                        // redundant, so its mark is disposed.
                        if (accMark.Marktype == GetPrevAccidental(postMod_accidentalNote.beat, postMod_accidentalNote.GnOrder, postMod_accidentalNote.line))
                            accMark.DeepDispose();
                    }
                }
                SuppressAccidentalRefresh.RollBack();
            }
        }

        /// <summary>
        /// Finds the accidental in force on a line just before (timing, gnOrder). It looks at
        /// accidental marks on that line after the last earlier key signature, grouped by beat, and
        /// uses the last group in MyMarks.Marks order. In that group a notehead's mark beats grace
        /// notes; otherwise the grace-note marks decide by GnOrder. With no marks, the key
        /// signature's accidental is used if it lists the line, and Natural otherwise. Example:
        /// sharp key listing the line, natural at beat 2, query at beat 3 gives Natural.
        /// </summary>
        private MarkType GetPrevAccidental(float timing, byte gnOrderExclusive, sbyte line)
        {
            //Get key sig accidental first.
            //If there is an accidental later than that but before the input note, use it.
            KeySignature keySigPre = GetPrevKS_Exlcusive(timing);
            // With no earlier key signature, 0 is used as the lower bound, so every earlier
            // accidental on the line counts.
            float keySigBeat = keySigPre == null ? 0 : keySigPre.beat;

            var accidentalMarksGrouped = MyMarks.Marks.Where(a => GenMethods.BeatLargerThan(a.beat, keySigBeat)
                && a.BeatB4(timing, gnOrderExclusive)
                && a.Marktype.IsAccidental() && a.line == line)
                .GroupBy(a => a.beat);

            var accidentalMarks = accidentalMarksGrouped.Any() ?
                accidentalMarksGrouped.Last().ToArray() :
                null;
            if (accidentalMarks != null && accidentalMarks.Any())
            {
                if (accidentalMarks.Any(a => a.GetParent_LeftMost() is Notehead))
                {
                    return accidentalMarks.First(a => a.GetParent_LeftMost() is Notehead).Marktype; //notehead has priority for some reason
                }
                else
                    return accidentalMarks.Max(a => (a.GetParent_LeftMost() as Notehead_Grace).GnOrder).Marktype; //Last final grace note accidental's rule.
            }
            else if (keySigPre != null && keySigPre.AccidentalLines.Contains(line))
                return keySigPre.Accidental;
            else
                return MarkType.Natural;
        }

        /// <summary>
        /// Shared by the moved-note and retyped-mark paths. An unmarked next note is given the old
        /// accidental under suppression, so adding it raises no further fix-ups; a marked next note
        /// loses its mark if it now repeats the accidental in force.
        /// </summary>
        private void NotifyAccidentalChanged_AddMark2Subsequent(float timing, byte timing_gnOrder, sbyte line, MarkType old, bool timingIsExclusive)
        {
            var postMod_accidentalNote = Accidental_GetNextNH(timing, timing_gnOrder, line, timingIsExclusive);
            if (postMod_accidentalNote != null)
            {
                var accMark = GetAccidentalMark(postMod_accidentalNote);
                if (accMark == null)
                {
                    SuppressAccidentalRefresh.Suppress = true;
                    var addMe = new Mark(old, postMod_accidentalNote.line, postMod_accidentalNote.beat, postMod_accidentalNote.beat, postMod_accidentalNote, IDocumentComponent_ExtensionMethods.GetSession(this));
                    AddMark(addMe);
                    SuppressAccidentalRefresh.RollBack();
                }
                else
                {
                    if (accMark.Marktype == GetPrevAccidental(accMark.beat, accMark.GnOrder, accMark.line))
                        accMark.DeepDispose();
                }
            }
        }

        /// <summary>
        /// The window ends at the earlier of the next clef change and the next key-signature change
        /// in this bar; -1 from the key-signature lookup means none. With both absent the window is
        /// unbounded. Example: clef change at beat 3 and key change at 2.5 stop the search at 2.5.
        /// </summary>
        private MusObj_NoteType Accidental_GetNextNH(float timing, byte timing_gnOrder, sbyte line, bool timingIsExclusive, MusObj_NoteType mustNotMatch = null)
        {
            var nextClefChange = GetNextClefChange_ThisBarOnly_Exclusive(timing);

            var nextKSChange = KeySigManager.GetNextKSChange_ThisBarOnly(timing);
            float stopAtBeat;

            if (nextClefChange == null)
            {
                if (BeatEquals(nextKSChange, -1))
                    stopAtBeat = float.PositiveInfinity;
                else
                    stopAtBeat = nextKSChange;
            }
            else if (BeatEquals(nextKSChange, -1))
                stopAtBeat = nextClefChange.beat;
            else
                stopAtBeat = Math.Min(nextClefChange.beat, nextKSChange);

            //Get the next note or grace note (not echoes) on plus after this beat, on the line.
            MusObj_NoteType resultingNote;
            // timingIsExclusive picks a strict start, after (timing, gnOrder), or an on-or-after
            // start; both end before stopAtBeat at GnOrder 0.
            if (timingIsExclusive)
                Accidentals_GetNotesAndGrace_ExclusiveExclusive(timing, timing_gnOrder, line, stopAtBeat, 0, mustNotMatch, out resultingNote);
            else
                Accidentals_GetNotesAndGrace_Exclusive(timing, timing_gnOrder, line, stopAtBeat, 0, mustNotMatch, out resultingNote);

            return resultingNote;
        }

        private void Accidentals_GetNotesAndGrace_ExclusiveExclusive(float fromExclusive,
            byte fromExclusive_GnOrder, sbyte line, float getUntilExclusive, byte getUntilExclusive_GnOrder, MusObj_NoteType mustNotMatch, out MusObj_NoteType nextNoteOrGrace)
        {
            // Takes the first match in MyNotes order: a notehead or grace note on the line, within
            // the window, and not mustNotMatch. The result is null when none qualifies.
            nextNoteOrGrace = MyNotes.FirstOrDefault(a => (a is Notehead || a is Notehead_Grace) && a.line == line &&
             a.BeatAfter(fromExclusive, fromExclusive_GnOrder) && a.BeatB4(getUntilExclusive, getUntilExclusive_GnOrder) && a != mustNotMatch);
        }

        private void Accidentals_GetNotesAndGrace_Exclusive(float fromInclusive,
            byte fromInclusive_GnOrder, sbyte line, float getUntilExclusive, byte getUntilExclusive_GnOrder, MusObj_NoteType mustNotMatch, out MusObj_NoteType nextNoteOrGrace)
        {
            nextNoteOrGrace = MyNotes.FirstOrDefault(a => (a is Notehead || a is Notehead_Grace) && a.line == line &&
             a.BeatOnOrAfter(fromInclusive, fromInclusive_GnOrder) && a.BeatB4(getUntilExclusive, getUntilExclusive_GnOrder) && a != mustNotMatch);
        }

        /// <summary>
        /// Only sets the flag; the next highest or lowest query rebuilds the cache for the whole
        /// bar.
        /// </summary>
        internal void InvalidateHighestLowestLegalLines() => HighestLowestLegalIsInvalid = true;

        /// <summary>
        /// Rebuilds the cache if it is flagged invalid, and clamps beats below 1 to 1. It takes the
        /// last cached entry, in the dictionary's order, whose key is at or before the beat, and
        /// raises it to the display's guide-note highest line for the stem direction. Example:
        /// entries at beats 1 and 3 and a query at 2.5 use the entry at 1.
        /// </summary>
        internal sbyte GetHighestLegalLine(float beat, StemDirection sd)
        {
            if (HighestLowestLegalIsInvalid)
            {
                CalculateHighestLowestLegalLine(new Pair_Range_float(1, TimeSig.EndOfBar));
                HighestLowestLegalIsInvalid = false;
            }
            if (BeatSmallerThan(beat, 1))
                beat = 1;
            return Math.Max(parentVoice.VR_Display.GetGuideNoteHighestAllowedLine(sd),
                _highestLegalLine.Last(a => BeatSmallerThanOrEqual(a.Key, beat)).Value);
        }

        /// <summary>
        /// Works the same way as the highest-line lookup, but combines the cached value with the
        /// display's guide-note lowest line using Min.
        /// </summary>
        internal sbyte GetLowestLegalLine(float beat)
        {
            if (HighestLowestLegalIsInvalid)
            {
                CalculateHighestLowestLegalLine(new Pair_Range_float(1, TimeSig.EndOfBar));
                HighestLowestLegalIsInvalid = false;
            }
            if (BeatSmallerThan(beat, 1))
                beat = 1;
            return Math.Min(parentVoice.VR_Display.GetGuideNoteLowestAllowedLine(),
                _lowestLegalLine.Last(a => BeatSmallerThanOrEqual(a.Key, beat)).Value);
        }

        /// <summary>
        /// Drops the cached entries within the range, then collects beats where the legal range can
        /// change. These are beat 1, when the range starts at or before it, and the beat of every
        /// key-signature or clef mark from the first mark at or after the start. A highest/lowest
        /// pair is computed for each beat.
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
            if (BeatSmallerThanOrEqual(between.From, 1))
                interestingBeats.Add(firstKey = 1);
            else
                firstKey = between.From;
            // Uses the first mark at or after firstKey as the starting index for the clef and
            // key-signature scan below.
            int c = MyMarks.Marks.IndexOf(a => BeatLargerThanOrEqual(a.beat, firstKey));
            while (true)
            {
                c = MyMarks.Marks.IndexOf(a => a is KeySignature || SymbolAndEnumMethods.IsClef(a.Marktype), c);
                if (c <= -1) break;
                var m = MyMarks.Marks[c];
                interestingBeats.Add(m.beat);
                ++c;
            }
            // Ensures there is at least one entry, so the Last lookups in the getters have a key
            // to match.
            if (!interestingBeats.Any())
                interestingBeats.Add(1);

            // Distinct stops a beat shared by several clef or key-signature marks from being added
            // twice.
            foreach (var lineStartBeat in interestingBeats.Distinct())
            {
                GetHighestLowestLegalLine_Nh(lineStartBeat, out int highest, out int lowest);
                _highestLegalLine.Add(lineStartBeat, (sbyte)highest);
                _lowestLegalLine.Add(lineStartBeat, (sbyte)lowest);
            }
        }
    }
}
