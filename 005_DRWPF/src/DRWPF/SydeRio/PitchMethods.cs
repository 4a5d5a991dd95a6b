/*
 * Converts between staff lines and pitches for a given clef and key signature, and works out which
 * accidental applies to a note. Line numbers grow downward: a greater sbyte is a lower note, and
 * seven lines span an octave. Pitch2Line measures both the pitch and Pitch.m from the key's Tonic4
 * entry and offsets the result from the clef's middle-C line. Line2Pitch works the other way,
 * starting from the C-major middle-C line and then applying key or explicit accidentals.
 * GetAccidental resolves a note's accidental from its own mark, an earlier tied note, an earlier
 * same-line note in the bar, and finally the key signature; GetPitch feeds that result into
 * Line2Pitch.
 */
using System;
using System.Linq;
using DRWPF.HighLevel;
using DRWPF.SydeRio;
using ST.DRShared;

namespace DRWPF.SydeRio
{
    public abstract class PitchMethods : PitchMethods_Base
    {
        public static sbyte Pitch2Line(Mark clef, Pitch p, KeySignature k)
        {
            return Pitch2Line(clef.Marktype, clef.line, p, k);
        }
        public static sbyte Pitch2Line(MarkType clefMt, sbyte clefLine, Pitch p, KeySignature k)
        {
            // Both pitches are measured from the same tonic, so subtracting the Pitch.m drop
            // cancels the tonic. That leaves p's line offset relative to the line that
            // LineOfMiddleC returns.
            int lossLinesP = GetNoLines2DropToTonic4(p, k);
            int lossLinesM = GetNoLines2DropToTonic4(Pitch.m, k);

            return (sbyte)(LineOfMiddleC(clefMt, clefLine, k) + lossLinesP - lossLinesM);
        }
        public static int GetNoLines2DropToTonic4(Pitch p, KeySignature k)
        {
            // The tonic comes from the Tonic4 table, indexed by the key signature type.
            Pitch tonic = Tonic4[k.KSType];

            // The key's alteration is applied before measuring, so distances are taken from the
            // pitch as the key sounds it.
            p = k.Modify(p);

            int octaveDiff = PitchDifference_NoOctaves(tonic, p);

            // The remainder is the semitones left inside the last octave. For example, 14
            // semitones with an octave count of 1 leaves 2, which GetLineDrops turns into lines
            // before 7 lines are added per octave.
            int remainder = PitchDifference_NoSemitones(tonic, p) - octaveDiff * 12;

            return GetLineDrops(remainder, k.FlattensNotes) + (octaveDiff * 7);
        }


        public static Pitch Line2Pitch(sbyte line, Mark clef, KeySignature k, MarkType accidental)
        {
            //NB While Accidental is also part of keySignature, the accidental parameter here may still be other or something entirely different

            Pitch p = Line2Pitch(line, clef, k);

            // With no explicit accidental, the key-default pitch from the line is returned
            // unchanged.
            if(accidental == MarkType.none)
            {
                return p;
            }
            else
            {
                //Same line of accidental could be sharp or flat, so it is crucial that accidental 
                //be passed as parameter here
                p = k.Unmodify(p);
                // The offset is applied to the pitch with the key's alteration removed by
                // Unmodify. A sharp adds one semitone and a double flat subtracts two.
                switch (accidental)
                {
                    case MarkType.flat: return (Pitch)p - 1;
                    case MarkType.flat2: return (Pitch)p - 2;
                    case MarkType.sharp: return (Pitch)p + 1;
                    case MarkType.sharp2: return (Pitch)p + 2;
                }
            }
            // Any other accidental type, such as natural, falls through and returns the unaltered
            // pitch.
            return p;
        }

