/*
 * Problems found when reading MIDI data, with OK as zero.
 */
namespace DRWPF.Sound
{
    public enum MIDIDataIssue
    {
        OK = 0,

        /// <summary>
        /// Codes step in hundreds, with 350 and 550 set between them; the catch-all value is 5000.
        /// </summary>
        DivisionValueNotSupported = 100,
        NoTracks = 200,
        NoBars = 300,
        TooManyBars = 350,
        NoTimeSignature = 400,
        NotSupportedTimeSignature = 500,
        TimeSignatureDoesNotMatchImportedBar = 550,
        TimeSignatureMismatch = 600,
        InvalidTimeSignaturePlacement = 700,
        InvalidDataValue_Recoverable = 800,
        NoteOffNotFound = 900,
        SpareNoteOffsFound = 1000,
        UnknownAssumeInvalidData = 5000
    }
}
