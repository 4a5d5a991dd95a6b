/*
 * Converts between pitch numbers, pitch classes, key signatures and staff lines for a notation
 * model in which pitches run from 0 to 155 and reduce modulo 12 to a class from 0 to 11.
 * Key-signature methods walk a chain of cases that adds one accidental per key. The resulting
 * class lists are expanded across 13 octaves into sorted pitch sets. The static tables for line
 * drops, tonics and the natural pitches of C are created on first read and then reused. Stepping
 * methods move a pitch by one number toward either end and, depending on the method, either wrap
 * or clamp at the bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRWPF.SydeRio;

namespace ST.DRShared
{
    /// <summary>
    /// Has only static members; being abstract, it can be derived from but not instantiated
    /// directly.
    /// </summary>
    public abstract class PitchMethods_Base
    {
        /// <summary>
        /// Numeric bounds of the two pitch scales: a pitch class runs from 0 to 11 and a full pitch
        /// from 0 to 155, which is exactly 13 octaves of 12 (13 × 12 = 156 values). Lower numbers
        /// are the ones named higher, so subtracting one moves toward HighestPitch.
        /// </summary>
        private const short HighestPitch_Simple = 0;
        private const short LowestPitch_Simple = 11;
        private const short HighestPitch_Full = 0;
        private const short LowestPitch_Full = 155;

        /// <summary>
        /// Each entry pairs a semitone offset with the value GetLineDrops returns for it. The
        /// offsets sit in the Key and ascend from -11 to 12, and that ascending order is what lets
        /// GetLineDrops use First and Last as a rounding search.
        /// </summary>
        private static KeyValuePair<int, int>[] _lineDrops;
        internal static KeyValuePair<int, int>[] LineDrops
        {
            get
            {
                // Built on first read and then reused; nothing else assigns the backing field.
                if (_lineDrops == null)
                {
                    _lineDrops = new KeyValuePair<int, int>[14];

                    _lineDrops[0] = new KeyValuePair<int, int>(-11, -6);
                    _lineDrops[1] = new KeyValuePair<int, int>(-9, -5);
                    _lineDrops[2] = new KeyValuePair<int, int>(-7, -4);
                    _lineDrops[3] = new KeyValuePair<int, int>(-5, -3);
                    _lineDrops[4] = new KeyValuePair<int, int>(-4, -2);
                    _lineDrops[5] = new KeyValuePair<int, int>(-2, -1);
                    _lineDrops[6] = new KeyValuePair<int, int>(0, 0);
                    _lineDrops[7] = new KeyValuePair<int, int>(1, 1);
                    _lineDrops[8] = new KeyValuePair<int, int>(3, 2);
                    _lineDrops[9] = new KeyValuePair<int, int>(5, 3);
                    _lineDrops[10] = new KeyValuePair<int, int>(7, 4);
                    _lineDrops[11] = new KeyValuePair<int, int>(8, 5);
                    _lineDrops[12] = new KeyValuePair<int, int>(10, 6);
                    _lineDrops[13] = new KeyValuePair<int, int>(12, 7);
                }

                return _lineDrops;
            }
        }

        /// <summary>
        /// Per-clef upper bound on the staff line number. Every entry equals the alto value (-33)
        /// plus that clef's offset in LineOfMiddleC_CMaj; for example, bass is -33 - 4 = -37. The
        /// two tables and that switch must therefore change together.
        /// </summary>
        public static readonly Dictionary<MarkType, sbyte> HighestLegalLine
            = new Dictionary<MarkType, sbyte>()
            {
                { MarkType.ClefAlto,       -33 },
                { MarkType.ClefBass,       -37 },
                { MarkType.ClefBass15H,    -23 },
                { MarkType.ClefBass15L,    -51 },
                { MarkType.ClefBass8H,     -30 },
                { MarkType.ClefBass8L,     -44 },
                { MarkType.ClefNeutral1,   -27 },
                { MarkType.ClefNeutral2,   -27 },
                { MarkType.ClefTAB,        -27 },
                { MarkType.ClefTreble,     -29 },
                { MarkType.ClefTreble15H,  -15 },
                { MarkType.ClefTreble15L,  -43 },
                { MarkType.ClefTreble8H,   -22 },
                { MarkType.ClefTreble8L,   -36 }
            };

        /// <summary>
        /// Per-clef lower bound, built the same way from the alto value 37 plus the clef offset
        /// (treble 37 + 4 = 41). Each clef's range therefore spans 70 lines between the two tables.
        /// </summary>
        public static readonly Dictionary<MarkType, sbyte> LowestLegalLine
            = new Dictionary<MarkType, sbyte>()
            {
                { MarkType.ClefAlto,        37 },
                { MarkType.ClefBass,        33 },
                { MarkType.ClefBass15H,     47 },
                { MarkType.ClefBass15L,     19 },
                { MarkType.ClefBass8H,      40 },
                { MarkType.ClefBass8L,      26 },
                { MarkType.ClefNeutral1,    43 },
                { MarkType.ClefNeutral2,    43 },
                { MarkType.ClefTAB,         43 },
                { MarkType.ClefTreble,      41 },
                { MarkType.ClefTreble15H,   55 },
                { MarkType.ClefTreble15L,   27 },
                { MarkType.ClefTreble8H,    48 },
                { MarkType.ClefTreble8L,    34 }
            };

        /// <summary>
        /// Maps each listed key signature to a pitch class. Enharmonic pairs share one class; for
        /// example, both B_gSharp and CFlat_aFlat map to b. Reading an unlisted key through the
        /// indexer throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<DRWPF.SydeRio.KeySigType, PitchSimple> _tonicSimple;
        public static Dictionary<DRWPF.SydeRio.KeySigType, PitchSimple> TonicSimple
        {
            get
            {
                if (_tonicSimple == null)
                {
                    _tonicSimple = new Dictionary<DRWPF.SydeRio.KeySigType, PitchSimple>();
                    _tonicSimple.Add(DRWPF.SydeRio.KeySigType.A_fSharp, PitchSimple.a);
                    // AFlat_f maps to HighestPitchPossible, which is also one of the five classes
                    // HasAccidental treats as accidentals.
                    _tonicSimple.Add(DRWPF.SydeRio.KeySigType.AFlat_f, PitchSimple.HighestPitchPossible);
                    _tonicSimple.Add(DRWPF.SydeRio.KeySigType.B_gSharp, PitchSimple.b);
                    _tonicSimple.Add(DRWPF.SydeRio.KeySigType.BFlat_g, PitchSimple.aSharp);
                    _tonicSimple.Add(DRWPF.SydeRio.KeySigType.C_a, PitchSimple.c);
                    _tonicSimple.Add(DRWPF.SydeRio.KeySigType.CFlat_aFlat, PitchSimple.b);
                    _tonicSimple.Add(DRWPF.SydeRio.KeySigType.CSharp_aSharp, PitchSimple.cSharp);
                    _tonicSimple.Add(DRWPF.SydeRio.KeySigType.D_b, PitchSimple.d);
                    _tonicSimple.Add(DRWPF.SydeRio.KeySigType.DFlat_bFlat, PitchSimple.cSharp);
                    _tonicSimple.Add(DRWPF.SydeRio.KeySigType.E_cSharp, PitchSimple.e);
                    _tonicSimple.Add(DRWPF.SydeRio.KeySigType.EFlat_c, PitchSimple.dSharp);
                    _tonicSimple.Add(DRWPF.SydeRio.KeySigType.F_d, PitchSimple.f);
                    _tonicSimple.Add(DRWPF.SydeRio.KeySigType.FSharp_dSharp, PitchSimple.fSharp);
                    _tonicSimple.Add(DRWPF.SydeRio.KeySigType.G_e, PitchSimple.g);
                    _tonicSimple.Add(DRWPF.SydeRio.KeySigType.GFlat_eFlat, PitchSimple.fSharp);
                }
                return _tonicSimple;
            }
        }

        /// <summary>
        /// Uses the same keys as TonicSimple but maps them to full pitches with the 4 suffix. The
        /// enharmonic pairs again share one value; for instance, CSharp_aSharp and DFlat_bFlat both
        /// give cSharp4.
        /// </summary>
        private static Dictionary<DRWPF.SydeRio.KeySigType, Pitch> _tonic4;
        public static Dictionary<DRWPF.SydeRio.KeySigType, Pitch> Tonic4
        {
            get
            {
                if (_tonic4 == null)
                {
                    _tonic4 = new Dictionary<DRWPF.SydeRio.KeySigType, Pitch>();
                    _tonic4.Add(DRWPF.SydeRio.KeySigType.A_fSharp, Pitch.a4);
                    _tonic4.Add(DRWPF.SydeRio.KeySigType.AFlat_f, Pitch.gSharp4);
                    _tonic4.Add(DRWPF.SydeRio.KeySigType.B_gSharp, Pitch.b4);
                    _tonic4.Add(DRWPF.SydeRio.KeySigType.BFlat_g, Pitch.bFlat4);
                    _tonic4.Add(DRWPF.SydeRio.KeySigType.C_a, Pitch.c4);
                    _tonic4.Add(DRWPF.SydeRio.KeySigType.CFlat_aFlat, Pitch.b4);
                    _tonic4.Add(DRWPF.SydeRio.KeySigType.CSharp_aSharp, Pitch.cSharp4);
                    _tonic4.Add(DRWPF.SydeRio.KeySigType.D_b, Pitch.d4);
                    _tonic4.Add(DRWPF.SydeRio.KeySigType.DFlat_bFlat, Pitch.cSharp4);
                    _tonic4.Add(DRWPF.SydeRio.KeySigType.E_cSharp, Pitch.e4);
                    _tonic4.Add(DRWPF.SydeRio.KeySigType.EFlat_c, Pitch.eFlat4);
                    _tonic4.Add(DRWPF.SydeRio.KeySigType.F_d, Pitch.f4);
                    _tonic4.Add(DRWPF.SydeRio.KeySigType.FSharp_dSharp, Pitch.fSharp4);
                    _tonic4.Add(DRWPF.SydeRio.KeySigType.G_e, Pitch.g4);
                    _tonic4.Add(DRWPF.SydeRio.KeySigType.GFlat_eFlat, Pitch.fSharp4);
                }
                return _tonic4;
            }
        }

        /// <summary>
        /// Rounds the semitone offset to a listed LineDrops key and returns that key's value.
        /// Flattening keys round down, taking the last key not above the offset; other keys round
        /// up, taking the first key not below it. For offset 6, flattening finds key 5 and returns
        /// 3, otherwise it finds key 7 and returns 4, while an exact match such as 5 gives 3 either
        /// way. An offset below -11 when flattening, or above 12 when not, has no match, and Last
        /// or First throws InvalidOperationException.
        /// </summary>
        public static int GetLineDrops(int noSemitonesDeeperThanTonic, bool ksFlattens)
        {
            if (ksFlattens)
            {
                return LineDrops.Last(a => a.Key <= noSemitonesDeeperThanTonic).Value;
            }
            else
            {
                return LineDrops.First(a => a.Key >= noSemitonesDeeperThanTonic).Value;
            }
        }
        
        public static SByte LineOfMiddleC_CMaj(MarkType clefType, SByte lineOfClef)
        {
            SByte lineOfMiddleC_Default = lineOfClef;

            switch (clefType)
            {
                case MarkType.ClefAlto:
                    {
                        lineOfMiddleC_Default = lineOfMiddleC_Default;
                        break;
                    }
                case MarkType.ClefBass:
                    {
                        lineOfMiddleC_Default -= 4;
                        break;
                    }
                case MarkType.ClefBass15H:
                    {
                        lineOfMiddleC_Default += 10;
                        break;
                    }
                case MarkType.ClefBass15L:
                    {
                        lineOfMiddleC_Default -= 18;
                        break;
                    }
                case MarkType.ClefBass8H:
                    {
                        lineOfMiddleC_Default += 3;
                        break;
                    }
                case MarkType.ClefBass8L:
                    {
                        lineOfMiddleC_Default -= 11;
                        break;
                    }
                case MarkType.ClefNeutral1:
                    {
                        lineOfMiddleC_Default += 6;
                        break;
                    }
                case MarkType.ClefNeutral2:
                    {
                        lineOfMiddleC_Default += 6;
                        break;
                    }
                case MarkType.ClefTAB:
                    {
                        lineOfMiddleC_Default += 6;
                        break;
                    }
                case MarkType.ClefTreble:
                    {
                        lineOfMiddleC_Default += 4;
                        break;
                    }
                case MarkType.ClefTreble15H:
                    {
                        lineOfMiddleC_Default += 18;
                        break;
                    }
                case MarkType.ClefTreble15L:
                    {
                        lineOfMiddleC_Default -= 10;
                        break;
                    }
                case MarkType.ClefTreble8H:
                    {
                        lineOfMiddleC_Default += 11;
                        break;
                    }
                case MarkType.ClefTreble8L:
                    {
                        lineOfMiddleC_Default -= 3;
                        break;
                    }
                default:
                    {
                        throw new NotSupportedException("Mark is not a clef or MarkType not supported in this version");
                    }
            }
            return lineOfMiddleC_Default;
        }

        /// <summary>
        /// Holds every natural pitch in ascending numeric order: 7 classes times 13 octaves gives
        /// 91 entries. IncrementLines_CMaj binary-searches this array, which relies on the sorted
        /// order carried over from the SortedSet.
        /// </summary>
        private static Pitch[] _pitchesOfCMaj;
        public static Pitch[] PitchesOfCMaj
        {
            get
            {
                if (_pitchesOfCMaj == null)
                {
                    _pitchesOfCMaj = GetPitchesAll_CMaj(false).ToArray();
                }

                return _pitchesOfCMaj;
            }
        }

        /// <summary>
        /// Counts whole octaves between the two pitches. Integer division truncates toward zero, so
        /// 13 semitones give 1, 11 give 0 and -13 give -1.
        /// </summary>
        public static int PitchDifference_NoOctaves(Pitch p1, Pitch p2)
        {
            int result = PitchDifference_NoSemitones(p1, p2) / 12;

            return result;
        }

        /// <summary>
        /// Returns the signed distance p2 minus p1 in pitch numbers, which is positive when p2 has
        /// the larger number; for example, p1 = 40 and p2 = 45 give 5.
        /// </summary>
        public static short PitchDifference_NoSemitones(Pitch p1, Pitch p2)
        {
            short result = (short)((short)p2 - (short)p1);
            return result;
        }
        
        /// <summary>
        /// Moves a natural pitch by a count of natural steps. The pitch's index in PitchesOfCMaj
        /// plus the increment picks the result, so an index of 10 incremented by 3 returns entry
        /// 13. Because the array holds only naturals, each step skips the accidental numbers that
        /// lie between them.
        /// </summary>
        public static Pitch IncrementLines_CMaj(Pitch p, int noLines2Increment)
        {
            int lineOf_p = Array.BinarySearch(PitchesOfCMaj, p);

            // BinarySearch returns a negative value when the pitch is absent, that is, when its
            // class is not one of the seven naturals the array was built from.
            if (lineOf_p < 0)
            {
                throw new ArgumentException("The specified pitch must be one that has a default of the key signature, otherwise we do not know whether to sharpen or flatten it");
            }

            // No bounds check follows, so an index outside 0 to 90 makes the array access throw
            // IndexOutOfRangeException.
            lineOf_p += noLines2Increment;

            Pitch result = PitchesOfCMaj[lineOf_p];

            return result;
        }

        /// <summary>
        /// Reduces a pitch number modulo 12 to its class, so 26 gives 2 and 155 gives 11. The cast
        /// relies on PitchSimple numbering its classes 0 to 11 in step with Pitch.
        /// </summary>
        public static PitchSimple Pitch2SimplePitch(Pitch p)
        {
            PitchSimple result = (PitchSimple)((short)p % 12);
            return result;
        }

        /// <summary>
        /// Lists the same class in all 13 octaves by adding 12 each time, from p up to p + 144. For
        /// class 11 the last entry is 155, the final full pitch.
        /// </summary>
        public static Pitch[] SimplePitch2Pitches(PitchSimple p)
        {
            Pitch[] result = new Pitch[13];
            Pitch movingP = (Pitch)p;

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = movingP;
                movingP = (Pitch)((short)movingP + 12);
            }

            return result;
        }

        /// <summary>
        /// Removes an accidental from a pitch class by one step. Flattening keys take the number
        /// one less and other keys the number one more, while natural classes come back unchanged.
        /// </summary>
        public static PitchSimple RemoveAccidental(PitchSimple p, bool kFlattensNotes)
        {
            if (kFlattensNotes)
            {
                return RoundToHigherPitch(p); 
            }
            else
            {
                return RoundToLowerPitch(p); 
            }
        }

        /// <summary>
        /// If the pitch's class is an accidental, returns the number one less, wrapping from below
        /// 0 to 155; natural pitches are returned as they are. For example, if 30 has an accidental
        /// class it becomes 29.
        /// </summary>
        public static Pitch RoundToHigherPitch(Pitch p)
        {
            if (HasAccidental(p))
            {
                int result = (short)((short)p - 1);
                
                if (result < HighestPitch_Full)
                {
                    result = LowestPitch_Full;
                }

                return (Pitch)result;
            }
            else
            {
                return p;
            }
        }

        /// <summary>
        /// Class version of the same step, where a result below 0 wraps to 11.
        /// </summary>
        public static PitchSimple RoundToHigherPitch(PitchSimple p)
        {
            if (HasAccidental(p))
            {
                int result = (short)((short)p - 1);

                if (result < HighestPitch_Simple)
                {
                    result = LowestPitch_Simple;
                }

                return (PitchSimple)result;
            }
            else
            {
                return p;
            }
        }

        /// <summary>
        /// If the class is an accidental, returns the number one more, wrapping past 155 back to 0;
        /// naturals are returned unchanged.
        /// </summary>
        public static Pitch RoundToLowerPitch(Pitch p)
        {
            if (HasAccidental(p))
            {
                int result = (short)((short)p + 1);

                if (result > LowestPitch_Full)
                {
                    result = 0;
                }

                return (Pitch)result;
            }
            else
            {
                return p;
            }
        }

        /// <summary>
        /// Class version: accidental classes get one more, and 12 wraps to 0.
        /// </summary>
        public static PitchSimple RoundToLowerPitch(PitchSimple p)
        {
            if (HasAccidental(p))
            {
                int result = (short)((short)p + 1);

                if (result > LowestPitch_Simple)
                {
                    result = 0;
                }

                return (PitchSimple)result;
            }
            else
            {
                return p;
            }
        }

        /// <summary>
        /// Steps one number toward 0 without any accidental check. Unlike RoundToHigherPitch it
        /// clamps, so 0 stays 0 instead of wrapping to 155.
        /// </summary>
        public static Pitch ToHigherPitch(Pitch p)
        {
            int result = (short)((short)p - 1);

            if (result < HighestPitch_Full)
            {
                result = HighestPitch_Full;
            }

            return (Pitch)result;
        }

        /// <summary>
        /// Steps a class one number down without any accidental check, wrapping so that 0 becomes
        /// 11 and 5 becomes 4.
        /// </summary>
        public static PitchSimple ToHigherPitch(PitchSimple p)
        {
            int result = (short)((short)p - 1);

            if (result < HighestPitch_Simple)
            {
                result = LowestPitch_Simple;
            }

            return (PitchSimple)result;
        }

        /// <summary>
        /// Steps one number toward 155 without any accidental check, wrapping 155 back to 0.
        /// </summary>
        public static Pitch ToLowerPitch(Pitch p)
        {
            int result = (short)((short)p + 1);

            if (result > LowestPitch_Full)
            {
                result = 0;
            }

            return (Pitch)result;
        }

        /// <summary>
        /// Steps a class one number up, wrapping 11 back to 0.
        /// </summary>
        public static PitchSimple ToLowerPitch(PitchSimple p)
        {
            int result = (short)((short)p + 1);

            if (result > LowestPitch_Simple)
            {
                result = 0;
            }

            return (PitchSimple)result;
        }

        /// <summary>
        /// Judges a full pitch by its class, so every octave of an accidental class counts.
        /// </summary>
        public static bool HasAccidental(Pitch p)
        {
            return HasAccidental(Pitch2SimplePitch(p));
        }

        /// <summary>
        /// Five classes count as accidentals. The rounding methods above return every other class
        /// unchanged.
        /// </summary>
        public static bool HasAccidental(PitchSimple p)
        {
            return p == PitchSimple.aSharp ||
                p == PitchSimple.cSharp ||
                p == PitchSimple.dSharp ||
                p == PitchSimple.fSharp ||
                p == PitchSimple.HighestPitchPossible;
        }

        /// <summary>
        /// Adds a signed semitone shift to a class and folds the sum back into 0 to 11 by repeated
        /// steps of 12. Class 2 shifted by -5 gives -3, then 9; class 10 shifted by 14 gives 24,
        /// then 12, then 0.
        /// </summary>
        public static PitchSimple FlattenOrSharpen(PitchSimple alterMe, SByte flattenByNoSemitones)
        {
            int result = (short)alterMe + flattenByNoSemitones;

            while (result < 0)
            {
                result += 12;
            }
            while (result >= 12)
            {
                result -= 12;
            }
            return (PitchSimple)result;
        }

        /// <summary>
        /// Builds a key's pitch classes by falling through a chain of cases, where each case
        /// contributes one accidental and then jumps to the key with one fewer. Sharp keys run from
        /// CSharp_aSharp through FSharp, B, E, A, D and G; flat keys run from CFlat_aFlat through
        /// GFlat, DFlat, AFlat, EFlat, BFlat and F. Both chains end at C_a. With
        /// onlyReturnAccidentals the list collects only those accidentals; otherwise it starts from
        /// the seven naturals, and each case passes a natural and its replacement to ReplaceFirst.
        /// </summary>
        public static List<PitchSimple> GetPitches(DRWPF.SydeRio.KeySigType k, bool onlyReturnAccidentals)
        {
            List<PitchSimple> pitchesOfScale;

            // Starting empty means that C_a, or any key without a case below, yields no
            // accidentals at all.
            if (onlyReturnAccidentals)
            {
                pitchesOfScale = new List<PitchSimple>();
            }
            else
            {
                pitchesOfScale = new PitchSimple[] { PitchSimple.c, PitchSimple.d, PitchSimple.e, PitchSimple.f, PitchSimple.g, PitchSimple.a, PitchSimple.b }.ToList();
            }

            switch (k)
            {
                // G_e is the last sharp step and jumps straight to C_a, ending the cascade.
                case DRWPF.SydeRio.KeySigType.G_e:
                    {
                        if (onlyReturnAccidentals)
                        {
                            pitchesOfScale.Add(PitchSimple.fSharp);
                        }
                        else
                        {
                            pitchesOfScale.ReplaceFirst<PitchSimple>(PitchSimple.f, PitchSimple.fSharp, true);
                        }
                        goto case DRWPF.SydeRio.KeySigType.C_a;
                    }
                case DRWPF.SydeRio.KeySigType.D_b:
                    {
                        if (onlyReturnAccidentals)
                        {
                            pitchesOfScale.Add(PitchSimple.cSharp);
                            goto case DRWPF.SydeRio.KeySigType.G_e; // don't break sequence in loop cascade
                        }
                        else
                        {
                            pitchesOfScale.ReplaceFirst<PitchSimple>(PitchSimple.c, PitchSimple.cSharp, true);
                            goto case DRWPF.SydeRio.KeySigType.G_e; // don't break sequence in loop cascade
                        }
                    }
                case DRWPF.SydeRio.KeySigType.A_fSharp:
                    {
                        if (onlyReturnAccidentals)
                        {
                            pitchesOfScale.Add(PitchSimple.HighestPitchPossible);
                            goto case DRWPF.SydeRio.KeySigType.D_b; // don't break sequence in loop cascade
                        }
                        else
                        {
                            pitchesOfScale.ReplaceFirst<PitchSimple>(PitchSimple.g, PitchSimple.HighestPitchPossible, true);
                            goto case DRWPF.SydeRio.KeySigType.D_b; // don't break sequence in loop cascade
                        }
                    }
                case DRWPF.SydeRio.KeySigType.E_cSharp:
                    {
                        if (onlyReturnAccidentals)
                        {
                            pitchesOfScale.Add(PitchSimple.dSharp);
                            goto case DRWPF.SydeRio.KeySigType.A_fSharp; // don't break sequence in loop cascade
                        }
                        else
                        {
                            pitchesOfScale.ReplaceFirst<PitchSimple>(PitchSimple.d, PitchSimple.dSharp, true);
                            goto case DRWPF.SydeRio.KeySigType.A_fSharp; // don't break sequence in loop cascade
                        }
                    }
                case DRWPF.SydeRio.KeySigType.B_gSharp:
                    {
                        if (onlyReturnAccidentals)
                        {
                            pitchesOfScale.Add(PitchSimple.aSharp);
                            goto case DRWPF.SydeRio.KeySigType.E_cSharp; // don't break sequence in loop cascade
                        }
                        else
                        {
                            pitchesOfScale.ReplaceFirst<PitchSimple>(PitchSimple.a, PitchSimple.aSharp, true);
                            goto case DRWPF.SydeRio.KeySigType.E_cSharp; // don't break sequence in loop cascade
                        }
                    }
                case DRWPF.SydeRio.KeySigType.FSharp_dSharp:
                    {
                        if (onlyReturnAccidentals)
                        {
                            pitchesOfScale.Add(PitchSimple.f);
                            goto case DRWPF.SydeRio.KeySigType.B_gSharp; // don't break sequence in loop cascade
                        }
                        else
                        {
                            pitchesOfScale.ReplaceFirst<PitchSimple>(PitchSimple.e, PitchSimple.f, true);
                            goto case DRWPF.SydeRio.KeySigType.B_gSharp; // don't break sequence in loop cascade
                        }
                    }
                case DRWPF.SydeRio.KeySigType.CSharp_aSharp:
                    {
                        if (onlyReturnAccidentals)
                        {
                            pitchesOfScale.Add(PitchSimple.c);
                            goto case DRWPF.SydeRio.KeySigType.FSharp_dSharp; // don't break sequence in loop cascade
                        }
                        else
                        {
                            pitchesOfScale.ReplaceFirst<PitchSimple>(PitchSimple.b, PitchSimple.c, true);
                            goto case DRWPF.SydeRio.KeySigType.FSharp_dSharp; // don't break sequence in loop cascade
                        }
                    }
                // F_d is the last flat step and likewise goes straight to C_a.
                case DRWPF.SydeRio.KeySigType.F_d:
                    {
                        if (onlyReturnAccidentals)
                        {
                            pitchesOfScale.Add(PitchSimple.aSharp);
                            goto case DRWPF.SydeRio.KeySigType.C_a; // don't break sequence in loop cascade
                        }
                        else
                        {
                            pitchesOfScale.ReplaceFirst<PitchSimple>(PitchSimple.b, PitchSimple.aSharp, true);
                            goto case DRWPF.SydeRio.KeySigType.C_a; // don't break sequence in loop cascade
                        }
                    }
                case DRWPF.SydeRio.KeySigType.BFlat_g:
                    {
                        if (onlyReturnAccidentals)
                        {
                            pitchesOfScale.Add(PitchSimple.dSharp);
                            goto case DRWPF.SydeRio.KeySigType.F_d; // don't break sequence in loop cascade
                        }
                        else
                        {
                            pitchesOfScale.ReplaceFirst<PitchSimple>(PitchSimple.e, PitchSimple.dSharp, true);
                            goto case DRWPF.SydeRio.KeySigType.F_d; // don't break sequence in loop cascade
                        }
                    }
                case DRWPF.SydeRio.KeySigType.EFlat_c:
                    {
                        if (onlyReturnAccidentals)
                        {
                            pitchesOfScale.Add(PitchSimple.HighestPitchPossible);
                            goto case DRWPF.SydeRio.KeySigType.BFlat_g; // don't break sequence in loop cascade
                        }
                        else
                        {
                            pitchesOfScale.ReplaceFirst<PitchSimple>(PitchSimple.a, PitchSimple.HighestPitchPossible, true);
                            goto case DRWPF.SydeRio.KeySigType.BFlat_g; // don't break sequence in loop cascade
                        }
                    }
                case DRWPF.SydeRio.KeySigType.AFlat_f:
                    {
                        if (onlyReturnAccidentals)
                        {
                            pitchesOfScale.Add(PitchSimple.cSharp);
                            goto case DRWPF.SydeRio.KeySigType.EFlat_c; // don't break sequence in loop cascade
                        }
                        else
                        {
                            pitchesOfScale.ReplaceFirst<PitchSimple>(PitchSimple.d, PitchSimple.cSharp, true);
                            goto case DRWPF.SydeRio.KeySigType.EFlat_c; // don't break sequence in loop cascade
                        }
                    }
                case DRWPF.SydeRio.KeySigType.DFlat_bFlat:
                    {
                        if (onlyReturnAccidentals)
                        {
                            pitchesOfScale.Add(PitchSimple.fSharp);
                            goto case DRWPF.SydeRio.KeySigType.AFlat_f; // don't break sequence in loop cascade
                        }
                        else
                        {
                            pitchesOfScale.ReplaceFirst<PitchSimple>(PitchSimple.g, PitchSimple.fSharp, true);
                            goto case DRWPF.SydeRio.KeySigType.AFlat_f; // don't break sequence in loop cascade
                        }
                    }
                case DRWPF.SydeRio.KeySigType.GFlat_eFlat:
                    {
                        if (onlyReturnAccidentals)
                        {
                            pitchesOfScale.Add(PitchSimple.b);
                            goto case DRWPF.SydeRio.KeySigType.DFlat_bFlat; // don't break sequence in loop cascade
                        }
                        else
                        {
                            pitchesOfScale.ReplaceFirst<PitchSimple>(PitchSimple.c, PitchSimple.b, true);
                            goto case DRWPF.SydeRio.KeySigType.DFlat_bFlat; // don't break sequence in loop cascade
                        }
                    }
                case DRWPF.SydeRio.KeySigType.CFlat_aFlat:
                    {
                        if (onlyReturnAccidentals)
                        {
                            pitchesOfScale.Add(PitchSimple.e);
                            goto case DRWPF.SydeRio.KeySigType.GFlat_eFlat; // don't break sequence in loop cascade
                        }
                        else
                        {
                            pitchesOfScale.ReplaceFirst<PitchSimple>(PitchSimple.f, PitchSimple.e, true);
                            goto case DRWPF.SydeRio.KeySigType.GFlat_eFlat; // don't break sequence in loop cascade
                        }
                    }
                // C_a and every key without its own case add nothing, so the list leaves the
                // switch as built so far.
                case DRWPF.SydeRio.KeySigType.C_a:
                default:
                    {
                        break;
                    }
            }
            // Reverses the build order, so the accidental added by the key farthest from C comes
            // first. For D_b with onlyReturnAccidentals, the cases add cSharp and then fSharp, and
            // the result is fSharp, cSharp.
            pitchesOfScale.Reverse();

            return pitchesOfScale;
        }

        /// <summary>
        /// Passes an empty accidental array and C's seven naturals, so true returns an empty set
        /// and false returns the 91 natural pitches.
        /// </summary>
        public static SortedSet<Pitch> GetPitchesAll_CMaj(bool onlyReturnAccidentals)
        {
            return GetPitchesAll(new PitchSimple[0], GetPitches(DRWPF.SydeRio.KeySigType.C_a, false), DRWPF.SydeRio.KeySigType.C_a, onlyReturnAccidentals);
        }

        /// <summary>
        /// Expands either the accidental classes or the scale classes, chosen by
        /// onlyReturnAccidentals, into every octave. The SortedSet drops duplicates and orders the
        /// pitches by ascending number, so seven classes yield 91 pitches.
        /// </summary>
        public static SortedSet<Pitch> GetPitchesAll(PitchSimple[] Accidentals, IEnumerable<PitchSimple> Pitches, DRWPF.SydeRio.KeySigType k, bool onlyReturnAccidentals)
        {
            List<PitchSimple> possibles;

            if (onlyReturnAccidentals)
            {
                possibles = Accidentals.ToList();
            }
            else
            {
                possibles = Pitches.ToList();
            }

            SortedSet<Pitch> result = new SortedSet<Pitch>();

            for (int i = 0; i < possibles.Count; i++)
            {
                foreach (Pitch shouldBeAdded in SimplePitch2Pitches(possibles[i]))
                {
                    result.Add(shouldBeAdded);
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the key's accidentals from GetPitches and its flattening flag from
        /// SymbolAndEnumMethods.KSFlattensNotes, then delegates to the overload below.
        /// </summary>
        public static Pitch Unmodify(Pitch p, DRWPF.SydeRio.KeySigType kst)
        {
            return Unmodify(p, GetPitches(kst, true).ToArray(), SymbolAndEnumMethods.KSFlattensNotes(kst));
        }

        /// <summary>
        /// Moves a pitch whose class is in the accidental list by one number and returns any other
        /// pitch unchanged. Flattening keys move it toward 0, clamping at 0; other keys move it
        /// toward 155, wrapping to 0. For example, if the class of 30 is listed and the key
        /// flattens, the result is 29.
        /// </summary>
        public static Pitch Unmodify(Pitch p, IEnumerable<PitchSimple> accidentals, bool flattensNotes)
        {
            if (accidentals.Contains(Pitch2SimplePitch(p)))
            {
                if (flattensNotes)
                {
                    return ToHigherPitch(p);
                }
                else
                {
                    return ToLowerPitch(p);
                }
            }
            else
            {
                return p;
            }
        }
    }
}
