namespace DRWPF.SydeRio
{
    public enum IOResult
    {
        Success,
        AccessDenied,
        FileNotFound,
        Failed
    }

    public enum ScrollDirection
    {
        None,
        Up,
        Down
    }

    /// <summary>
    /// This is byte-backed, and None is 0 and so the default context.
    /// </summary>
    public enum SerialisationContext : byte
    {
        None,
        Voice_CopyIntoSameMuso,
        Voice_CopyIntoNewMuso,
        Publish,
        BlankSection,
        XamlPublication,
        OGTfile_MUSELEM,
        OGTfile,
        Undo,
        ReloadedFromFile,
        PureDeserialise,
        CopyPaste,
        CLIPBOARD,
        // The rules' names for the contexts above (SerialiserHelper_NoteList/MarkList): the whole
        // document, a voice copied onto an existing stave or a new one (its marks, no notes), and
        // a blank copy of a section (barlines, the opening clef and key).
        ALL = None,
        IntraSesssion_UndoSystem = None,
        UNDOSNAPSHOT = Voice_CopyIntoSameMuso,
        NewUndoBase_NewEXstingStaveAdded = Voice_CopyIntoSameMuso,
        FOREXPORT = Voice_CopyIntoNewMuso,
        NewStaveType = Voice_CopyIntoNewMuso,
        DURATECALC = BlankSection,
        CrossDocCopyPaste = BlankSection,
        // Other spellings of members above; each takes that member's value.
        Unknown = None,
        other = None
    }
}
