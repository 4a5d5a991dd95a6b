using DRWPF.Sound;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// How to build one stave of a new document or section. A class, because a piano stave's
    /// Clefs is changed in place while its two staves are made.
    /// </summary>
    public class Instruction_MakeStave
    {
        public string Name = "";
        public int NoVoices = 1;
        /// <summary>
        /// Null leaves the clef to the stave type (treble, or the drum clef).
        /// </summary>
        public MarkType? Clefs;
        /// <summary>
        /// Makes two staves, treble and bass, joined by a bracket.
        /// </summary>
        public bool IsPianoStave;
        public GeneralMidiInstrument? InstrumentOverride;
        public StaveType StaveType;
    }
}