        public static Pitch Line2Pitch(sbyte line, Mark clef, KeySignature k)
        {
            sbyte midLine = PitchMethods_Base.LineOfMiddleC_CMaj(clef.Marktype, clef.line);
            // inc is how many lines the note sits from the C-major middle-C line of this clef; it
            // is positive when the note is lower on the staff.
            int inc = line - midLine;
            Pitch p = (Pitch)PitchMethods_Base.IncrementLines_CMaj((Pitch)Pitch.m, inc);

            // Lines the key signature marks as altered are shifted: flat keys use ToHigherPitch
            // and sharp keys use ToLowerPitch.
            if(k.AccidentalLines.Contains(line))
            {
                if(k.Accidental == MarkType.flat)
                {
                    p = PitchMethods_Base.ToHigherPitch(p);
                }
                else if(k.Accidental == MarkType.sharp)
                {
                    p = PitchMethods_Base.ToLowerPitch(p);
                }
            }
            return p;
        }

        public static sbyte LineOfMiddleC_CMaj(Mark clef)
        {
            return PitchMethods_Base.LineOfMiddleC_CMaj(clef.Marktype, clef.line);
        }
        public static sbyte LineOfMiddleC(MarkType clefType, sbyte lineOfClef, KeySignature ks)
        {
            sbyte low = PitchMethods_Base.LineOfMiddleC_CMaj(clefType, lineOfClef);

            // Only C-sharp major moves the middle-C line, by one. Any other key that lists c among
            // its accidentals throws.
            if (ks.KSType == KeySigType.CSharpMaj)
            {
                low += 1;
            }
            else if (ks.Accidentals.Contains(PitchSimple.c))
            {
                throw new Exception("Only CSharp Major expected to have c listed as an accidental");
            }
            return low;
        }

        public static bool PitchesMatch_Ties(MusObj l1, MusObj l2)
        {
            return PitchesMatch_Ties(l1.line, l1.ParentBar.GetPrevClef(l1.beat), l2.line, l2.ParentBar.GetPrevClef(l2.beat));
        }

        public static bool PitchesMatch_Ties(sbyte l1, Mark clefb4l1, sbyte l2, Mark clefb4l2)
        {
            return ((l1 - LineOfMiddleC_CMaj(clefb4l1)) - (l2 - LineOfMiddleC_CMaj(clefb4l2))) == 0;
        }
        public static Pitch IncrementLines(Pitch p, int noLines2Increment, KeySignature k)
        {
            Pitch[] allPitches;
            // A null key falls back to the C-major pitch list.
            if (k != null)
            {
                allPitches = k.PitchesAll;
            }
            else
            {
                allPitches = PitchMethods_Base.GetPitchesAll_CMaj(false).ToArray();
            }

            // BinarySearch needs allPitches sorted in ascending order. A negative result means p
            // is not one of the key's own pitches.
            int indx = Array.BinarySearch(allPitches, p);

            if (indx < 0)
            {
                throw new ArgumentException("The specified pitch must be one that has a default of the key signature, otherwise we do not know whether to sharpen or flatten it");
            }
            // There is no bounds check, so an increment past either end throws
            // IndexOutOfRangeException.
            indx += noLines2Increment;

            return allPitches[indx];
        }

        public static PitchSimple IncrementLines(PitchSimple p, int noLines2Increment, KeySignature k)
        {
            // Only the remainder after whole cycles is added. For example, with 7 pitches an
            // increment of 9 adds 2. A negative increment keeps its sign under C#'s %, and the
            // resulting enum value is not wrapped.
            int addToEnd = noLines2Increment % k.Pitches.Length;

            return (PitchSimple)((short)p + addToEnd);
        }
        public static PitchSimple RemoveAccidental(PitchSimple p, KeySignature k)
        {
            return PitchMethods_Base.RemoveAccidental(p, k.FlattensNotes);
        }

