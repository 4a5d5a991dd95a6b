/*
 * Static extension helpers that classify and convert the program's notation enums: noteheads and
 * rests (Symbol), marks (MarkType), key signatures, text marks, arrange directions and pitches.
 * Most methods are fixed switch or equality tables. Many MarkType predicates are built on
 * ToMarkClass through MarkTypesAreRelated, so the class number a mark type is given decides which
 * groups it falls into, and an unmapped type makes those predicates throw. Rest durations go both
 * ways: Duration2RestSymbol_safe splits a beat count greedily into steps from a fixed list and
 * names each with Duration2RestSymbol, and Symbol2Duration_NoteOrRestOnly turns a symbol back into
 * beats. ToDeclaredName keeps a process-wide, lock-guarded cache of one name per enum value, which
 * ToHumanReadableName falls back on.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using DRWPF.SydeRio;
using ST.DRShared;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// The class holds no state except the declaredNames cache; every other member works only from
    /// its arguments and constants.
    /// </summary>
    public static class SymbolAndEnumMethods
    {
        //The Effectiveness of this is apparently dependant on the Reflection
        //Metadata Streams in your assemblies remaining intact. In other words,
        //this is not guaranteed to remain effective in future compilations.
        public static T[] GetEnumValues<T>() where T : struct, IConvertible
        {
            // Enum.GetValues yields one entry per declared name, so a value with several spellings
            // would appear more than once; Distinct keeps each value once, and the result follows
            // GetValues' order.
            return Enum.GetValues(typeof(T)).Cast<T>().Distinct().ToArray<T>();
        }

        public static string[] GetEnumStrings<T>()
        {
            // Public static fields of an enum type are its named members; the instance field that
            // holds an enum's value is excluded by the Static flag.
            var fieldInfo = typeof(T).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            // IsLiteral keeps only constants. An enum value with two spellings gives two names, so
            // this array can be longer than GetEnumValues' result for the same type. T is
            // unconstrained, so for a non-enum type this returns that type's public const names.
            return (from field in fieldInfo where field.IsLiteral select field.Name).ToArray();
        }

        /// <summary>
        /// Keyed by the boxed enum. Enum equality also compares the enum type, so equal numbers
        /// from different enums get separate entries. Entries are added and never removed.
        /// </summary>
        private static readonly Dictionary<Enum, string> declaredNames = new Dictionary<Enum, string>();

        /// <summary>
        /// The first name declared for the value. Where an enum gives a value other spellings as
        /// well, ToString may return any of them, so keys and state names are built from this one.
        /// A value with no name of its own (a combination of flags) gives ToString's text.
        /// </summary>
        public static string ToDeclaredName(this Enum e)
        {
            // Dictionary is not safe for concurrent writes, so the lookup and the insert both
            // happen under this lock, which also keeps two threads from adding the same key.
            lock (declaredNames)
            {
                string name;
                if (!declaredNames.TryGetValue(e, out name))
                {
                    // ToString's text is the fallback, kept when no field matches, as for a
                    // combination of flags.
                    name = e.ToString();
                    // The name taken is the first matching field in the order GetFields returns
                    // them; the loop stops at that first match.
                    foreach (var field in e.GetType().GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
                    {
                        // GetValue(null) reads the static field and returns it boxed as the same
                        // enum type, so Equals matches only on the same type and value.
                        if (e.Equals(field.GetValue(null)))
                        {
                            name = field.Name;
                            break;
                        }
                    }
                    // Reached only after TryGetValue missed while holding the lock, so Add cannot
                    // meet a duplicate key.
                    declaredNames.Add(e, name);
                }
                return name;
            }
        }

        /// <summary>
        /// Converts a duration in beats to a rest symbol. Rest4 is one beat, so Rest1 is 4 and
        /// Rest32 is 1/8. The three-halves values are dotted rests and map to the undotted symbol:
        /// 3/8 gives Rest16 (1/4 × 1.5), 3/2 gives Rest4, and 6 gives Rest1. Each test uses
        /// BeatsEqual rather than ==. The accepted values must match the possibleDurations list in
        /// Duration2RestSymbol_safe.
        /// </summary>
        public static Symbol Duration2RestSymbol(this float tupDuration)
        {
            if (tupDuration.BeatsEqual(1f / 8f))
            {
                return Symbol.Rest32;
            }
            else if (tupDuration.BeatsEqual(1f / 4f))
            {
                return Symbol.Rest16;
            }
            else if (tupDuration.BeatsEqual(3f / 8f))
            {
                return Symbol.Rest16;
            }
            else if (tupDuration.BeatsEqual(1f / 2f))
            {
                return Symbol.Rest8;
            }
            else if (tupDuration.BeatsEqual(3f / 4f))
            {
                return Symbol.Rest8;
            }
            else if (tupDuration.BeatsEqual(1f / 1f))
            {
                return Symbol.Rest4;
            }
            else if (tupDuration.BeatsEqual(3f / 2f))
            {
                return Symbol.Rest4;
            }
            else if (tupDuration.BeatsEqual(2f / 1f))
            {
                return Symbol.Rest2;
            }
            else if (tupDuration.BeatsEqual(3f / 1f))
            {
                return Symbol.Rest2;
            }
            else if (tupDuration.BeatsEqual(4f / 1f))
            {
                return Symbol.Rest1;
            }
            else if (tupDuration.BeatsEqual(6f / 1f))
            {
                return Symbol.Rest1;
            }
            else
            {
                // Any duration outside the eleven listed values ends here, for example 5 beats or
                // 1/16.
                throw new NotSupportedException("rest duration not supported in this version");
            }
        }

        /// <summary>
        /// Splits a rest length into rest symbols greedily, largest fitting step first. For 2.75
        /// the steps are 2 (Rest2) and then 0.75 (Rest8), and the remainder 0 ends the loop. For 7
        /// the steps are 6 (Rest1) and 1 (Rest4). matchingTupDurations keeps the beat value of each
        /// step next to its symbol, because a dotted step (0.75, 6) shares a symbol with an
        /// undotted one. With onlyReturnFirstVal set, only the largest step is returned.
        /// </summary>
        public static List<Symbol> Duration2RestSymbol_safe(this float tupRestDuration, bool onlyReturnFirstVal, out List<float> matchingTupDurations)
        {
            List<Symbol> resultList = new List<Symbol>();
            matchingTupDurations = new List<float>();
            // These eleven values are exactly the ones Duration2RestSymbol accepts; a value added
            // here but not there would throw in the loop. All of them are multiples of 1/8, which
            // a float holds exactly, so the subtraction on each pass leaves no rounding error.
            var possibleDurations = new float[11] { 1f / 8f, 1f / 4f, 3f / 8f, 1f / 2f, 3f / 4f, 1f / 1f, 1.5f, 2f / 1f, 3f / 1f, 4f / 1f, 6f / 1f };

            do
            {
                // Candidates are filtered with Beat1SmallerThanOrEqual against the remaining
                // duration, not with <=.
                var potentialRestValues = possibleDurations.Where(a => a.Beat1SmallerThanOrEqual(tupRestDuration));
                // The split stops when a remaining duration below 1/8 beat, including zero or a
                // negative value, leaves no candidate.
                if (!potentialRestValues.Any()) break;
                // Max picks the largest candidate. For a remaining 1.25 the candidates run up to
                // 1, so Rest4 is taken and 0.25 remains.
                float maxValue = potentialRestValues.Max();
                matchingTupDurations.Add(maxValue);
                resultList.Add(Duration2RestSymbol(maxValue));
                // A remainder that is not a multiple of 1/8, such as 1/16, leaves no candidate on
                // the next pass and is dropped without a symbol.
                tupRestDuration -= maxValue; 
            }
            while (tupRestDuration.BeatLargerThan(0f) && !onlyReturnFirstVal);
            return resultList;
        }

        /// <summary>
        /// Returns a symbol's length in beats. Whole-note heads and Rest1 give 4, half-note heads
        /// and Rest2 give 2, and the other rests follow Duration2RestSymbol in reverse. Short
        /// noteheads (o, x, triangle), None and any other symbol carry no length of their own and
        /// take defDur.
        /// </summary>
        public static float Symbol2Duration_NoteOrRestOnly(this Symbol symb, float defDur, bool dotted)
        {
            float dur;
            switch (symb)
            {
                case Symbol.o_1:
                case Symbol.x_1:
                case Symbol.triangle_1:
                    dur = 4;
                    break;
                case Symbol.o_2:
                case Symbol.x_2:
                case Symbol.triangle_2:
                    dur = 2;
                    break;
                case Symbol.Rest1:
                    dur = 4;
                    break;
                case Symbol.Rest2:
                    dur = 2;
                    break;
                case Symbol.Rest16:
                    dur = 1f / 4;
                    break;
                case Symbol.Rest32:
                    dur = 1f / 8;
                    break;
                case Symbol.Rest4:
                    dur = 1;
                    break;
                case Symbol.Rest8:
                    dur = 1f / 2;
                    break;
                default:
                    dur = defDur;
                    break;
            }

            // The dot is applied after the switch, so defDur is dotted too. Dotted Rest8 gives 0.5
            // × 1.5 = 0.75, which Duration2RestSymbol maps back to Rest8.
            if (dotted)
            {
                dur *= 1.5f;
            }

            return dur;
        }

        /// <summary>
        /// True for every notehead, false for None and for each rest. Any Symbol not listed throws,
        /// so a new Symbol member must be added here.
        /// </summary>
        public static bool ShouldHaveAStalk(this Symbol symbol)
        {
            bool result = true;
            switch (symbol)
            {
                case Symbol.None:
                    result = false;
                    break;
                case Symbol.o:
                    result = true;
                    break;
                case Symbol.o_1:
                case Symbol.x_1:
                case Symbol.triangle_1:
                    result = true;
                    break;
                case Symbol.o_2:
                case Symbol.x_2:
                case Symbol.triangle_2:
                    result = true;
                    break;
                case Symbol.Rest1:
                    result = false;
                    break;
                case Symbol.Rest16:
                    result = false;
                    break;
                case Symbol.Rest2:
                    result = false;
                    break;
                case Symbol.Rest32:
                    result = false;
                    break;
                case Symbol.Rest4:
                    result = false;
                    break;
                case Symbol.Rest8:
                    result = false;
                    break;
                case Symbol.triangle:
                    result = true;
                    break;
                case Symbol.x:
                    result = true;
                    break;
                default:
                    throw new NotSupportedException("Symbol type (" + symbol.ToString() + ") not supported in this version");
            }
            return result;
        }

        /// <summary>
        /// Whole-note heads still return true from ShouldHaveAStalk; this marks that their stalk is
        /// kept but not drawn.
        /// </summary>
        public static bool StalkShouldBeInvisible(this Symbol symbol)
        {
            return symbol.IsWholeNote();
        }

        /// <summary>
        /// None counts as a rest here. As in ShouldHaveAStalk, any unlisted Symbol throws, and
        /// ToWholeNoteEquiv and ToHalfNoteEquiv pass that exception on.
        /// </summary>
        public static bool IsRest(this Symbol symbol)
        {
            bool result = false;
            switch (symbol)
            {
                case Symbol.None:
                    result = true;
                    break;
                case Symbol.o:
                    result = false;
                    break;
                case Symbol.o_1:
                case Symbol.x_1:
                case Symbol.triangle_1:
                    result = false;
                    break;
                case Symbol.o_2:
                case Symbol.x_2:
                case Symbol.triangle_2:
                    result = false;
                    break;
                case Symbol.Rest1:
                    result = true;
                    break;
                case Symbol.Rest16:
                    result = true;
                    break;
                case Symbol.Rest2:
                    result = true;
                    break;
                case Symbol.Rest32:
                    result = true;
                    break;
                case Symbol.Rest4:
                    result = true;
                    break;
                case Symbol.Rest8:
                    result = true;
                    break;
                case Symbol.triangle:
                    result = false;
                    break;
                case Symbol.x:
                    result = false;
                    break;
                default:
                    throw new NotSupportedException("Symbol type (" + symbol.ToString() + ") not supported in this version");
            }
            return result;
        }

        /// <summary>
        /// Not an extension method. Only whole and half noteheads and the whole and half rests
        /// return true; quarter and shorter rests, short noteheads and None fall to the default
        /// false.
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
                case Symbol.Rest2:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Each notehead shape, whether short, half or whole, maps to its family, and triangle
        /// heads form the Percussion family. Everything else, including None and every rest, lands
        /// in Rest, so this method never throws.
        /// </summary>
        public static SymbolFamily GetSymbolFamily(this Symbol s)
        {
            if (s == Symbol.o || s == Symbol.o_1 || s == Symbol.o_2)
            {
                return SymbolFamily.Round;
            }

            if (s == Symbol.x || s == Symbol.x_1 || s == Symbol.x_2)
            {
                return SymbolFamily.X;
            }

            if (s == Symbol.triangle || s == Symbol.triangle_1 || s == Symbol.triangle_2)
            {
                return SymbolFamily.Percussion;
            }
            return SymbolFamily.Rest;
        }

        /// <summary>
        /// This and the next two predicates compare against one family each; none is true for a
        /// rest or None.
        /// </summary>
        public static bool IsRoundTypeNotehead(this Symbol s)
        {
            return s.GetSymbolFamily() == SymbolFamily.Round;
        }

        public static bool IsXTypeNotehead(this Symbol s)
        {
            return s.GetSymbolFamily() == SymbolFamily.X;
        }

        public static bool IsTriangleTypeNotehead(this Symbol s)
        {
            return s.GetSymbolFamily() == SymbolFamily.Percussion;
        }

        /// <summary>
        /// Keeps the length category and changes the shape. IsShortNote is true for rests and None,
        /// so those become o, not o_2 or o_1; the final return is reached only by whole-note heads.
        /// </summary>
        public static Symbol ToRoundTypeNotehead(this Symbol s)
        {
            if (s.IsShortNote())
            {
                return Symbol.o;
            }
            else if (s.IsHalfNote())
            {
                return Symbol.o_2;
            }
            return Symbol.o_1;
        }

        public static Symbol ToXTypeNotehead(this Symbol s)
        {
            if (s.IsShortNote())
            {
                return Symbol.x;
            }
            else if (s.IsHalfNote())
            {
                return Symbol.x_2;
            }
            return Symbol.x_1;
        }

        public static Symbol ToPercussionTypeNotehead(this Symbol s)
        {
            if (s.IsShortNote())
            {
                return Symbol.triangle;
            }
            else if (s.IsHalfNote())
            {
                return Symbol.triangle_2;
            }
            return Symbol.triangle_1;
        }

        /// <summary>
        /// SymbolFamily.Rest and any other family return the symbol unchanged, so a notehead is
        /// never turned into a rest here.
        /// </summary>
        public static Symbol ToFamily(this Symbol s, SymbolFamily sf)
        {
            switch (sf)
            {
                case SymbolFamily.Round:
                    return s.ToRoundTypeNotehead();
                case SymbolFamily.X:
                    return s.ToXTypeNotehead();
                case SymbolFamily.Percussion:
                    return s.ToPercussionTypeNotehead();
                default:
                    return s;
            }
        }

        /// <summary>
        /// The rest test has to come first: rests are in the Rest family and would otherwise fall
        /// through to o_1. Round heads and anything not X or triangle end at o_1.
        /// </summary>
        public static Symbol ToWholeNoteEquiv(this Symbol s)
        {
            if (s.IsRest())
            {
                return Symbol.Rest1;
            }
            else if (s.IsXTypeNotehead())
            {
                return Symbol.x_1;
            }
            else if (s.IsTriangleTypeNotehead())
            {
                return Symbol.triangle_1;
            }
            return Symbol.o_1;
        }

        /// <summary>
        /// Mirrors ToWholeNoteEquiv with the half-length symbols; the rest check must come first
        /// for the same reason.
        /// </summary>
        public static Symbol ToHalfNoteEquiv(this Symbol s)
        {
            if (s.IsRest())
            {
                return Symbol.Rest2;
            }
            else if (s.IsXTypeNotehead())
            {
                return Symbol.x_2;
            }
            else if (s.IsTriangleTypeNotehead())
            {
                return Symbol.triangle_2;
            }
            return Symbol.o_2;
        }

        /// <summary>
        /// Rests and None are returned as they are, since there is no single short rest to map to;
        /// noteheads of any length go to their short head.
        /// </summary>
        public static Symbol ToShortEquiv(this Symbol s)
        {
            if (s.IsXTypeNotehead())
            {
                return Symbol.x;
            }
            else if (s.IsTriangleTypeNotehead())
            {
                return Symbol.triangle;
            }
            else if (s.IsRoundTypeNotehead())
            {
                return Symbol.o;
            }
            return s;
        }

        /// <summary>
        /// A whole head of any of the three shapes; Rest1 is not included.
        /// </summary>
        public static bool IsWholeNote(this Symbol s)
        {
            return s == Symbol.o_1 || s == Symbol.x_1 || s == Symbol.triangle_1;
        }

        public static bool IsHalfNote(this Symbol s)
        {
            return s == Symbol.o_2 || s == Symbol.x_2  || s == Symbol.triangle_2;
        }

        /// <summary>
        /// Defined by exclusion, so every rest, None and any other non-notehead symbol count as
        /// short.
        /// </summary>
        public static bool IsShortNote(this Symbol s)
        {
            return !s.IsWholeNote() && !s.IsHalfNote();
        }

        /// <summary>
        /// Only notehead families count. Two rests, such as Rest4 and Rest8, return false even
        /// though GetSymbolFamily puts both in Rest.
        /// </summary>
        public static bool SymbolFamilyTypesSame(this Symbol s, Symbol s2)
        {
            if (s.IsRoundTypeNotehead() && s2.IsRoundTypeNotehead())
            {
                return true;
            }
            if (s.IsXTypeNotehead() && s2.IsXTypeNotehead())
            {
                return true;
            }
            if (s.IsTriangleTypeNotehead() && s2.IsTriangleTypeNotehead())
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// True for the seven listed flat key signatures and false for every other KeySigType.
        /// </summary>
        public static bool KSFlattensNotes(this KeySigType KSType)
        {
            return KSType == KeySigType.F_d || KSType == KeySigType.BFlat_g
                || KSType == KeySigType.EFlat_c || KSType == KeySigType.AFlat_f
                || KSType == KeySigType.DFlat_bFlat || KSType == KeySigType.GFlat_eFlat
                || KSType == KeySigType.CFlat_aFlat;
        }

        /// <summary>
        /// Three TextMarkType values are treated as free text; all others return false.
        /// </summary>
        public static bool IsFreeTextType(this TextMarkType tmt)
        {
            return tmt == TextMarkType.Free || tmt == TextMarkType.Volta || tmt == TextMarkType.Free_Centred;
        }

        /// <summary>
        /// Swaps left and right ghost brackets within the square or round kind. Any other mark,
        /// including one from the same class 60, throws.
        /// </summary>
        public static MarkType OppositeBracket(this MarkType markType)
        {
            if (markType == MarkType.GhostBrackets_Square_L)
            {
                return MarkType.GhostBrackets_Square_R;
            }
            else if (markType == MarkType.GhostBrackets_Square_R)
            {
                return MarkType.GhostBrackets_Square_L;
            }
            else if (markType == MarkType.GhostBracketsL)
            {
                return MarkType.GhostBracketsR;
            }
            else if (markType == MarkType.GhostBracketsR)
            {
                return MarkType.GhostBracketsL;
            }
            else
            {
                throw new NotSupportedException("Bracket type not a bracket, or not supported in this version");
            }
        }


        /// <summary>
        /// Class 160 covers Sharp, SharpDouble, Flat, FlatDouble and Natural.
        /// </summary>
        public static bool IsAccidental(this MarkType m)
        {
            return MarkTypesAreRelated(MarkType.Sharp, m);
        }

        /// <summary> True if we don't exclude this mark type from ShowExtra
        /// </summary>
        public static bool IsStandalone(this MarkType m)
        {
            // The default goes through IsClef and so through ToMarkClass, which throws on a
            // MarkType it does not map; such a type throws here instead of returning false.
            switch (m)
            {
                case MarkType.TimeSig:
                case MarkType.BreathMark:
                case MarkType.Caesura:
                    return true;
                case MarkType.KeySignature:
                    return true;
                case MarkType.Barline_Last:
                case MarkType.Barline_Normal:
                case MarkType.Barline_Repeat_Back:
                case MarkType.Barline_Repeat_BackAndForward:
                case MarkType.Barline_Repeat_Forward:
                case MarkType.Barline_Double:
                case MarkType.Barline_Double_Striped:
                case MarkType.Barline_Striped:
                    return true;
                case MarkType.TupBracketTop:
                case MarkType.TupBracketBottom:
                    return true;
                case MarkType.Volta_Standard:
                case MarkType.Volta_OpenEnded:
                    return true;
                case MarkType.MultiMeasuredRest:
                    return true;
                case MarkType.PedalDown:
                case MarkType.PedalUp:
                    return true;
                case MarkType.Crescendo:
                case MarkType.Decrescendo:
                    return true;
                case MarkType.Fermata:
                    return true;
                case MarkType.DropLine:
                case MarkType.DoNotDropLine:
                    return true;
                case MarkType.Coda:
                case MarkType.CodaB4Beat1:
                case MarkType.Segno:
                    return true;
                case MarkType.LyricalDash:
                case MarkType.None_Spacer:
                case MarkType.MIDI:
                    return true;
                case MarkType.RepeatBar:
                case MarkType.Repeat2Bars:
                    return true;
                default:
                    return m.IsClef();
            }
        }


        /// <summary>
        /// These three marks stand for whole bars of repeat or rest.
        /// </summary>
        public static bool InducesHideMode(this MarkType m)
        {
            return m == MarkType.RepeatBar || m == MarkType.Repeat2Bars || m == MarkType.MultiMeasuredRest;
        }

        /// <summary>
        /// Barlines, hide-mode marks, both voltas (class 190) and both drop-line marks are exempt.
        /// </summary>
        public static bool IsHideModeExempt(this MarkType m)
        {
            return m.IsBarline() || m.InducesHideMode()
                || MarkTypesAreRelated(m, MarkType.Volta_OpenEnded)
                 || m == MarkType.DoNotDropLine || m == MarkType.DropLine;
        }

        /// <summary>
        /// The same set as IsHideModeExempt minus InducesHideMode, so RepeatBar is exempt from hide
        /// mode but cannot appear with a multi-measure rest.
        /// </summary>
        public static bool CanAppearWithMMR(this MarkType m)
        {
            return m.IsBarline()
                || MarkTypesAreRelated(m, MarkType.Volta_OpenEnded)
                 || m == MarkType.DoNotDropLine || m == MarkType.DropLine;
        }

        /// <summary>
        /// Class 140 holds all fourteen clef types, octave-shifted ones included.
        /// </summary>
        public static bool IsClef(this MarkType m)
        {
            return MarkTypesAreRelated(MarkType.ClefAlto, m);
        }

        /// <summary>
        /// The same eight types that ToMarkClass puts in class 120, listed out; both lists have to
        /// change together.
        /// </summary>
        public static bool IsBarline(this MarkType m)
        {
            return m == MarkType.Barline_Last || m == MarkType.Barline_Normal || m == MarkType.Barline_Repeat_Back
                || m == MarkType.Barline_Repeat_BackAndForward || m == MarkType.Barline_Repeat_Forward
                || m == MarkType.Barline_Double || m == MarkType.Barline_Double_Striped || m == MarkType.Barline_Striped;
        }

        /// <summary>
        /// The same six articulation types as class 50, tested directly.
        /// </summary>
        public static bool IsDynamicGeneric(this MarkType m)
        {
            switch (m)
            {
                case MarkType.Accent:
                case MarkType.AntiAccent:
                case MarkType.Staccato:
                case MarkType.Staccatissimo:
                case MarkType.MarcatoStrong:
                case MarkType.Tenuto:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Class 50 articulations plus hi-hat, mordent, gruppetto, snap pizzicato and the four
        /// dynamic marks.
        /// </summary>
        public static bool IsGenericAutoA(this MarkType m)
        {
            switch (m)
            {
                case MarkType.Accent:
                case MarkType.HiHatClose:
                case MarkType.HiHatHalfOpen:
                case MarkType.HiHatOpen:
                case MarkType.MordentLower:
                case MarkType.MordentUpper:
                case MarkType.Gruppetto:
                case MarkType.AntiAccent:
                case MarkType.MarcatoStrong:
                case MarkType.Staccato:
                case MarkType.Staccatissimo:
                case MarkType.Tenuto:
                case MarkType.SnapPizzicato:
                case MarkType.DynamicMark_p:
                case MarkType.DynamicMark_mf:
                case MarkType.DynamicMark_f:
                case MarkType.DynamicMark_ff:
                    return true;
                default:
                    return false;
            }
        }

        public static bool StemDirectionFlipsImage(this MarkType mt)
        {
            switch (mt)
            {
                case MarkType.AntiAccent:
                case MarkType.MarcatoStrong:
                case MarkType.Staccatissimo:
                case MarkType.Fermata:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Class 110: Tie and Slur.
        /// </summary>
        public static bool IsAllowed2HaveParentsInOtherBars(this MarkType m)
        {
            return MarkTypesAreRelated(m, MarkType.Tie);
        }

        /// <summary>
        /// Negated list: ledger lines, duration dots, ties and slurs, ghost brackets (class 60),
        /// accidentals and class 30 (RimShot, CrossStick, Square_Small, Square) belong to a single
        /// note; every other mapped type is shared. An unmapped type throws in ToMarkClass before
        /// the test.
        /// </summary>
        public static bool IsSharedByAllNotesOnSameBeat(this MarkType m)
        {
            short markClass = ToMarkClass(m);
            return !(m == MarkType.LedgerLines || m == MarkType.Dot_dur
                || MarkTypesAreRelated(m, MarkType.Tie) || ToMarkClass(MarkType.GhostBrackets_Square_L) == markClass
                || m.IsAccidental() || ToMarkClass(MarkType.CrossStick) == markClass);
        }

        /// <summary>
        /// The same set as IsSharedByAllNotesOnSameBeat rejects, except LedgerLines. For every
        /// other type the two methods give opposite answers.
        /// </summary>
        public static bool MarkTypeMustBelongToSelectedMusObj(this MarkType marktype)
        {
            var markTypeClass = marktype.ToMarkClass();

            if (marktype == MarkType.Dot_dur
                || marktype.IsAccidental()
                || MarkTypesAreRelated(marktype, MarkType.Tie)
                || markTypeClass == MarkType.GhostBrackets_Square_L.ToMarkClass()
                || markTypeClass == MarkType.CrossStick.ToMarkClass())
            {
                return true;
            }

            return false;
        }

        /// <summary>Does a mark of this type drag-copy and cut/paste across to all staves when dragged in a given stave group context?
        /// </summary>
        public static bool ShouldAppearInEveryStave(this MarkType m)
        {
            // Barlines of every kind are included through IsBarline.
            return m == MarkType.Coda || m == MarkType.CodaB4Beat1 || m == MarkType.Fermata
                || m == MarkType.Segno
                || m == MarkType.Volta_OpenEnded
                || m == MarkType.Volta_Standard
                || m == MarkType.Caesura 
                || m == MarkType.DropLine
                || m == MarkType.DoNotDropLine

                || m.IsBarline();
        }
        /// <summary>Does a mark of this type drag-copy across to all staves when dragged vertically in the same staff, but not dragged horizontally?
        /// </summary>
        public static bool ShouldAppearInEveryStave_OfThisMusoOnly(this MarkType m)
        {
            // The class tests also pull in PedalDown (class 20) and Repeat2Bars (class 210), and
            // AttachesToTextMarks adds hairpins, lyrical dashes and spacers.
            return m == MarkType.BreathMark || m == MarkType.KeySignature || m.IsClef()
                || m == MarkType.TimeSig || MarkTypesAreRelated(m, MarkType.PedalUp) 
                || MarkTypesAreRelated(m, MarkType.RepeatBar) || m == MarkType.MultiMeasuredRest || m.AttachesToTextMarks();
        }

        /// <summary>
        /// Crescendo and Decrescendo through class 40, plus the two text spacers.
        /// </summary>
        public static bool AttachesToTextMarks(this MarkType m)
        {
            return MarkTypesAreRelated(m, MarkType.Crescendo) || m == MarkType.LyricalDash || m == MarkType.None_Spacer;
        }

        /// <summary>Individual stave can only have one of these types of mark. If they are placed on the same beat in more than one stave, they are linked across all staves.
        /// </summary>
        public static bool ShouldAppearOncePerStaveGroup(this MarkType m)
        {
            return m == MarkType.Fermata
                || m == MarkType.Coda || m == MarkType.CodaB4Beat1
                || m == MarkType.Segno
                || m == MarkType.Volta_OpenEnded
                || m == MarkType.Volta_Standard;
        }

        /// <summary>Marks passed to hiphatlayout
        /// </summary>
        public static bool ShouldHaveStemAsParent(this MarkType m, bool drumLayout)
        {
            // Always false unless drumLayout is set; then only the three hi-hat marks and snap
            // pizzicato qualify.
            return drumLayout && (m == MarkType.HiHatClose || m == MarkType.HiHatHalfOpen
                || m == MarkType.HiHatOpen || m == MarkType.SnapPizzicato);
        }

        /// <summary>
        /// Of the barlines, only Barline_Repeat_Forward passes BarlineSuituableForLeftEndOfBar, so
        /// it is the only barline allowed here.
        /// </summary>
        public static bool IsAllowedBeforeBeat1_Always(this MarkType m)
        {
            return (m.IsBarline() && m.BarlineSuituableForLeftEndOfBar())
                || (m == MarkType.CodaB4Beat1)
                || m == MarkType.KeySignature
                || m == MarkType.Volta_OpenEnded || m == MarkType.Volta_Standard
                || m == MarkType.MultiMeasuredRest;
        }

        /// <summary>Does doing some cutting and pasting over a drag-rectangle require that any two related marks that exist at the same position and beatfrom value must be split?
        /// Fundamental decision made that a 0-length ghostbracket should be the highest-strength split factor, obviously if these already exist, it doesn't matter anyway.
        /// (consequence of this is that you should do ghostbrackets cut and paste _last_, or get some weird results)
        /// </summary>
        public static bool NotAllowedTwoOfRelatedOnSameBeat(this MarkType mt)
        {
            // The related groups are pedals, key signature, clefs, hairpins, accidentals,
            // barlines, drop lines and coda/segno (class 220).
            return MarkTypesAreRelated(mt, MarkType.PedalUp) || mt == MarkType.KeySignature || mt.IsClef()
                || MarkTypesAreRelated(mt, MarkType.Crescendo)
                || mt.IsAccidental() || mt.IsBarline() || MarkTypesAreRelated(mt, MarkType.DoNotDropLine)
                  || MarkTypesAreRelated(mt, MarkType.Coda)
                ;
        }

        /// <summary>
        /// Class 220 brings in Coda, CodaB4Beat1 and Segno along with the listed single types.
        /// </summary>
        public static bool IsSplittingMark(this MarkType m)
        {
            return m.IsClef() || m == MarkType.BreathMark || m == MarkType.Caesura
                || m == MarkType.Fermata || m == MarkType.KeySignature || MarkTypesAreRelated(m, MarkType.Coda);
        }

        /// <summary>
        /// Two single marks, all barlines, both drop-line marks, the coda/segno class and all
        /// clefs.
        /// </summary>
        public static bool IsAllowedToFallOnLastBeatOfBar(this MarkType m)
        {
            return m == MarkType.BreathMark || m == MarkType.Caesura || m.IsBarline()
                || MarkTypesAreRelated(m, MarkType.DoNotDropLine) || MarkTypesAreRelated(m, MarkType.Coda)
                || m.IsClef();
        }

        /// <summary>
        /// MIDI plus both drop-line marks (class 230).
        /// </summary>
        public static bool IsNeverPublished(this MarkType m)
        {
            return m == MarkType.MIDI || MarkTypesAreRelated(m, MarkType.DoNotDropLine);
        }

        /// <summary>
        /// The last of a set of mutual marks needs only voltas and None_Spacer on the bar's last
        /// beat; any earlier one also needs it for every ranging mark. A Slur gives true when it is
        /// not the last of its mutuals and false when it is.
        /// </summary>
        public static bool BeatToMustBeOnLastBeatOfBar(this MarkType m, bool markIsLastofItsMutuals)
        {
            if (markIsLastofItsMutuals)
            {
                return BeatToMustBeOnLastBeatOfBar_Sub(m);
            }
            else
            {
                return BeatToMustBeOnLastBeatOfBar_Sub(m) || m.MustBeRangingMark();
            }
        }

        /// <summary>
        /// Voltas (class 190) and None_Spacer.
        /// </summary>
        private static bool BeatToMustBeOnLastBeatOfBar_Sub(MarkType m)
        {
            return MarkTypesAreRelated(m, MarkType.Volta_OpenEnded) || m == MarkType.None_Spacer;
        }
        /// <summary>
        /// Eight types; LyricalDash and None_Spacer range without being in any of the classes that
        /// MustHaveNonZeroBeatRange tests.
        /// </summary>
        public static bool MustBeRangingMark(this MarkType mt)
        {
            return mt == MarkType.Crescendo
                || mt == MarkType.Decrescendo
                || mt == MarkType.Volta_Standard
                || mt == MarkType.Volta_OpenEnded
                || mt == MarkType.Tie
                || mt == MarkType.Slur
                || mt == MarkType.None_Spacer
                || mt == MarkType.LyricalDash;
        }

        /// <summary>
        /// Hairpins (class 40), voltas (190) and ties/slurs (110) need a span; the text spacers may
        /// have zero length.
        /// </summary>
        public static bool MustHaveNonZeroBeatRange(this MarkType mt)
        {
            return MarkTypesAreRelated(mt, MarkType.Crescendo) || MarkTypesAreRelated(mt, MarkType.Volta_Standard)
                || MarkTypesAreRelated(mt, MarkType.Tie);
        }

        /// <summary>
        /// Only the two hairpin types, through class 40.
        /// </summary>
        public static bool RangingMark_TextRightMustMatchBeatRangingTo(this MarkType mt)
        {
            return MarkTypesAreRelated(mt, MarkType.Crescendo);
        }

        /// <summary>In the ST, clefs (and therefore any overrides) cannot appear before beat 1. Nowhere else are overrides prevented though.
        /// </summary>
        public static bool IsNOTAllowedOnOrBeforeBeat1_ExcludingStartOfNewRow(this MarkType m)
        {
            return m.IsClef();
        }

        /// <summary>
        /// All barlines plus both drop-line marks (class 230).
        /// </summary>
        public static bool MoveToNewBarEndOnTSChange(this MarkType m)
        {
            return m.IsBarline() || MarkTypesAreRelated(m, MarkType.DropLine);
        }

        /// <summary>Dependencies of this type of mark is offset themselves (not including any offset applied by the parent bar dependency, if any),
        /// whenever the drawn position of the mark changes position. This doesn't have to mean an override change: so for ranging marks their end is affected too.
        /// </summary>
        public static bool OnlyOffsetByParentsDeps(this MarkType m)
        {
            // True for all four ghost bracket types (class 60).
            return MarkTypesAreRelated(MarkType.GhostBrackets_Square_L, m);
        }

        /// <summary>
        /// Turns one barline into a right-end and a left-end pair. BackAndForward splits into Back
        /// on the right and Forward on the left, and currRightBarline is ignored. Forward keeps
        /// Forward on the left, and the right side keeps a current double or striped barline or
        /// becomes Normal. For example, old Forward with current Barline_Last gives Normal and
        /// Forward. Any other type throws, matching BarlineMustBeSplit.
        /// </summary>
        public static void SplitBarline(this MarkType oldRightBarline, MarkType currRightBarline, out MarkType newRightBarline, out MarkType newLeftBarline)
        {
            switch (oldRightBarline)
            {
                case MarkType.Barline_Repeat_BackAndForward:
                    {
                        newRightBarline = MarkType.Barline_Repeat_Back;
                        newLeftBarline = MarkType.Barline_Repeat_Forward;
                        break;
                    }
                case MarkType.Barline_Repeat_Forward:
                    newLeftBarline = MarkType.Barline_Repeat_Forward;
                    if (currRightBarline == MarkType.Barline_Double || currRightBarline == MarkType.Barline_Double_Striped || currRightBarline == MarkType.Barline_Striped)
                    {
                        newRightBarline = currRightBarline;
                    }
                    else
                    {
                        newRightBarline = MarkType.Barline_Normal;
                    }
                    break;

                default:
                    throw new NotSupportedException("Mark type not splittable");
            }
        }

        /// <summary>
        /// Undoes the BackAndForward split. Any other pair returns the left barline, and the right
        /// one is dropped from the result.
        /// </summary>
        public static MarkType MergeBarline(MarkType oldRightBarline, MarkType oldLeftBarline)
        {
            if (oldRightBarline == MarkType.Barline_Repeat_Back && oldLeftBarline == MarkType.Barline_Repeat_Forward)
            {
                return MarkType.Barline_Repeat_BackAndForward;
            }
            else
            {
                return oldLeftBarline;
            }
        }

        /// <summary>
        /// Only Barline_Repeat_Forward may open a bar; every other value, barline or not, returns
        /// false.
        /// </summary>
        public static bool BarlineSuituableForLeftEndOfBar(this MarkType m)
        {
            switch (m)
            {
                case MarkType.Barline_Repeat_Forward:
                    return true;
                default:
                    return false;
            }
        }

        public static bool BarlineMustBeSplit(this MarkType m)
        {
            switch (m)
            {
                case MarkType.Barline_Repeat_BackAndForward:
                case MarkType.Barline_Repeat_Forward:
                    return true;
                default:
                    return false;
            }
        }

        public static bool BarlineRepeatsBackward(this MarkType m)
        {
            switch (m)
            {
                case MarkType.Barline_Repeat_BackAndForward:
                case MarkType.Barline_Repeat_Back:
                    return true;
                default:
                    return false;
            }
        }

        public static bool BarlineRepeatsForward(this MarkType m)
        {
            switch (m)
            {
                case MarkType.Barline_Repeat_BackAndForward:
                case MarkType.Barline_Repeat_Forward:
                    return true;
                default:
                    return false;
            }

        }

        public static bool BarlineRepeatsForwardOrBackward(this MarkType m)
        {
            switch (m)
            {
                case MarkType.Barline_Repeat_BackAndForward:
                case MarkType.Barline_Repeat_Back:
                case MarkType.Barline_Repeat_Forward:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Any non-barline throws here, while BarlineSuituableForRightEndOfRow returns true for
        /// one.
        /// </summary>
        public static bool BarlineSuituableForLeftEndOfRow(this MarkType m)
        {
            switch (m)
            {
                case MarkType.Barline_Last:
                    return false;
                case MarkType.Barline_Normal:
                    return true;
                case MarkType.Barline_Repeat_Back:
                    return false;
                case MarkType.Barline_Repeat_BackAndForward:
                    return false;
                case MarkType.Barline_Repeat_Forward:
                    return true;
                case MarkType.Barline_Double:
                    return true;
                case MarkType.Barline_Double_Striped:
                    return true;
                case MarkType.Barline_Striped:
                    return true;
                default:
                    throw new NotSupportedException("Mark type not supported in this version");
            }
        }

        /// <summary>If in bar with normal barline, would need to add extra barline if mark changed to this type, and original mark should be moved to next bar
        /// </summary>
        public static bool BarlineSuituableForRightEndOfRow(this MarkType m)
        {
            // The default returns true, so a non-barline counts as suitable.
            switch (m)
            {
                case MarkType.Barline_Last:
                    return true;
                case MarkType.Barline_Normal:
                    return true;
                case MarkType.Barline_Repeat_Back:
                    return true;
                case MarkType.Barline_Repeat_BackAndForward:
                    return false;
                case MarkType.Barline_Repeat_Forward:
                    return false;
                case MarkType.Barline_Double:
                    return true;
                case MarkType.Barline_Double_Striped:
                    return true;
                case MarkType.Barline_Striped:
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>Parents can move widely without moving their dependencies (still moved by mutual positions etc, though)
        /// </summary>
        public static bool MarkTypeIsAllowedDiffTimingVals(this MarkType m)
        {
            // None is grouped here with the ranging and bar-length marks.
            switch (m)
            {
                case MarkType.None:
                case MarkType.Tie:
                case MarkType.Slur:
                    return true;
                case MarkType.Crescendo:
                case MarkType.Decrescendo:
                    return true;
                case MarkType.TupBracketTop:
                case MarkType.TupBracketBottom:
                case MarkType.TupText_Top:
                case MarkType.TupText_Bottom:
                    return true;
                case MarkType.None_Spacer:
                    return true;
                case MarkType.LyricalDash:
                    return true;
                case MarkType.Volta_Standard:
                case MarkType.Volta_OpenEnded:
                    return true;
                case MarkType.MultiMeasuredRest:
                    return true;
                case MarkType.RepeatBar:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>For marks of different types but from the same 'class'. This allows them to be interconverted regardless of type.
        /// </summary>
        public static short ToMarkClass(this MarkType m)
        {
            // Only equality between these numbers is used in this file; the grouped classes run
            // from 0 to 260 in steps of 10. Every type that passes through MarkTypesAreRelated or
            // the predicates built on it must have a case here, or that call throws.
            switch (m)
            {
                case MarkType.None:
                case MarkType.None_Spacer:
                    return 0;
                case MarkType.StickingL:
                case MarkType.StickingR:
                case MarkType.BowUpward:
                case MarkType.BowDownward:
                    return 10;
                case MarkType.PedalDown:
                case MarkType.PedalUp:
                    return 20;
                case MarkType.RimShot:
                case MarkType.CrossStick:
                case MarkType.Square_Small:
                case MarkType.Square:
                    return 30;
                case MarkType.Crescendo:
                case MarkType.Decrescendo:
                    return 40;
                case MarkType.Accent:
                case MarkType.AntiAccent:
                case MarkType.Staccato:
                case MarkType.Staccatissimo:
                case MarkType.MarcatoStrong:
                case MarkType.Tenuto:

                    return 50;
                case MarkType.GhostBracketsL:
                case MarkType.GhostBracketsR:
                case MarkType.GhostBrackets_Square_L:
                case MarkType.GhostBrackets_Square_R:
                    return 60;
                case MarkType.TimeSig:
                    return 70;
                case MarkType.Dot_dur:
                    return 80;
                case MarkType.TupBracketTop:
                case MarkType.TupBracketBottom:
                case MarkType.TupText_Top:
                case MarkType.TupText_Bottom:

                    return 90;
                case MarkType.HiHatOpen:
                case MarkType.HiHatHalfOpen:
                case MarkType.HiHatClose:
                case MarkType.SnapPizzicato:

                    return 100;
                case MarkType.Tie:
                case MarkType.Slur:

                    return 110;
                case MarkType.Barline_Normal:
                case MarkType.Barline_Last:
                case MarkType.Barline_Repeat_BackAndForward:
                case MarkType.Barline_Repeat_Back:
                case MarkType.Barline_Repeat_Forward:
                case MarkType.Barline_Double:
                case MarkType.Barline_Double_Striped:
                case MarkType.Barline_Striped:

                    return 120;
                case MarkType.LedgerLines:
                    return 130;
                case MarkType.ClefAlto:
                case MarkType.ClefBass:
                case MarkType.ClefBass8H:
                case MarkType.ClefBass8L:
                case MarkType.ClefBass15H:
                case MarkType.ClefBass15L:
                case MarkType.ClefNeutral1:
                case MarkType.ClefNeutral2:
                case MarkType.ClefTAB:
                case MarkType.ClefTreble:
                case MarkType.ClefTreble8H:
                case MarkType.ClefTreble8L:
                case MarkType.ClefTreble15H:
                case MarkType.ClefTreble15L:
                    return 140;
                case MarkType.Fermata:
                case MarkType.BreathMark:
                case MarkType.Caesura:
                    return 150;
                case MarkType.Sharp:
                case MarkType.SharpDouble:
                case MarkType.Flat:
                case MarkType.FlatDouble:
                case MarkType.Natural:
                    return 160;
                case MarkType.KeySignature:
                    return 170;
                case MarkType.MordentLower:
                case MarkType.MordentUpper:
                case MarkType.Gruppetto:
                    return 180;
                case MarkType.Volta_Standard:
                case MarkType.Volta_OpenEnded:
                    return 190;
                case MarkType.MultiMeasuredRest:
                    return 200;
                case MarkType.RepeatBar:
                case MarkType.Repeat2Bars:
                    return 210;
                case MarkType.Coda:
                case MarkType.CodaB4Beat1:
                case MarkType.Segno:
                    return 220;
                case MarkType.DropLine:
                case MarkType.DoNotDropLine:
                    return 230;
                case MarkType.MIDI:
                    return 240;
                case MarkType.LyricalDash:
                    return 250;
                case MarkType.DynamicMark_p:
                case MarkType.DynamicMark_mf:
                case MarkType.DynamicMark_f:
                case MarkType.DynamicMark_ff:
                    return 260;
                // Names the code tests for but never makes; each is a class of its own.
                case MarkType.ARPEGGIOBRACKET:
                case MarkType.ARPEGGIOARROW:
                case MarkType.REST:
                case MarkType.b_drum_notesize_and_unbeamedrests:
                case MarkType.NTrm:
                case MarkType.G8:
                case MarkType.Voicelabel:
                case MarkType.NOTESTEM_UPDOWN:
                case MarkType.NOTESTEM_DOWNUP:
                case MarkType.CURVEDSTEM:
                case MarkType.STRAIGHTSTEM:
                case MarkType.UNDULATINGARROW:
                case MarkType.GLISSANDO:
                case MarkType.b_line:
                case MarkType.b_dairesisonupperelement:
                case MarkType.b_invtrillsharp:
                case MarkType.b_trillnatur:
                case MarkType.b_invtrillnatur:
                case MarkType.ModulationMark:
                case MarkType.TimeSig_Mensural_3Proportion:
                case MarkType.TimeSig_Mensural_3Proportion_CutC:
                case MarkType.Modulation_Metric_NotaPrimam:
                case MarkType.ModulationMark_Hyper:
                case MarkType.ModulationMark_Super:
                case MarkType.NumberedTimeSig:
                case MarkType.Text:
                case MarkType.CrescendoHairpin:
                case MarkType.DecrescendoHairpin:
                    // Each name in this list gets a class of its own, computed from its enum
                    // value.
                    return (short)(1000 + (int)m);
                default:
                    // GetMarkTypesClefTypes sends every MarkType value through here, so an enum
                    // member missing from this switch makes that method throw as well.
                    throw new NotSupportedException("MarkType type not supported in this version");
            }
        }

        /// <summary>
        /// Both sides go through ToMarkClass, so an unmapped type on either side throws rather than
        /// comparing unequal.
        /// </summary>
        public static bool MarkTypesAreRelated(this MarkType m1, MarkType m2)
        {
            return m1.ToMarkClass() == m2.ToMarkClass();
        }

        /// <summary>
        /// A narrower grouping than IsClef: a clef together with its octave-shifted variants. Alto
        /// and TAB stand alone, and any non-clef throws.
        /// </summary>
        public static MarkType[] RelatedClefTypes(this MarkType m)
        {
            switch (m)
            {
                case MarkType.ClefAlto:
                    return new MarkType[] { MarkType.ClefAlto };
                case MarkType.ClefBass:
                case MarkType.ClefBass8H:
                case MarkType.ClefBass8L:
                case MarkType.ClefBass15H:
                case MarkType.ClefBass15L:
                    return new MarkType[] { MarkType.ClefBass, MarkType.ClefBass15H, MarkType.ClefBass15L,
                        MarkType.ClefBass8H, MarkType.ClefBass8L };
                case MarkType.ClefNeutral1:
                case MarkType.ClefNeutral2:
                    return new MarkType[] { MarkType.ClefNeutral1, MarkType.ClefNeutral2 };
                case MarkType.ClefTAB:
                    return new MarkType[] { MarkType.ClefTAB };
                case MarkType.ClefTreble:
                case MarkType.ClefTreble8H:
                case MarkType.ClefTreble8L:
                case MarkType.ClefTreble15H:
                case MarkType.ClefTreble15L:
                    return new MarkType[] { MarkType.ClefTreble, MarkType.ClefTreble15H, MarkType.ClefTreble15L,
                        MarkType.ClefTreble8H, MarkType.ClefTreble8L};
                default:
                    throw new NotSupportedException("MarkType type not supported in this version");
            }
        }

        public static List<MarkType> GetMarkTypesBarlineTypes()
        {
            List<MarkType> result = new List<MarkType>();
            foreach (string name in Enum.GetNames(typeof(MarkType)))
            {
                // Found by enum name prefix, so a new barline type has to keep the Barline_ prefix
                // or it will be missed. Names rather than values are read, because a value with
                // other spellings may print as any of them; each value is listed once, and only
                // barlines (other names of other marks may start the same way).
                MarkType mt1 = (MarkType)Enum.Parse(typeof(MarkType), name);
                // The name test runs first and && stops there, so IsBarline is only checked on
                // names with the prefix; result.Contains keeps out a second spelling of a value
                // already added.
                if (name.StartsWith("barline", StringComparison.OrdinalIgnoreCase) && mt1.IsBarline() && !result.Contains(mt1))
                {
                    result.Add(mt1);
                }
            }

            return result;
        }

        public static MarkType[] GetMarkTypesClefTypes()
        {
            // Every MarkType value reaches IsClef, and through it ToMarkClass; Distinct drops
            // repeats caused by multiple spellings.
            return Enum.GetValues(typeof(MarkType)).Cast<MarkType>().Distinct().Where(a => a.IsClef()).ToArray();
        }

        /// <summary>
        /// NoteheadEnd points away from the stem and StemEnd toward it. Down stems send NoteheadEnd
        /// up and StemEnd down; any StemDirection other than Down sends NoteheadEnd down and
        /// StemEnd up. Unlisted values end at DontMove.
        /// </summary>
        public static AutoArrangeDirection ToAutoArrangeDirection(this ArrangeDirection_Mark ad, StemDirection sd)
        {
            switch (ad)
            {
                case ArrangeDirection_Mark.DockOrDontMove:
                    return AutoArrangeDirection.DontMove;
                case ArrangeDirection_Mark.NoteheadEnd:
                    {
                        if (sd == StemDirection.Down)
                        {
                            return AutoArrangeDirection.UpOnly;
                        }
                        return AutoArrangeDirection.DownOnly;
                    }
                case ArrangeDirection_Mark.StemEnd:
                    {
                        if (sd != StemDirection.Down)
                        {
                            return AutoArrangeDirection.UpOnly;
                        }
                        return AutoArrangeDirection.DownOnly;
                    }
                case ArrangeDirection_Mark.AlwaysUp:
                    return AutoArrangeDirection.UpOnly;
                case ArrangeDirection_Mark.AlwaysDown:
                    return AutoArrangeDirection.DownOnly;
                case ArrangeDirection_Mark.AlwaysLeft:
                    return AutoArrangeDirection.LeftOnly;
                case ArrangeDirection_Mark.AlwaysRight:
                    return AutoArrangeDirection.RightOnly;
                default:
                    break;
            }
            return AutoArrangeDirection.DontMove;
        }

        /// <summary>
        /// Hand-written labels for common marks; CodaB4Beat1 shares the label "Coda". Other types
        /// fall back on ToDeclaredName, so a value with several spellings always shows the same
        /// one.
        /// </summary>
        public static string ToHumanReadableName(this MarkType mt)
        {
            switch (mt)
            {
                case MarkType.None:
                    return "None";
                case MarkType.TimeSig:
                    return "Time Signature";
                case MarkType.Dot_dur:
                    return "Duration Dot";
                case MarkType.HiHatOpen:
                    return "Open Hi-Hat";
                case MarkType.HiHatHalfOpen:
                    return "Half-Open Hi-Hat";
                case MarkType.HiHatClose:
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
                case MarkType.MarcatoStrong:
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

                case MarkType.StickingL:
                    return "Sticking Mark (Left)";
                case MarkType.StickingR:
                    return "Sticking Mark (Right)";

                case MarkType.PedalDown:
                    return "Pedal Down";
                case MarkType.PedalUp:
                    return "Pedal Up";

                case MarkType.BowUpward:
                    return "Up Bow";
                case MarkType.BowDownward:
                    return "Down Bow";

                case MarkType.MordentUpper:
                    return "Upper Mordent";
                case MarkType.MordentLower:
                    return "Lower Mordent";
                case MarkType.Gruppetto:
                    return "Gruppetto";

                case MarkType.Coda:
                    return "Coda";
                case MarkType.CodaB4Beat1:
                    return "Coda";
                case MarkType.Segno:
                    return "Segno";

                default:
                    return mt.ToDeclaredName();
            }
        }

        /// <summary>
        /// The same two types as DeletesWithMutualTextMark; the two names are separate predicates
        /// over one set.
        /// </summary>
        public static bool IsTextSpacer(this MarkType mt)
        {
            return mt == MarkType.LyricalDash || mt == MarkType.None_Spacer;
        }

        public static bool DeletesWithMutualTextMark(this MarkType mt)
        {
            return mt == MarkType.None_Spacer || mt == MarkType.LyricalDash;
        }

        /// <summary>Should always return with upper case on the first letter of every word
        /// </summary>
        public static string ToHumanReadableString(this Pitch p)
        {
            // The octave is dropped here and appended separately below.
            var simplePitch = PitchMethods_Base.Pitch2SimplePitch(p);
            string simplePitchStr;
            // These two simple pitches get fixed text instead of the spacing route in the else
            // branch.
            if (simplePitch == PitchSimple.g_1Sharp)
            {
                simplePitchStr = "G Sharp";
            }
            else if (simplePitch == PitchSimple.a)
            {
                simplePitchStr = "A";
            }
            else
            {
                simplePitchStr = simplePitch.ToString().InsertSpacesBeforeCapitalsAndNumbers();
                // Only the first character is upper-cased here; capitals on later words must
                // already be present in the enum name after spacing.
                simplePitchStr = simplePitchStr[0].ToString().ToUpperInvariant() + 
                    simplePitchStr.Substring(1);
            }

            // Builds, for example, "G Sharp" plus a space and the octave number.
            var fullStr = simplePitchStr + " " + ((int)p.PitchToOctaveNumber()).ToString();
            // Runs after the octave is added, so "G Sharp 3" would become "G# 3"; a "Sharp"
            // without a space before it is left alone.
            fullStr = fullStr.Replace(" Sharp", "#");
            return fullStr;
        }

        /// <summary>
        /// The number is PitchDifference_NoOctaves measured from Pitch.LowestPitchLegal.
        /// </summary>
        public static int PitchToOctaveNumber(this Pitch p)
        {
            return PitchMethods_Base.PitchDifference_NoOctaves(p, Pitch.LowestPitchLegal);
        }
    }
}
