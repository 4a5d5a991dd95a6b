/*
 * Extension methods that translate between the music and MIDI enums used by the sound code. A key
 * is first turned into a major value and then matched against a table that pairs each key
 * signature with a major key. That table is built lazily, once per thread, and the same table
 * serves lookups in both directions. General MIDI instrument values are sorted into groups by a
 * fixed array of group end numbers. Percussion pitches map to a PercussionPitchGroup, and numbers
 * in the GM2 ranges fall back to the second enum. GetRelatedTypes uses that mapping to list every
 * defined pitch in the same group.
 */
using System;
using System.Linq;

namespace DRWPF.Sound
{
    /// <summary>
    /// Added methods to enums for easier access
    /// </summary>
    public static class EnumMethods
    {
        /// <summary>
        /// Values below 15 are shifted up by 15 and all others pass through unchanged, so the
        /// result depends on the enum's numbering rather than its names; for example value 3
        /// becomes 18 while 20 stays 20.
        /// </summary>
        public static MusicKey ToMajor(this MusicKey m) => (int)m < 15 ? m + 15 : m;
        /// <summary>
        /// ThreadStatic gives each thread its own field, so a value assigned through the setter is
        /// seen only by the thread that assigned it. Because the field starts null on every new
        /// thread, the getter must build the table lazily rather than rely on a static initializer.
        /// </summary>
        [ThreadStatic]
        private static System.Collections.Generic.Dictionary<DRWPF.SydeRio.KeySigType, MusicKey> _keySigConverter;
        public static System.Collections.Generic.Dictionary<DRWPF.SydeRio.KeySigType, MusicKey> KeySigConverter
        {
            get
            {
                // Builds the 15-entry table whenever the field is null, including after null has
                // been assigned through the setter.
                if (_keySigConverter == null)
                {
                    _keySigConverter = new System.Collections.Generic.Dictionary<DRWPF.SydeRio.KeySigType, MusicKey>() { { DRWPF.SydeRio.KeySigType.ksC, MusicKey.C_Major }, { DRWPF.SydeRio.KeySigType.ksG, MusicKey.G_Major }, { DRWPF.SydeRio.KeySigType.ksD, MusicKey.D_Major }, { DRWPF.SydeRio.KeySigType.ksDsCs, MusicKey.Ds_Cs_Major }, { DRWPF.SydeRio.KeySigType.ksas, MusicKey.As_Major }, { DRWPF.SydeRio.KeySigType.ksEs, MusicKey.Es_Major }, { DRWPF.SydeRio.KeySigType.ksBs, MusicKey.Bs_Major }, { DRWPF.SydeRio.KeySigType.ksFs, MusicKey.Fs_Major }, { DRWPF.SydeRio.KeySigType.ksFb, MusicKey.Fb_Major }, { DRWPF.SydeRio.KeySigType.ksCb, MusicKey.Cb_Major }, { DRWPF.SydeRio.KeySigType.ksGb, MusicKey.Gb_Major }, { DRWPF.SydeRio.KeySigType.ksDb, MusicKey.Db_Major }, { DRWPF.SydeRio.KeySigType.ksAf, MusicKey.Af_Major }, { DRWPF.SydeRio.KeySigType.ksEb, MusicKey.Eb_Major }, { DRWPF.SydeRio.KeySigType.ksBb, MusicKey.Bb_Major } };
                }

                return _keySigConverter;
            }

            // Replacing the table changes the results of ToKeySig and ToMIDIMusicKey for this
            // thread only, and a table lacking a needed entry makes those lookups throw.
            set => _keySigConverter = value;
        }
        /// <summary>
        /// Makes a linear scan by value after turning the key into a major value. If two entries
        /// share a value, the first in enumeration order wins, and if none matches, First throws
        /// InvalidOperationException.
        /// </summary>
        public static DRWPF.SydeRio.KeySigType ToKeySig(this MusicKey m)
        {
            MusicKey asMaj = m.ToMajor();
            return KeySigConverter.First(a => a.Value == asMaj).Key;
        }
        /// <summary>
        /// Uses the dictionary indexer directly, so a key signature absent from the table throws
        /// KeyNotFoundException rather than returning a default.
        /// </summary>
        internal static MusicKey ToMIDIMusicKey(this DRWPF.SydeRio.KeySigType m) => KeySigConverter[m];

        /// <summary>
        /// True only for values that are exactly a group end: 7 or 127 return true, while 8 returns
        /// false.
        /// </summary>
        public static bool LastOfGroupType(this GeneralMidiInstrument inst)
        {
            int interim = (int)inst;
            return GetGroupEnds().Contains(interim);
        }