        public static sbyte GetLineOfNextAbove_PitchLimited(sbyte aboveLine, PitchSimple nextPitchOfThisType, Mark Clef, KeySignature k)
        {
            Pitch[] maltiples = PitchMethods_Base.SimplePitch2Pitches(nextPitchOfThisType);
            // This walks from the highest octave down and returns the first line above aboveLine.
            // Every octave down to index 0 is tried.
            for (int mIndx = maltiples.Length - 1; mIndx >= 0; mIndx--)
            {
                // A line numerically smaller than aboveLine sits above it on the staff. The first
                // multiple found from the last index downward is returned.
                sbyte line = Pitch2Line(Clef, maltiples[mIndx], k);

                if (line < aboveLine)
                {
                    return line;
                }
            }

            throw new ArgumentException("Line is too great - no notes of this type are above it");
        }
        public static sbyte GetLineOfNextAbove(sbyte aboveLine, PitchSimple nextPitchOfThisType, Mark clef, KeySignature k)
        {
            return GetLineOfNextAbove(aboveLine, nextPitchOfThisType, clef.Marktype, clef.line, k);
        }
        public static sbyte GetLineOfNextAbove(sbyte aboveLine, PitchSimple nextPitchOfThisType, MarkType clefMt, sbyte clefLine, KeySignature k)
        {
            Pitch[] maltiples = PitchMethods_Base.SimplePitch2Pitches(nextPitchOfThisType);
            // The search starts 35 lines (five octaves) below the last multiple and climbs an
            // octave at a time. For example, if that multiple sits on -10 and aboveLine is 3, the
            // line goes 25, 18, 11, 4, -3 and returns -3.
            sbyte line = (sbyte)(Pitch2Line(clefMt, clefLine, maltiples.Last(), k) + 7 * 5);

            while (line >= aboveLine)
            {
                line -= 7;  //Lower notes go to greater sbyte values
            }
            return line;

        }
        public static int Transpose_NoLinesToIncrement(Mark clef_old, Mark clef_new)
        {
            // The result is positive when the new clef puts middle C on a lower, greater-numbered
            // line.
            return LineOfMiddleC_CMaj(clef_new) - LineOfMiddleC_CMaj(clef_old);
        }

        internal static MarkType GetAccidentalRequired(Pitch p, KeySignature ks)
        {
            return GetAccidentalRequired(PitchMethods_Base.Pitch2SimplePitch(p), ks);
        }
        internal static MarkType GetAccidentalRequired(PitchSimple p, KeySignature ks)
        {
            // The checks run in order: a pitch the key already alters needs no mark, and a pitch
            // the key replaces needs a natural.
            if(ks.Accidentals.Contains(p))
            {
                return MarkType.none;
            }
            else if(ks.Replaces(p))
            {
                return MarkType.natural;
            }
            else if(PitchMethods_Base.HasAccidental(p))
            {
                // Other altered pitches get a sharp in flat keys and a flat otherwise.
                if (ks.FlattensNotes)
                {
                    return MarkType.sharp;
                }
                else
                {
                    return MarkType.flat;
                }
            }
            else
            {
                return MarkType.none;
            }
        }

