/*
 * Groups percussion sounds by kind. The first seventeen members take 0 to 16 in order, and the
 * later names reuse those values.
 */
namespace DRWPF.Sound
{
    public enum PercussionPitchGroup
    {
        Snare,
        BassDrum,
        HighTom,
        MidTom,
        LowTom,
        HiHat,
        RideCymbal,
        Crash,
        FXCymbal,
        Wood,
        ShakeyPercussion,
        Handdrum,
        Metal,
        Whistle,
        Cuíca,
        FX,
        Metronome,
        // Other spellings of members above; each takes that member's value.
        RegularWoodblock = Wood,
        /// <summary>
        /// Two names share one value here, so ToString on a shared value may give either name.
        /// </summary>
        FloorTom = LowTom,
        RegularHihat = HiHat,
        RegularTom = MidTom,
        CrashCymbal = Crash,
        Surprise = FXCymbal,
        ShakerTambourineCowbell = ShakeyPercussion,
        Bells = Metal,
        OtherDrums = Handdrum,
        /// <summary>
        /// A spelling of Cuíca without the accent; both are 14.
        /// </summary>
        Cuica = Cuíca,
        Effect = FX
    }
}