        public static int GetLastOfGroupType(this GeneralMidiInstrument inst)
        {
            int interim = (int)inst;
            // The ends are ascending, so the first end at or above the value is the end of its
            // group: 40 gives 46 and 47 gives 55. Values above 127 have no such end, and First
            // throws InvalidOperationException.
            return GetGroupEnds().First(a => a >= interim);
        }

        /// <summary>
        /// A new array is allocated on each call. Each group runs from one end plus one up to the
        /// next end, so most groups span eight values. The ends 39 and 46 make one group of seven
        /// values, 40 to 46, and the next group of nine, 47 to 55.
        /// </summary>
        private static int[] GetGroupEnds()
        {
            return new int[] { 7, 15, 23, 31, 39, 46, 55, 63, 71, 79, 87, 95, 103, 111, 119, 127 };
        }

        /// <summary>
        /// Two instruments match when they resolve to the same group end, so 46 and 47 differ while
        /// 47 and 55 match.
        /// </summary>
        public static bool IsSameGroupType_ExlcTimpani(this GeneralMidiInstrument a1, GeneralMidiInstrument a2)
        {
            return a1.GetLastOfGroupType() == a2.GetLastOfGroupType();
        }

        /// <summary>
        /// Covers the inclusive ranges 27 to 34 and 82 to 88; for example, 30 and 85 return true,
        /// while 35 and 81 return false.
        /// </summary>
        public static bool IsGM2(this PercussionPitches pp)
        {
            int a1 = (int)pp;
            return (a1 >= 27 & a1 <= 34) || (a1 >= 82 & a1 <= 88);
        }

        public static PercussionPitchGroup GetGroupType(this PercussionPitches pp)
        {
            // Each listed pitch maps directly to its group, and any value not listed drops out of
            // the switch to the GM2 check below.
            switch (pp)
            {
                case PercussionPitches.AcousticBassDrum: return PercussionPitchGroup.BassDrum;
                case PercussionPitches.BassDrum1: return PercussionPitchGroup.BassDrum;
                case PercussionPitches.SideStick: return PercussionPitchGroup.RegularWoodblock;
                case PercussionPitches.AcousticSnare: return PercussionPitchGroup.Snare;
                case PercussionPitches.HandClap: return PercussionPitchGroup.Snare;
                case PercussionPitches.ElectricSnare: return PercussionPitchGroup.Snare;
                case PercussionPitches.LowFloorTom: return PercussionPitchGroup.FloorTom;
                case PercussionPitches.ClosedHighHat: return PercussionPitchGroup.RegularHihat;
                case PercussionPitches.HighFloorTom: return PercussionPitchGroup.FloorTom;
                case PercussionPitches.PedalHighHat: return PercussionPitchGroup.RegularHihat;
                case PercussionPitches.LowTom: return PercussionPitchGroup.LowTom;
                case PercussionPitches.OpenHighHat: return PercussionPitchGroup.RegularHihat;
                case PercussionPitches.LowMidTom: return PercussionPitchGroup.LowTom;
                case PercussionPitches.HighMidTom: return PercussionPitchGroup.RegularTom;
                case PercussionPitches.CrashCymbal1: return PercussionPitchGroup.CrashCymbal;
                case PercussionPitches.HighTom: return PercussionPitchGroup.RegularTom;
                case PercussionPitches.RideCymbal1: return PercussionPitchGroup.RideCymbal;
                case PercussionPitches.ChineseCymbal: return PercussionPitchGroup.Surprise;
                case PercussionPitches.RideBell: return PercussionPitchGroup.Surprise;
                case PercussionPitches.Tambourine: return PercussionPitchGroup.ShakerTambourineCowbell;
                case PercussionPitches.SplashCymbal: return PercussionPitchGroup.CrashCymbal;
                case PercussionPitches.Cowbell: return PercussionPitchGroup.Bells;
                case PercussionPitches.CrashCymbal2: return PercussionPitchGroup.CrashCymbal;
                case PercussionPitches.Vibraslap: return PercussionPitchGroup.ShakerTambourineCowbell;
                case PercussionPitches.RideCymbal2: return PercussionPitchGroup.RideCymbal;
                case PercussionPitches.HighBongo: return PercussionPitchGroup.OtherDrums;
                case PercussionPitches.LowBongo: return PercussionPitchGroup.OtherDrums;
                case PercussionPitches.MuteHighConga: return PercussionPitchGroup.OtherDrums;
                case PercussionPitches.OpenHighConga: return PercussionPitchGroup.OtherDrums;
                case PercussionPitches.LowConga: return PercussionPitchGroup.OtherDrums;
                case PercussionPitches.HighTimbale: return PercussionPitchGroup.OtherDrums;
                case PercussionPitches.LowTimbale: return PercussionPitchGroup.OtherDrums;
                case PercussionPitches.HighAgogo: return PercussionPitchGroup.Bells;
                case PercussionPitches.LowAgogo: return PercussionPitchGroup.Bells;
                case PercussionPitches.Cabasa: return PercussionPitchGroup.ShakerTambourineCowbell;
                case PercussionPitches.Maracas: return PercussionPitchGroup.ShakerTambourineCowbell;
                case PercussionPitches.ShortWhistle: return PercussionPitchGroup.Whistle;
                case PercussionPitches.LongWhistle: return PercussionPitchGroup.Whistle;
                case PercussionPitches.ShortGuiro: return PercussionPitchGroup.RegularWoodblock;
                case PercussionPitches.LongGuiro: return PercussionPitchGroup.RegularWoodblock;
                case PercussionPitches.Claves: return PercussionPitchGroup.RegularWoodblock;
                case PercussionPitches.HighWoodblock: return PercussionPitchGroup.RegularWoodblock;
                case PercussionPitches.LowWoodblock: return PercussionPitchGroup.RegularWoodblock;
                case PercussionPitches.MuteCuica: return PercussionPitchGroup.Cuica;
                case PercussionPitches.OpenCuica: return PercussionPitchGroup.Cuica;
                case PercussionPitches.MuteTriangle: return PercussionPitchGroup.Bells;
                case PercussionPitches.OpenTriangle: return PercussionPitchGroup.Bells;
            }

            // A number in the GM2 ranges is reinterpreted as the same integer in
            // PercussionPitches_GM2 and looked up there; for example, 27 is resolved by the second
            // overload.
            if (pp.IsGM2())
            {
                return ((PercussionPitches_GM2)(int)pp).GetGroupType();
            }

            // Any other value yields the PercussionPitchGroup whose numeric value is zero instead
            // of throwing.
            return 0;
        }

