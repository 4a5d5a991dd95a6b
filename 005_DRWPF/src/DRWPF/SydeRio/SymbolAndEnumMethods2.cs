/*
 * Converts between beat durations and note or rest symbols. Duration2NoteSymbol_safe splits a
 * tuplet duration greedily into the largest legal pieces and turns each into a symbol through
 * Duration2NoteSymbol_Tup. That method picks the whole, half or short equivalent of the current
 * symbol using thresholds of 4 and 2. Symbol2MaxAllowedDuration maps a note's symbol back to a
 * duration, falls back to a default for unlisted symbols and multiplies by 1.5 when the note is
 * dotted.
 */
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.SydeRio
{
    public static class SymbolAndEnumMethods2
    {
        /// <summary>
        /// True in normal mode, the mode ModeManager returns to when a mode ends (no selection,
        /// picker, playback, text editing or busy state under way).
        /// </summary>
        public static bool IsNormalMode(ST.ControlLibrary.ProgMode mode)
        {
            return mode == ST.ControlLibrary.ProgMode.NormalMode;
        }

        /// <summary>
        /// Returns the symbols and fills matchingTupDurations with the pieces in the same order.
        /// For a rest of 1.875, the pieces are 1.5 and then 0.375. With onlyReturnFirstVal, at most
        /// one piece is taken.
        /// </summary>
        public static List<Symbol> Duration2NoteSymbol_safe(MusObj_NoteType note, float tupRestDuration,
            bool onlyReturnFirstVal, out List<float> matchingTupDurations)
        {
            var restDurs = new List<Symbol>();
            matchingTupDurations = new List<float>();

            float[] legalDs;
            if (!note.SymbolType.IsRest())
            {
                legalDs = GenMethods.LegalDurations_Tup;
            }
            else
            {
                // Rest pieces are capped at 1.5, while notes use the shared legal tuplet
                // durations.
                legalDs = new float[] { 0.125f, 0.25f, 0.375f, 0.5f, 0.75f, 1, 1.5f };
            }

            do
            {
                // Stop when no legal duration fits, such as when the remainder is below 0.125
                // but still above zero by the beat tolerance.
                var fits = legalDs.Where(a => a.Beat1SmallerThanOrEqual(tupRestDuration)).ToList();
                if (fits.Count == 0) break;
                var rd1 = fits.Max();
                matchingTupDurations.Add(rd1);
                restDurs.Add(Duration2NoteSymbol_Tup(rd1, note.SymbolType));
                tupRestDuration -= rd1;
            } while (tupRestDuration.BeatLargerThan(0) && !onlyReturnFirstVal);
            return restDurs;
        }
        public static Symbol Duration2NoteSymbol(float realDuration, MusObj_NoteType note)
        {
            // The real duration is first converted to a tuplet duration using the note's own
            // tuplet type.
            realDuration = TupletType.RealDuration2TupletDuration(realDuration, note.GetTupType());
            return Duration2NoteSymbol_Tup(realDuration, note.SymbolType);
        }
        public static Symbol Duration2NoteSymbol_Tup(float tupDuration, Symbol curr)
        {
            Symbol rv;
            // Comparisons use beat tolerance, so 3 gives the half-note equivalent and 1.5 gives
            // the short equivalent.
            if (tupDuration.BeatLargerThanOrEqual(4))
            { rv = curr.ToWholeNoteEquiv(); }
            else if (tupDuration.BeatLargerThanOrEqual(2))
            { rv = curr.ToHalfNoteEquiv(); }
            else
            { rv = curr.ToShortEquiv(); }
            return rv;
        }

        public static float NoteSymbol2Duration(MusObj_NoteType note, float defDuration)
        {
            return Symbol2MaxAllowedDuration(note, false, defDuration);
        }
        public static float Symbol2MaxAllowedDuration(MusObj_NoteType note, bool forceDotted, float defDuration)
        {
            float rVal;

            switch (note.SymbolType)
            {
                case Symbol.AllBreve:
                case Symbol.CrotchetRest:
                case Symbol.NoteCrotchet:
                    rVal = 4;
                    break;
                case Symbol.SemiBreveRest:
                case Symbol.NoteMinim:
                case Symbol.MinimRest:
                    rVal = 2;
                    break;
                case Symbol.Semi_Breve:
                    rVal = 4;
                    break;
                case Symbol.Breve:
                    rVal = 2;
                    break;
                case Symbol.Quaver:
                    rVal = .25f;
                    break;
                case Symbol.SemiQuaver:
                    rVal = .125f;
                    break;
                case Symbol.Semi_BreveRest:
                    rVal = 1;
                    break;
                case Symbol.Long_Rest:
                    rVal = .5f;
                    break;
                default:
                    rVal = defDuration;
                    break;
            }

            // The multiplier also applies to the default duration, so a dotted note of an unlisted
            // symbol with a default of 1 gives 1.5.
            if (forceDotted || note.isDotted)
            {
                rVal *= 1.5f;
            }
            return rVal;
        }
    }
}
