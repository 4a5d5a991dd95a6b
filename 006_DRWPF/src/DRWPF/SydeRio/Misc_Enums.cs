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
        CrossDocCopyPaste,
        NewUndoBase_NewEXstingStaveAdded,
        NewStaveType,
        IntraSesssion_UndoSystem,
        OGTfile_MUSELEM,
        OGTfile,
        Undo,
        ReloadedFromFile,
        PureDeserialise,
        CopyPaste,
        UNDOSNAPSHOT,
        FOREXPORT,
        DURATECALC,
        ALL,
        CLIPBOARD,
        // Other spellings of members above; each takes that member's value.
        Unknown = None,
        other = None
    }
}