        public static PercussionPitchGroup GetGroupType(this PercussionPitches_GM2 pp)
        {
            switch (pp)
            {
                case PercussionPitches_GM2.HighQ: return PercussionPitchGroup.Effect;
                case PercussionPitches_GM2.Slap: return PercussionPitchGroup.Effect;
                case PercussionPitches_GM2.ScratchPush: return PercussionPitchGroup.Effect;
                case PercussionPitches_GM2.ScratchPull: return PercussionPitchGroup.Effect;
                case PercussionPitches_GM2.Sticks: return PercussionPitchGroup.RegularWoodblock;
                case PercussionPitches_GM2.SquareClick: return PercussionPitchGroup.Effect;
                case PercussionPitches_GM2.MetronomeClick: return PercussionPitchGroup.Metronome;
                case PercussionPitches_GM2.MetronomeBell: return PercussionPitchGroup.Metronome;
                case PercussionPitches_GM2.Shaker: return PercussionPitchGroup.ShakerTambourineCowbell;
                case PercussionPitches_GM2.JingleBell: return PercussionPitchGroup.Bells;
                case PercussionPitches_GM2.BellTree: return PercussionPitchGroup.Bells;
                case PercussionPitches_GM2.Castanets: return PercussionPitchGroup.RegularWoodblock;
                case PercussionPitches_GM2.MuteSurdo: return PercussionPitchGroup.BassDrum;
                case PercussionPitches_GM2.OpenSurdo: return PercussionPitchGroup.BassDrum;
                case PercussionPitches_GM2.Applause: return PercussionPitchGroup.Effect;
            }

            // Pitches without a case, including GM2-range numbers that are not listed, yield the
            // group with numeric value zero.
            return 0;
        }

        public static PercussionPitches[] GetRelatedTypes(this PercussionPitches pp)
        {
            var group = pp.GetGroupType();
            // Enumerates every defined PercussionPitches member and keeps those whose group equals
            // the input's, so a defined input appears in its own result. An input whose group is
            // zero returns every defined member that also maps to zero.
            return Enum.GetValues(typeof(PercussionPitches)).Cast<PercussionPitches>().Where(a => a.GetGroupType() == group).ToArray();
        }
    }
}
