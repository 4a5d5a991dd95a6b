namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Confirmation messages named by what they tell the user; each value is the Messages key of
    /// the confirmation shown.
    /// </summary>
    public enum ProgramText : ushort
    {
        NoValidBarsToPick = Messages.MsgKey_NoLegalBeatPickerPos,
        ActionMayTakeAFewMinutes = Messages.MsgKey_CreateVeryLongMidiFile,
        ActionCannotBeUndone = Messages.MsgKey_DeleteBar
    }
}
