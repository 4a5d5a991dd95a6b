namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Messages keys of the yes/no questions asked while adding a mark.
    /// </summary>
    public static class AddMarkWindowText
    {
        /// <summary>
        /// Split the note or rest at the chosen place, or insert the mark later.
        /// </summary>
        public const ushort SplitPrevious = 5; // Messages.MsgKey_MoveMarkOrSplitNoteType
        /// <summary>
        /// Add a section for the coda just added.
        /// </summary>
        public const ushort CopyAndSwitchToCoda = 17; // Messages.MsgKey_AddCodaAfterCodaMarkAdded
    }
}
