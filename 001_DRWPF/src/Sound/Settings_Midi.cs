using Sanford.Multimedia.Midi;

namespace DRWPF.Sound {
    /// <summary>
    /// Constants shared by MIDI reading and writing. At 24 ticks per quarter, an eighth is 12 ticks
    /// and a sixteenth 6, so one tick is 1/96 of a whole note and nothing shorter can be
    /// represented.
    /// </summary>
    public class Settings_Midi {
        /// <summary>Within the document, we store most Grace Notes with a bit of an offset (as 1/8s which is reasonable). However,
        /// when reading from or writing to MIDI, the 1/8s will usually translate into a one-tick offset which is too short an
        /// offset to generate new MadRhyme GraceNotes from when reading from MIDI. Therefore we adjust both to prevent this,
        /// but I don't really know what's best.</summary>
        public const float GraceNotes_ShiftBackBy = .125f;

        /// <summary>This value is currently hardcoded by filewriter, and here - but if I use MIDI.NET library functions
        /// it may change. Also, MadRhyme seems not to currently recognise Quarter note 'NoteLength's.</summary>
        public const int NoTicksInQuarter = 24;
    }
}