        // **********************
        // **********************
        // Below I use both Notehead and Notehead_Grace !! I could have made two signatures,
        //  taking the same MusObj_NoteType param, and thus OfType() and Cast<>() would not
        //  have been needed because lists of Notehead and Notehead_Grace would be populated
        //  as appropriate..
        // I did not because it is important that lists for xml file be in order
        internal static Pitch GetPitch(MusObj_NoteType nh)
        {
            Mark clef = nh.ParentBar.GetPrevClef(nh.beat);
            // Lazy defers the key-signature lookup until Value is first read. GetAccidental reads
            // it unless it returns earlier on a rest, an explicit mark or a tie.
            Lazy<KeySignature> ks = new Lazy<KeySignature>(()=> nh.ParentBar.GetPrevKS(nh.beat));  //1.6.5r18 handles keySig change that comes on same beat as clef
            MarkType accidental = GetAccidental(nh, clef, ks, false);

            return Line2Pitch(nh.line, clef, ks.Value, accidental);
        }
        public static MarkType GetAccidental(MusObj_NoteType nh)
        {
            return GetAccidental(nh, false);
        }
        public static MarkType GetAccidental(MusObj_NoteType nh, bool ignoreExistingAccidentalOnNh)
        {
            Lazy<KeySignature> ks = new Lazy<KeySignature>(()=> nh.ParentBar.GetPrevKS(nh.beat));
            return GetAccidental(nh, null, ks, ignoreExistingAccidentalOnNh); //pass clef as null
        }
        public static MarkType GetAccidental(MusObj_NoteType nh, Mark clefOrNullIfUnknown, Lazy<KeySignature> ks, bool ignoreExistingAccidentalOnNh)
        {
            if (nh is Rest)
            {
                // Rests never carry accidentals.
                return MarkType.none;
            }
            if (!ignoreExistingAccidentalOnNh)
            {
                // An accidental mark on the note itself wins, unless the caller asks to ignore it.
                Mark accidental = nh.AOIDeps_Marks.FirstOrDefault(a => a.Marktype.IsAccidental());
                if (accidental != null)
                {
                    return accidental.Marktype;
                }
            }
            if (nh is Notehead nh2)
            {
                // Only notes tied from strictly earlier positions count: an earlier bar, or an
                // earlier beat in the same bar. The recursive call goes through the one-argument
                // overload, so the tied note's own mark is honoured.
                MusObj tiedTo = nh2.GetTiedTo(Strictness.ignoreExistingAccidental).FirstOrDefault(a => (a.ParentBar.BarNumber < nh.ParentBar.BarNumber) || (a.BeatB4(nh.beat, nh.GnOrder) && a.ParentBar == nh.ParentBar));    //gnOrder is not needed in compare, because Tied Object wouldn't be grace note - but leave it to never break same beat notes
                if (tiedTo != null)
                {
                    return GetAccidental(tiedTo as MusObj_NoteType);
                }
            }

            float mustBeOnOrAfter = 0;
            // The window start is only narrowed when the clef is unknown or lies in this bar; a
            // clef change earlier in the bar moves the start to that beat.
            if (clefOrNullIfUnknown == null || clefOrNullIfUnknown.ParentBar == nh.ParentBar)
            {
                //1.6.5r21 - clef_or_non_staffWide_mark_beat is wrong - this was so that same beat time between ofNh and nh would still return for requirement of staffWide mark on beat time. givenClef and givenKS both have method paramater to achieve this.
                if (nh.ParentBar.ClefChangeOccursInThisBar(nh.beat, out float clef_or_non_staffWide_mark_beat))
                {
                    mustBeOnOrAfter = clef_or_non_staffWide_mark_beat;
                }
                else
                {
                    mustBeOnOrAfter = 0;//While this shouldn't be needed, using 0 is very safe - prev beat will consider from start of bar
                }
            }
            if (ks.Value != null)
            {
                // A key signature in the same bar moves the window start to its beat if that is
                // later than the clef change.
                if (ks.Value.ParentBar == nh.ParentBar)
                    mustBeOnOrAfter = Math.Max(ks.Value.beat, mustBeOnOrAfter);
            }


            // This finds the last notehead or grace note on the same line, from the window start
            // up to this note, that carries an accidental mark; it carries forward through the
            // bar.
            MusObj_NoteType prevNhWithCurrAcc = nh.ParentBar.MyNotes.
                Where(a => a != nh && 
                            ((a is Notehead) || (a is Notehead_Grace)) && 
                            (a.line == nh.line) && 
                            a.beat.BeatLargerThanOrEqual(mustBeOnOrAfter) && 
                            a.BeatOnOrB4(nh.beat, nh.GnOrder) && 
                            a.AOIDeps_Marks.Any(m => m.Marktype.IsAccidental())
                        ).
                LastOrDefault();

            if (prevNhWithCurrAcc != null)  //There will only be one
            {
                return prevNhWithCurrAcc.AOIDeps_Marks.First(m => m.Marktype.IsAccidental()).Marktype;
            }

            KeySignature currKs = ks.Value;
            // Without such a note, the key signature's accidental applies on its altered lines,
            // and natural applies everywhere else.
            if (currKs.AccidentalLines.Contains(nh.line))
            {
                return currKs.Accidental;
            }
            return MarkType.natural;
        }
    }


}
