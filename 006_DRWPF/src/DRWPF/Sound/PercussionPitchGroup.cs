namespace DRWPF.Sound
{
    /// <summary>
    /// Values are implicit from Snare = 0, so inserting a member renumbers all after it.
    /// </summary>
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
        Metronome
    }
}
