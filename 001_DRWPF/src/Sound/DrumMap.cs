/*
 * Maps a drum-notation note to a percussion pitch, using the staff line it sits on, its notehead
 * symbol and its marks. The constructor fills a table keyed by line, symbol and an optional mark
 * type. GetPercussionPitch then searches that table in three passes, from most specific to least,
 * and falls back to a default pitch chosen by symbol when nothing matches. The table is built once
 * per instance and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRWPF.SydeRio;
namespace DRWPF.Sound
{
    public class DrumMap
    {
        /// <summary>
        /// Each key is a line number, a notehead symbol (null means any symbol) and a mark type
        /// (null means no mark is needed). For example, (0, X, Slash) gives OpenHiHat, while (0, X,
        /// null) gives ClosedHiHat.
        /// </summary>
        Dictionary<Tuple<sbyte, Symbol?, MarkType?>, PercussionPitches> map;
        public DrumMap()
        {
            // The comparer treats two keys as equal when all three items are equal. Several lines
            // map to the same pitch: lines -1, 0 and 1 with Circle all give HighTom.
            map = new Dictionary<Tuple<sbyte, Symbol?, MarkType?>, PercussionPitches>(new LambdaComparer<Tuple<sbyte, Symbol?, MarkType?>>((a, b) => a.Item1 == b.Item1 && a.Item2 == b.Item2 && a.Item3 == b.Item3))
            {
                {new Tuple<sbyte, Symbol?, MarkType?>(4,null,null),PercussionPitches.SnareDrum},
                {new Tuple<sbyte, Symbol?, MarkType?>(8,null,null),PercussionPitches.BassDrum},
                {new Tuple<sbyte, Symbol?, MarkType?>(9,null,null),PercussionPitches.BassDrum2},

                {new Tuple<sbyte, Symbol?, MarkType?>(-1,Symbol.Circle,null),PercussionPitches.HighTom},
                {new Tuple<sbyte, Symbol?, MarkType?>(0,Symbol.Circle,null),PercussionPitches.HighTom},
                {new Tuple<sbyte, Symbol?, MarkType?>(1,Symbol.Circle,null),PercussionPitches.HighTom},
                {new Tuple<sbyte, Symbol?, MarkType?>(2,Symbol.Circle,null),PercussionPitches.HighMidTom},
                {new Tuple<sbyte, Symbol?, MarkType?>(3,Symbol.Circle,null),PercussionPitches.LowMidTom},
                {new Tuple<sbyte, Symbol?, MarkType?>(5,Symbol.Circle,null),PercussionPitches.LowTom},
                {new Tuple<sbyte, Symbol?, MarkType?>(6,Symbol.Circle,null),PercussionPitches.HighFloorTom},
                {new Tuple<sbyte, Symbol?, MarkType?>(7,Symbol.Circle,null),PercussionPitches.LowFloorTom},
                {new Tuple<sbyte, Symbol?, MarkType?>(10,Symbol.Circle,null),PercussionPitches.LowFloorTom},
                {new Tuple<sbyte, Symbol?, MarkType?>(11,Symbol.Circle,null),PercussionPitches.LowFloorTom},
                
                {new Tuple<sbyte, Symbol?, MarkType?>(0,Symbol.X,null),PercussionPitches.ClosedHiHat},
                {new Tuple<sbyte, Symbol?, MarkType?>(2,Symbol.X,null),PercussionPitches.ClosedHiHat},
                {new Tuple<sbyte, Symbol?, MarkType?>(0,Symbol.X,MarkType.Slash),PercussionPitches.OpenHiHat},
                {new Tuple<sbyte, Symbol?, MarkType?>(2,Symbol.X,MarkType.Slash),PercussionPitches.OpenHiHat},
                {new Tuple<sbyte, Symbol?, MarkType?>(10,Symbol.X,null),PercussionPitches.PedalHiHat},
                {new Tuple<sbyte, Symbol?, MarkType?>(1,Symbol.X,null),PercussionPitches.RideCymbal},
                {new Tuple<sbyte, Symbol?, MarkType?>(3,Symbol.X,null),PercussionPitches.RideCymbal2},
                {new Tuple<sbyte, Symbol?, MarkType?>(-1,Symbol.X,null),PercussionPitches.CrashCymbal},
                {new Tuple<sbyte, Symbol?, MarkType?>(-2,Symbol.X,null),PercussionPitches.CrashCymbal2},
                {new Tuple<sbyte, Symbol?, MarkType?>(-3,Symbol.X,null),PercussionPitches.CrashCymbal2},
                {new Tuple<sbyte, Symbol?, MarkType?>(4,Symbol.Circle,MarkType.Accent3),PercussionPitches.SnareDrumCrossStick},
                {new Tuple<sbyte, Symbol?, MarkType?>(4,Symbol.X,null),PercussionPitches.SnareDrumCrossStick},
                {new Tuple<sbyte, Symbol?, MarkType?>(0,Symbol.X,MarkType.Accent3),PercussionPitches.CrashCymbal},
                {new Tuple<sbyte, Symbol?, MarkType?>(1,Symbol.X,MarkType.Accent3),PercussionPitches.CrashCymbal},
                {new Tuple<sbyte, Symbol?, MarkType?>(2,Symbol.X,MarkType.Accent3),PercussionPitches.CrashCymbal},
                {new Tuple<sbyte, Symbol?, MarkType?>(3,Symbol.X,MarkType.Accent3),PercussionPitches.CrashCymbal2},
                {new Tuple<sbyte, Symbol?, MarkType?>(-4,Symbol.X,null),PercussionPitches.ChineseCymbal},
                {new Tuple<sbyte, Symbol?, MarkType?>(-5,Symbol.X,null),PercussionPitches.SplashCymbal},

                {new Tuple<sbyte, Symbol?, MarkType?>(-3,Symbol.Plus,null),PercussionPitches.Vibraslap},
                {new Tuple<sbyte, Symbol?, MarkType?>(-2,Symbol.Plus,null),PercussionPitches.ShortQuicaScraper},
                {new Tuple<sbyte, Symbol?, MarkType?>(-1,Symbol.Plus,null),PercussionPitches.LongQuicaScraper},
                {new Tuple<sbyte, Symbol?, MarkType?>(0,Symbol.Plus,null),PercussionPitches.OpenTriangle},
                {new Tuple<sbyte, Symbol?, MarkType?>(0,Symbol.Plus,MarkType.Accent5),PercussionPitches.MuteTriangle},
                {new Tuple<sbyte, Symbol?, MarkType?>(1,Symbol.Plus,null),PercussionPitches.Cowbell},
                {new Tuple<sbyte, Symbol?, MarkType?>(2,Symbol.Plus,null),PercussionPitches.HighAgogo},
                {new Tuple<sbyte, Symbol?, MarkType?>(3,Symbol.Plus,null),PercussionPitches.LowAgogo},
                {new Tuple<sbyte, Symbol?, MarkType?>(4,Symbol.Plus,null),PercussionPitches.HighWoodBlock},
                {new Tuple<sbyte, Symbol?, MarkType?>(5,Symbol.Plus,null),PercussionPitches.LowWoodBlock},
                {new Tuple<sbyte, Symbol?, MarkType?>(6,Symbol.Plus,null),PercussionPitches.HighBongo},
                {new Tuple<sbyte, Symbol?, MarkType?>(7,Symbol.Plus,null),PercussionPitches.LowBongo},
                {new Tuple<sbyte, Symbol?, MarkType?>(8,Symbol.Plus,null),PercussionPitches.OpenHighConga},
                {new Tuple<sbyte, Symbol?, MarkType?>(8,Symbol.Plus,MarkType.Accent5),PercussionPitches.MuteHighConga},
                {new Tuple<sbyte, Symbol?, MarkType?>(9,Symbol.Plus,null),PercussionPitches.LowConga},
                {new Tuple<sbyte, Symbol?, MarkType?>(10,Symbol.Plus,null),PercussionPitches.HighTimbale},
                {new Tuple<sbyte, Symbol?, MarkType?>(11,Symbol.Plus,null),PercussionPitches.LowTimbale},
                {new Tuple<sbyte, Symbol?, MarkType?>(12,Symbol.Plus,null),PercussionPitches.OpenCuica},
                {new Tuple<sbyte, Symbol?, MarkType?>(12,Symbol.Plus,MarkType.Accent5),PercussionPitches.MuteCuica},
                {new Tuple<sbyte, Symbol?, MarkType?>(6,Symbol.X,null),PercussionPitches.Claves},
                {new Tuple<sbyte, Symbol?, MarkType?>(7,Symbol.X,null),PercussionPitches.Maracas},
                {new Tuple<sbyte, Symbol?, MarkType?>(8,Symbol.X,null),PercussionPitches.Cabasa},
                {new Tuple<sbyte, Symbol?, MarkType?>(11,Symbol.X,null),PercussionPitches.Tambourine},
                {new Tuple<sbyte, Symbol?, MarkType?>(13,Symbol.Plus,null),PercussionPitches.ShortWhistle},
                {new Tuple<sbyte, Symbol?, MarkType?>(14,Symbol.Plus,null),PercussionPitches.LongWhistle}
            };
            for (sbyte i = -1; i < 3; i++)
            {
                map.Add(new Tuple<sbyte, Symbol?, MarkType?>(i, Symbol.X, MarkType.Accent4), PercussionPitches.RideBell);
            }

        }

        /// <summary>
        /// Finds the most specific table entry that matches the note. If several entries pass the
        /// same test, the first one in key enumeration order wins, because each pass scans map.Keys
        /// with FirstOrDefault rather than looking a key up directly.
        /// </summary>
        public PercussionPitches GetPercussionPitch(MusObj_NoteType m)
        {
            // Gathers the mark types of every mark linked to the note. Any one of them can select
            // a marked entry in the first and third passes.
            MarkType[] mts = m.GetAllMarkDepsAndAssociatedMarks().Select(a => a.Marktype).ToArray();
            Tuple<sbyte, Symbol?, MarkType?> mapKey = null;
            // The marked pass is skipped when the note has no marks, since no mark type could
            // match.
            if (mts.Any())
            {
                mapKey = map.Keys.FirstOrDefault(a => a.Item1 == m.line && a.Item2 == m.SymbolType.ToShortEquiv() && a.Item3 != null && mts.Contains((MarkType)a.Item3));
            }
            if (mapKey == null)
            {
                mapKey = map.Keys.FirstOrDefault(a => a.Item1 == m.line && a.Item2 == m.SymbolType.ToShortEquiv() && a.Item3 == null);
            }
            if (mapKey == null)
            {
                mapKey = map.Keys.FirstOrDefault(a => a.Item1 == m.line && a.Item2 == null && (a.Item3 == null || mts.Contains((MarkType)a.Item3)));
            }
            if (mapKey == null)
            {
                switch (m.SymbolType.ToShortEquiv())
                {
                    default:
                        return PercussionPitches.SnareDrum;
                    case Symbol.X:
                        return PercussionPitches.ClosedHiHat;
                    case Symbol.Plus:
                        return PercussionPitches.LowWoodBlock;
                }
            }
            // mapKey was taken from map.Keys, so the indexer looks up a key that is already in the
            // table.
            return map[mapKey];
        }
    }
}
