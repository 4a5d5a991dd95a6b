namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Confirmation messages named by what they tell the user; each value is the Messages key of
    /// the confirmation shown.
    /// </summary>
    public enum ProgramText : ushort
    {
        NoValidBarsToPick = 13, // Messages.MsgKey_NoLegalBeatPickerPos
        ActionMayTakeAFewMinutes = 23, // Messages.MsgKey_CreateVeryLongMidiFile
        ActionCannotBeUndone = 9 // Messages.MsgKey_DeleteBar
    }
}
