/*
 * Helpers that convert between note or rest symbols and beat durations, and classify mark types
 * for layout, hiding, splitting and barline rules. Durations use a scale where Rest4 is 1 beat and
 * Rest1 is 4, so a whole note lasts 4. The `_safe` methods split a duration into a greedy sequence
 * of legal values and map each piece to a symbol through the single-duration converters. Mark
 * predicates mostly rest on ToMarkClass, whose group numbers MarkTypesAreRelated compares, so they
 * throw for any unclassified MarkType. SplitBarline and MergeBarline undo each other for repeat
 * barlines, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// The class has no fields, so every result depends only on the arguments passed in.
    /// </summary>
    public static class SymbolAndEnumMethods{

        /// <summary>
        /// Reads the enum's public static fields by reflection instead of calling Enum.GetValues.
        /// The struct and IConvertible constraint lets each boxed field value be unboxed straight
        /// to T.
        /// </summary>
        public static T[] GetEnumValues<T>() where T : struct, IConvertible
        {
            Type enumType = typeof(T);

            // IsLiteral keeps only constant fields, which for an enum are exactly its named
            // members.
            return enumType.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .Where(field => field.IsLiteral)
                .Select(field => (T)field.GetValue(null))
                .ToArray();
        }



        /// <summary>
        /// Same reflection walk as GetEnumValues, but it returns member names. With no type
        /// constraint, a non-enum T yields the names of its public const fields.
        /// </summary>
        public static string[] GetEnumStrings<T>()
        {
            Type enumType = typeof(T);
            // Names come from the fields themselves, so two members that share one numeric value
            // still produce two separate entries.
            return enumType.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .Where(field => field.IsLiteral)
                .Select(field => field.Name)  // instead of field.getValue(null)
                .ToArray();
        }






        /// <summary>
        /// Maps a tuplet-scale duration to a single rest glyph. Dotted lengths map to their
        /// undotted base glyph: 0.375 gives Rest16, 0.75 gives Rest8, 1.5 gives Rest4 and 3 gives
        /// Rest2. Values are matched with GenMethods.BeatsEqual, not ==.
        /// </summary>
        public static Symbol Duration2RestSymbol(float tupDuration)
        {
            // The branch order runs from short to long, and each duration appears only once, so at
            // most one branch can match.
            if (GenMethods.BeatsEqual(tupDuration, 0.125f))
            {
                return (Symbol.Rest32);
            }
            else if (GenMethods.BeatsEqual(tupDuration, 0.25f))
            {
                return (Symbol.Rest16);
            }
            else if (GenMethods.BeatsEqual(tupDuration, 0.375f))
            {
                return (Symbol.Rest16);
            }
            else if (GenMethods.BeatsEqual(tupDuration, 0.5f))
            {
                return (Symbol.Rest8);
            }
            else if (GenMethods.BeatsEqual(tupDuration, 0.75f))
            {
                return (Symbol.Rest8);
            }
            else if (GenMethods.BeatsEqual(tupDuration, 1f))
            {
                return (Symbol.Rest4);
            }
            else if (GenMethods.BeatsEqual(tupDuration, 1.5f))
            {
                return (Symbol.Rest4);
            }
            else if (GenMethods.BeatsEqual(tupDuration, 2f))
            {
                return (Symbol.Rest2);
            }
            else if (GenMethods.BeatsEqual(tupDuration, 3f))
            {
                return (Symbol.Rest2);
            }
            else if (GenMethods.BeatsEqual(tupDuration, 4f))
            {
                return (Symbol.Rest1);
            }
            else if (GenMethods.BeatsEqual(tupDuration, 6f))//Very complex(4 bars tuplet)
            {
                return (Symbol.Rest1);
            }
            else
            {
                // Any duration outside the eleven listed values throws. Callers with arbitrary
                // lengths should use Duration2RestSymbol_safe, whose candidate list matches these
                // eleven values.
                throw new NotSupportedException("rest duration not supported in this version");
            }
        }

        /// <summary>
        /// Greedily splits a rest duration into a sequence of the largest legal rest lengths. It
        /// returns the glyphs, and through matchingTupDurations the length each glyph stands for.
        /// The two lists stay index-aligned.
        /// </summary>
        public static List<Symbol> Duration2RestSymbol_safe(float tupRestDuration, bool onlyReturnFirstVal, out List<float> matchingTupDurations)
        {
            List<Symbol> symbolsToBeCombinedIntoDuration = new List<Symbol>();
            // The out list is created here, so it is never null on return, even when the loop runs
            // only once.
            matchingTupDurations = new List<float>();

            // These are exactly the durations that Duration2RestSymbol accepts, so every value
            // picked below converts without hitting its throw branch.
            float[] legalDurationsToTest = new float[]{
                0.125f,
                0.25f,
                0.375f,
                0.5f,
                0.75f,
                1f,
                1.5f,
                2f,
                3f,
                4f,
                6f,
            };

            // A do-while always produces at least one symbol. With onlyReturnFirstVal set, the
            // loop stops after the first and largest piece.
            do
            {
                // Takes the largest candidate that Beat1SmallerThanOrEqual accepts against the
                // remaining length. If none qualifies, for example when a remainder is below
                // 0.125, Max on the empty sequence throws InvalidOperationException.
                float bestMatchedRestDurationOnce = legalDurationsToTest.Where(a => GenMethods.Beat1SmallerThanOrEqual(a, tupRestDuration)).Max();
                matchingTupDurations.Add(bestMatchedRestDurationOnce);
                symbolsToBeCombinedIntoDuration.Add(SymbolAndEnumMethods.Duration2RestSymbol(bestMatchedRestDurationOnce));
                // Subtracting the chosen piece shrinks the remainder. For example, if 2 is the
                // largest piece accepted for 2.5, the next pass works on 0.5.
                tupRestDuration -= bestMatchedRestDurationOnce;
            }
            while (GenMethods.BeatLargerThan(tupRestDuration, 0f) && !onlyReturnFirstVal);
            return symbolsToBeCombinedIntoDuration;
        }






        /// <summary>
        /// The note counterpart of Duration2RestSymbol_safe. It uses the same greedy split, but
        /// each piece is mapped through Duration2NoteSymbol_Long so that the notehead shape of
        /// note.SymbolType is kept.
        /// </summary>
        public static List<Symbol> Duration2NoteSymbol_safe(MusObj_NoteType note, float tupRestDuration, bool onlyReturnFirstVal, out List<float> matchingTupDurations)
        {
            List<Symbol> symbolsToBeCombinedIntoDuration = new List<Symbol>();
            matchingTupDurations = new List<float>();
            float[] legalDurationsToTest;
            // IsRest throws NotSupportedException for symbols it does not list, so an unexpected
            // SymbolType fails here before any splitting happens.
            if (!SymbolAndEnumMethods.IsRest(note.SymbolType))
            {
                // Non-rest notes draw their candidate lengths from GenMethods.LegalDurations_Tup.
                legalDurationsToTest = GenMethods.LegalDurations_Tup;
            }
            else
            {
                // a special hand-set case:
                legalDurationsToTest = new float[]{
                0.125f,
                0.25f,
                0.375f,
                0.5f,
                0.75f,
                1f,
                1.5f
            };
            }
            do
            {
                // Same greedy pick as the rest version. An empty filtered set makes Max throw.
                float bestMatchedRestDurationOnce = legalDurationsToTest.Where(a => GenMethods.Beat1SmallerThanOrEqual(a, tupRestDuration)).Max();
                matchingTupDurations.Add(bestMatchedRestDurationOnce);
                // A piece of 4 or more becomes the whole-note form, a piece of 2 or more becomes
                // the half-note form, and anything shorter becomes the short form of the current
                // shape.
                symbolsToBeCombinedIntoDuration.Add(Duration2NoteSymbol_Long(bestMatchedRestDurationOnce, note.SymbolType)); // note slightly more complex than for rests
                tupRestDuration -= bestMatchedRestDurationOnce;
            }
            while (GenMethods.BeatLargerThan(tupRestDuration, 0f) && !onlyReturnFirstVal);
            return symbolsToBeCombinedIntoDuration;
        }



        /// <summary>
        /// Only round and x short noteheads and whole or half noteheads are re-derived from the
        /// duration. Short triangles, rests and any other symbol are returned unchanged.
        /// </summary>
        public static Symbol Duration2NoteSymbol(float realDuration, MusObj_NoteType note)
        {
            if (note.SymbolType == Symbol.o || note.SymbolType == Symbol.x || //until now, all notes are replaced by X or O after insertion in the score, but in future step, if the option is given in setting, the note Type can be preserved after Score rendering
                SymbolAndEnumMethods.IsWholeNote(note.SymbolType) || SymbolAndEnumMethods.IsHalfNote(note.SymbolType))
            {
                // The real duration is first rescaled into tuplet units by
                // TupletType.RealDuration2TupletDuration, because the thresholds in
                // Duration2NoteSymbol_Long use tuplet-scale beats.
                realDuration = TupletType.RealDuration2TupletDuration(realDuration, note.TupType);
                // For example, an o note whose tuplet duration comes out as 2 returns o_2, and one
                // at 4 returns o_1.
                return Duration2NoteSymbol_Long(realDuration, note.SymbolType);
            }
            else
            {
                return note.SymbolType;
            }
        }

        /// <summary>
        /// Chooses the length family by threshold, not by exact match. For example, 3 beats gives
        /// the half form and 1.5 gives the short form. The shape (x, triangle, round, rest) comes
        /// from curr.
        /// </summary>
        public static Symbol Duration2NoteSymbol_Long(float tupDuration, Symbol curr)
        {
            if (GenMethods.BeatLargerThanOrEqual(tupDuration, 4f))
            {
                // ToWholeNoteEquiv checks for a rest first, so a rest curr becomes Rest1 rather
                // than a notehead.
                return curr.ToWholeNoteEquiv();
            }
            else if (GenMethods.BeatLargerThanOrEqual(tupDuration, 2f))
            {
                return curr.ToHalfNoteEquiv();
            }
            else
            {
                // ToShortEquiv leaves rests and unrecognised symbols as they are.
                return curr.ToShortEquiv();
            }
        }
        /// <summary>
        /// This (the 1, 2 etc. versions) should not be used. And on Playback for example, the real duration of a note
        /// or rest is checked using the .Length property of the Score array element (from paragraph.Para [paraIndex, rowIndex, barIndex, musObjIndex]
        /// </summary>
        public static float NoteSymbol2Duration(MusObj_NoteType note, float defDuration)
        {
            // A thin wrapper that never forces a dot; the note's own isDotted flag still applies.
            return (SymbolAndEnumMethods.Symbol2MaxAllowedDuration(note, false, defDuration));
        }




        /// <summary>
        /// Looks up the fixed length of whole, half and rest glyphs. Every other symbol takes
        /// defDuration, because short noteheads store their real duration elsewhere. The dot factor
        /// is applied last to whichever value was chosen.
        /// </summary>
        public static float Symbol2MaxAllowedDuration(MusObj_NoteType note, bool forceDotted, float defDuration)
        {
            // The 0 start value is always overwritten, because the switch has a default branch.
            float SymbolDuration = 0f;
            switch (note.SymbolType)
            {
                case Symbol.o_1:
                case Symbol.x_1:
                case Symbol.triangle_1:
                    SymbolDuration = 4f;
                    break;
                case Symbol.o_2:
                case Symbol.x_2:
                case Symbol.triangle_2:
                    SymbolDuration = 2f;
                    break;
                case Symbol.Rest1:
                    SymbolDuration = 4f;
                    break;
                case Symbol.Rest2:
                    SymbolDuration = 2f;
                    break;
                case Symbol.Rest16:
                    SymbolDuration = 0.25f;
                    break;
                case Symbol.Rest32:
                    SymbolDuration = 0.125f;
                    break;
                case Symbol.Rest4:
                    SymbolDuration = 1f;
                    break;
                case Symbol.Rest8:
                    SymbolDuration = 0.5f;
                    break;
                default:
                    SymbolDuration = defDuration; //in other symbol like "o", "x", "/", "|", "o/" and "x/" and "off", the real duration itself is stored                   
                    break;
            }
            // Either flag adds the dot, so forceDotted can only lengthen a note and never cancels
            // its own dot.
            if(forceDotted || note.isDotted)
            {
                // A dot multiplies the length by 1.5. For example, o_2 becomes 3 beats, and an o
                // with defDuration 1 becomes 1.5.
                SymbolDuration *= (float)1.5;//because symbol *.5 is added for dots. 
            }
            return SymbolDuration;
        }




        /// <summary>
        /// Uses the same table as Symbol2MaxAllowedDuration but takes a bare Symbol and an explicit
        /// dot flag instead of a note object. A change to one table needs the same change in the
        /// other.
        /// </summary>
        public static float Symbol2Duration_NoteOrRestOnly(Symbol symb, float defDur, bool dotted)
        {
            float SymbolDuration = 0f;
            switch (symb)
            {
                case Symbol.o_1:
                case Symbol.x_1:
                case Symbol.triangle_1:
                    SymbolDuration = 4f;
                    break;
                case Symbol.o_2:
                case Symbol.x_2:
                case Symbol.triangle_2:
                    SymbolDuration = 2f;
                    break;
                case Symbol.Rest1:
                    SymbolDuration = 4f;
                    break;
                case Symbol.Rest2:
                    SymbolDuration = 2f;
                    break;
                case Symbol.Rest16:
                    SymbolDuration = 0.25f;
                    break;
                case Symbol.Rest32:
                    SymbolDuration = 0.125f;
                    break;
                case Symbol.Rest4:
                    SymbolDuration = 1f;
                    break;
                case Symbol.Rest8:
                    SymbolDuration = 0.5f;
                    break;
                default:
                    SymbolDuration = defDur; //in other symbol like "o", "x", "/", "|", "o/" and "x/" and "off", the real duration itself is stored                   
                    break;
            }
            // Here the dot depends only on the parameter; no note flag is consulted.
            if (dotted)
            {
                // For example, Rest8 dotted gives 0.5 × 1.5 = 0.75.
                SymbolDuration *= (float)1.5;//because symbol *.5 is added for dots. 
            }
            return SymbolDuration;
        }



        /// <summary>
        /// Noteheads of every shape and length answer true, even whole notes, whose stalk
        /// StalkShouldBeInvisible hides. Rests and None answer false.
        /// </summary>
        public static bool ShouldHaveAStalk(Symbol symbol)
        {
            bool flag = true;
            switch (symbol)
            {
                case Symbol.None:
                    flag = false;
                    break;
                case Symbol.o:
                    flag = true;
                    break;
                case Symbol.o_1:
                case Symbol.x_1:
                case Symbol.triangle_1:
                    flag = true;
                    break;
                case Symbol.o_2:
                case Symbol.x_2:
                case Symbol.triangle_2:
                    flag = true;
                    break;
                case Symbol.Rest1:
                    flag = false;
                    break;
                case Symbol.Rest16:
                    flag = false;
                    break;
                case Symbol.Rest2:
                    flag = false;
                    break;
                case Symbol.Rest32:
                    flag = false;
                    break;
                case Symbol.Rest4:
                    flag = false;
                    break;
                case Symbol.Rest8:
                    flag = false;
                    break;
                case Symbol.triangle:
                    flag = true;
                    break;
                case Symbol.x:
                    flag = true;
                    break;
                default:
                    // Symbols not listed, for example any added to the enum later, throw instead
                    // of getting a default answer.
                    throw new NotSupportedException("Symbol type (" + symbol + ") not supported in this version");
            }

            return flag;
        }

        /// <summary>
        /// A whole-note stalk is still created by ShouldHaveAStalk but is drawn invisible. Only
        /// o_1, x_1 and triangle_1 qualify.
        /// </summary>
        public static bool StalkShouldBeInvisible(Symbol symbol)
        {
            return SymbolAndEnumMethods.IsWholeNote(symbol);
        }


        /// <summary>
        /// None counts as a rest, so callers such as Duration2NoteSymbol_safe pick the rest
        /// candidate list for an empty symbol.
        /// </summary>
        public static bool IsRest(this Symbol symbol)
        {
            bool flag = false;
            switch (symbol)
            {
                case Symbol.None:
                    flag = true;
                    break;
                case Symbol.o:
                    flag = false;
                    break;
                case Symbol.o_1:
                case Symbol.x_1:
                case Symbol.triangle_1:
                    flag = false;
                    break;
                case Symbol.o_2:
                case Symbol.x_2:
                case Symbol.triangle_2:
                    flag = false;
                    break;
                case Symbol.Rest1:
                    flag = true;
                    break;
                case Symbol.Rest16:
                    flag = true;
                    break;
                case Symbol.Rest2:
                    flag = true;
                    break;
                case Symbol.Rest32:
                    flag = true;
                    break;
                case Symbol.Rest4:
                    flag = true;
                    break;
                case Symbol.Rest8:
                    flag = true;
                    break;
                case Symbol.triangle:
                    flag = false;
                    break;
                case Symbol.x:
                    flag = false;
                    break;
                default:
                    // Unlisted symbols throw, so every method that calls IsRest (ToWholeNoteEquiv,
                    // ToHalfNoteEquiv, Duration2NoteSymbol_safe) throws for them too.
                    throw new NotSupportedException("Symbol type (" + symbol + ") not supported in this version");
            }

            return flag;
        }



        /// <summary>
        /// Only whole and half lengths, notes or rests, answer true. All short symbols, None
        /// included, fall to the default and return false.
        /// </summary>
        public static bool IsAllowedToTraverseOverTimingBreaks(Symbol symbol)
        {
            switch (symbol)
            {
                case Symbol.o_1:
                case Symbol.x_1:
                case Symbol.triangle_1:
                    return true;
                case Symbol.o_2:
                case Symbol.x_2:
                case Symbol.triangle_2:
                    return true;
                case Symbol.Rest1:
                    return true;
                case Symbol.Rest2:
                    return true;
                default:
                    return false;
            }
        }









        /// <summary>
        /// Tests membership in the round family across all three lengths. The x and triangle
        /// versions below follow the same pattern.
        /// </summary>
        public static bool IsRoundTypeNotehead(this Symbol s)
        {
            if (s == Symbol.o || s == Symbol.o_1 || s == Symbol.o_2)
                return true;
            else
                return false;
        }

        public static bool IsXTypeNotehead(this Symbol s)
        {
            if (s == Symbol.x || s == Symbol.x_1 || s == Symbol.x_2)
                return true;
            else
                return false;
        }

        public static bool IsTriangleTypeNotehead(this Symbol s)
        {
            if (s == Symbol.triangle || s == Symbol.triangle_1 || s == Symbol.triangle_2)
                return true;
            else
                return false;
        }



        /// <summary>
        /// Keeps the length family and switches the shape to round. Because IsShortNote is true for
        /// anything not whole or half, rests and None map to o.
        /// </summary>
        public static Symbol ToRoundTypeNotehead(this Symbol s)
        {
            // The order matters: short is checked first, then half, and everything left is treated
            // as whole.
            if (s.IsShortNote())
                return Symbol.o;
            else if (s.IsHalfNote())
                return Symbol.o_2;
            else return Symbol.o_1;
        }

        /// <summary>
        /// Same length-preserving conversion as ToRoundTypeNotehead, targeting the x shape.
        /// </summary>
        public static Symbol ToXTypeNotehead(this Symbol s)
        {
            if (s.IsShortNote())
                return Symbol.x;
            else if (s.IsHalfNote())
                return Symbol.x_2;
            else return Symbol.x_1;
        }




        /// <summary>
        /// Same conversion again, targeting the triangle shape.
        /// </summary>
        public static Symbol ToPercussionTypeNotehead(this Symbol s)
        {
            if (s.IsShortNote())
                return Symbol.triangle;
            else if (s.IsHalfNote())
                return Symbol.triangle_2;
            else return Symbol.triangle_1;
        }



        /// <summary>
        /// Checks the rest first, then x, then triangle. A round notehead, or any other symbol
        /// IsRest accepts as a non-rest, falls through to o_1.
        /// </summary>
        public static Symbol ToWholeNoteEquiv(this Symbol s)
        {
            // IsRest throws for symbols it does not list, and that exception reaches the caller.
            if (s.IsRest())
                return Symbol.Rest1;
            else if (s.IsXTypeNotehead())
                return Symbol.x_1;
            else if (s.IsTriangleTypeNotehead())
                return Symbol.triangle_1;
            else
                return Symbol.o_1;
        }


        /// <summary>
        /// Mirrors ToWholeNoteEquiv with half-length targets: Rest2, x_2, triangle_2 or o_2.
        /// </summary>
        public static Symbol ToHalfNoteEquiv(this Symbol s)
        {
            if (s.IsRest())
                return Symbol.Rest2;
            else if (s.IsXTypeNotehead())
                return Symbol.x_2;
            else if (s.IsTriangleTypeNotehead())
                return Symbol.triangle_2;
            else
                return Symbol.o_2;
        }


        /// <summary>
        /// Unlike the whole and half versions, it never calls IsRest, so it never throws. Rests and
        /// unknown symbols fall through to the final return unchanged.
        /// </summary>
        public static Symbol ToShortEquiv(this Symbol s)
        {
            if (s.IsXTypeNotehead())
                return Symbol.x;
            else if (s.IsTriangleTypeNotehead())
                return Symbol.triangle;
            // do not do Rests
            else if (s.IsRoundTypeNotehead())
                return Symbol.o;
            // Returning the input keeps a rest as the same rest glyph when
            // Duration2NoteSymbol_Long picks the short branch.
            return s;
        }


        /// <summary>
        /// Exactly the three _1 symbols count as whole notes.
        /// </summary>
        public static bool IsWholeNote(this Symbol s)
        {
            if (s == Symbol.o_1 || s == Symbol.x_1 || s == Symbol.triangle_1)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Exactly the three _2 symbols count as half notes.
        /// </summary>
        public static bool IsHalfNote(this Symbol s)
        {
            if (s == Symbol.o_2 || s == Symbol.x_2 || s == Symbol.triangle_2)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Defined as the complement of whole and half, so rests and None also count as short.
        /// </summary>
        public static bool IsShortNote(this Symbol s)
        {
            if (!IsWholeNote(s) && !IsHalfNote(s))
                return true;
            else
                return false;
        }





        /// <summary>
        /// True for the seven flat key signatures, from one flat (F) to seven (Cb). Every other
        /// KeySigType, including C and sharp keys, returns false.
        /// </summary>
        public static bool KSFlattensNotes(this KeySigType KSType)
        {
            if (KSType == KeySigType.F || KSType == KeySigType.Bb || KSType == KeySigType.Eb || KSType == KeySigType.Ab || KSType == KeySigType.Db || KSType == KeySigType.Gb || KSType == KeySigType.Cb)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Groups the three plain, italic and bold free-text variants.
        /// </summary>
        public static bool IsFreeTextType(this TextMarkType tmt)
        {
            if (tmt == TextMarkType.Free || tmt == TextMarkType.Italic || tmt == TextMarkType.Bold)
            {
                return true;
            }
            else return false;
        }
        




        /// <summary>
        /// Swaps open and closed forms within the round and curved bracket pairs. Any other
        /// MarkType throws.
        /// </summary>
        public static MarkType OppositeBracket(this MarkType markType)
        {
            if (markType == MarkType.OpenRoundBracket)
            {
                return MarkType.ClosedRoundBracket;
            }
            if (markType == MarkType.ClosedRoundBracket)
            {
                return MarkType.OpenRoundBracket;
            }
            if (markType == MarkType.OpenCurvedBracket)
            {
                return MarkType.ClosedCurvedBracket;
            }
            if (markType == MarkType.ClosedCurvedBracket)
            {
                return MarkType.OpenCurvedBracket;
            }
            throw new NotSupportedException("Bracket type not a bracket, or not supported in this version");
        }



        /// <summary>
        /// True for every mark in Flat's class, 160, which holds Flat, Sharp, Natural, DoubleFlat
        /// and DoubleSharp. Like every ToMarkClass-based test, it throws for a MarkType with no
        /// class.
        /// </summary>
        public static bool IsAccidental(this MarkType m)
        {
            return MarkTypesAreRelated(MarkType.Flat, m);
        }


        /// <summary>
        /// Lists marks that stand on their own at a beat instead of attaching to a note. The
        /// crescendo and segno checks include every member of those classes, 40 and 220.
        /// </summary>
        public static bool IsStandalone(this MarkType m)
        {
            // MarkTypesAreRelated calls ToMarkClass, so an unclassified m throws here even though
            // most of the terms are plain comparisons.
            if (m == MarkType.TimeSignature || m == MarkType.BreathMark || m == MarkType.Caesura || m.IsClef() || m == MarkType.FillerMark || m.IsBarline()
             || m == MarkType.TempoChange || m == MarkType.AbsoluteBPMChange || m == MarkType.SectionIndicator || m == MarkType.Text || m == MarkType.HideEnd
              || m == MarkType.PedalDown || m == MarkType.PedalUp || MarkTypesAreRelated(m, MarkType.Crescendo) || m == MarkType.Fermata
               || m == MarkType.SectionSegno || m == MarkType.SectionCoda || MarkTypesAreRelated(m, MarkType.Segno))
            {
                return true;
            }
            else return false;
        }


        /// <summary>
        /// The three hide markers that switch hide mode on or off.
        /// </summary>
        public static bool InducesHideMode(this MarkType m)
        {
            if (m == MarkType.HideBeginStart || m == MarkType.HideBeginEnd || m == MarkType.HideEnd)
                return true;
            else
                return false;
        }

        public static bool IsHideModeExempt(this MarkType m)
        {
            // Barlines, hide markers, text and section marks stay active while hide mode is on.
            // HideEnd is already covered by InducesHideMode.
            if (m.IsBarline() || m.InducesHideMode() || m == MarkType.Text || m == MarkType.SectionIndicator || m == MarkType.HideEnd || m == MarkType.SectionCoda || m == MarkType.SectionSegno)
                return true;
            else
                return false;
        }

        /// <summary>
        /// barlines and section marks etc - i.e. marks that are don't cause warnings when endrow is hidden but appear on screen
        /// </summary>
        public static bool CanAppearWithMMR(this MarkType m)
        {
            // The same set as IsHideModeExempt without the hide markers.
            if (m.IsBarline() || m == MarkType.Text || m == MarkType.SectionIndicator || m == MarkType.SectionCoda || m == MarkType.SectionSegno)
                return true;
            else return false;
        }

        /// <summary>
        /// used in Mark.SetToOrigIfLegal
        /// </summary>
        public static bool IsClef(this MarkType m)
        {
            // Uses Bass only as a representative of clef class 140. Any of the fourteen clef types
            // would give the same answer.
            return MarkTypesAreRelated(MarkType.Bass, m);
        }

        /// <summary>
        /// These are the same eight types that ToMarkClass puts in class 120, but this test
        /// compares values directly and so never throws.
        /// </summary>
        public static bool IsBarline(this MarkType m)
        {
            if (m == MarkType.UpBarline || m == MarkType.DoubleBarline || m == MarkType.FinalDoubleBarline || m == MarkType.BackLineRepeat || m == MarkType.SectionIntroRepeatBarline || m == MarkType.UpDownBarline || m == MarkType.BarlineDashed || m == MarkType.ToCodaBarline)
                return true;
            else return false;
        }

        /// <summary>
        /// These six are exactly the members of mark class 50.
        /// </summary>
        public static bool IsDynamicGeneric(this MarkType m)
        {
            if (m == MarkType.Accent || m == MarkType.AntiAccent || m == MarkType.Staccato || m == MarkType.Staccatissimo || m == MarkType.StrongMarcato || m == MarkType.Tenuto)
                return true;
            else return false;
        }
        /// <summary>
        /// GenericAutoA are all dynamic symbols that are created by clicking on the musical board + all symbols that one creates always together (see Score.Add())
        /// </summary>
        public static bool IsGenericAutoA(this MarkType m)
        {
            // Adds to the class-50 articulations (Accent through Tenuto) the hi-hat, mordent,
            // gruppetto and snap pizzicato marks.
            if (m == MarkType.Accent || m == MarkType.Gruppetto || m == MarkType.ClosedUpHat || m == MarkType.HalfOpenUpHat || m == MarkType.OpenUpHat || m == MarkType.InvertedMordent || m == MarkType.Mordent
                || m == MarkType.AntiAccent || m == MarkType.StrongMarcato || m == MarkType.Staccato || m == MarkType.Staccatissimo || m == MarkType.Tenuto || m == MarkType.SnapPizzicato)
                return true;
            else return false;
        }


        // Those that the stem position should mirror the flipped notehead image (has not been implemented - done by a different mechanism)
        public static bool StemDirectionFlipsImage(this MarkType mt)
        {
            // Four marks answer true; everything else, including Accent and Staccato, answers
            // false.
            if (mt == MarkType.AntiAccent || mt == MarkType.StrongMarcato || mt == MarkType.Staccatissimo || mt == MarkType.Fermata)
            {
                return true;
            }
            else
            {
                return false;
            }
        }





        /// <summary>
        /// This function is used in Mark.CalirbrateDependencies when it is necesary to invoke Mark.CalcAbsoluteTimingSafe_FromTop (parameter referenceValueMustBeSaved) to see where the decoration mark is
        /// If it returns FALSE, it means that the decoration attaches only to notes in the current MusObj, so it does not have to be removed from history and effects
        /// may be seen on screen immediatelly. If TRUE, the parent decoration for this mark appears in another barm is not normal and we wouldnt want to lose info (effects of overriding offsets).
        /// 
        /// Only useful with decorations as these are not contained in the bar
        /// </summary>
        public static bool IsAllowed2HaveParentsInOtherBars(this MarkType m)
        {
            // Tie and Slur share class 110, so a slur also counts as allowed to have parents in
            // another bar.
            if (MarkTypesAreRelated(m, MarkType.Tie))
            {
                return true;
            }
            return false;
        }




        // used in Mark.CalculateSharedFromNoteOrStem & ArrangeMarks
        public static bool IsSharedByAllNotesOnSameBeat(this MarkType m)
        {
            // The class is computed once and compared with the bracket class (60) and the tuplet
            // class (30).
            short mClass = m.ToMarkClass();
            // Lists the marks tied to one specific note: tab beats, dots, ties and slurs,
            // brackets, accidentals and tuplet markers.
            bool condition_1 = (m == MarkType.TabBeat || m == MarkType.Duration_Dot || m.MarkTypesAreRelated(MarkType.Tie) || MarkType.OpenRoundBracket.ToMarkClass() == mClass || m.IsAccidental() || MarkType.TripletEnd.ToMarkClass() == mClass);
            // The result is negated: everything outside that note-specific set is shared by all
            // notes on the beat.
            return !condition_1;
        }




        /// <summary>
        /// May only appear on the note that it is relevant too (not appearing somewhere in between 2 notes)
        /// </summary>
        public static bool MarkTypeMustBelongToSelectedMusObj(MarkType marktype)
        {
            // Uses the same set as IsSharedByAllNotesOnSameBeat except TabBeat. For every other
            // classified mark the two answers are opposite, while TabBeat answers false to both.
            short mClass = marktype.ToMarkClass();
            return marktype == MarkType.Duration_Dot || marktype.IsAccidental() || marktype.MarkTypesAreRelated(MarkType.Tie) || mClass == MarkType.OpenRoundBracket.ToMarkClass() || mClass == MarkType.TripletEnd.ToMarkClass();
        }




        /// <summary>
        /// Page bottom mark, only appear in barNr0 of the system 
        /// </summary>
        public static bool ShouldAppearInEveryStave(this MarkType m)
        {        
            
            // Adds barlines, caesura, fermata, text and section marks to the segno and coda start
            // marks.
            if (m == MarkType.Segno || m == MarkType.SegnoStart || m == MarkType.Fermata || m == MarkType.CodaStart || m == MarkType.Text || m == MarkType.SectionIndicator
                || m == MarkType.Caesura || m == MarkType.SectionSegno || m == MarkType.SectionCoda || m.IsBarline())
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Page bottom mark, only appear in barNr0 of the REF. MUSO (when there are more MusObjs per stave but 1 ref muso)
        /// </summary>
        public static bool ShouldAppearInEveryStave_OfThisMusoOnly(this MarkType m)
        {

            // Covers breath, filler, clef and time-signature marks, the whole crescendo (40),
            // pedal (20) and hide-begin (210) classes, and HideEnd.
            if (m == MarkType.BreathMark || m == MarkType.FillerMark || m.IsClef() || m == MarkType.TimeSignature || MarkTypesAreRelated(m, MarkType.Crescendo) || MarkTypesAreRelated(m, MarkType.PedalDown) || m == MarkType.HideEnd || MarkTypesAreRelated(m, MarkType.HideBeginStart))
            {
                return true;
            }
            
            else return false;
        }





        /// <summary>
        /// Stave bottom marks    
        /// </summary>
        public static bool ShouldAppearOncePerStaveGroup(this MarkType m)
        {
            // A subset of ShouldAppearInEveryStave: it drops the barlines, Caesura, SectionSegno
            // and SectionCoda.
            if (m == MarkType.Fermata || m == MarkType.Segno || m == MarkType.SegnoStart || m == MarkType.CodaStart || m == MarkType.Text || m == MarkType.SectionIndicator)
            {
                return true;
            }
            else return false;
        }






        public static bool ShouldHaveStemAsParent(this MarkType m, bool drumLayout)
        {
            // Outside a drum layout it always answers false. Inside one, only snap pizzicato and
            // the three hi-hat marks take the stem as parent.
            if (drumLayout && (m == MarkType.SnapPizzicato || m == MarkType.ClosedUpHat || m == MarkType.HalfOpenUpHat || m == MarkType.OpenUpHat))
                return true;
            else return false;
        }




        /// <summary>
        /// Only useful with the first bar of the row (barlines etc.).
        /// </summary>
        public static bool IsAllowedBeforeBeat1_Always(this MarkType m)
        {
            // && binds tighter than ||, so a barline qualifies only when it is also suitable for
            // the left end of a bar. Among barlines, only SectionIntroRepeatBarline passes.
            if (m.IsBarline() && m.BarlineSuituableForLeftEndOfBar() || m == MarkType.SegnoStart || m == MarkType.FillerMark || m == MarkType.Text || m == MarkType.SectionIndicator || m == MarkType.HideEnd)
            {
                return true;
            }
            else return false;
        }





        /// <summary>
        /// Where the Mark.Appropriate flag is passed on by the parent automatically, their muso properties will be reset (in ArrangeMarks), so the copied mark will not be removed on screen.
        ///  On the other extreme: not allowed means that 2 clefs should not appear under/near to each other
        /// Only useful with page-bottom marks?
        /// </summary>
        public static bool NotAllowedTwoOfRelatedOnSameBeat(this MarkType mt)
        {
            // Covers the pedal, crescendo, accidental, segno (220) and section-coda (230) classes,
            // plus filler marks, clefs and barlines.
            bool condition_1 = MarkTypesAreRelated(mt, MarkType.PedalUp) 
                               || mt == MarkType.FillerMark || 
                               mt.IsClef() ||  
                               MarkTypesAreRelated(mt, MarkType.Crescendo) ||  
                               mt.IsAccidental() ||  mt.IsBarline() ||  MarkTypesAreRelated(mt, MarkType.SectionCoda) || 
                               MarkTypesAreRelated(mt, MarkType.Segno);
                               


            // The if/else only returns condition_1 unchanged.
            if (condition_1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Used in Base.Add() when Stave.Add returns -1, because of splitting the muso - mirroring the ticks of the barline on the other staves too
        /// </summary>
        public static bool IsSplittingMark(this MarkType m)
        {
            // Clefs, the breath, caesura and fermata group, filler marks and class 220 (Segno,
            // SegnoStart, CodaStart) count as splitting marks.
            if (m.IsClef() || m == MarkType.BreathMark || m == MarkType.Caesura || m == MarkType.Fermata || m == MarkType.FillerMark || m.MarkTypesAreRelated(MarkType.Segno))
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Only plausible with standlone bottom muso marks. IsAllowedToFallOnLastBeatOfBar_NotStandalone is similar, but the barlines are not length 0 (non-standalone)
        /// </summary>
        public static bool IsAllowedToFallOnLastBeatOfBar(this MarkType m)
        {
            // Allows breath, caesura, barline, clef and both section classes, 220 and 230, on the
            // last beat.
            if (m == MarkType.BreathMark || m == MarkType.Caesura || m.IsBarline() || m.MarkTypesAreRelated(MarkType.SectionCoda) || MarkTypesAreRelated(m, MarkType.Segno) || m.IsClef())
            {
                return true;
            }
            else
            {
                return false;
            }
        }






        public static bool IsAllowed_BeatTo_ToBeOnLastBeatOfBar(this MarkType m)
        {
            // Widens IsAllowedToFallOnLastBeatOfBar with class 190, which adds SectionIndicator as
            // well as Text.
            if (m.IsAllowedToFallOnLastBeatOfBar() || m.MarkTypesAreRelated(MarkType.Text))
            {
                return true;
            }
            else
            {
                return false;
            }
        }




        /// <summary>
        /// Imposes strict control over adding a few times the same mark at the same position. The dynamic symbols are too numerous in my mind, so I have not included them yet. Only as an optimisation.
        /// </summary>
        public static bool IsNOTAllowedOnOrBeforeBeat1_ExcludingStartOfNewRow(this MarkType m)
        {
            // Only clefs answer true.
            if (m.IsClef())
            {
                return true;
            }
            else
            {
                return false;
            }
        }






        /// <summary>
        /// Main page internal function
        /// </summary>
        public static bool MoveToNewBarEndOnTSChange(this MarkType m)
        {
            // Barlines and class 230 (SectionCoda, SectionSegno) follow the bar end when the time
            // signature changes.
            if (m.IsBarline() || m.MarkTypesAreRelated(MarkType.SectionCoda))
            {
                return true;
            }
            else return false;
        }




        public static bool OnlyOffsetByParentsDeps(this MarkType m)
        {
            // True for the whole bracket class 60, covering round and curved, open and closed.
            return MarkTypesAreRelated(MarkType.OpenRoundBracket, m);
        }

        /// <summary>
        /// Parameter oldRightBarline is the last barline of the bar (int Mus[this.BarNr].Last()) and currRightBar is where the insertion will be done (Mus[this.BarNr])
        /// newRightBarline and newLeftBarline have to be inserted exactly consequitively in the order given in the other file.
        /// </summary>
        public static void SplitBarline(this MarkType oldRightBarline, MarkType currRightBarline, out MarkType newRightBarline, out MarkType newLeftBarline)
        {
            // Only the two types that BarlineMustBeSplit reports can be split. Every other value
            // throws, so both out parameters are set on every path that returns.
            switch (oldRightBarline)
            {
                case MarkType.BackLineRepeat:
                    // A combined repeat splits into a backward-repeat end followed by a
                    // forward-repeat start. MergeBarline turns this exact pair back into
                    // BackLineRepeat.
                    newRightBarline = MarkType.FinalDoubleBarline;
                    newLeftBarline = MarkType.SectionIntroRepeatBarline;
                    break;

                case MarkType.SectionIntroRepeatBarline:
                    // The forward repeat always moves to the left side of the new bar, and the
                    // right side takes a barline chosen from currRightBarline.
                    newLeftBarline = MarkType.SectionIntroRepeatBarline;
                    if (currRightBarline == MarkType.UpDownBarline)
                    {
                        newRightBarline = MarkType.UpDownBarline;
                    }
                    else if (currRightBarline == MarkType.BarlineDashed)
                    {
                        newRightBarline = MarkType.BarlineDashed;
                    }
                    else if (currRightBarline == MarkType.ToCodaBarline) // only one of the last 4 cases can be possible...
                    {
                        newRightBarline = MarkType.ToCodaBarline;
                    }
                    else
                    {
                        // Any other current right barline, UpBarline included, is replaced by a
                        // DoubleBarline.
                        newRightBarline = MarkType.DoubleBarline;
                    }
                    break;
                default:
                    throw new NotSupportedException("Mark type not splittable");
            }
        }


        /// <summary>
        /// Reverses SplitBarline for the BackLineRepeat case. For any other pair the left barline
        /// wins and the right one is dropped.
        /// </summary>
        public static MarkType MergeBarline(MarkType oldRightBarline, MarkType oldLeftBarline)
        {
            if (oldRightBarline == MarkType.FinalDoubleBarline && oldLeftBarline == MarkType.SectionIntroRepeatBarline)
            {
                return MarkType.BackLineRepeat; //the only mergeable case.
            }
            return oldLeftBarline;
        }



        /// <summary>
        /// Only the forward-repeat start may sit at the left edge of a bar.
        /// </summary>
        public static bool BarlineSuituableForLeftEndOfBar(this MarkType m)
        {
            if (m == MarkType.SectionIntroRepeatBarline)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// The same two types that SplitBarline accepts.
        /// </summary>
        public static bool BarlineMustBeSplit(this MarkType m)
        {
            if (m == MarkType.BackLineRepeat || m == MarkType.SectionIntroRepeatBarline)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// FinalDoubleBarline counts as a backward repeat because SplitBarline uses it as the right
        /// half of a BackLineRepeat.
        /// </summary>
        public static bool BarlineRepeatsBackward(this MarkType m)
        {
            if (m == MarkType.BackLineRepeat || m == MarkType.FinalDoubleBarline)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// BackLineRepeat repeats both ways and SectionIntroRepeatBarline forward only, so
        /// BackLineRepeat answers true to both this and BarlineRepeatsBackward.
        /// </summary>
        public static bool BarlineRepeatsForward(this MarkType m)
        {
            if (m == MarkType.BackLineRepeat || m == MarkType.SectionIntroRepeatBarline)
            {
                return true;
            }
            return false;
        }

        public static bool BarlineRepeatsForwardOrBackward(this MarkType m)
        {
            // True for BackLineRepeat, FinalDoubleBarline and SectionIntroRepeatBarline.
            if (m.BarlineRepeatsBackward() || m.BarlineRepeatsForward())
                return true;
            else return false;
        }

        public static bool BarlineSuituableForLeftEndOfRow(this MarkType m)
        {
            // Plain, final and backward-repeat barlines cannot start a row; the other five
            // barlines can.
            switch (m)
            {
                case MarkType.UpBarline:
                    return false;
                case MarkType.DoubleBarline:
                    return true;
                case MarkType.FinalDoubleBarline:
                    return false;
                case MarkType.BackLineRepeat:
                    return false;
                case MarkType.SectionIntroRepeatBarline:
                    return true;
                case MarkType.UpDownBarline:
                    return true;
                case MarkType.BarlineDashed:
                    return true;
                case MarkType.ToCodaBarline:
                    return true;
                default:
                    // Non-barline marks throw here, so callers need to filter with IsBarline
                    // first.
                    throw new NotSupportedException("Mark type not supported in this version"); //because not very sure about the value of this variable (used in drawing too), the exception is thrown.
            }
        }

        /// <summary>
        /// Unlike the left-end test, this never throws. Any mark other than the two split types,
        /// including non-barlines, answers true.
        /// </summary>
        public static bool BarlineSuituableForRightEndOfRow(this MarkType m)
        {
            if (m == MarkType.BackLineRepeat || m == MarkType.SectionIntroRepeatBarline)
            {
                return false;
            }
            return true;
        }




        // used in SymbolsAndProcessors
        public static bool MarkTypeIsAllowedDiffTimingVals(this MarkType m)
        {
            // Spanning marks (ties, slurs, hairpins, tempo changes), text, section marks and
            // HideEnd may have differing timing values.
            switch (m)
            {
                case MarkType.None:
                    return true;
                case MarkType.Tie:
                    return true;

                case MarkType.Slur:
                    return true;

                case MarkType.Crescendo:
                    return true;
                case MarkType.Decrescendo:
                    return true;

                case MarkType.TempoChange:
                    return true;
                case MarkType.AbsoluteBPMChange:
                    return true;
                case MarkType.Accelerando:
                    return true;
                case MarkType.Ritardando:
                    return true;

                case MarkType.SectionIndicator:
                    return true;
                case MarkType.Text:
                    return true;

                case MarkType.HideEnd:
                    return true;

                case MarkType.HideBeginStart:
                    // Both hide-begin cases break out of the switch to the final return false,
                    // which gives the same answer as the default.
                    break;

                case MarkType.HideBeginEnd:
                    break;

                default:
                    return false;
            }

            return false;
        }



        /// <summary>
        /// Assigns each MarkType a group number. The numbers are only ever compared for equality,
        /// through MarkTypesAreRelated and direct class checks, so only which marks share a number
        /// matters.
        /// </summary>
        public static short ToMarkClass(this MarkType m)
        {
            switch (m)
            {
                case MarkType.None:
                    return 0;
                case MarkType.StickingMark_Left:
                    return 10;
                case MarkType.StickingMark_Right:
                    return 10;
                case MarkType.UpBowStroke:
                    return 10;
                case MarkType.DownBowStroke:
                    return 10;
                case MarkType.PedalDown:
                    return 20;
                case MarkType.PedalUp:
                    return 20;
                case MarkType.TripletStart:
                    return 30;
                case MarkType.TripletEnd:
                    return 30;
                case MarkType.DoubleNoteTupletStart:
                    return 30;
                case MarkType.DoubleNoteTupletEnd:
                    return 30;
                case MarkType.Crescendo:
                    return 40;
                case MarkType.Decrescendo:
                    return 40;
                case MarkType.Accent:
                    return 50;
                case MarkType.AntiAccent:
                    return 50;
                case MarkType.Staccato:
                    return 50;
                case MarkType.Staccatissimo:
                    return 50;
                case MarkType.StrongMarcato:
                    return 50;
                case MarkType.Tenuto:
                    return 50;
                case MarkType.OpenCurvedBracket:
                    return 60;
                case MarkType.ClosedCurvedBracket:
                    return 60;
                case MarkType.OpenRoundBracket:
                    return 60;
                case MarkType.ClosedRoundBracket:
                    return 60;
                case MarkType.TimeSignature:
                    return 70;
                case MarkType.Duration_Dot:
                    return 80;
                case MarkType.TempoChange:
                    return 90;
                case MarkType.AbsoluteBPMChange:
                    return 90;
                case MarkType.Accelerando:
                    return 90;
                case MarkType.Ritardando:
                    return 90;
                case MarkType.OpenUpHat:
                    return 100;
                case MarkType.HalfOpenUpHat:
                    return 100;
                case MarkType.ClosedUpHat:
                    return 100;
                case MarkType.SnapPizzicato:
                    return 100;
                case MarkType.Tie:
                    return 110;
                case MarkType.Slur:
                    return 110;
                // class 120, barline
                case MarkType.DoubleBarline:
                    return 120;
                case MarkType.UpBarline:
                    return 120;
                case MarkType.BackLineRepeat:
                    return 120;
                case MarkType.FinalDoubleBarline:
                    return 120;
                case MarkType.SectionIntroRepeatBarline:
                    return 120;
                case MarkType.UpDownBarline:
                    return 120;
                case MarkType.BarlineDashed:
                    return 120;
                case MarkType.ToCodaBarline:
                    return 120;
                case MarkType.TabBeat:
                    return 130;
                // class 140, clef
                case MarkType.Treble:
                    return 140;
                case MarkType.Bass:
                    return 140;
                case MarkType.SubBass:
                    return 140;
                case MarkType.French:
                    return 140;
                case MarkType.Percussion:
                    return 140;
                case MarkType.Alto:
                    return 140;
                case MarkType.Bass_8va:
                    return 140;
                case MarkType.Bass_8vb:
                    return 140;
                case MarkType.Baritone:
                    return 140;
                case MarkType.Tenor:
                    return 140;
                case MarkType.OldTenor:
                    return 140;
                case MarkType.OldBass:
                    return 140;
                case MarkType.Soprano:
                    return 140;
                case MarkType.MezzoSoprano:
                    return 140;
                case MarkType.Fermata:
                    return 150;
                case MarkType.BreathMark:
                    return 150;
                case MarkType.Caesura:
                    return 150;
                // Class 160, Accidentals
                case MarkType.Flat:
                    return 160;
                case MarkType.Sharp:
                    return 160;
                case MarkType.Natural:
                    return 160;
                case MarkType.DoubleFlat:
                    return 160;
                case MarkType.DoubleSharp:
                    return 160;
                case MarkType.FillerMark:
                    return 170;
                case MarkType.Mordent:
                    return 180;
                case MarkType.InvertedMordent:
                    return 180;
                case MarkType.Gruppetto:
                    return 180;
                case MarkType.SectionIndicator:
                    return 190;
                case MarkType.Text:
                    return 190;
                case MarkType.HideEnd:
                    return 200;
                case MarkType.HideBeginStart:
                    return 210;
                case MarkType.HideBeginEnd:
                    return 210;
                case MarkType.Segno:
                    return 220;
                case MarkType.SegnoStart:
                    return 220;
                case MarkType.CodaStart:
                    return 220;
                case MarkType.SectionCoda:
                    return 230;
                case MarkType.SectionSegno:
                    return 230;
                default:
                    // Any MarkType not listed throws. Every predicate built on ToMarkClass
                    // inherits this, so a new enum member needs a case here.
                    throw new NotSupportedException("MarkType type not supported in this version");
            }
        }




        public static bool MarkTypesAreRelated(this MarkType m1, MarkType m2)
        {
            // For example, Flat and Sharp both map to 160 and so are related, while PedalUp (20)
            // and TripletStart (30) are not.
            return m1.ToMarkClass() == m2.ToMarkClass(); // not adjacency (no m1 + 1 = m2)!
        }

        // used in Mark.AlertClef()
        public static MarkType[] RelatedClefTypes(this MarkType m)
        {
            // Groups clefs into narrower families than class 140. Each returned array includes the
            // input clef, and a fresh array is allocated on every call.
            switch (m)
            {
                case MarkType.Treble:
                    return new MarkType[] { MarkType.Treble };

                case MarkType.Bass:
                case MarkType.French:
                case MarkType.Percussion:
                case MarkType.SubBass:
                case MarkType.Alto:
                    return new MarkType[] { MarkType.Bass, MarkType.Percussion, MarkType.Alto, MarkType.SubBass, MarkType.French };

                case MarkType.Bass_8va:
                case MarkType.Bass_8vb:
                    return new MarkType[] { MarkType.Bass_8va, MarkType.Bass_8vb };

                case MarkType.Baritone:
                    return new MarkType[] { MarkType.Baritone };

                case MarkType.Tenor:
                case MarkType.OldTenor:
                case MarkType.OldBass:
                case MarkType.Soprano:
                case MarkType.MezzoSoprano:
                    return new MarkType[] { MarkType.Tenor, MarkType.Soprano, MarkType.MezzoSoprano, MarkType.OldTenor, MarkType.OldBass };

                default:
                    // Non-clef marks throw.
                    throw new NotSupportedException("MarkType type not supported in this version");
            }
        }

        /// <summary>
        /// Picks barlines by IsBarline, not by name: most barline names (UpBarline, DoubleBarline,
        /// ToCodaBarline) do not start with "Barline".
        /// </summary>
        public static List<MarkType> GetMarkTypesBarlineTypes()
        {
            List<MarkType> list = new List<MarkType>();
            // Each enum value is cast through int, so the element order follows whatever GetValues
            // yields.
            foreach (int item in SiverlightBridgingExtensions.GetValues(typeof(MarkType)))
            {
                MarkType m = (MarkType)item;
                // IsBarline is a direct comparison, so this loop does not throw for MarkType
                // values that ToMarkClass leaves unclassified.
                if (m.IsBarline())
                {
                    list.Add(m);
                }
            }
            return list;
        }

        public static MarkType[] GetMarkTypesClefTypes()
        {
            // IsClef goes through ToMarkClass, so any MarkType value without a class makes this
            // call throw instead of skipping it.
            return SiverlightBridgingExtensions.GetValues(typeof(MarkType)).Select(a => (MarkType)a).Where(a => IsClef(a)).ToArray();
        }




        /// <summary>
        /// Direction should not be specified for attached type marks when they are attached to stems
        /// </summary>
        public static AutoArrangeDirection ToAutoArrangeDirection(this ArrangeDirection_Mark ad, StemDirection sd)
        {
            // Turns a mark's preferred arrangement into a concrete side. The alternating modes
            // depend on stem direction: with the stem up, AlternateUpDown goes Above and
            // AlternateDownUp goes Below.
            switch (ad)
            {
                case ArrangeDirection_Mark.Default:
                    return AutoArrangeDirection.Default; // Noteheads - handled in Mark.TryToPrefferedDirectionIfAllowed() to return NoSpaceEitherSide;

                case ArrangeDirection_Mark.AlternateUpDown:
                    if (sd == StemDirection.Up)
                    {
                        return AutoArrangeDirection.Above;
                    }
                    else
                    {
                        return AutoArrangeDirection.Below;
                    }

                case ArrangeDirection_Mark.AlternateDownUp:
                    if (sd == StemDirection.Up)
                    {
                        return AutoArrangeDirection.Below;
                    }
                    else
                    {
                        return AutoArrangeDirection.Above;
                    }

                case ArrangeDirection_Mark.Above:
                    return AutoArrangeDirection.Above;

                case ArrangeDirection_Mark.Below:
                    return AutoArrangeDirection.Below;

                case ArrangeDirection_Mark.LeftRight:
                    // The horizontal modes take their first side: LeftRight gives Left and
                    // RightLeft gives Right.
                    return AutoArrangeDirection.Left;

                case ArrangeDirection_Mark.RightLeft:
                    return AutoArrangeDirection.Right;

                default:
                    // Any unlisted ArrangeDirection_Mark value falls back to Default instead of
                    // throwing.
                    return AutoArrangeDirection.Default;

            }
        }




        public static string ToHumanReadableName(this MarkType mt)
        {
            // Gives display labels for the listed marks.
            switch (mt)
            {
                case MarkType.None:
                    return "None";
                case MarkType.TimeSignature:
                    return "Time Signature";
                case MarkType.Duration_Dot:
                    return "Duration Dot";
                case MarkType.OpenUpHat:
                    return "Open Hi-Hat";
                case MarkType.HalfOpenUpHat:
                    return "Half-Open Hi-Hat";
                case MarkType.ClosedUpHat:
                    return "Closed Hi-Hat";
                case MarkType.Tie:
                    return "Tie";
                case MarkType.Slur:
                    return "Slur";
                case MarkType.Accent:
                    return "Accent";
                    case MarkType.Crescendo:
                    return "Crescendo";
                case MarkType.Decrescendo:
                    return "Decrescendo";
                case MarkType.AntiAccent:
                    return "Anti-Accent";
                case MarkType.Staccato:
                    return "Staccato";
                case MarkType.Staccatissimo:
                    return "Staccatissimo";
                case MarkType.StrongMarcato:
                    return "Strong Marcato";
                case MarkType.Tenuto:
                    return "Tenuto";
                case MarkType.SnapPizzicato:
                    return "Snap Pizzicato";
                case MarkType.Fermata:
                    return "Fermata";
                case MarkType.BreathMark:
                    return "Breath Mark";
                case MarkType.Caesura:
                    return "Caesura";
                case MarkType.StickingMark_Left:
                    return "Sticking Mark (Left)";
                case MarkType.StickingMark_Right:
                    return "Sticking Mark (Right)";
                case MarkType.PedalDown:
                    return "Pedal Down";
                case MarkType.PedalUp:
                    return "Pedal Up";
                case MarkType.UpBowStroke:
                    return "Up Bow";
                case MarkType.DownBowStroke:
                    return "Down Bow";
                case MarkType.Mordent:
                    return "Upper Mordent";
                case MarkType.InvertedMordent:
                    return "Lower Mordent";
                case MarkType.Gruppetto:
                    return "Gruppetto";
                case MarkType.Segno:
                    return "Coda";
                case MarkType.SegnoStart:
                    return "Coda";
                case MarkType.CodaStart:
                    return "Segno";
                default:
                    // Every other mark shows its enum member name, so barlines, clefs and
                    // accidentals display their identifiers as written.
                    return mt.ToString();
            }
        }






    }
}
